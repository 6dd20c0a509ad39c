namespace LanreNo.Commander.Controls
{
    partial class GuestReplicationHealth
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.pbImage = new System.Windows.Forms.PictureBox();
            this.dataPanel = new System.Windows.Forms.TableLayoutPanel();
            this.lReplicationHealth = new System.Windows.Forms.Label();
            this.lLastTestFailover = new System.Windows.Forms.Label();
            this.lLastTestFailoverData = new System.Windows.Forms.Label();
            this.lLastTimeSync = new System.Windows.Forms.Label();
            this.lLastTimeSyncData = new System.Windows.Forms.Label();
            this.lTypeData = new System.Windows.Forms.Label();
            this.lType = new System.Windows.Forms.Label();
            this.lState = new System.Windows.Forms.Label();
            this.lStateData = new System.Windows.Forms.Label();
            this.lServer = new System.Windows.Forms.Label();
            this.lServerData = new System.Windows.Forms.Label();
            this.panelStatus = new System.Windows.Forms.Panel();
            this.pbxHealth = new System.Windows.Forms.PictureBox();
            this.lReplicationHealthData = new System.Windows.Forms.Label();
            this.lCounters = new System.Windows.Forms.Label();
            this.butReset = new System.Windows.Forms.Button();
            this.lvCounters = new LanreNo.Commander.Controls.ExtendedListView();
            ((System.ComponentModel.ISupportInitialize)(this.pbImage)).BeginInit();
            this.dataPanel.SuspendLayout();
            this.panelStatus.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pbxHealth)).BeginInit();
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
            this.pbImage.TabIndex = 3;
            this.pbImage.TabStop = false;
            // 
            // dataPanel
            // 
            this.dataPanel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.dataPanel.ColumnCount = 2;
            this.dataPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 130F));
            this.dataPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.dataPanel.Controls.Add(this.lReplicationHealth, 0, 5);
            this.dataPanel.Controls.Add(this.lLastTestFailover, 0, 4);
            this.dataPanel.Controls.Add(this.lLastTestFailoverData, 1, 4);
            this.dataPanel.Controls.Add(this.lLastTimeSync, 0, 3);
            this.dataPanel.Controls.Add(this.lLastTimeSyncData, 1, 3);
            this.dataPanel.Controls.Add(this.lTypeData, 1, 0);
            this.dataPanel.Controls.Add(this.lType, 0, 0);
            this.dataPanel.Controls.Add(this.lState, 0, 1);
            this.dataPanel.Controls.Add(this.lStateData, 1, 1);
            this.dataPanel.Controls.Add(this.lServer, 0, 2);
            this.dataPanel.Controls.Add(this.lServerData, 1, 2);
            this.dataPanel.Controls.Add(this.panelStatus, 1, 5);
            this.dataPanel.Location = new System.Drawing.Point(9, 10);
            this.dataPanel.Margin = new System.Windows.Forms.Padding(0);
            this.dataPanel.Name = "dataPanel";
            this.dataPanel.RowCount = 6;
            this.dataPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 16.66667F));
            this.dataPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 16.66667F));
            this.dataPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 16.66667F));
            this.dataPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 16.66667F));
            this.dataPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 16.66667F));
            this.dataPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 16.66667F));
            this.dataPanel.Size = new System.Drawing.Size(334, 120);
            this.dataPanel.TabIndex = 0;
            // 
            // lReplicationHealth
            // 
            this.lReplicationHealth.AutoSize = true;
            this.lReplicationHealth.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lReplicationHealth.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.lReplicationHealth.Location = new System.Drawing.Point(0, 95);
            this.lReplicationHealth.Margin = new System.Windows.Forms.Padding(0, 0, 3, 0);
            this.lReplicationHealth.Name = "lReplicationHealth";
            this.lReplicationHealth.Size = new System.Drawing.Size(127, 25);
            this.lReplicationHealth.TabIndex = 10;
            this.lReplicationHealth.Text = "ReplicationHealth:";
            this.lReplicationHealth.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lLastTestFailover
            // 
            this.lLastTestFailover.AutoSize = true;
            this.lLastTestFailover.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lLastTestFailover.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.lLastTestFailover.Location = new System.Drawing.Point(0, 76);
            this.lLastTestFailover.Margin = new System.Windows.Forms.Padding(0, 0, 3, 0);
            this.lLastTestFailover.Name = "lLastTestFailover";
            this.lLastTestFailover.Size = new System.Drawing.Size(127, 19);
            this.lLastTestFailover.TabIndex = 8;
            this.lLastTestFailover.Text = "Last test failover:";
            this.lLastTestFailover.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lLastTestFailoverData
            // 
            this.lLastTestFailoverData.AutoEllipsis = true;
            this.lLastTestFailoverData.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lLastTestFailoverData.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.lLastTestFailoverData.Location = new System.Drawing.Point(133, 76);
            this.lLastTestFailoverData.Name = "lLastTestFailoverData";
            this.lLastTestFailoverData.Size = new System.Drawing.Size(198, 19);
            this.lLastTestFailoverData.TabIndex = 9;
            this.lLastTestFailoverData.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lLastTimeSync
            // 
            this.lLastTimeSync.AutoSize = true;
            this.lLastTimeSync.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lLastTimeSync.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.lLastTimeSync.Location = new System.Drawing.Point(0, 57);
            this.lLastTimeSync.Margin = new System.Windows.Forms.Padding(0, 0, 3, 0);
            this.lLastTimeSync.Name = "lLastTimeSync";
            this.lLastTimeSync.Size = new System.Drawing.Size(127, 19);
            this.lLastTimeSync.TabIndex = 6;
            this.lLastTimeSync.Text = "Time of last sync:";
            this.lLastTimeSync.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lLastTimeSyncData
            // 
            this.lLastTimeSyncData.AutoEllipsis = true;
            this.lLastTimeSyncData.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lLastTimeSyncData.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.lLastTimeSyncData.Location = new System.Drawing.Point(133, 57);
            this.lLastTimeSyncData.Margin = new System.Windows.Forms.Padding(3, 0, 0, 0);
            this.lLastTimeSyncData.Name = "lLastTimeSyncData";
            this.lLastTimeSyncData.Size = new System.Drawing.Size(201, 19);
            this.lLastTimeSyncData.TabIndex = 7;
            this.lLastTimeSyncData.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lTypeData
            // 
            this.lTypeData.AutoEllipsis = true;
            this.lTypeData.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lTypeData.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.lTypeData.Location = new System.Drawing.Point(133, 0);
            this.lTypeData.Name = "lTypeData";
            this.lTypeData.Size = new System.Drawing.Size(198, 19);
            this.lTypeData.TabIndex = 1;
            this.lTypeData.Text = "Loading data...";
            this.lTypeData.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lType
            // 
            this.lType.AutoSize = true;
            this.lType.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lType.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.lType.Location = new System.Drawing.Point(0, 0);
            this.lType.Margin = new System.Windows.Forms.Padding(0, 0, 3, 0);
            this.lType.Name = "lType";
            this.lType.Size = new System.Drawing.Size(127, 19);
            this.lType.TabIndex = 0;
            this.lType.Text = "Type:";
            this.lType.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lState
            // 
            this.lState.AutoSize = true;
            this.lState.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lState.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.lState.Location = new System.Drawing.Point(0, 19);
            this.lState.Margin = new System.Windows.Forms.Padding(0, 0, 3, 0);
            this.lState.Name = "lState";
            this.lState.Size = new System.Drawing.Size(127, 19);
            this.lState.TabIndex = 2;
            this.lState.Text = "State:";
            this.lState.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lStateData
            // 
            this.lStateData.AutoEllipsis = true;
            this.lStateData.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lStateData.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.lStateData.Location = new System.Drawing.Point(133, 19);
            this.lStateData.Name = "lStateData";
            this.lStateData.Size = new System.Drawing.Size(198, 19);
            this.lStateData.TabIndex = 3;
            this.lStateData.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lServer
            // 
            this.lServer.AutoSize = true;
            this.lServer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lServer.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.lServer.Location = new System.Drawing.Point(0, 38);
            this.lServer.Margin = new System.Windows.Forms.Padding(0, 0, 3, 0);
            this.lServer.Name = "lServer";
            this.lServer.Size = new System.Drawing.Size(127, 19);
            this.lServer.TabIndex = 4;
            this.lServer.Text = "Primary server:";
            this.lServer.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lServerData
            // 
            this.lServerData.AutoEllipsis = true;
            this.lServerData.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lServerData.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.lServerData.Location = new System.Drawing.Point(133, 38);
            this.lServerData.Name = "lServerData";
            this.lServerData.Size = new System.Drawing.Size(198, 19);
            this.lServerData.TabIndex = 5;
            this.lServerData.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // panelStatus
            // 
            this.panelStatus.Controls.Add(this.pbxHealth);
            this.panelStatus.Controls.Add(this.lReplicationHealthData);
            this.panelStatus.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelStatus.Location = new System.Drawing.Point(130, 95);
            this.panelStatus.Margin = new System.Windows.Forms.Padding(0);
            this.panelStatus.Name = "panelStatus";
            this.panelStatus.Size = new System.Drawing.Size(204, 25);
            this.panelStatus.TabIndex = 11;
            // 
            // pbxHealth
            // 
            this.pbxHealth.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.pbxHealth.Location = new System.Drawing.Point(2, 4);
            this.pbxHealth.Margin = new System.Windows.Forms.Padding(0);
            this.pbxHealth.Name = "pbxHealth";
            this.pbxHealth.Size = new System.Drawing.Size(16, 16);
            this.pbxHealth.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.pbxHealth.TabIndex = 4;
            this.pbxHealth.TabStop = false;
            // 
            // lReplicationHealthData
            // 
            this.lReplicationHealthData.AutoEllipsis = true;
            this.lReplicationHealthData.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.lReplicationHealthData.Location = new System.Drawing.Point(25, 0);
            this.lReplicationHealthData.Name = "lReplicationHealthData";
            this.lReplicationHealthData.Size = new System.Drawing.Size(179, 25);
            this.lReplicationHealthData.TabIndex = 0;
            this.lReplicationHealthData.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lCounters
            // 
            this.lCounters.AutoSize = true;
            this.lCounters.Location = new System.Drawing.Point(9, 140);
            this.lCounters.Name = "lCounters";
            this.lCounters.Size = new System.Drawing.Size(124, 15);
            this.lCounters.TabIndex = 0;
            this.lCounters.Text = "Replication Counters:";
            // 
            // butReset
            // 
            this.butReset.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.butReset.FlatAppearance.BorderSize = 0;
            this.butReset.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.butReset.Location = new System.Drawing.Point(326, 133);
            this.butReset.Name = "butReset";
            this.butReset.Size = new System.Drawing.Size(22, 22);
            this.butReset.TabIndex = 1;
            this.butReset.UseVisualStyleBackColor = true;
            this.butReset.Click += new System.EventHandler(this.OnResetStatistics);
            this.butReset.MouseEnter += new System.EventHandler(this.OnResetButtonMouseEnter);
            this.butReset.MouseLeave += new System.EventHandler(this.OnResetButtonMouseLeave);
            // 
            // lvCounters
            // 
            this.lvCounters.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lvCounters.EmptyText = null;
            this.lvCounters.FullRowSelect = true;
            this.lvCounters.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.lvCounters.LabelWrap = false;
            this.lvCounters.Location = new System.Drawing.Point(9, 158);
            this.lvCounters.MultiSelect = false;
            this.lvCounters.Name = "lvCounters";
            this.lvCounters.ShowGroups = false;
            this.lvCounters.ShowItemToolTips = true;
            this.lvCounters.Size = new System.Drawing.Size(339, 74);
            this.lvCounters.TabIndex = 2;
            this.lvCounters.UseCompatibleStateImageBehavior = false;
            this.lvCounters.UseDefaultTextFont = false;
            this.lvCounters.View = System.Windows.Forms.View.Details;
            // 
            // GuestReplicationHealth
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.ControlLight;
            this.Controls.Add(this.butReset);
            this.Controls.Add(this.lCounters);
            this.Controls.Add(this.lvCounters);
            this.Controls.Add(this.dataPanel);
            this.Controls.Add(this.pbImage);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.2F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.MinimumSize = new System.Drawing.Size(370, 0);
            this.Name = "GuestReplicationHealth";
            this.Size = new System.Drawing.Size(370, 242);
            ((System.ComponentModel.ISupportInitialize)(this.pbImage)).EndInit();
            this.dataPanel.ResumeLayout(false);
            this.dataPanel.PerformLayout();
            this.panelStatus.ResumeLayout(false);
            this.panelStatus.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pbxHealth)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.PictureBox pbImage;
        private System.Windows.Forms.TableLayoutPanel dataPanel;
        private System.Windows.Forms.Label lTypeData;
        private System.Windows.Forms.Label lType;
        private System.Windows.Forms.Label lState;
        private System.Windows.Forms.Label lStateData;
        private System.Windows.Forms.Label lServer;
        private System.Windows.Forms.Label lServerData;
        private System.Windows.Forms.Label lLastTimeSync;
        private System.Windows.Forms.Label lLastTimeSyncData;
        private System.Windows.Forms.Label lLastTestFailover;
        private System.Windows.Forms.Label lLastTestFailoverData;
        private System.Windows.Forms.Label lReplicationHealth;
        private System.Windows.Forms.Panel panelStatus;
        private System.Windows.Forms.Label lReplicationHealthData;
        private ExtendedListView lvCounters;
        private System.Windows.Forms.PictureBox pbxHealth;
        private System.Windows.Forms.Label lCounters;
        private System.Windows.Forms.Button butReset;
    }
}
