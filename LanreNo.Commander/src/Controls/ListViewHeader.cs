using System.Linq;
using System.Windows.Forms;

namespace LanreNo.Commander.Controls
{
    /// <summary>
    /// Lays out a list view's columns: the columns given as stretching share the width the other
    /// columns leave, and each column gets its header text.
    /// </summary>
    internal sealed class ListViewHeader
    {
        private readonly ListView listView;
        private readonly int[] stretchedColumns;
        private readonly string[] headers;

        /// <summary>
        /// Creates the header of a list view; <paramref name="stretchedColumns"/> are 1-based
        /// column numbers, <paramref name="headers"/> the columns' texts in order.
        /// </summary>
        public ListViewHeader(ListView listView, int[] stretchedColumns, string[] headers)
        {
            this.listView = listView;
            this.stretchedColumns = stretchedColumns;
            this.headers = headers;
        }

        /// <summary>
        /// Makes the list show details with one column a header text.
        /// </summary>
        public void InitializeListViewHeader()
        {
            this.listView.View = View.Details;
            for (int i = 0; i < this.headers.Length; i++)
            {
                if (i < this.listView.Columns.Count)
                {
                    this.listView.Columns[i].Text = this.headers[i];
                }
                else
                {
                    this.listView.Columns.Add(this.headers[i]);
                }
            }
        }

        /// <summary>
        /// Shares the list's free width among the stretching columns.
        /// </summary>
        public void AdjustColumnWidths()
        {
            var columns = this.listView.Columns.Cast<ColumnHeader>().ToList();
            int fixedWidth = columns.Where((c, i) => !this.stretchedColumns.Contains(i + 1)).Sum(c => c.Width);
            int stretched = columns.Where((c, i) => this.stretchedColumns.Contains(i + 1)).Count();
            int width = (this.listView.ClientSize.Width - fixedWidth) / System.Math.Max(1, stretched);
            foreach (ColumnHeader column in columns.Where((c, i) => this.stretchedColumns.Contains(i + 1)))
            {
                column.Width = System.Math.Max(width, 20);
            }
        }
    }
}
