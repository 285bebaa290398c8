using System;
using System.Collections;
using System.Windows.Forms;

namespace Console.Controls.ListViews
{
    /// <summary>
    /// ListView that sorts its rows by a column: by code through <see cref="Sort(int, SortOrder)"/>
    /// and by clicking a column header, which toggles the order on the same column.
    /// </summary>
    public class SortListView : ListView
    {
        private int _sortColumn = -1;

        /// <summary>
        /// Sorts the rows by the text of the given column. Texts that both parse as dates or
        /// numbers compare as such; the rest compare as text, ignoring case.
        /// </summary>
        public void Sort(int column, SortOrder order)
        {
            _sortColumn = column;
            this.Sorting = order;
            this.ListViewItemSorter = new ColumnComparer(column, order);
            this.Sort();
        }

        protected override void OnColumnClick(ColumnClickEventArgs e)
        {
            base.OnColumnClick(e);

            SortOrder order = SortOrder.Ascending;
            if (e.Column == _sortColumn && this.Sorting == SortOrder.Ascending)
            {
                order = SortOrder.Descending;
            }
            Sort(e.Column, order);
        }

        private class ColumnComparer : IComparer
        {
            private readonly int _column;
            private readonly SortOrder _order;

            internal ColumnComparer(int column, SortOrder order)
            {
                _column = column;
                _order = order;
            }

            public int Compare(object x, object y)
            {
                string a = GetText((ListViewItem)x);
                string b = GetText((ListViewItem)y);
                int result;
                DateTime dateA, dateB;
                decimal numberA, numberB;

                if (DateTime.TryParse(a, out dateA) && DateTime.TryParse(b, out dateB))
                {
                    result = dateA.CompareTo(dateB);
                }
                else if (decimal.TryParse(a, out numberA) && decimal.TryParse(b, out numberB))
                {
                    result = numberA.CompareTo(numberB);
                }
                else
                {
                    result = string.Compare(a, b, StringComparison.CurrentCultureIgnoreCase);
                }
                return (_order == SortOrder.Descending) ? -result : result;
            }

            private string GetText(ListViewItem item)
            {
                return (_column < item.SubItems.Count) ? item.SubItems[_column].Text : string.Empty;
            }
        }
    }
}
