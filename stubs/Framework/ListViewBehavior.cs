// Stand-in for the SortListView extension library: sorting a ListView by clicking a GridView column header.
// A small working replacement, not the maker's code.
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace SortListView.Extention
{
    /// <summary>
    /// Attached property SortField on a GridViewColumn: a click on its header sorts the ListView by that property.
    /// </summary>
    /// <remarks>
    /// XAML: xmlns:ext="clr-namespace:SortListView.Extention;assembly=Framework", ext:ListViewBehavior.SortField="Name".
    /// </remarks>
    public static class ListViewBehavior
    {
        /// <summary>The property of the items that a column sorts by.</summary>
        public static readonly DependencyProperty SortFieldProperty =
            DependencyProperty.RegisterAttached("SortField", typeof(string), typeof(ListViewBehavior), new PropertyMetadata(null));

        /// <summary>Listens to header clicks of every ListView.</summary>
        static ListViewBehavior()
        {
            EventManager.RegisterClassHandler(typeof(ListView), GridViewColumnHeader.ClickEvent, new RoutedEventHandler(OnHeaderClick));
        }

        /// <summary>The sort field of column.</summary>
        public static string GetSortField(GridViewColumn column)
        {
            return (string)column.GetValue(SortFieldProperty);
        }

        /// <summary>Sets the sort field of column.</summary>
        public static void SetSortField(GridViewColumn column, string value)
        {
            column.SetValue(SortFieldProperty, value);
        }

        /// <summary>Sorts by the clicked column's field, ascending first, toggling on repeated clicks.</summary>
        private static void OnHeaderClick(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader header = e.OriginalSource as GridViewColumnHeader;
            string field = header == null || header.Column == null ? null : GetSortField(header.Column);
            if (string.IsNullOrEmpty(field))
            {
                return;
            }
            ListView listView = (ListView)sender;
            ICollectionView view = CollectionViewSource.GetDefaultView(listView.ItemsSource) ?? listView.Items;
            ListSortDirection direction = ListSortDirection.Ascending;
            if (view.SortDescriptions.Count > 0 && view.SortDescriptions[0].PropertyName == field
                && view.SortDescriptions[0].Direction == ListSortDirection.Ascending)
            {
                direction = ListSortDirection.Descending;
            }
            view.SortDescriptions.Clear();
            view.SortDescriptions.Add(new SortDescription(field, direction));
        }
    }
}
