using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace RBM.Controls
{
    /// <summary>
    /// List view sorted by clicking a column header: the first click sorts ascending by the
    /// column's bound property, a second click on the same column sorts descending.
    /// </summary>
    public class SortableListView : ListView
    {
        string _sortPath;
        ListSortDirection _sortDirection;

        public SortableListView()
        {
            AddHandler(GridViewColumnHeader.ClickEvent, new RoutedEventHandler(ColumnHeader_Click));
        }

        void ColumnHeader_Click(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader header = e.OriginalSource as GridViewColumnHeader;
            if (header == null || header.Column == null)
            {
                return;
            }

            // Columns are sorted by the property they show, not by its displayed text.
            Binding binding = header.Column.DisplayMemberBinding as Binding;
            if (binding == null || binding.Path == null)
            {
                return;
            }

            string path = binding.Path.Path;
            _sortDirection = path == _sortPath && _sortDirection == ListSortDirection.Ascending
                ? ListSortDirection.Descending
                : ListSortDirection.Ascending;
            _sortPath = path;

            Items.SortDescriptions.Clear();
            Items.SortDescriptions.Add(new SortDescription(path, _sortDirection));
        }
    }
}
