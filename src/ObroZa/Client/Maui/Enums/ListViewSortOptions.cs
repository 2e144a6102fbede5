/*
 * Sort orders for a list view; None keeps the items unsorted.
 */
namespace ObroZa.Client.Maui.Enums;

public enum ListViewSortOptions
{
    None,
    Ascending,
    Descending,
}
