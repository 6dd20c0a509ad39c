using System.Drawing;
using System.Windows.Forms;
using LanreNo.Commander.ManagementObjectModel;
using LanreNo.Commander.Views;

namespace LanreNo.Commander.Controls
{
    /// <summary>
    /// Source page for Hyper-V: the virtual machines of the host named on the page (the main
    /// window's host by default) in the pane and the chosen machine's settings in the other pane.
    /// </summary>
    internal sealed class HyperViewSelector : ViewSelector
    {
        private readonly TextBox txtComputer;

        public HyperViewSelector()
        {
            this.Controls.Add(new Label { Location = new Point(8, 9), Size = new Size(240, 40), Text = "Display and control the virtual machines of a Hyper-V host." });
            this.Controls.Add(new Label { Location = new Point(8, 64), AutoSize = true, Text = "Computer:" });
            this.txtComputer = new TextBox { Location = new Point(8, 84), Width = 230, Name = "txtComputer" };
            this.Controls.Add(this.txtComputer);
            this.Controls.Add(new Label { Location = new Point(8, 207), AutoSize = true, Text = "Click 'Select' button to display this view." });
            this.BackColor = SystemColors.Window;
        }

        protected override void OnLoad(System.EventArgs e)
        {
            base.OnLoad(e);
            this.txtComputer.Text = this.Target;
        }

        public override bool ValidateSettings()
        {
            string computer = this.txtComputer.Text.Trim();
            // The main window's connection serves for its host; the view connects to another
            // host itself.
            var manager = this.Context as HyperVManager;
            return this.OpenViews(typeof(HyperVGuestsView), new ViewInitializationContext { Target = computer, Manager = computer == this.Target ? manager : null }, typeof(GuestDefinitionView));
        }
    }
}
