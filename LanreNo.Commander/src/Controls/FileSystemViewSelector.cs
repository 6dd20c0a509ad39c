using System.Drawing;
using System.Windows.Forms;
using LanreNo.Commander.ManagementObjectModel;
using LanreNo.Commander.Views;

namespace LanreNo.Commander.Controls
{
    /// <summary>
    /// Source page for the file system: the files of the computer named on the page (the
    /// Hyper-V host by default) in the pane; the other pane keeps its view.
    /// </summary>
    internal sealed class FileSystemViewSelector : ViewSelector
    {
        private readonly TextBox txtComputer;

        public FileSystemViewSelector()
        {
            this.Controls.Add(new Label { Location = new Point(8, 9), Size = new Size(240, 40), Text = "Display the drives, folders and files of a computer." });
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
            // The Hyper-V host's own connection options serve for the host; another computer is
            // reached as the current user.
            var manager = this.Context as HyperVManager;
            return this.OpenViews(typeof(FileSystemView), new ViewInitializationContext { Target = computer, Manager = computer == this.Target ? manager : null }, null);
        }
    }
}
