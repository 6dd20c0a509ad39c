/*
 * Holds the host's range of dynamic MAC addresses as a network manager item. The constructor reads
 * the minimum and maximum from the management service settings into two fields. The properties
 * change those fields only when a value differs, ignoring case, and mark the item dirty.
 * ApplyChangesCore writes both values back together and clears IsDirty only when the save
 * succeeds.
 */
using System;
using System.Collections;
using LanreNo.Commander.ManagementObjectModel;

namespace LanreNo.Commander.Dialogs
{
    /// <summary>
    /// The host's range of dynamic MAC addresses (the management service settings' minimum and
    /// maximum), edited in MacAddressRangeView and saved by Apply.
    /// </summary>
    internal sealed class MacAddressRangeItem : NetworkManagerItem
    {
        private string macMin;
        private string macMax;

        public MacAddressRangeItem(NetworkManager manager)
            : base(manager)
        {
            this.Name = "MAC Address Range";
            this.ImageListIndex = NetworkManagerItemImage.MacAddressRange;
            // The table's keys select which two settings are read; the empty strings are the
            // values placed there before the call.
            var settings = new Hashtable { { HyperVManager.MinimumMacAddressProperty, string.Empty }, { HyperVManager.MaximumMacAddressProperty, string.Empty } };
            manager.Manager.GetManagementServiceSetting(settings);
            // A setting that the call leaves as anything but a string becomes null here.
            this.macMin = settings[HyperVManager.MinimumMacAddressProperty] as string;
            this.macMax = settings[HyperVManager.MaximumMacAddressProperty] as string;
        }

        /// <summary>
        /// Gets or sets the lowest address, 12 hexadecimal digits.
        /// </summary>
        public string MACMin
        {
            get { return this.macMin; }
            set { this.Set(ref this.macMin, value); }
        }

        /// <summary>
        /// Gets or sets the highest address, 12 hexadecimal digits.
        /// </summary>
        public string MACMax
        {
            get { return this.macMax; }
            set { this.Set(ref this.macMax, value); }
        }

        public override Type GetViewType()
        {
            return typeof(MacAddressRangeView);
        }

        protected override bool ApplyChangesCore()
        {
            string error;
            // Both bounds are always sent, even if only one was changed, so the host receives a
            // consistent pair.
            var settings = new Hashtable { { HyperVManager.MinimumMacAddressProperty, this.macMin }, { HyperVManager.MaximumMacAddressProperty, this.macMax } };
            if (!this.NetworkManager.Manager.SetManagementServiceSetting(settings, out error))
            {
                // The item stays dirty after a failure, and a fixed message is used when the
                // manager supplies no error text.
                this.NetworkManager.UIService.ShowError(string.IsNullOrEmpty(error) ? "The MAC address range could not be saved." : error);
                return false;
            }
            this.IsDirty = false;
            return true;
        }

        private void Set(ref string field, string value)
        {
            // A case-only change, such as "00155d" to "00155D", keeps the old value and leaves the
            // dirty flag as it was.
            if (!string.Equals(field, value, StringComparison.OrdinalIgnoreCase))
            {
                field = value;
                this.IsDirty = true;
            }
        }
    }
}
