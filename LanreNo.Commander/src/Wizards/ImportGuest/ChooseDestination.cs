/*
 * A wizard page where the user either keeps the default storage folders for an imported virtual
 * machine or sets a folder for each component. On activation the radio buttons are synced from
 * ImportContext.UseDefaultLocations, and InitializeGridForMoveType then hides the grid or fills
 * ImportContext.ItemsToMove with four MigrationItems seeded from the manager's default folders. In
 * the custom case those items are bound to a PropertyGrid through LocationPropertyShim, which
 * exposes one string property per item keyed by its display name. Grid edits write NewPath
 * straight into the shared MigrationItem objects and re-evaluate the Next button. Forward
 * navigation is refused while any item has an empty NewPath.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Windows.Forms;

using LanreNo.Commander.Dialogs;
using LanreNo.Commander.ManagementObjectModel;
using LanreNo.Diagnostic.ExceptionHandling;

using RalnoTor.UIExtensions.Design;
using RalnoTor.UIExtensions.Wizards;

namespace LanreNo.Commander.Wizards.ImportGuest
{
    internal class ChooseDestination : ImportWizardPage
    {
        #region Fields

        /// <summary>
        /// True while OnPageActivated sets the radio buttons from code. Setting Checked raises
        /// CheckedChanged, and OnMoveTypeChanged must ignore those events so the context is not
        /// rewritten.
        /// </summary>
        private bool initializingData;

        private IContainer components = null;
        private RadioButton rbutStoreInDefaultLocation;
        private Label lDescription;
        private RadioButton rbutStoreInDifferentLocations;
        private PropertyGrid pgLocations;
        private Label lSpecifyLocations;

        #endregion

        #region Constructor

        public ChooseDestination()
        {
            InitializeComponent();

            StepName = AssemblyResources.Resource.ChooseDestinationStepName;
            Header = AssemblyResources.Resource.ChooseDestination;
        }

        #endregion

        #region Page Events

        /// <summary>
        /// Called when wizard page is activated.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnPageActivated(WizardPageEvent e)
        {
            // Every later step reads ImportContext, so the page stays untouched when no context is
            // attached.
            base.OnPageActivated(e);
            if (ImportContext == null)
            {
                return;
            }
            
            // Initialize UI
            initializingData = true;
            // Exactly one button is checked; the other radio button unchecks itself and also
            // raises CheckedChanged.
            if (ImportContext.UseDefaultLocations)
            {
                rbutStoreInDefaultLocation.Checked = true;
            }
            else
            {
                rbutStoreInDifferentLocations.Checked = true;
            }            
            initializingData = false;

            // Initialize object grid.
            InitializeGridForMoveType();            
        }

        /// <summary>
        /// Called when wizard page is deactivated.
        /// </summary>
        /// <param name="isCancelable"></param>
        /// <param name="e"></param>
        protected override void OnPageDeactivated(bool isCancelable, WizardPageEvent e)
        {
            // Moving back to this page or an earlier one is never blocked or validated.
            if (e.NewPageIndex <= Index)
            {
                return;
            }

            if (ImportContext == null)
            {
                // Cancellation only takes effect when the wizard reports the move as cancelable;
                // otherwise the page is left regardless.
                e.Cancel = isCancelable;
                return;
            }

            if (!CanContinue())
            {
                e.Cancel = isCancelable;
                // Refreshes the Next button so it matches the validation result that just blocked
                // the move.
                AdjustButtons();
                return;
            }

            // Only after validation passes does the inherited summary hand-off run, with the same
            // arguments.
            BeforeSummaryPageDeactivated(isCancelable, e);
        }

        /// <summary>
        /// Shows or hides the location grid according to the selected move type.
        /// </summary>
        private void InitializeGridForMoveType()
        {
            // Both the context and the UI service are needed, because the custom branch swaps the
            // cursor through UIService.
            if (ImportContext == null || Wizard.UIService == null)
            {
                return;
            }            

            if (ImportContext.UseDefaultLocations)
            {
                // In default mode any previous per-component list is dropped. The AdjustButtons
                // call below refills it with defaults, because CanContinue rebuilds the items
                // whenever UseDefaultLocations is set.
                ImportContext.ItemsToMove = null;
                pgLocations.Visible = false;
                lSpecifyLocations.Visible = false;

                AdjustButtons();
                return;
            }

            // Rebuilding the items discards earlier edits, so each switch into custom mode starts
            // from the manager's default folders.
            InitializeItems();
            lSpecifyLocations.Visible = true;
            pgLocations.Visible = true;

            // Repaints the page so the label and grid that were just made visible appear before
            // the grid is filled.
            Update();            
            Cursor cursor = Wizard.UIService.Cursor;
            Wizard.UIService.Cursor = Cursors.WaitCursor;
            try
            {
                // Refresh the control.
                pgLocations.SelectedObject = new LocationPropertyShim(ImportContext) { Owner = this };
                
                AdjustButtons();                
            }
            finally
            {
                // The original cursor is restored even if building the shim throws.
                Wizard.UIService.Cursor = cursor;
            }
        }

        #endregion

        #region Helper Methods - Movement

        /// <summary>
        /// Enables or disables wizard buttons.
        /// </summary>
        private void AdjustButtons()
        {
            // CanContinue reads ImportContext without a null check, so this guard is its
            // precondition.
            if (ImportContext == null)
            {
                return;
            }
            
            // Enable next button if it's OK to move on.
            bool enableNext = CanContinue();
                       
            // Passes the validation result to the wizard; the second argument is false here, as at
            // every call on this page.
            Wizard.SetCanContinue(enableNext, false);
        }

        /// <summary>
        /// Checks whether wizard can move on to next page.
        /// </summary>
        /// <returns></returns>
        private bool CanContinue()
        {
            // Callers must ensure ImportContext is not null. In default mode this has a side
            // effect: ItemsToMove is replaced with freshly built default items, and the result
            // stays true. In custom mode a null ItemsToMove also passes.
            bool canContinue = true;
            if (ImportContext.UseDefaultLocations)
            {
                InitializeItems();
            }
            else if (ImportContext.ItemsToMove != null)
            {
                foreach (MigrationItem item in ImportContext.ItemsToMove)
                {
                    // One empty or null NewPath is enough to refuse. Example: the VHD item cleared
                    // in the grid gives NewPath "" and returns false.
                    if (string.IsNullOrEmpty(item.NewPath))
                    {
                        canContinue = false;
                        break;
                    }
                }
            }

            return canContinue;
        }

        /// <summary>
        /// Initializes items to be imported (collection of paths).
        /// </summary>
        private void InitializeItems()
        {
            // Without a manager no default folders can be read, so ItemsToMove is left as it was,
            // which may be null.
            if (ImportContext == null ||
                ImportContext.Manager == null)
            {
                return;
            }

            // Always a new four-element array replacing any previous one. Indexes 0 to 2 share the
            // default VM folder and index 3 uses the default VHD folder.
            ImportContext.ItemsToMove = new MigrationItem[4];
            string path = ImportContext.Manager.GetDefaultVMLocation();
            // Path and NewPath start equal, so every item is valid until the user edits it.
            // DisplayName later becomes the property name in the grid.
            ImportContext.ItemsToMove[0] = new MigrationItem()
            {
                Type = MigrationItemType.Configuration,
                Path = path,
                NewPath = path,
                DisplayName = AssemblyResources.Resource.ConfigurationSetting,
                Description = AssemblyResources.Resource.VMConfigurationDescription,
            };

            ImportContext.ItemsToMove[1] = new MigrationItem()
            {
                Type = MigrationItemType.Snapshots,
                Path = path,
                NewPath = path,
                DisplayName = AssemblyResources.Resource.SnapshotsToMove,
                Description = AssemblyResources.Resource.VMSnapshotsDescription,
            };

            ImportContext.ItemsToMove[2] = new MigrationItem()
            {
                Type = MigrationItemType.SecondLevelPage,
                Path = path,
                NewPath = path,
                DisplayName = AssemblyResources.Resource.SecondLevelPagingToMove,
                Description = AssemblyResources.Resource.VMSecondLevelPagingDescription,
            };

            // The only item whose folder comes from GetDefaultVHDLocation rather than
            // GetDefaultVMLocation.
            path = ImportContext.Manager.GetDefaultVHDLocation();
            ImportContext.ItemsToMove[3] = new MigrationItem()
            {
                Type = MigrationItemType.VHD,
                Path = path,
                NewPath = path,
                DisplayName = AssemblyResources.Resource.VHDImportTargetFolder,
                Description = AssemblyResources.Resource.VMVHDFolderDescription,
            };
        }
        
        #endregion

        #region Source changed

        /// <summary>
        /// Adjusts wizard buttons when item was changed.
        /// </summary>
        /// <param name="item"></param>
        private void OnItemChanged(MigrationItem item)
        {
            // The item itself is not inspected; every change just re-runs the full CanContinue
            // check.
            AdjustButtons();
        }

        /// <summary>
        /// Called when move type was changed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnMoveTypeChanged(object sender, EventArgs e)
        {

            // Both radio buttons are wired here, so one click produces two events. Example:
            // clicking the second button first fires for the first button unchecking, with Checked
            // false and the flag still true, so the mode is applied. It then fires for the second
            // button checking, where false equals the now-false flag, so that event returns early.
            if (
                initializingData || 
                ImportContext == null ||
                this.rbutStoreInDefaultLocation.Checked == this.ImportContext.UseDefaultLocations)
            {
                return;
            }

            if (this.rbutStoreInDefaultLocation.Checked)
            {
                ImportContext.UseDefaultLocations = true;
            }
            else
            {
                ImportContext.UseDefaultLocations = false;
            }

            // Rebuilds or hides the grid for the mode just stored.
            InitializeGridForMoveType();
        }

        #endregion

        #region Dispose

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true to release managed and unmanaged resources; otherwise, false to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            // Standard designer disposal of the components container before the base control is
            // disposed.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion

        #region Component Designer generated code

        /// <summary>
        /// Designer layout. Both radio buttons share the CheckedChanged handler, and the location
        /// grid uses NoSort, so properties appear in the order the converter returns them.
        /// </summary>
        private void InitializeComponent()
        {
            this.rbutStoreInDefaultLocation = new RadioButton();
            this.lDescription = new Label();
            this.rbutStoreInDifferentLocations = new RadioButton();
            this.pgLocations = new PropertyGrid();
            this.lSpecifyLocations = new Label();
            this.SuspendLayout();
            // 
            // rbutStoreInDefaultLocation
            // 
            this.rbutStoreInDefaultLocation.AutoSize = true;
            this.rbutStoreInDefaultLocation.Location = new Point(10, 57);
            this.rbutStoreInDefaultLocation.Name = "rbutStoreInDefaultLocation";
            this.rbutStoreInDefaultLocation.Size = new Size(293, 22);
            this.rbutStoreInDefaultLocation.TabIndex = 1;
            this.rbutStoreInDefaultLocation.TabStop = true;
            this.rbutStoreInDefaultLocation.Text = "Import all files to default Hyper-V folders";
            this.rbutStoreInDefaultLocation.UseVisualStyleBackColor = true;
            this.rbutStoreInDefaultLocation.CheckedChanged += new EventHandler(this.OnMoveTypeChanged);
            // 
            // lDescription
            // 
            this.lDescription.AutoSize = true;
            this.lDescription.Location = new Point(10, 20);
            this.lDescription.Margin = new Padding(0);
            this.lDescription.Name = "lDescription";
            this.lDescription.Size = new Size(312, 18);
            this.lDescription.TabIndex = 0;
            this.lDescription.Text = "Select folders to store the virtual machine files.";
            // 
            // rbutStoreInDifferentLocations
            // 
            this.rbutStoreInDifferentLocations.AutoSize = true;
            this.rbutStoreInDifferentLocations.Location = new Point(10, 85);
            this.rbutStoreInDifferentLocations.Name = "rbutStoreInDifferentLocations";
            this.rbutStoreInDifferentLocations.Size = new Size(331, 22);
            this.rbutStoreInDifferentLocations.TabIndex = 2;
            this.rbutStoreInDifferentLocations.TabStop = true;
            this.rbutStoreInDifferentLocations.Text = "Store the virtual machine in a different location";
            this.rbutStoreInDifferentLocations.UseVisualStyleBackColor = true;
            this.rbutStoreInDifferentLocations.CheckedChanged += new EventHandler(this.OnMoveTypeChanged);
            // 
            // pgLocations
            // 
            this.pgLocations.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.pgLocations.Location = new Point(10, 141);
            this.pgLocations.Name = "pgLocations";
            this.pgLocations.PropertySort = PropertySort.NoSort;
            this.pgLocations.Size = new Size(531, 236);
            this.pgLocations.TabIndex = 4;
            this.pgLocations.ToolbarVisible = false;
            // 
            // lSpecifyLocations
            // 
            this.lSpecifyLocations.AutoSize = true;
            this.lSpecifyLocations.Location = new Point(10, 120);
            this.lSpecifyLocations.Margin = new Padding(0);
            this.lSpecifyLocations.Name = "lSpecifyLocations";
            this.lSpecifyLocations.Size = new Size(329, 18);
            this.lSpecifyLocations.TabIndex = 3;
            this.lSpecifyLocations.Text = "Specify locations for virtual machine components:";
            // 
            // ChooseDestination
            // 
            this.AutoScaleDimensions = new SizeF(120F, 120F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.Controls.Add(this.lSpecifyLocations);
            this.Controls.Add(this.pgLocations);
            this.Controls.Add(this.rbutStoreInDifferentLocations);
            this.Controls.Add(this.lDescription);
            this.Controls.Add(this.rbutStoreInDefaultLocation);
            this.Font = new Font("Tahoma", 9F);
            this.Name = "ChooseDestination";
            this.Size = new Size(578, 400);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        #region private helper class for UVC properties

        /// <summary>
        /// Custom class for representation of VM component location
        /// </summary>
        [TypeConverter(typeof(LocationPropertyShim))]
        private sealed class LocationPropertyShim : ExpandableObjectConverter, IStorageInfoProvider
        {
            /// <summary>
            /// The import context whose ItemsToMove this shim exposes; it is null when the
            /// constructor receives an object of another type.
            /// </summary>
            readonly VMImportContext context;
            /// <summary>
            /// Maps each item's DisplayName to the MigrationItem object itself, so grid edits
            /// change the objects held in ItemsToMove.
            /// </summary>
            readonly Dictionary<string, MigrationItem> properties;
            
            LocationPropertyShim()
            {
                properties = new Dictionary<string, MigrationItem>();
            }

            /// <summary>
            /// A null argument goes through ExceptionPolicy. A non-null object of another type
            /// leaves the context null and the property map empty, so the grid shows no rows.
            /// </summary>
            public LocationPropertyShim(object context)
                : this()
            {
                if (context == null)
                {
                    ExceptionPolicy.RaiseException(new ArgumentException("context"));
                }

                this.context = context as VMImportContext;
                if (this.context != null)
                {
                    InitializeProperties();
                }
            }

            public VMImportContext ImportContext
            {
                get
                {
                    return context;
                }
            }

            /// <summary>
            /// The page that owns the grid; edits reach its OnItemChanged through this reference,
            /// so it must be set for the Next button to update.
            /// </summary>
            public ChooseDestination Owner 
            { 
                get; set;
            }

            public Wizard Wizard
            {
                get
                {
                    if (Owner != null)
                    {
                        return Owner.Wizard;
                    }

                    return null;
                }
            }

            public HyperVManager Manager
            {
                get
                {
                    if (ImportContext != null)
                    {
                        return ImportContext.Manager;
                    }

                    return null;
                }
            }

            #region UI Helpers

            /// <summary>
            /// Exposes the owning page as the window that parents any dialog the editor opens.
            /// </summary>
            public IWin32Window UIOwner
            {
                get
                {
                    return Owner;
                }
            }

            public ReadOnlyCollection<StorageResourcePool> StoragePools
            {
                get
                {
                    // No storage pools are supplied by this provider.
                    return null;
                }
            }

            #endregion

            #region ExpandableObjectConverter Members

            /// <summary>
            /// Reads the item map from the value being displayed, not from this converter instance,
            /// because the grid asks the type's converter for the properties of the selected shim.
            /// </summary>
            public override PropertyDescriptorCollection GetProperties(ITypeDescriptorContext context, object value, Attribute[] attributes)
            {
                LocationPropertyShim lp = (value as LocationPropertyShim);
                if (lp == null)
                {
                    return null;
                }

                List<PropertyDescriptor> propCollection = new List<PropertyDescriptor>(lp.properties.Count);
                // A single LocationEditor instance is shared by every row.
                UITypeEditor editor = new LocationEditor();
                foreach (string propName in lp.properties.Keys)
                {
                    // Each row is a string property named after the item's DisplayName, carrying
                    // the item's Description and SourceObject.
                    propCollection.Add(new LocationPropertyDescriptor(
                        typeof(string),
                        propName,
                        lp.properties[propName].Description,
                        editor,
                        lp.properties[propName].SourceObject));
                }

                return new PropertyDescriptorCollection(propCollection.ToArray());
            }

            #endregion

            /// <summary>
            /// Items with the same DisplayName overwrite each other, so the later one wins and only
            /// one row appears.
            /// </summary>
            void InitializeProperties()
            {
                properties.Clear();
                if (context.ItemsToMove != null)
                {
                    foreach (MigrationItem mi in context.ItemsToMove)
                    {
                        properties[mi.DisplayName] = mi;
                    }
                }
            }

            /// <summary>
            /// Returns value of the property with a given name.
            /// </summary>
            /// <param name="propertyName"></param>
            /// <returns></returns>
            object GetPropertyValue(string propertyName)
            {
                // Reads the edited target folder, not the original Path; unknown names give null.
                MigrationItem mi;
                if (properties.TryGetValue(propertyName, out mi))
                {
                    return mi.NewPath;
                }

                return null;
            }

            /// <summary>
            /// Changes value of the given property.
            /// </summary>
            /// <param name="propertyName"></param>
            /// <param name="value"></param>
            void SetPropertyValue(string propertyName, object value)
            {
                MigrationItem mi;
                if (!properties.TryGetValue(propertyName, out mi))
                {
                    return;
                }

                // A non-string value becomes null. CanContinue then treats it as missing and
                // disables Next.
                mi.NewPath = value as string;

                // Adjust wizard buttons if possible.
                if(Owner != null)
                {
                    // Notifies the page so Next is re-evaluated after every edit.
                    Owner.OnItemChanged(mi);
                }
            }

            #region LocationPropertyDescriptor

            /// <summary>
            /// Custom implementation of PropertyDescriptor.
            /// </summary>
            sealed class LocationPropertyDescriptor : PropertyDescriptor, ISourceObjectProvider
            {
                /// <summary>
                /// Immutable row description. Reads and writes go back through the shim using the
                /// property name, which is the item's DisplayName.
                /// </summary>
                readonly string name;
                readonly string description;
                readonly bool isReadonly;
                readonly Type propertyType;
                readonly UITypeEditor editor;

                public LocationPropertyDescriptor(Type propertyType, string name, string description, UITypeEditor editor, object contextObject)
                    : base(name, null)
                {
                    this.propertyType = propertyType;
                    this.name = name;
                    this.description = description;
                    this.editor = editor;

                    SourceObject = contextObject;
                    // Rows are always editable.
                    isReadonly = false;
                }

                #region PropertyDescriptor members

                public override string Category
                {
                    get
                    {
                        // All rows share one category taken from resources.
                        return AssemblyResources.Resource.NewLocationCategory;
                    }
                }

                public override string Description
                {
                    get
                    {
                        return description;
                    }
                }

                public override string Name
                {
                    get
                    {
                        return name;
                    }
                }

                /// <summary>
                /// Together with the empty ResetValue, reset is unavailable, so a folder can only
                /// be changed through the editor.
                /// </summary>
                public override bool CanResetValue(object component)
                {
                    return false;
                }

                public override Type ComponentType
                {
                    get
                    {
                        return typeof(LocationPropertyShim);
                    }
                }

                public override bool IsReadOnly
                {
                    get
                    {
                        return isReadonly;
                    }
                }

                public override Type PropertyType
                {
                    get
                    {
                        return propertyType;
                    }
                }

                public override void ResetValue(object component)
                {
                }

                public override object GetValue(object component)
                {
                    // Any component other than a LocationPropertyShim reads as null.
                    LocationPropertyShim shim = (component as LocationPropertyShim);
                    if (shim == null)
                    {
                        return null;
                    }

                    return shim.GetPropertyValue(Name);
                }

                public override void SetValue(object component, object value)
                {
                    // Writes to anything other than a LocationPropertyShim are ignored.
                    LocationPropertyShim shim = (component as LocationPropertyShim);
                    if (shim == null)
                    {
                        return;
                    }

                    shim.SetPropertyValue(Name, value);
                }

                public override bool ShouldSerializeValue(object component)
                {
                    // Reports no change from a default value for every row.
                    return false;
                }

                public override object GetEditor(Type editorBaseType)
                {
                    // Returns the shared editor whatever base type is requested.
                    return editor;
                }

                #endregion

                #region ISourceObjectProvider Members

                /// <summary>
                /// Set once from MigrationItem.SourceObject in the constructor.
                /// </summary>
                public object SourceObject 
                {
                    get;
                    private set;
                }

                #endregion
            }

            #endregion
        }

        #endregion
    }
}
