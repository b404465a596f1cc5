using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace SmartManagement.Client.Wpf.Views.Controls;

/// <summary>
/// Pagination-aware column sorting: a page only holds a few rows, so sorting the visible rows alone
/// would reorder that slice while the bound lists keep their current order — a header click must
/// therefore reload the data with the sort applied instead.
/// </summary>
internal static class PaginationSorting
{
    internal static void Apply(DataGrid grid, DataGridSortingEventArgs args, Action<string, bool> sort)
    {
        // Marking the event handled stops the DataGrid from sorting only the rows of the current
        // page in memory.
        args.Handled = true;

        // Explicit bindings carry the property in SortMemberPath, bound columns without one in their binding path.
        var field = args.Column.SortMemberPath;
        if (string.IsNullOrEmpty(field) && args.Column is DataGridBoundColumn { Binding: Binding binding })
            field = binding.Path?.Path;

        if (string.IsNullOrEmpty(field))
            return;

        // Only an ascending column flips to descending; an unsorted or descending column always
        // goes ascending first.
        var direction = args.Column.SortDirection == ListSortDirection.Ascending
            ? ListSortDirection.Descending
            : ListSortDirection.Ascending;

        foreach (var column in grid.Columns)
            column.SortDirection = null;

        args.Column.SortDirection = direction;
        // Clearing local sort descriptions leaves the reloaded rows in the order the sort callback
        // returns.
        grid.Items.SortDescriptions.Clear();
        sort(field, direction == ListSortDirection.Descending);
    }
}
