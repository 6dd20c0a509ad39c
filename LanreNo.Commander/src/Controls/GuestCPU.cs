/*
 * Shows a guest's processor settings in a WinForms page and writes edits back to the model.
 * Assigning Model runs Bind. Bind trims the NUMA controls once on hosts without Hyper-V 3 support,
 * fills the controls from model.CPU with trackUpdates off, and enables them only when the model
 * accepts changes. Control events converge on OnSettingsChanged, which copies the current CPU,
 * overwrites it from every control, assigns it back and refreshes the read-only derived boxes.
 * Text boxes pass a Validating handler before their Validated event reaches OnSettingsChanged,
 * while checkboxes and spinners call it directly.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using LanreNo.Commander.AssemblyResources;
using LanreNo.Commander.ManagementObjectModel;
using LanreNo.Diagnostic.ExceptionHandling;

namespace LanreNo.Commander.Controls
{
    /// <summary>
    /// Processor settings page. It binds to GuestDefinition.CPU and writes each validated edit back
    /// as a new CPU object.
    /// </summary>
    internal class GuestCPU : UserControl, ICategoryContent
    {
        public GuestCPU()
        {
            // trackUpdates is still false here, so ValueChanged events raised while designer
            // values are applied are ignored.
            InitializeComponent();

            Bitmap image = Resource.GuestCPU;
            // With no argument, MakeTransparent takes the bitmap's lower-left pixel colour as the
            // transparent colour.
            image.MakeTransparent();
            pbImage.Image = image;

            // Disable every editable control until the model is set
            nupLogicalProcessors.Enabled = false;
            nupMaxCorePerNUMANode.Enabled = false;
            nupMaxNodePerSocket.Enabled = false;
            chbxLimitCPUID.Enabled = false;
            chbxLimitProcessorFeatures.Enabled = false;
            txtVMReserve.Enabled = false;
            txtVMLimit.Enabled = false;
            txtWeight.Enabled = false;

            // Enable the event handlers to track changes to the model
            this.trackUpdates = true;
        }

        public GuestDefinition Model
        {
            get
            {
                return model;
            }
            set
            {
                model = value;
                // Setting Model rebinds every control at once. Handlers can fire before any model
                // is set, which is why OnSettingsChanged checks model for null.
                Bind();
            }
        }

        public object Context { get; set; }

        /// <summary>
        /// This panel is a fixed category; any removal attempt is reported as an error.
        /// </summary>
        public void OnCategoryRemoved()
        {
            ExceptionPolicy.RaiseException(new InvalidOperationException("This content can't be removed"));
        }

        void Bind()
        {
            // All three are read below: CPU supplies the values, and Manager supplies the maximums
            // and the Hyper-V 3 check.
            if (model == null || model.CPU == null || model.Manager == null)
            {
                ExceptionPolicy.RaiseException(new InvalidOperationException("Invalid model"));
            }

            // We need to disable the changes updates to avoid looping when we set the values
            this.trackUpdates = false;
            try
            {
                // Runs before any value is set, so on older hosts the NUMA controls are already
                // out of the page when the rest is filled.
                AdjustLayout();

                bool editing = model.CanAcceptChanges;
                // Maximum is set before Value because the designer default of 4 would otherwise
                // cap a larger stored count. Example: with a host maximum of 8, a stored 6 shows
                // as 6 and a stored 12 shows as 8.
                nupLogicalProcessors.Maximum = model.Manager.MaxVirtualCPUs;
                // NumericUpDown rejects a Value above Maximum, so a stored count larger than the
                // host allows is clamped for display. With updates off, the clamped value reaches
                // the model only after a later edit.
                nupLogicalProcessors.Value = Math.Min(model.CPU.LogicalProcessors, nupLogicalProcessors.Maximum);
                chbxLimitCPUID.Checked = model.CPU.LimitCPUID;
                chbxLimitProcessorFeatures.Checked = model.CPU.LimitProcessorFeatures;
                // Integer division drops the remainder, so a Reservation of 25000 shows "25" and
                // 25999 also shows "25".
                txtVMReserve.Text = Convert.ToString(model.CPU.Reservation / 1000);
                txtWeight.Text = Convert.ToString(model.CPU.Weight);

                InitializeDerivedCPUData();
                if (Utils.SupportHyperV3(Model.Manager))
                {
                    this.nupMaxCorePerNUMANode.Maximum = model.Manager.MaxCorePerNUMANode;
                    // The designer maximum of 64 is replaced by the host limit first, then the
                    // stored value is clamped the same way as the logical processor count.
                    this.nupMaxCorePerNUMANode.Value = Math.Min(model.CPU.MaxCorePerNUMANode, this.nupMaxCorePerNUMANode.Maximum);

                    this.nupMaxNodePerSocket.Maximum = model.Manager.MaxNodePerSocket;
                    this.nupMaxNodePerSocket.Value = Math.Min(model.CPU.MaxNodePerSocket, this.nupMaxNodePerSocket.Maximum);
                }

                // Enable the editable control only when the vm is editable
                nupLogicalProcessors.Enabled = editing;
                nupMaxCorePerNUMANode.Enabled = editing;
                nupMaxNodePerSocket.Enabled = editing;
                chbxLimitCPUID.Enabled = editing;
                chbxLimitProcessorFeatures.Enabled = editing;
                txtVMReserve.Enabled = editing;
                txtVMLimit.Enabled = editing;
                txtWeight.Enabled = editing;
            }
            finally
            {
                // Restored even when binding throws; otherwise every later edit would be silently
                // dropped.
                this.trackUpdates = true;
            }
        }

        void AdjustLayout()
        {
            // The layout is trimmed once per control instance. A later model from a newer host
            // does not bring back controls already removed.
            if (this.layoutFixed || Model == null)
            {
                return;
            }

            if (!Utils.SupportHyperV3(Model.Manager))
            {
                Utils.RemoveControls(
                    this, this.chbxLimitProcessorFeatures,
                    new Control[] { this.lNUMA, this.lMaxCorePerNUMANode, this.nupMaxCorePerNUMANode, this.lMaxNodePerSocket, this.nupMaxNodePerSocket }, null);
            }

            this.layoutFixed = true;
        }

        // Initialize or update the derived object properties (which don't have a corresponding
        // control to be binded to)
        void InitializeDerivedCPUData()
        {
            // Limit is kept in thousandths of a percent, so this is Limit / 1000 with truncation:
            // 45000 shows as 45, 45999 also as 45.
            txtVMLimit.Text = Convert.ToString(model.CPU.Limit * 100 / 100000);
            // Same scaling as the limit, so a LimitOfTotal of 12500 shows 12.
            txtLimitOfTotal.Text = Convert.ToString(model.CPU.LimitOfTotal * 100 / 100000);

            // Reservation is kept in thousandths of a percent too.
            txtReserveOfTotal.Text = Convert.ToString(model.CPU.ReservationOfTotal / 1000);
        }

        // Callback for resource value updates
        void OnSettingsChanged(object sender, EventArgs e)
        {
            // Avoid looping when we are setting the values
            if (!trackUpdates || model == null)
            {
                return;
            }

            try
            {
                // A new CPU is filled from every control and assigned to model.CPU as a whole, so
                // the model gets one replacement per edit rather than field-by-field changes.
                CPU cpu = new CPU(model.CPU);
                // Every control is read on each event, so an edit to one control also writes back
                // the current contents of all the others.
                cpu.LogicalProcessors = (ulong)nupLogicalProcessors.Value;

                // CPU reservation is stored in 1/1000 of percent
                cpu.Reservation = UInt64.Parse(txtVMReserve.Text) * 1000;

                // CPU limit is stored in 1/1000 of percent
                cpu.Limit = UInt64.Parse(txtVMLimit.Text) * 1000;

                // Note that the Parse can throw an OverflowException which we can ignorre here and let
                // it propagate;
                cpu.Weight = UInt32.Parse(txtWeight.Text);

                cpu.LimitCPUID = chbxLimitCPUID.Checked;
                cpu.LimitProcessorFeatures = chbxLimitProcessorFeatures.Checked;
                // On hosts without Hyper-V 3 support these controls are removed and never bound,
                // so their designer value of 1 is what gets written.
                cpu.MaxNodePerSocket = (ulong)nupMaxNodePerSocket.Value;
                cpu.MaxCorePerNUMANode = (ulong)nupMaxCorePerNUMANode.Value;

                // The derived boxes are refreshed only after this assignment, so they read from
                // the new model.CPU.
                model.CPU = cpu;

                InitializeDerivedCPUData();
            }
            catch (Exception ex)
            {
                // Parse failures end up here. They propagate only when the exception policy asks
                // for a rethrow; otherwise the model keeps its previous CPU.
                if (ExceptionPolicy.HandleException(ex))
                {
                    throw;
                }
            }
        }

        // Perform Per-Cent validation
        void ValidatingPerCent(object sender, CancelEventArgs e)
        {
            TextBox box = sender as TextBox;
            if (box == null)
            {
                return;
            }

            int value;
            // int.TryParse accepts a leading minus sign, so the range check is what rejects
            // negatives. Setting Cancel keeps focus in the box and stops Validated, so the model
            // is not updated.
            if (!int.TryParse(box.Text, out value) || value < 0 || value > 100)
            {
                // Example: "40" passes, while "150", "-3" and "4.5" each get the message formatted
                // with the bounds 0 and 100.
                errorProvider.SetError(box, String.Format(Resource.InvalidIntergerFormat, 0, 100));
                e.Cancel = true;
                return;
            }

            // Clearing the error once the value passes removes the icon left by an earlier failed
            // attempt.
            errorProvider.SetError(box, null);
        }

        // Perform validation on Weight
        void OnValidatingWeight(object sender, CancelEventArgs e)
        {
            TextBox box = sender as TextBox;
            if (box == null)
            {
                return;
            }

            int value;
            // Same rule as the percent boxes, with the upper bound at 1000.
            if (!int.TryParse(box.Text, out value) || value < 0 || value > 1000)
            {
                // Example: "1000" passes and "1001" fails. Values that pass fit the UInt32.Parse
                // used in OnSettingsChanged.
                errorProvider.SetError(box, String.Format(Resource.InvalidIntergerFormat, 0, 1000));
                e.Cancel = true;
                return;
            }

            errorProvider.SetError(box, null);
        }

        /// <summary>
        /// Backing field for Model. The handlers read it directly.
        /// </summary>
        ManagementObjectModel.GuestDefinition model;
        /// <summary>
        /// Gate for OnSettingsChanged. It is false during InitializeComponent and for the whole of
        /// Bind, so values set by code are not written back.
        /// </summary>
        bool trackUpdates;
        /// <summary>
        /// Set by AdjustLayout after its first run with a model, so the controls are removed at
        /// most once.
        /// </summary>
        bool layoutFixed;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                // components holds the ErrorProvider created with it in InitializeComponent. The
                // child controls are released by base.Dispose.
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Wires the handlers. The reserve, limit and weight boxes validate before Validated calls
        /// OnSettingsChanged. Checkboxes call it through CheckedChanged and spinners through
        /// ValueChanged. Both "of total" boxes are disabled and have no handlers, because they only
        /// display derived data.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.pbImage = new System.Windows.Forms.PictureBox();
            this.lNumberOfProcessors = new System.Windows.Forms.Label();
            this.chbxLimitCPUID = new System.Windows.Forms.CheckBox();
            this.chbxLimitProcessorFeatures = new System.Windows.Forms.CheckBox();
            this.lVMReserve = new System.Windows.Forms.Label();
            this.txtVMReserve = new System.Windows.Forms.TextBox();
            this.lReserveOfTotal = new System.Windows.Forms.Label();
            this.txtReserveOfTotal = new System.Windows.Forms.TextBox();
            this.lVMLimit = new System.Windows.Forms.Label();
            this.txtVMLimit = new System.Windows.Forms.TextBox();
            this.lLimitOfTotal = new System.Windows.Forms.Label();
            this.txtLimitOfTotal = new System.Windows.Forms.TextBox();
            this.lWeight = new System.Windows.Forms.Label();
            this.lResourceControl = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.errorProvider = new System.Windows.Forms.ErrorProvider(this.components);
            this.txtWeight = new System.Windows.Forms.TextBox();
            this.lNUMA = new System.Windows.Forms.Label();
            this.nupLogicalProcessors = new System.Windows.Forms.NumericUpDown();
            this.nupMaxCorePerNUMANode = new System.Windows.Forms.NumericUpDown();
            this.lMaxCorePerNUMANode = new System.Windows.Forms.Label();
            this.nupMaxNodePerSocket = new System.Windows.Forms.NumericUpDown();
            this.lMaxNodePerSocket = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.pbImage)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.nupLogicalProcessors)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.nupMaxCorePerNUMANode)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.nupMaxNodePerSocket)).BeginInit();
            this.SuspendLayout();
            // 
            // pbImage
            // 
            this.pbImage.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.pbImage.Location = new System.Drawing.Point(351, 3);
            this.pbImage.Margin = new System.Windows.Forms.Padding(0);
            this.pbImage.Name = "pbImage";
            this.pbImage.Size = new System.Drawing.Size(16, 16);
            this.pbImage.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.pbImage.TabIndex = 4;
            this.pbImage.TabStop = false;
            // 
            // lNumberOfProcessors
            // 
            this.lNumberOfProcessors.AutoSize = true;
            this.lNumberOfProcessors.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.lNumberOfProcessors.Location = new System.Drawing.Point(9, 10);
            this.lNumberOfProcessors.Name = "lNumberOfProcessors";
            this.lNumberOfProcessors.Size = new System.Drawing.Size(170, 15);
            this.lNumberOfProcessors.TabIndex = 0;
            this.lNumberOfProcessors.Text = "Number of logical processors:";
            // 
            // chbxLimitCPUID
            // 
            this.chbxLimitCPUID.AutoSize = true;
            this.chbxLimitCPUID.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.chbxLimitCPUID.Location = new System.Drawing.Point(27, 197);
            this.chbxLimitCPUID.Name = "chbxLimitCPUID";
            this.chbxLimitCPUID.Size = new System.Drawing.Size(199, 20);
            this.chbxLimitCPUID.TabIndex = 14;
            this.chbxLimitCPUID.Text = "Run an older operating system";
            this.chbxLimitCPUID.UseVisualStyleBackColor = true;
            this.chbxLimitCPUID.CheckedChanged += new System.EventHandler(this.OnSettingsChanged);
            // 
            // chbxLimitProcessorFeatures
            // 
            this.chbxLimitProcessorFeatures.AutoSize = true;
            this.chbxLimitProcessorFeatures.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.chbxLimitProcessorFeatures.Location = new System.Drawing.Point(27, 217);
            this.chbxLimitProcessorFeatures.Name = "chbxLimitProcessorFeatures";
            this.chbxLimitProcessorFeatures.Size = new System.Drawing.Size(352, 20);
            this.chbxLimitProcessorFeatures.TabIndex = 15;
            this.chbxLimitProcessorFeatures.Text = "Limit processor features (enables to run on a different host)";
            this.chbxLimitProcessorFeatures.UseVisualStyleBackColor = true;
            this.chbxLimitProcessorFeatures.CheckedChanged += new System.EventHandler(this.OnSettingsChanged);
            // 
            // lVMReserve
            // 
            this.lVMReserve.AutoSize = true;
            this.lVMReserve.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.lVMReserve.Location = new System.Drawing.Point(27, 55);
            this.lVMReserve.Name = "lVMReserve";
            this.lVMReserve.Size = new System.Drawing.Size(155, 15);
            this.lVMReserve.TabIndex = 3;
            this.lVMReserve.Text = "Virtual machine reserve, %:";
            // 
            // txtVMReserve
            // 
            this.txtVMReserve.Location = new System.Drawing.Point(250, 53);
            this.txtVMReserve.Name = "txtVMReserve";
            this.txtVMReserve.Size = new System.Drawing.Size(68, 21);
            this.txtVMReserve.TabIndex = 4;
            this.txtVMReserve.Validating += new System.ComponentModel.CancelEventHandler(this.ValidatingPerCent);
            this.txtVMReserve.Validated += new System.EventHandler(this.OnSettingsChanged);
            // 
            // lReserveOfTotal
            // 
            this.lReserveOfTotal.AutoSize = true;
            this.lReserveOfTotal.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.lReserveOfTotal.Location = new System.Drawing.Point(53, 77);
            this.lReserveOfTotal.Name = "lReserveOfTotal";
            this.lReserveOfTotal.Size = new System.Drawing.Size(189, 15);
            this.lReserveOfTotal.TabIndex = 5;
            this.lReserveOfTotal.Text = "Percent of total system resources:";
            // 
            // txtReserveOfTotal
            // 
            this.txtReserveOfTotal.Enabled = false;
            this.txtReserveOfTotal.Location = new System.Drawing.Point(250, 75);
            this.txtReserveOfTotal.Name = "txtReserveOfTotal";
            this.txtReserveOfTotal.Size = new System.Drawing.Size(68, 21);
            this.txtReserveOfTotal.TabIndex = 6;
            // 
            // lVMLimit
            // 
            this.lVMLimit.AutoSize = true;
            this.lVMLimit.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.lVMLimit.Location = new System.Drawing.Point(27, 104);
            this.lVMLimit.Name = "lVMLimit";
            this.lVMLimit.Size = new System.Drawing.Size(138, 15);
            this.lVMLimit.TabIndex = 7;
            this.lVMLimit.Text = "Virtual machine limit, %:";
            // 
            // txtVMLimit
            // 
            this.txtVMLimit.Location = new System.Drawing.Point(250, 102);
            this.txtVMLimit.Name = "txtVMLimit";
            this.txtVMLimit.Size = new System.Drawing.Size(68, 21);
            this.txtVMLimit.TabIndex = 8;
            this.txtVMLimit.Validating += new System.ComponentModel.CancelEventHandler(this.ValidatingPerCent);
            this.txtVMLimit.Validated += new System.EventHandler(this.OnSettingsChanged);
            // 
            // lLimitOfTotal
            // 
            this.lLimitOfTotal.AutoSize = true;
            this.lLimitOfTotal.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.lLimitOfTotal.Location = new System.Drawing.Point(53, 126);
            this.lLimitOfTotal.Name = "lLimitOfTotal";
            this.lLimitOfTotal.Size = new System.Drawing.Size(189, 15);
            this.lLimitOfTotal.TabIndex = 9;
            this.lLimitOfTotal.Text = "Percent of total system resources:";
            // 
            // txtLimitOfTotal
            // 
            this.txtLimitOfTotal.Enabled = false;
            this.txtLimitOfTotal.Location = new System.Drawing.Point(250, 124);
            this.txtLimitOfTotal.Name = "txtLimitOfTotal";
            this.txtLimitOfTotal.Size = new System.Drawing.Size(68, 21);
            this.txtLimitOfTotal.TabIndex = 10;
            // 
            // lWeight
            // 
            this.lWeight.AutoSize = true;
            this.lWeight.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.lWeight.Location = new System.Drawing.Point(27, 153);
            this.lWeight.Name = "lWeight";
            this.lWeight.Size = new System.Drawing.Size(93, 15);
            this.lWeight.TabIndex = 11;
            this.lWeight.Text = "Relative weight:";
            // 
            // lResourceControl
            // 
            this.lResourceControl.AutoSize = true;
            this.lResourceControl.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.lResourceControl.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.2F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lResourceControl.Location = new System.Drawing.Point(9, 37);
            this.lResourceControl.Name = "lResourceControl";
            this.lResourceControl.Size = new System.Drawing.Size(118, 15);
            this.lResourceControl.TabIndex = 2;
            this.lResourceControl.Text = "Resource Control";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.2F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(9, 179);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(158, 15);
            this.label1.TabIndex = 13;
            this.label1.Text = "Processor Compatibility";
            // 
            // errorProvider
            // 
            this.errorProvider.ContainerControl = this;
            // 
            // txtWeight
            // 
            this.txtWeight.Location = new System.Drawing.Point(250, 151);
            this.txtWeight.Name = "txtWeight";
            this.txtWeight.Size = new System.Drawing.Size(68, 21);
            this.txtWeight.TabIndex = 12;
            this.txtWeight.Validating += new System.ComponentModel.CancelEventHandler(this.OnValidatingWeight);
            this.txtWeight.Validated += new System.EventHandler(this.OnSettingsChanged);
            // 
            // lNUMA
            // 
            this.lNUMA.AutoSize = true;
            this.lNUMA.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.lNUMA.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.2F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lNUMA.Location = new System.Drawing.Point(9, 247);
            this.lNUMA.Name = "lNUMA";
            this.lNUMA.Size = new System.Drawing.Size(47, 15);
            this.lNUMA.TabIndex = 16;
            this.lNUMA.Text = "NUMA";
            // 
            // nupLogicalProcessors
            // 
            this.nupLogicalProcessors.Location = new System.Drawing.Point(186, 7);
            this.nupLogicalProcessors.Maximum = new decimal(new int[] { 4, 0, 0, 0 });
            this.nupLogicalProcessors.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.nupLogicalProcessors.Name = "nupLogicalProcessors";
            this.nupLogicalProcessors.Size = new System.Drawing.Size(56, 21);
            this.nupLogicalProcessors.TabIndex = 1;
            this.nupLogicalProcessors.Value = new decimal(new int[] { 1, 0, 0, 0 });
            this.nupLogicalProcessors.ValueChanged += new System.EventHandler(this.OnSettingsChanged);
            // 
            // nupMaxCorePerNUMANode
            // 
            this.nupMaxCorePerNUMANode.Location = new System.Drawing.Point(186, 262);
            this.nupMaxCorePerNUMANode.Maximum = new decimal(new int[] { 64, 0, 0, 0 });
            this.nupMaxCorePerNUMANode.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.nupMaxCorePerNUMANode.Name = "nupMaxCorePerNUMANode";
            this.nupMaxCorePerNUMANode.Size = new System.Drawing.Size(56, 21);
            this.nupMaxCorePerNUMANode.TabIndex = 18;
            this.nupMaxCorePerNUMANode.Value = new decimal(new int[] { 1, 0, 0, 0 });
            this.nupMaxCorePerNUMANode.ValueChanged += new System.EventHandler(this.OnSettingsChanged);
            // 
            // lMaxCorePerNUMANode
            // 
            this.lMaxCorePerNUMANode.AutoSize = true;
            this.lMaxCorePerNUMANode.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.lMaxCorePerNUMANode.Location = new System.Drawing.Point(27, 265);
            this.lMaxCorePerNUMANode.Name = "lMaxCorePerNUMANode";
            this.lMaxCorePerNUMANode.Size = new System.Drawing.Size(152, 15);
            this.lMaxCorePerNUMANode.TabIndex = 17;
            this.lMaxCorePerNUMANode.Text = "Max core per NUMA node:";
            // 
            // nupMaxNodePerSocket
            // 
            this.nupMaxNodePerSocket.Location = new System.Drawing.Point(186, 286);
            this.nupMaxNodePerSocket.Maximum = new decimal(new int[] { 64, 0, 0, 0 });
            this.nupMaxNodePerSocket.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.nupMaxNodePerSocket.Name = "nupMaxNodePerSocket";
            this.nupMaxNodePerSocket.Size = new System.Drawing.Size(56, 21);
            this.nupMaxNodePerSocket.TabIndex = 20;
            this.nupMaxNodePerSocket.Value = new decimal(new int[] { 1, 0, 0, 0 });
            this.nupMaxNodePerSocket.ValueChanged += new System.EventHandler(this.OnSettingsChanged);
            // 
            // lMaxNodePerSocket
            // 
            this.lMaxNodePerSocket.AutoSize = true;
            this.lMaxNodePerSocket.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.lMaxNodePerSocket.Location = new System.Drawing.Point(27, 289);
            this.lMaxNodePerSocket.Name = "lMaxNodePerSocket";
            this.lMaxNodePerSocket.Size = new System.Drawing.Size(124, 15);
            this.lMaxNodePerSocket.TabIndex = 19;
            this.lMaxNodePerSocket.Text = "Max node per socket:";
            // 
            // GuestCPU
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.ControlLight;
            this.Controls.Add(this.nupMaxNodePerSocket);
            this.Controls.Add(this.lMaxNodePerSocket);
            this.Controls.Add(this.nupMaxCorePerNUMANode);
            this.Controls.Add(this.lMaxCorePerNUMANode);
            this.Controls.Add(this.nupLogicalProcessors);
            this.Controls.Add(this.lNUMA);
            this.Controls.Add(this.txtWeight);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.lResourceControl);
            this.Controls.Add(this.chbxLimitProcessorFeatures);
            this.Controls.Add(this.chbxLimitCPUID);
            this.Controls.Add(this.lWeight);
            this.Controls.Add(this.txtLimitOfTotal);
            this.Controls.Add(this.lLimitOfTotal);
            this.Controls.Add(this.txtVMLimit);
            this.Controls.Add(this.lVMLimit);
            this.Controls.Add(this.txtReserveOfTotal);
            this.Controls.Add(this.lReserveOfTotal);
            this.Controls.Add(this.txtVMReserve);
            this.Controls.Add(this.lVMReserve);
            this.Controls.Add(this.lNumberOfProcessors);
            this.Controls.Add(this.pbImage);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.2F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Margin = new System.Windows.Forms.Padding(0);
            this.MinimumSize = new System.Drawing.Size(370, 0);
            this.Name = "GuestCPU";
            this.Size = new System.Drawing.Size(370, 317);
            ((System.ComponentModel.ISupportInitialize)(this.pbImage)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.nupLogicalProcessors)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.nupMaxCorePerNUMANode)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.nupMaxNodePerSocket)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        /// <summary>
        /// Container passed to the ErrorProvider constructor and released in Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.PictureBox pbImage;
        private System.Windows.Forms.Label lNumberOfProcessors;
        private System.Windows.Forms.CheckBox chbxLimitCPUID;
        private System.Windows.Forms.CheckBox chbxLimitProcessorFeatures;
        private System.Windows.Forms.Label lVMReserve;
        private System.Windows.Forms.TextBox txtVMReserve;
        private System.Windows.Forms.Label lReserveOfTotal;
        private System.Windows.Forms.TextBox txtReserveOfTotal;
        private System.Windows.Forms.Label lVMLimit;
        private System.Windows.Forms.TextBox txtVMLimit;
        private System.Windows.Forms.Label lLimitOfTotal;
        private System.Windows.Forms.TextBox txtLimitOfTotal;
        private System.Windows.Forms.Label lWeight;
        private System.Windows.Forms.Label lResourceControl;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ErrorProvider errorProvider;
        private System.Windows.Forms.TextBox txtWeight;
        private System.Windows.Forms.Label lNUMA;
        /// <summary>
        /// Its designer Maximum of 4 is replaced by the host limit each time Bind runs.
        /// </summary>
        private System.Windows.Forms.NumericUpDown nupLogicalProcessors;
        private System.Windows.Forms.NumericUpDown nupMaxNodePerSocket;
        private System.Windows.Forms.Label lMaxNodePerSocket;
        private System.Windows.Forms.NumericUpDown nupMaxCorePerNUMANode;
        private System.Windows.Forms.Label lMaxCorePerNUMANode;
    }
}
