using System;
using System.Windows.Forms;
using LanreNo.Commander.AssemblyResources;
using LanreNo.Commander.ManagementObjectModel;
using LanreNo.Diagnostic;
using LanreNo.Diagnostic.ExceptionHandling;
using RalnoTor.UIExtensions.Wizards;
using System.IO;

namespace LanreNo.Commander.Wizards.VirtualDisk
{
    /// <summary>
    /// Provides summary information for virtual disk actions configuration
    /// </summary>
    internal partial class Summary : WizardPage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Summary"/> class.
        /// </summary>
        public Summary()
        {
            // Columns exist only after InitializeComponent, so they can be sized only after it
            // runs.
            InitializeComponent();

            Header = Resource.VirtualDiskManagerSummaryStepHeader;
            StepName = Resource.SummaryStepName;

            // The list view's client size is read here, so its value at construction time decides
            // the column widths.
            AdjustColumns();
        }

        /// <overloads>
        /// When the wizard page is displayed for the first time, the framework calls the Activated method. 
        /// </overloads>
        /// <summary>
        /// Performs when the wizard page is activated, the framework calls the Activated method.
        /// </summary>
        /// <remarks>Activated occurs after the form is visible.</remarks>
        protected override void OnPageActivated(WizardPageEvent e)
        {
            base.OnPageActivated(e);
            // The list is rebuilt on every activation, so going back and changing an earlier page
            // shows the new values here.
            InitializeControls();

            // This is the page where Finish is enabled; the option pages turn it off when they are
            // activated.
            if (Wizard != null)
                Wizard.SetCanFinish(true);
        }

        /// <summary>
        /// Adjusts columns with in the list view control so they're properly sized
        /// </summary>
        private void AdjustColumns()
        {
            // Adjust the associated columns
            if (lvSettings.Columns.Count != 2)
                return;

            // Sizing applies only to the two-column layout from the designer. Any other column
            // count leaves the widths untouched.
            lvSettings.Columns[0].Width = 120;
            // The value column takes the rest of the client width. For example, a client width of
            // 538 gives 538 - 120 = 418.
            lvSettings.Columns[1].Width = lvSettings.ClientSize.Width - lvSettings.Columns[0].Width;
        }

        /// <summary>
        /// Initializes controls with information needed for the summary page
        /// </summary>
        private void InitializeControls()
        {
            // The list is cleared before the null checks, so rows from an earlier activation never
            // survive a missing wizard or context.
            lvSettings.Items.Clear();

            if (Wizard == null)
                return;
            
            VirtualDiskOperationContext vhdContext = Wizard.TransientData as VirtualDiskOperationContext;
            if (vhdContext == null)
                return;

            // Create shows action, type and location. Every other action lists the source disk
            // first.
            if (vhdContext.Action == VirtualDiskOperation.Create)
            {
                AddItem(Resource.ActionSetting, GetActionName(vhdContext.Action));
                AddItem(Resource.TypeSetting,   GetTypeName(vhdContext.Type));
                AddItem(Resource.LocationSetting, vhdContext.Path);

                // A differencing disk shows its parent path, held in Source as a string. A floppy
                // disk shows neither a size nor a source drive.
                if (vhdContext.Type == VirtualDiskType.Differencing)
                    AddItem(Resource.ParentSetting, vhdContext.Source as string);
                else if (vhdContext.Type != VirtualDiskType.Floppy)
                {
                    // A PhysicalDiskDrive in Source means a copy of that drive. Otherwise the
                    // requested size is shown.
                    PhysicalDiskDrive driveItem = vhdContext.Source as PhysicalDiskDrive;
                    if (driveItem != null)
                        AddItem(Resource.CopyDriveSetting, driveItem.Id);        // copying physical drive
                    else
                        AddItem(Resource.SizeSetting, Utils.FormatSize(vhdContext.MaxSize, UOM.GB));   // fixed or dynamic - may create from source image
                }
            }
            else
            {
                // The resource name is used as it stands.
                AddItem(Resource.VirtualDiskStting, GetSourceVHDSettings(vhdContext));
                AddItem(Resource.ActionSetting, GetActionName(vhdContext.Action));
                // Compact has no target settings, so it gets no configuration row.
                if (vhdContext.Action != VirtualDiskOperation.Compact)
                    AddItem(Resource.ConfigurationSetting, GetConfiguration(vhdContext));
            }
        }

        /// <summary>
        /// Gets source vhd settings
        /// </summary>
        /// <param name="vhdContext">A <see cref="VirtualDiskOperationContext"/> instance</param>
        /// <returns>A string representing source vhd settings</returns>
        private static string GetSourceVHDSettings(VirtualDiskOperationContext vhdContext)
        {
            if (vhdContext == null)
                return string.Empty;

            // The FileInfo constructor throws on a null or malformed path. The handled exception
            // yields an empty string, and AddItem then skips the row.
            try
            {
                FileInfo fi = new FileInfo(vhdContext.Path);
                return string.Format("{0} ({1})", fi.Name, GetTypeName(vhdContext.Type));
            }
            catch (Exception e)
            {
                ExceptionPolicy.HandleException(e);
            }

            return string.Empty;
        }

        /// <summary>
        /// Gets action name (localized for display)
        /// </summary>
        /// <param name="action">A <see cref="VirtualDiskOperation"/> item</param>
        /// <returns>A string containing virtual disk operation item</returns>
        private static string GetActionName(VirtualDiskOperation action)
        {
            // An action without a case stays empty, and AddItem then skips its row.
            string name = string.Empty;

            switch (action)
            {
                case VirtualDiskOperation.Create:
                    name = Resource.CreateVirtualDiskAction;
                    break;
                case VirtualDiskOperation.Compact:
                    name = Resource.CompactAction;
                    break;
                case VirtualDiskOperation.Convert:
                    name = Resource.ConvertAction;
                    break;
                case VirtualDiskOperation.Expand:
                    name = Resource.ExpandAction;
                    break;
                case VirtualDiskOperation.Merge:
                    name = Resource.MergeAction;
                    break;
                case VirtualDiskOperation.Reconnect:
                    name = Resource.ReconnectAction;
                    break;
            }

            return name;
        }

        /// <summary>
        /// Gets type name (localized for display)
        /// </summary>
        /// <param name="type">A <see cref="VirtualDiskType"/> item</param>
        /// <returns>A string containing a localized virtual disk type</returns>
        private static string GetTypeName(VirtualDiskType type)
        {
            // A type without a case stays empty and is dropped by AddItem.
            string name = string.Empty;

            switch (type)
            {
                case VirtualDiskType.Floppy:
                    name = Resource.FloppyDiskTypeName;
                    break;
                case VirtualDiskType.Fixed:
                    name = Resource.FixedDiskTypeName;
                    break;
                case VirtualDiskType.Dynamic:
                    name = Resource.DynamicDiskTypeName;
                    break;
                case VirtualDiskType.Differencing:
                    name = Resource.DifferencingDiskTypeName;
                    break;
            }

            return name;
        }

        /// <summary>
        /// Gets a configuration settings for a given context
        /// </summary>
        /// <param name="vhdContext">A <see cref="VirtualDiskOperationContext"/> instance</param>
        /// <returns>A configuration item represented by a string</returns>
        private static string GetConfiguration(VirtualDiskOperationContext vhdContext)
        {
            string configuration = string.Empty;

            if (vhdContext == null)
                return configuration;

            try
            {
                // Target is filled by the option pages: a path and type when converting, a size
                // when expanding.
                VirtualDiskOperationContext target = vhdContext.Target as VirtualDiskOperationContext;

                if (vhdContext.Action == VirtualDiskOperation.Expand)    // expanding
                    configuration = string.Format("{0} {1}", Resource.ExpandConfigurationOption,
                        target == null ? string.Empty : Utils.FormatSize(target.MaxSize, UOM.GB));
                else if (vhdContext.Action == VirtualDiskOperation.Convert)  // converting - display new path + type
                    configuration = string.Format("{0} {1} ({2})", Resource.ConvertConfigurationOption, 
                        target == null ? string.Empty : target.Path, target == null ? string.Empty : GetTypeName(target.Type));
                else if (vhdContext.Action == VirtualDiskOperation.Merge)      // merging - parent + name + type
                {
                    // Without a target, a merge is shown as going into the parent, whose path must
                    // be a string in Source. A null Source makes FileInfo throw, and the row is
                    // dropped.
                    if (target == null)
                        configuration = string.Format("{0} {1} {2}", Resource.MergeConfigurationOption, 
                            Resource.Parent, new FileInfo(vhdContext.Source as string).Name);  
                    else
                        configuration = string.Format("{0} {1} ({2})", Resource.MergeConfigurationOption, 
                            new FileInfo(target.Path).Name, GetTypeName(target.Type));
                }
                else if (vhdContext.Action == VirtualDiskOperation.Reconnect)  // reconnecting - parent + name
                    configuration = string.Format("{0} {1} {2}", Resource.ReconnectConfigurationOption, Resource.Parent, 
                        target == null ? string.Empty : new FileInfo(target.Path).Name);
            }
            catch (Exception e)
            {
                ExceptionPolicy.HandleException(e);
            }

            return configuration;
        }

        /// <summary>
        /// Add new item to list view
        /// </summary>
        /// <param name="itemName">A string representing item name</param>
        /// <param name="itemValue">A string representing item value</param>
        private void AddItem(string itemName, string itemValue)
        {
            // An empty name or value never adds a row. The row is traced and skipped, so one bad
            // setting does not stop the summary.
            if (string.IsNullOrEmpty(itemName) || string.IsNullOrEmpty(itemValue))
            {
                Tracer.TraceError("Summary.AddItem: invalid settings.");
                return;
            }

            ListViewItem item = new ListViewItem("" + itemName + ":");
            item.SubItems.Add(itemValue);
            lvSettings.Items.Add(item);
        }
    }
}
