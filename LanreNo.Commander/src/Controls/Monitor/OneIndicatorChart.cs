using System;
using System.Drawing;
using System.Windows.Forms;
using LanreNo.Commander.Extendibility.Monitor;

namespace LanreNo.Commander.Controls.Monitor
{
    /// <summary>
    /// Charts one indicator's history: the width is the whole period up to the history's end,
    /// and each value fills its own interval as a bar, from the bottom (the minimum) up.
    /// </summary>
    internal class OneIndicatorChart : UserControl
    {
        private float[] data = new float[0];
        private float minimum;
        private float maximum;
        private DateTime start;
        private DateTime end;
        private MonitorPeriod period;

        public OneIndicatorChart()
        {
            this.SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            this.BackColor = Color.Black;
            this.ForeColor = Color.LimeGreen;
        }

        /// <summary>
        /// Shows a history, oldest first, whose values share the span from start to end evenly.
        /// </summary>
        public void DisplayData(float[] data, float minimum, float maximum, DateTime start, DateTime end, MonitorPeriod period)
        {
            this.data = data ?? new float[0];
            this.minimum = minimum;
            this.maximum = maximum;
            this.start = start;
            this.end = end;
            this.period = period;
            this.Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Rectangle bounds = this.ClientRectangle;
            using (Pen grid = new Pen(Color.DarkGreen))
            {
                for (int line = 1; line < 4; line++)
                {
                    int y = bounds.Top + bounds.Height * line / 4;
                    e.Graphics.DrawLine(grid, bounds.Left, y, bounds.Right, y);
                }
            }

            if (this.data.Length == 0 || this.maximum <= this.minimum)
            {
                return;
            }

            double periodTicks = (this.period == MonitorPeriod.Day ? TimeSpan.FromDays(1) : TimeSpan.FromDays(30)).Ticks;
            double intervalTicks = (this.end - this.start).Ticks / (double)this.data.Length;
            using (Brush brush = new SolidBrush(this.ForeColor))
            {
                for (int i = 0; i < this.data.Length; i++)
                {
                    // The interval's distance back from the end, as a share of the period.
                    float right = bounds.Right - (float)(intervalTicks * (this.data.Length - 1 - i) / periodTicks * bounds.Width);
                    float width = Math.Max(1f, (float)(intervalTicks / periodTicks * bounds.Width));
                    float share = (Math.Min(Math.Max(this.data[i], this.minimum), this.maximum) - this.minimum) / (this.maximum - this.minimum);
                    float height = Math.Max(1f, share * bounds.Height);
                    e.Graphics.FillRectangle(brush, right - width, bounds.Bottom - height, width, height);
                }
            }
        }
    }
}
