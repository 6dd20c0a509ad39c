using System.Drawing;
using System.Windows.Forms;

namespace LanreNo.Commander.Controls
{
    /// <summary>
    /// A list that shows a text while it has no items, and may keep the default font whatever
    /// font it is given.
    /// </summary>
    internal class ExtendedListView : ListView
    {
        private const int WM_PAINT = 0x000F;

        private bool useDefaultTextFont;

        /// <summary>
        /// The text shown in the middle of the list while it has no items; none when null.
        /// </summary>
        public string EmptyText { get; set; }

        /// <summary>
        /// When true, the list shows its text in the default font rather than its own Font.
        /// </summary>
        public bool UseDefaultTextFont
        {
            get
            {
                return this.useDefaultTextFont;
            }
            set
            {
                this.useDefaultTextFont = value;
                this.Font = value ? Control.DefaultFont : this.Font;
            }
        }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (m.Msg == WM_PAINT && this.Items.Count == 0 && !string.IsNullOrEmpty(this.EmptyText))
            {
                using (Graphics graphics = this.CreateGraphics())
                {
                    TextRenderer.DrawText(graphics, this.EmptyText, this.Font, this.ClientRectangle, SystemColors.GrayText,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
                }
            }
        }
    }
}
