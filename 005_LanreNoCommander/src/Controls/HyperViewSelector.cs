using System.Drawing;
using System.Windows.Forms;
using LanreNo.Commander.ManagementObjectModel;
using LanreNo.Commander.Views;

namespace LanreNo.Commander.Controls
{
    /// <summary>
    /// Source page for Hyper-V: the host's virtual machines in the pane and the chosen machine's
    /// settings in the other pane.
    /// </summary>
    internal sealed class HyperViewSelector : ViewSelector
    {
        private readonly Label lTitle;

        public HyperViewSelector()
        {
            this.lTitle = new Label { Location = new Point(8, 9), Size = new Size(240, 48) };
            this.Controls.Add(this.lTitle);
            this.Controls.Add(new Label { Location = new Point(8, 207), AutoSize = true, Text = "Click 'Select' button to display this view." });
            this.BackColor = SystemColors.Window;
        }

        protected override void OnLoad(System.EventArgs e)
        {
            base.OnLoad(e);
            this.lTitle.Text = string.Format("Display and control the virtual machines on {0}.", this.Target);
        }

        public override bool ValidateSettings()
        {
            return this.OpenViews(typeof(HyperVGuestsView), new ViewInitializationContext { Target = this.Target, Manager = this.Context as HyperVManager }, typeof(GuestDefinitionView));
        }
    }
}
