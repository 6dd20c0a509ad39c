/*
 * Holds the host's Fibre Channel World Wide Name settings as a storage manager item. The
 * constructor reads them into one table keyed by HyperVManager property names. The three
 * properties read and write that table, and a write sets IsDirty only when the value really
 * differs. ApplyChanges sends the whole table back in one call and clears IsDirty only on success.
 */
using System;
using System.Collections;
using LanreNo.Commander.ManagementObjectModel;

namespace LanreNo.Commander.Dialogs
{
    /// <summary>
    /// The host's Fibre Channel settings (the management service settings' WWPN range and WWNN),
    /// edited in GlobalFcSettingsView and saved by Apply.
    /// </summary>
    internal sealed class GlobalFcSettingsItem : StorageManagerItem
    {
        /// <summary>
        /// Seeded with the three property keys and empty strings before the constructor passes the
        /// table to GetManagementServiceSetting; the getters read whatever that call leaves under
        /// each key, and a non-string value reads as null through "as string".
        /// </summary>
        private readonly Hashtable values = new Hashtable
        {
            { HyperVManager.MinimumWWPNAddressProperty, string.Empty },
            { HyperVManager.MaximumWWPNAddressProperty, string.Empty },
            { HyperVManager.CurrentWWNNAddressProperty, string.Empty }
        };

        public GlobalFcSettingsItem(StorageManager storageManager)
            : base(storageManager)
        {
            this.Name = "World Wide Names";
            this.ImageListIndex = StorageManagerItemImage.GlobalFcSettingsImage;
            storageManager.Manager.GetManagementServiceSetting(this.values);
        }

        public string MinWWPN
        {
            get { return this.values[HyperVManager.MinimumWWPNAddressProperty] as string; }
            set { this.Set(HyperVManager.MinimumWWPNAddressProperty, value); }
        }

        public string MaxWWPN
        {
            get { return this.values[HyperVManager.MaximumWWPNAddressProperty] as string; }
            set { this.Set(HyperVManager.MaximumWWPNAddressProperty, value); }
        }

        public string WWNN
        {
            get { return this.values[HyperVManager.CurrentWWNNAddressProperty] as string; }
            set { this.Set(HyperVManager.CurrentWWNNAddressProperty, value); }
        }

        public override Type GetViewType()
        {
            return typeof(GlobalFcSettingsView);
        }

        public override bool ApplyChanges()
        {
            string error;
            if (!this.StorageManager.Manager.SetManagementServiceSetting(this.values, out error))
            {
                // On failure the item stays dirty, and a fixed message stands in when the manager
                // returns no error text.
                this.StorageManager.UIService.ShowError(string.IsNullOrEmpty(error) ? "The Fibre Channel settings could not be saved." : error);
                return false;
            }
            this.IsDirty = false;
            return true;
        }

        private void Set(string property, string value)
        {
            // The comparison ignores case, so changing only the case of a hexadecimal name, for
            // example "c003ff" to "C003FF", neither stores the value nor marks the item dirty.
            if (!string.Equals(this.values[property] as string, value, StringComparison.OrdinalIgnoreCase))
            {
                this.values[property] = value;
                this.IsDirty = true;
            }
        }
    }
}
