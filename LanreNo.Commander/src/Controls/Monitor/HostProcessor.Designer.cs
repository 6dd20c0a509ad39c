namespace LanreNo.Commander.Controls.Monitor
{
    partial class HostProcessor
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.PictureBox pbImage;
        private LanreNo.Commander.Controls.Monitor.OneIndicatorChart chLogicalProcessor;
        private System.Windows.Forms.TableLayoutPanel chartContainer;
        private LanreNo.Commander.Controls.Monitor.OneIndicatorChart chVirtualProcessor;
        private System.Windows.Forms.Label lLogicalProcessorUtilization;
        private System.Windows.Forms.Label lVirtualProcessorUtilization;
        private ExtendedListView lvProcessors;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.pbImage = new System.Windows.Forms.PictureBox();
            this.chLogicalProcessor = new LanreNo.Commander.Controls.Monitor.OneIndicatorChart();
            this.chartContainer = new System.Windows.Forms.TableLayoutPanel();
            this.chVirtualProcessor = new LanreNo.Commander.Controls.Monitor.OneIndicatorChart();
            this.lLogicalProcessorUtilization = new System.Windows.Forms.Label();
            this.lVirtualProcessorUtilization = new System.Windows.Forms.Label();
            this.lvProcessors = new LanreNo.Commander.Controls.ExtendedListView();
            ((System.ComponentModel.ISupportInitialize)(this.pbImage)).BeginInit();
            this.chartContainer.SuspendLayout();
            this.SuspendLayout();
            // 
            // pbImage
            // 
            this.pbImage.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.pbImage.Location = new System.Drawing.Point(251, 3);
            this.pbImage.Margin = new System.Windows.Forms.Padding(0);
            this.pbImage.Name = "pbImage";
            this.pbImage.Size = new System.Drawing.Size(16, 16);
            this.pbImage.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.pbImage.TabIndex = 4;
            this.pbImage.TabStop = false;
            // 
            // chLogicalProcessor
            // 
            this.chLogicalProcessor.Dock = System.Windows.Forms.DockStyle.Fill;
            this.chLogicalProcessor.Location = new System.Drawing.Point(0, 0);
            this.chLogicalProcessor.Margin = new System.Windows.Forms.Padding(0, 0, 3, 0);
            this.chLogicalProcessor.Name = "chLogicalProcessor";
            this.chLogicalProcessor.Size = new System.Drawing.Size(118, 44);
            this.chLogicalProcessor.TabIndex = 0;
            // 
            // chartContainer
            // 
            this.chartContainer.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.chartContainer.ColumnCount = 2;
            this.chartContainer.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.chartContainer.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.chartContainer.Controls.Add(this.chLogicalProcessor, 0, 0);
            this.chartContainer.Controls.Add(this.chVirtualProcessor, 1, 0);
            this.chartContainer.Controls.Add(this.lLogicalProcessorUtilization, 0, 1);
            this.chartContainer.Controls.Add(this.lVirtualProcessorUtilization, 1, 1);
            this.chartContainer.Location = new System.Drawing.Point(5, 5);
            this.chartContainer.Margin = new System.Windows.Forms.Padding(0);
            this.chartContainer.Name = "chartContainer";
            this.chartContainer.RowCount = 2;
            this.chartContainer.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 44F));
            this.chartContainer.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.chartContainer.Size = new System.Drawing.Size(242, 61);
            this.chartContainer.TabIndex = 9;
            // 
            // chVirtualProcessor
            // 
            this.chVirtualProcessor.Dock = System.Windows.Forms.DockStyle.Fill;
            this.chVirtualProcessor.Location = new System.Drawing.Point(121, 0);
            this.chVirtualProcessor.Margin = new System.Windows.Forms.Padding(0, 0, 3, 0);
            this.chVirtualProcessor.Name = "chVirtualProcessor";
            this.chVirtualProcessor.Size = new System.Drawing.Size(118, 44);
            this.chVirtualProcessor.TabIndex = 1;
            // 
            // lLogicalProcessorUtilization
            // 
            this.lLogicalProcessorUtilization.AutoSize = true;
            this.lLogicalProcessorUtilization.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.lLogicalProcessorUtilization.Font = new System.Drawing.Font("Microsoft Sans Serif", 6F);
            this.lLogicalProcessorUtilization.Location = new System.Drawing.Point(3, 44);
            this.lLogicalProcessorUtilization.Name = "lLogicalProcessorUtilization";
            this.lLogicalProcessorUtilization.Size = new System.Drawing.Size(89, 13);
            this.lLogicalProcessorUtilization.TabIndex = 2;
            this.lLogicalProcessorUtilization.Text = "Logical Processor";
            this.lLogicalProcessorUtilization.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lVirtualProcessorUtilization
            // 
            this.lVirtualProcessorUtilization.AutoSize = true;
            this.lVirtualProcessorUtilization.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.lVirtualProcessorUtilization.Font = new System.Drawing.Font("Microsoft Sans Serif", 6F);
            this.lVirtualProcessorUtilization.Location = new System.Drawing.Point(124, 44);
            this.lVirtualProcessorUtilization.Name = "lVirtualProcessorUtilization";
            this.lVirtualProcessorUtilization.Size = new System.Drawing.Size(85, 13);
            this.lVirtualProcessorUtilization.TabIndex = 3;
            this.lVirtualProcessorUtilization.Text = "Virtual Processor";
            this.lVirtualProcessorUtilization.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lvProcessors
            // 
            this.lvProcessors.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.lvProcessors.EmptyText = null;
            this.lvProcessors.Font = new System.Drawing.Font("Microsoft Sans Serif", 6F);
            this.lvProcessors.FullRowSelect = true;
            this.lvProcessors.GridLines = true;
            this.lvProcessors.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.lvProcessors.Location = new System.Drawing.Point(5, 70);
            this.lvProcessors.MultiSelect = false;
            this.lvProcessors.Name = "lvProcessors";
            this.lvProcessors.Size = new System.Drawing.Size(260, 67);
            this.lvProcessors.TabIndex = 0;
            this.lvProcessors.UseCompatibleStateImageBehavior = false;
            this.lvProcessors.UseDefaultTextFont = true;
            this.lvProcessors.View = System.Windows.Forms.View.Details;
            // 
            // HostProcessor
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.ControlLight;
            this.Controls.Add(this.chartContainer);
            this.Controls.Add(this.lvProcessors);
            this.Controls.Add(this.pbImage);
            this.Margin = new System.Windows.Forms.Padding(0);
            this.MinimumSize = new System.Drawing.Size(270, 141);
            this.Name = "HostProcessor";
            this.Size = new System.Drawing.Size(270, 141);
            ((System.ComponentModel.ISupportInitialize)(this.pbImage)).EndInit();
            this.chartContainer.ResumeLayout(false);
            this.chartContainer.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
