namespace norbeLix.UI.Controls;

/// <summary>
/// One choice of a MultiSelectDropdown.
/// </summary>
public class MultiSelectItem
{
    public string Text { get; set; } = "";
    public bool IsSelected { get; set; }
}

public class SelectedItemsChangedEventArgs(List<string> selectedItems) : EventArgs
{
    public List<string> SelectedItems { get; } = selectedItems;
}
