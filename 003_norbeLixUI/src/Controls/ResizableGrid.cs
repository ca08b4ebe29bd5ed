using System;
using norbeLix.UI.Extensions;
using norbeLix.UI.Services;
using Microsoft.Maui;
using Microsoft.Maui.Controls.Shapes;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;


namespace norbeLix.UI.Controls;


/// <summary>
/// Cells are tracked by CellPosition in parallel dictionaries. The per-column lists are indexed in
/// step with ColumnDefinitions, and row 0 holds the headers.
/// </summary>
public class ResizableGrid : Grid
{
    private readonly List<GridSplitter> _splitters = new();
    internal readonly List<double> _columnWidths = new();
    private readonly List<bool> _readOnlyColumns = new();
    private readonly List<bool> _resizableColumns = new();
    private readonly List<bool> _customColumns = new();

    private readonly HashSet<CellPosition> _selectedCells = new();
    private readonly Dictionary<CellPosition, View> _cellViews = new();
    private readonly Dictionary<CellPosition, string> _cellData = new();
    /// <summary>
    /// A per-cell entry here takes precedence over the column's read-only flag.
    /// </summary>
    private readonly Dictionary<CellPosition, bool> _cellReadOnlyStatus = new();


    private readonly Dictionary<CellPosition, Border> _cellBorders = new();
    private readonly HashSet<CellPosition> _pendingUpdates = new();
    private readonly Dictionary<int, ColumnActionButtons> _columnActionButtons = new();
    private readonly HashSet<View> _cellsWithGestures = new();

    private bool _isUpdatingAppearance = false;
    public enum CellSelectType
    {
        None,      // No selection
        Single,    // Single cell selected
        Range,     // Multiple cells in range selected
        Row,       // Entire row selected
        Column,    // Entire column selected
        All        // All cells selected
    }
    /// <summary>
    /// This decides whether a focus event reselects a single cell.
    /// </summary>
    private CellSelectType _lastCellSelectType = CellSelectType.None;

    public event EventHandler? ColumnWidthsChanged;
    public event EventHandler<HashSet<CellPosition>>? SelectionChanged;
    public event EventHandler<CellValueChangedEventArgs>? CellValueChanged;
    public event EventHandler<int>? HeaderClicked;
    public event EventHandler<ColumnAddedEventArgs>? ColumnAdded;
    public event EventHandler<ColumnRenamedEventArgs>? ColumnRenamed;
    public event EventHandler<ColumnDeletedEventArgs>? ColumnDeleted;

    public static readonly BindableProperty MinColumnWidthProperty =
        BindableProperty.Create(nameof(MinColumnWidth), typeof(double), typeof(ResizableGrid), 80.0);

    public static readonly BindableProperty AllowMultiSelectProperty =
        BindableProperty.Create(nameof(AllowMultiSelect), typeof(bool), typeof(ResizableGrid), true);

    public static readonly BindableProperty AllowAddColumnsProperty =
        BindableProperty.Create(nameof(AllowAddColumns), typeof(bool), typeof(ResizableGrid), false);

    public static readonly BindableProperty DefaultColumnWidthProperty =
        BindableProperty.Create(nameof(DefaultColumnWidth), typeof(double), typeof(ResizableGrid), 120.0);

    public static readonly BindableProperty ShowColumnActionsProperty =
        BindableProperty.Create(nameof(ShowColumnActions), typeof(bool), typeof(ResizableGrid), true);

    public double MinColumnWidth
    {
        get => (double)GetValue(MinColumnWidthProperty);
        set => SetValue(MinColumnWidthProperty, value);
    }

    public bool AllowMultiSelect
    {
        get => (bool)GetValue(AllowMultiSelectProperty);
        set => SetValue(AllowMultiSelectProperty, value);
    }

    public bool AllowAddColumns
    {
        get => (bool)GetValue(AllowAddColumnsProperty);
        set => SetValue(AllowAddColumnsProperty, value);
    }

    public double DefaultColumnWidth
    {
        get => (double)GetValue(DefaultColumnWidthProperty);
        set => SetValue(DefaultColumnWidthProperty, value);
    }

    public bool ShowColumnActions
    {
        get => (bool)GetValue(ShowColumnActionsProperty);
        set => SetValue(ShowColumnActionsProperty, value);
    }


    /// <summary>
    /// Every Entry is disabled while the focused ones are unfocused, then all are re-enabled, so
    /// focus is not passed on to another Entry during the clear. Only Entry views are handled here.
    /// </summary>
    private void ClearAllEntryFocus()
    {
        // First, collect all cells that need focus cleared
        var cellsToProcess = new List<CellPosition>();

        // Iterate in reverse to find and unfocus any currently focused entry
        foreach (var kvp in _cellViews.Reverse())
        {

            // For Entry controls
            if (kvp.Value is Entry entry)
            {
                // Focus is read before the Entry is disabled in the same pass. After that,
                // IsFocused would no longer tell which one had focus.
                if (entry.IsFocused)
                {
                    cellsToProcess.Add(kvp.Key);
                }
                entry.IsEnabled = false;
            }
        }
        // Then clear focus for all collected cells; they are disabled now, so IsFocused is not
        // asked again
        foreach (var position in cellsToProcess)
        {
            _cellViews[position].Unfocus();
        }

        foreach (var kvp in _cellViews)
        {
            if (kvp.Value is Entry entry)
            {
                entry.IsEnabled = true;
            }
        }
    }


    /// <summary>
    /// A null exceptCell clears focus from every focused cell. Only Entry, MultiSelectDropdown and
    /// NormalizationOptionsControl are checked.
    /// </summary>
    private void ClearEntryFocusExcept(CellPosition exceptCell)
    {
        foreach (var kvp in _cellViews)
        {
            bool isFocused = false;

            // Check if this control has focus based on its type
            if (kvp.Value is Entry entry && entry.IsFocused)
            {
                isFocused = true;
            }
            else if (kvp.Value is MultiSelectDropdown multiSelect && multiSelect.IsFocused)
            {
                isFocused = true;
            }
            else if (kvp.Value is NormalizationOptionsControl normOptions && normOptions.IsFocused)
            {
                isFocused = true;
            }

            // If this control has focus, clear it (unless it's the exception)
            if (isFocused)
            {
                // Skip if this is the exception cell (the one we're focusing)
                if (exceptCell == null || !kvp.Key.Equals(exceptCell))
                {
                    ClearControlFocus(kvp.Key);
                }
            }
        }
    }

    private void ClearControlFocus(CellPosition position)
    {
        if (position == null) return;

        if (_cellViews.TryGetValue(position, out var view))
        {
            // Clear focus if it's an Entry
            if (view is Entry entry && entry.IsFocused)
            {
                entry.Unfocus();
                // Only one control type is unfocused per position. An unknown position does
                // nothing.
                return;
            }

            // Clear focus if it's a MultiSelectDropdown
            if (view is MultiSelectDropdown multiSelect && multiSelect.IsFocused)
            {
                multiSelect.Unfocus();
                return;
            }

            // Clear focus if it's a NormalizationOptionsControl
            if (view is NormalizationOptionsControl normOptions && normOptions.IsFocused)
            {
                normOptions.Unfocus();
                return;
            }
        }
    }

    public void InitializeResizableColumns(List<double> initialWidths,
                                  List<bool>? readOnlyColumns = null,
                                  List<bool>? resizableColumns = null,
                                  List<bool>? customColumns = null)
    {
        _columnWidths.Clear();
        _columnWidths.AddRange(initialWidths);

        _readOnlyColumns.Clear();
        // A flag list is used only when its length matches initialWidths. Any other length falls
        // back to the defaults: editable, resizable and not custom.
        if (readOnlyColumns != null && readOnlyColumns.Count == initialWidths.Count)
        {
            _readOnlyColumns.AddRange(readOnlyColumns);
        }
        else
        {
            // Default to all columns being editable
            for (int i = 0; i < initialWidths.Count; i++)
            {
                _readOnlyColumns.Add(false);
            }
        }

        _resizableColumns.Clear();
        if (resizableColumns != null && resizableColumns.Count == initialWidths.Count)
        {
            _resizableColumns.AddRange(resizableColumns);
        }
        else
        {
            // Default to all columns being resizable
            for (int i = 0; i < initialWidths.Count; i++)
            {
                _resizableColumns.Add(true);
            }
        }

        _customColumns.Clear();
        if (customColumns != null && customColumns.Count == initialWidths.Count)
        {
            _customColumns.AddRange(customColumns);
        }
        else
        {
            // Default to all columns being non-custom (no delete/rename buttons)
            for (int i = 0; i < initialWidths.Count; i++)
            {
                _customColumns.Add(false);
            }
        }

        // The grid starts over: cells, read-only overrides, selection, borders and action buttons
        // must be registered again after this. The old splitters and action buttons leave the
        // grid's children.
        ColumnDefinitions.Clear();
        foreach (var child in _splitters.Cast<View>().Concat(_columnActionButtons.Values))
        {
            Children.Remove(child);
        }
        _splitters.Clear();
        _cellViews.Clear();
        _cellData.Clear();
        _cellReadOnlyStatus.Clear();
        _selectedCells.Clear();
        _cellBorders.Clear();
        _pendingUpdates.Clear();
        _columnActionButtons.Clear();

        // Create columns
        for (int i = 0; i < initialWidths.Count; i++)
        {
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(initialWidths[i]) });
        }

        // Add splitters after columns are defined
        Dispatcher.Dispatch(() =>
        {
            // This runs on a later dispatcher pass, after the caller has usually added cells.
            // EnsureSplittersCreated skips creation when splitters already exist, while
            // CreateSplitters always rebuilds them.
            if (_columnWidths.Count > 1)
            {
                AddSplitters();
            }
        });
    }

    public void CreateSplitters()
    {
        if (_columnWidths.Count > 1)
        {
            AddSplitters();
        }
    }

    public void EnsureSplittersCreated()
    {
        if (_columnWidths.Count > 1 && _splitters.Count == 0)
        {
            AddSplitters();
        }
    }

    /// <summary>
    /// The border is captured only if cellView is already inside a Border when this is called.
    /// Otherwise the cell never shows selection or read-only colors.
    /// </summary>
    public void RegisterCell(int row, int column, View cellView, string cellData, bool? isReadOnly = null)
    {
        var position = new CellPosition(row, column);
        _cellViews[position] = cellView;
        // Null data is stored as "", so copy and paste never see null.
        _cellData[position] = cellData ?? "";

        // Store the read-only status for this cell (can override column setting)
        if (isReadOnly.HasValue)
        {
            // A null isReadOnly leaves any earlier per-cell setting in place rather than removing
            // it.
            _cellReadOnlyStatus[position] = isReadOnly.Value;
        }

        // Store border reference if it's a border
        if (cellView.Parent is Border border)
        {
            _cellBorders[position] = border;
        }

        // AllowMultiSelect is read at registration time. Cells registered while it is off need
        // EnableAllCellGestures later.
        if (AllowMultiSelect)
        {
            AddSelectionGestures(cellView, position);
        }

    }

    public void UpdateCellData(CellPosition position, string cellData)
    {
        _cellData[position] = cellData ?? "";
    }

    /// <summary>
    /// Drops the cells registered for rows from firstRow on, once those rows are removed.
    /// </summary>
    public void RemoveRowsFrom(int firstRow)
    {
        foreach (var cellPos in _cellViews.Keys.Where(pos => pos.Row >= firstRow).ToList())
        {
            _cellViews.Remove(cellPos);
            _cellData.Remove(cellPos);
            _cellReadOnlyStatus.Remove(cellPos);
            _cellBorders.Remove(cellPos);
            _selectedCells.Remove(cellPos);
        }
    }


    public void EnableAllCellGestures()
    {
        if (!AllowMultiSelect) return;

        foreach (var kvp in _cellViews!)
        {
            AddSelectionGestures(kvp.Value, kvp.Key);
        }
    }

    /// <summary>
    /// Any gesture recognizers the caller put on Entry, Picker or other plain views are removed
    /// here. MultiSelectDropdown and NormalizationOptionsControl report taps through their own
    /// CellTapped events instead.
    /// </summary>
    private void AddSelectionGestures(View cellView, CellPosition position)
    {
        // A view keeps the handlers it was given first. The "-=" below cannot unhook them, since
        // each lambda is a new delegate, so hooking the view again would only add duplicates.
        if (!_cellsWithGestures.Add(cellView)) return;

        // Handle Entry specially since tapping and focus is complicated
        if (cellView is Entry entry)
        {
            // First, unhook any existing handlers to prevent duplicates
            entry.Focused -= (sender, e) => OnCellFocused(position);
            // Add focus event without re-clearing gestures
            entry.Focused += (sender, e) =>
            {
                OnCellFocused(position);
            };

            // Then clear ALL gesture recognizers and add our tap recognizer
            entry.GestureRecognizers.Clear();

            var tapRecognizer = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
            tapRecognizer.Tapped += (sender, e) => OnCellTapped(position, e);
            entry.GestureRecognizers.Add(tapRecognizer);
        }
        else if (cellView is Picker picker)
        {
            // First, unhook any existing handlers to prevent duplicates
            picker.Focused -= (sender, e) => OnCellFocused(position);
            // Add focus event without re-clearing gestures
            picker.Focused += (sender, e) =>
            {
                OnCellFocused(position);
            };

            // Then clear ALL gesture recognizers and add our tap recognizer
            picker.GestureRecognizers.Clear();

            var tapRecognizer = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
            tapRecognizer.Tapped += (sender, e) => OnCellTapped(position, e);
            picker.GestureRecognizers.Add(tapRecognizer);
        }

        else if (cellView is MultiSelectDropdown multiSelect)
        {


            // First, unhook any existing handlers to prevent duplicates
            multiSelect.Focused -= (sender, e) => OnCellFocused(position);
            // Add focus event without re-clearing gestures
            multiSelect.Focused += (sender, e) =>
            {
                OnCellFocused(position);
            };
            multiSelect.Unfocused -= (sender, e) => OnCellUnfocused(position);
            multiSelect.Unfocused += (sender, e) =>
            {
                OnCellUnfocused(position);

            };

            multiSelect.CellTapped -= (sender, e) => OnMultiSelectCellTapped(position, e);
            multiSelect.CellTapped += (sender, e) => OnMultiSelectCellTapped(position, e);
        }
        else if (cellView is NormalizationOptionsControl normalizationControl)
        {
            // Focus is tracked on the inner Entry, because that Entry is what receives keyboard
            // focus.
            var normalizationEntry = normalizationControl.GetInnerEntry();

            // First, unhook any existing handlers to prevent duplicates
            normalizationEntry.Focused -= (sender, e) => OnCellFocused(position);
            // Add focus event without re-clearing gestures
            normalizationEntry.Focused += (sender, e) =>
            {
                OnCellFocused(position);
            };
            normalizationControl.CellTapped -= (sender, e) => OnCellTapped(position, e);
            normalizationControl.CellTapped += (sender, e) => OnCellTapped(position, e);
        }
        else
        {
            // For other controls, use the default approach

            var tapRecognizer = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
            tapRecognizer.Tapped += (sender, e) => OnCellTapped(position, e);
            cellView.GestureRecognizers.Clear();
            cellView.GestureRecognizers.Add(tapRecognizer);
        }
    }

    // Track when focus is gained on a cell

    private void OnCellFocused(CellPosition position)
    {
        // When any control gets focus, make sure it's properly selected
        if (!AllowMultiSelect) return;

        // If we're already doing a single cell select, just ensure selection
        if (_lastCellSelectType == CellSelectType.Single)
        {
            // Focus reselects only in single-cell mode, so focusing a control during a row,
            // column, range or whole-grid selection does not shrink that selection.
            SelectSingleCell(position);
        }
    }
    private static void OnCellUnfocused(CellPosition position)
    {


    }
    // Handle taps for all control types
    private void OnCellTapped(CellPosition position, EventArgs? e)
    {
        if (!AllowMultiSelect) return;

        // The mode is set to Single before the selection is dispatched, so a Focused event raised
        // by the same tap already passes the check in OnCellFocused.
        _lastCellSelectType = CellSelectType.Single;
        // First dispatch to ensure we don't interfere with control activation
        Dispatcher.Dispatch(() =>
        {
            // Select the cell - this will give focus to controls
            SelectSingleCell(position);
        });
    }

    // Handle MultiSelectDropdown taps
    private void OnMultiSelectCellTapped(CellPosition position, EventArgs? e)
    {
        if (!AllowMultiSelect) return;
        if (_cellViews.TryGetValue(position, out var view))
        {

            if (view is MultiSelectDropdown multiSelect)
            {
                // The popup opens on the main thread, and any error from it is ignored, so a
                // failed popup does not stop the selection below.
                Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(async () =>
                {
                    try
                    {
                        // Directly call the method to show the popup
                        await multiSelect.OpenSelectionPopupAsync();
                    }
                    catch (Exception)
                    {
                        // Silently handle errors
                    }
                });
                _lastCellSelectType = CellSelectType.Single;

                // Then select the cell and ensure focus is set properly
                SelectSingleCell(position);
            }
        }
        // The mode is reset to None, so later focus events from the dropdown do not call
        // SelectSingleCell again through OnCellFocused.
        _lastCellSelectType = CellSelectType.None;
    }


    public void SelectRange(CellPosition start, CellPosition end)
    {
        _lastCellSelectType = CellSelectType.Range;
        // ClearSelection raises SelectionChanged with an empty set first, so listeners get two
        // notifications for one range selection. SelectRow and SelectAll behave the same way.
        ClearSelection();

        var range = new CellRange(start, end);
        var cellsInRange = range.GetCellsInRange();

        foreach (var pos in cellsInRange)
        {
            // Positions in the range with no registered view are not selected.
            if (_cellViews.ContainsKey(pos))
            {
                _selectedCells.Add(pos);
            }
        }

        UpdateCellAppearance();
        SelectionChanged?.Invoke(this, new HashSet<CellPosition>(_selectedCells));
    }

    public async Task SelectColumn(int columnIndex)
    {
        _lastCellSelectType = CellSelectType.Column;
        // The selection is cleared directly rather than through ClearSelection, so only one
        // SelectionChanged is raised.
        _selectedCells.Clear();
        ClearAllEntryFocus();
        foreach (var kvp in _cellViews)
        {
            if (kvp.Key.Column == columnIndex)
            {
                _selectedCells.Add(kvp.Key);
            }
        }

        UpdateCellAppearance();
        SelectionChanged?.Invoke(this, new HashSet<CellPosition>(_selectedCells));
    }

    public void SelectRow(int rowIndex)
    {
        _lastCellSelectType = CellSelectType.Row;
        ClearSelection();

        foreach (var kvp in _cellViews)
        {
            if (kvp.Key.Row == rowIndex)
            {
                _selectedCells.Add(kvp.Key);
            }
        }

        UpdateCellAppearance();
        SelectionChanged?.Invoke(this, new HashSet<CellPosition>(_selectedCells));
    }

    public void SelectAll()
    {
        _lastCellSelectType = CellSelectType.All;
        ClearSelection();

        foreach (var kvp in _cellViews)
        {
            _selectedCells.Add(kvp.Key);
        }

        UpdateCellAppearance();
        SelectionChanged?.Invoke(this, new HashSet<CellPosition>(_selectedCells));
    }

    public void ClearSelection()
    {
        _lastCellSelectType = CellSelectType.None;
        _selectedCells.Clear();
        ClearAllEntryFocus();
        UpdateCellAppearance();
        SelectionChanged?.Invoke(this, new HashSet<CellPosition>(_selectedCells));
    }





    private void SelectSingleCell(CellPosition position)
    {
        _lastCellSelectType = CellSelectType.Single;

        // Focus is kept on the target only when it is an Entry, Picker or
        // NormalizationOptionsControl. For any other cell, all focus is cleared. The position is
        // selected even if no view is registered there.
        bool isEditableControl = _cellViews.TryGetValue(position, out var view) &&
        (view is Entry || view is Picker || view is NormalizationOptionsControl);

        // If not a control at this position, clear all focus
        // Otherwise, clear focus from all controls except this one
        ClearEntryFocusExcept(isEditableControl ? position : null);

        // Then clear existing selection
        _selectedCells.Clear();

        // Add the new cell to selection
        _selectedCells.Add(position);

        // ALWAYS update appearance and notify
        UpdateCellAppearance();
        SelectionChanged?.Invoke(this, new HashSet<CellPosition>(_selectedCells));
    }

    // Helper methods to get theme-appropriate colors
    private static Color GetSelectionBackgroundColor()
    {
        bool isDarkTheme = Application.Current?.RequestedTheme == AppTheme.Dark;

        if (isDarkTheme)
        {
            // A resource under this key that is not a Color makes the cast throw. The fallback
            // alpha of 80 is about 31% opacity, against 100, about 39%, for the light theme.
            return Application.Current?.Resources.TryGetValue("DarkGridSelectionBackground", out var value) == true
                ? (Color)value
                : Color.FromRgba(135, 206, 235, 80); // Fallback
        }
        else
        {
            return Application.Current?.Resources.TryGetValue("GridSelectionBackground", out var value) == true
                ? (Color)value
                : Color.FromRgba(135, 206, 235, 100); // Fallback
        }
    }

    private static Color GetDisabledCellColor()
    {
        bool isDarkTheme = Application.Current?.RequestedTheme == AppTheme.Dark;
        if (isDarkTheme)
        {
            return Application.Current?.Resources.TryGetValue("DarkDropdownGray", out var value) == true
            ? (Color)value
            : Colors.Transparent; // Fallback
        }
        else
        {
            return Application.Current?.Resources.TryGetValue("BackgroundGray", out var value) == true
                ? (Color)value
                : Colors.Transparent; // Fallback
        }
    }

    private static Color GetBorderSeparator()
    {
        bool isDarkTheme = Application.Current?.RequestedTheme == AppTheme.Dark;

        if (isDarkTheme)
        {
            return Application.Current?.Resources.TryGetValue("DarkBackgroundSeparator", out var value) == true
                ? (Color)value
                : Colors.Gray; // Fallback
        }
        else
        {
            return Application.Current?.Resources.TryGetValue("BackgroundSeparator", out var value) == true
                ? (Color)value
                : Colors.LightGray; // Fallback
        }
    }

    private static Color GetSelectionBorderColor()
    {
        // Get the appropriate color for selection border
        return Application.Current?.Resources.TryGetValue("ButtonBlue", out var value) == true
            ? (Color)value
            : Colors.DodgerBlue; // Fallback
    }

    /// <summary>
    /// Repaints only cells with a captured Border. An unselected cell is gray when read-only, using
    /// its per-cell setting first and the column flag otherwise.
    /// </summary>
    private void UpdateCellAppearance()
    {
        // A repeat call made while a repaint is running returns at once instead of repainting
        // recursively.
        if (_isUpdatingAppearance) return;
        _isUpdatingAppearance = true;

        try
        {
            // Iterate through all cells that have borders
            foreach (var kvp in _cellBorders)
            {
                CellPosition position = kvp.Key;
                Border border = kvp.Value;

                // Check if this cell is selected
                if (_selectedCells.Contains(position))
                {
                    // Handle selected cell
                    border.BackgroundColor = GetSelectionBackgroundColor();
                    border.Stroke = GetSelectionBorderColor();
                }
                else
                {
                    // Handle deselected cell - check if it's read-only
                    bool isReadOnly = _cellReadOnlyStatus.GetValueOrDefault(position, IsColumnReadOnly(position.Column));

                    // Set appropriate background color
                    border.BackgroundColor = isReadOnly ? GetDisabledCellColor() : Colors.Transparent;

                    // Set appropriate border color
                    border.Stroke = GetBorderSeparator();
                }
            }
        }
        finally
        {
            _isUpdatingAppearance = false;
        }
    }

    public async Task<bool> CopySelectedCellsToClipboard()
    {
        if (_selectedCells.Count == 0)
        {
            return false;
        }

        try
        {
            // Sort cells by row and column to maintain proper order
            var sortedCells = _selectedCells.OrderBy(c => c.Row).ThenBy(c => c.Column).ToList();

            // If only one cell is selected, use simple approach
            if (sortedCells.Count == 1)
            {
                // A single cell is copied as its raw text, with no delimiters.
                var cellValue = _cellData.GetValueOrDefault(sortedCells[0], "");
                await Clipboard.SetTextAsync(cellValue);
                return true;
            }

            // Otherwise build a tab-delimited format for multiple cells
            var builder = new StringBuilder();
            // Rows are joined with newlines and cells with tabs. Gaps are not padded, so selecting
            // (0,0), (0,2) and (1,1) copies "v00\tv02" and then "v11" on the next line.
            int lastRow = sortedCells[0].Row;
            bool firstInRow = true;

            foreach (var cell in sortedCells)
            {
                // Add a newline if we've moved to a new row
                if (cell.Row != lastRow)
                {
                    builder.AppendLine();
                    lastRow = cell.Row;
                    firstInRow = true;
                }

                // Add separator if not the first cell in a row
                if (!firstInRow)
                {
                    builder.Append('\t');
                }

                // Get the cell value (handling nulls)
                string cellValue = _cellData.GetValueOrDefault(cell, "");

                // Add the cell value
                builder.Append(cellValue);

                firstInRow = false;
            }

            // Set clipboard content
            await Clipboard.SetTextAsync(builder.ToString());
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public async Task<bool> PasteFromClipboard()
    {
        try
        {
            // Get text from clipboard
            string clipboardText = await Clipboard.GetTextAsync();
            if (string.IsNullOrEmpty(clipboardText))
            {
                return false;
            }

            // Normalize line endings first - replace all CRLF and CR with just LF
            clipboardText = clipboardText.Replace("\r\n", "\n").Replace("\r", "\n");

            // Split into lines
            var lines = clipboardText.Split('\n').ToList();

            // Remove empty lines at the end
            while (lines.Count > 0 && string.IsNullOrEmpty(lines[lines.Count - 1]))
            {
                // Trailing newlines are dropped so a copied block ending in a line break does not
                // clear an extra row.
                lines.RemoveAt(lines.Count - 1);
            }

            // Get starting selection point
            var selectedCells = GetSelectedCells();
            if (selectedCells.Count == 0 || lines.Count == 0)
            {
                return false;
            }

            // Sort cells by row and column
            var sortedCells = selectedCells.OrderBy(c => c.Row).ThenBy(c => c.Column).ToList();
            // The paste starts at the top-left selected cell, meaning the smallest row and then
            // the smallest column in it. The selection sets only the start, not the size of the
            // area filled.
            var startCell = sortedCells.First();

            // Make sure we have some cells in the grid
            if (_cellData.Count == 0)
            {
                return false;
            }

            // Find grid boundaries
            int maxRow = _cellData.Keys.Max(k => k.Row);
            // The row limit comes from registered cell data, and the column limit from the column
            // count.
            int maxCol = _columnWidths.Count - 1;

            // Detect if this is single column data (no line has tabs)
            bool isSingleColumnPaste = true;
            // When no line has a tab, each line goes into the start column one row further down.
            // For example, "a\nb" at (2,1) writes (2,1)=a and (3,1)=b.
            for (int i = 0; i < lines.Count; i++)
            {
                var line = lines[i];
                if (!string.IsNullOrEmpty(line) && line.Contains('\t'))
                {
                    isSingleColumnPaste = false;
                    break;
                }
            }

            int pastedCells = 0;

            // Process each line as a row
            for (int lineIndex = 0; lineIndex < lines.Count; lineIndex++)
            {
                var rowText = lines[lineIndex];
                List<string> values;

                // Special handling for empty lines - treat as a single empty cell
                if (string.IsNullOrEmpty(rowText))
                {
                    // An empty line inside the text still takes up a row and clears the
                    // start-column cell of that row.
                    values = new List<string> { "" };
                    // Let it continue processing with this empty array
                }
                else
                {
                    // Determine if the row is tab or comma delimited
                    if (rowText.Contains('\t'))
                    {
                        // Tab-delimited
                        values = rowText.Split('\t').ToList();
                        isSingleColumnPaste = false; // Override single column detection
                    }
                    else if (rowText.Contains(',') && lines.Count == 1)
                    {
                        // Single line with commas - possibly comma-separated values
                        values = rowText.Split(',').ToList();
                        isSingleColumnPaste = false; // Spread across columns, as tabs are
                    }
                    else
                    {
                        // Single value, no delimiters
                        values = new List<string> { rowText };
                    }
                }

                // Target row in grid
                int targetRow = startCell.Row + lineIndex;
                // Rows only increase, so the first line past the last row with data ends the
                // paste.
                if (targetRow > maxRow)
                {
                    break; // No more rows to paste into
                }

                // Handle pasting logic, particularly for single column data
                if (isSingleColumnPaste)
                {
                    // For single column, always paste into the starting column
                    int targetCol = startCell.Column;
                    if (targetCol <= maxCol)
                    {
                        var position = new CellPosition(targetRow, targetCol);

                        // Only paste if cell exists and is editable
                        bool isReadOnly = _cellReadOnlyStatus.GetValueOrDefault(position, IsColumnReadOnly(targetCol));
                        // A per-cell read-only setting wins over the column flag. Positions that
                        // never had data registered are skipped.
                        if (_cellData.ContainsKey(position) && !isReadOnly)
                        {
                            // For single column, just use the first value in the array
                            string value = values.Count > 0 ? values[0] : "";
                            // Values are trimmed before pasting, so surrounding spaces are never
                            // written into a cell.
                            await PasteCellValue(position, value?.Trim() ?? "");
                            pastedCells++;
                        }
                    }
                }
                else
                {
                    // For multi-column data, paste across columns starting from startCell.Column
                    for (int colIndex = 0; colIndex < values.Count; colIndex++)
                    {
                        // Tab-separated values spread right from the start column. For example,
                        // "a\tb\nc\td" at (2,1) writes (2,1)=a, (2,2)=b, (3,1)=c and (3,2)=d.
                        // Values past the last column are dropped.
                        int targetCol = startCell.Column + colIndex;
                        if (targetCol <= maxCol)
                        {
                            var position = new CellPosition(targetRow, targetCol);

                            // Only paste if cell exists and is editable
                            bool isReadOnly = _cellReadOnlyStatus.GetValueOrDefault(position, IsColumnReadOnly(targetCol));
                            if (_cellData.ContainsKey(position) && !isReadOnly)
                            {
                                string value = values[colIndex]?.Trim() ?? "";
                                await PasteCellValue(position, value);
                                pastedCells++;
                            }
                        }
                    }
                }
            }

            // True only when at least one cell was written. Skipped and read-only cells do not
            // count.
            return pastedCells > 0;
        }
        catch (Exception)
        {
            return false;
        }
    }

    // Paste a value into a cell, handling special control types
    private async Task PasteCellValue(CellPosition position, string value)
    {
        // Look up the cell view
        if (_cellViews.TryGetValue(position, out var cellView))
        {
            // Update the actual UI control based on its type
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                // For Entry controls
                if (cellView is Entry entry)
                {

                    // First clear the text
                    var old = entry.Text ?? "";
                    // The text is set to empty first, so the change to the new value is a separate
                    // step from whatever the Entry held before.
                    entry.Text = "";

                    // Then set to new value
                    entry.Text = value;

                    // If something attached to the Entry rejected the text and left it empty or
                    // unchanged, the old text is put back, but only when a non-empty, different
                    // value was asked for. For example, old "5" with value "abc" that ends as ""
                    // goes back to "5". Pasting "" clears the cell.
                    if (entry.Text == "" || entry.Text == old)
                    {
                        if (old != value && !string.IsNullOrEmpty(value))
                        {
                            entry.Text = old;
                        }
                    }

                    // Update the cell data dictionary with the actual value set
                    _cellData[position] = entry.Text;

                    return;
                }

                // For Picker controls
                else if (cellView is Picker picker)
                {
                    // Check if the value exists in the picker items before setting
                    if (picker.Items.Contains(value))
                    {
                        picker.SelectedItem = value;

                        // Update cell data
                        _cellData[position] = value;
                    }
                    else
                    {
                        // Don't change the selection if the value doesn't exist
                        string currentValue = picker.SelectedItem?.ToString() ?? "";
                        // When the pasted value is not one of the Picker items, the current
                        // selection stays. The check after the main-thread block then skips
                        // CellValueChanged for this cell.
                        _cellData[position] = currentValue;
                    }

                    return;
                }

                // For MultiSelectDropdown controls
                else if (cellView is MultiSelectDropdown multiSelect)
                {

                    // Handle the :: delimiter
                    string cleanValue = value.Replace("::", ", ");

                    // The control receives "::" turned into ", ", but _cellData keeps the raw
                    // value. For example, "A::B" shows as "A, B" and is stored as "A::B".
                    multiSelect.SetSelectedItemsFromString(cleanValue);
                    _cellData[position] = value;
                    return;
                }

                // For NormalizationOptionsControl
                else if (cellView is NormalizationOptionsControl normControl)
                {

                    // First store the current value
                    string oldVal = normControl.CurrentValue ?? "";

                    // Set the entry text
                    normControl.CurrentValue = value;

                    // A value the control did not take, if it is non-empty and differs from the
                    // old one, is reverted, and _cellData is left as it was.
                    if (normControl.CurrentValue != value)
                    {
                        if (oldVal != value && !string.IsNullOrEmpty(value))
                        {
                            normControl.CurrentValue = oldVal;
                            return;
                        }
                    }

                    // Store the actual value
                    _cellData[position] = normControl.CurrentValue;
                    return;
                }

                // For any other control type
                else
                {
                    // Other control types keep only the data. The view itself is not changed.
                    _cellData[position] = value;
                    return;
                }
            });
        }
        else
        {
            // If view not found, just update the data
            _cellData[position] = value;
        }

        // Check if a valid picker value was set
        if (cellView is Picker picker && !picker.Items.Contains(value))
        {
            // Skip notification for invalid choices
            return;
        }

        // Notify about the change
        await NotifyCellValueChanged(position, _cellData[position]);
    }

    // Helper method to notify about value changes
    private async Task NotifyCellValueChanged(CellPosition position, string value)
    {
        // Trigger value changed event
        CellValueChanged?.Invoke(this, new CellValueChangedEventArgs(position, value));

    }

    // Helper method to check if pasting is possible
    public bool CanPaste()
    {
        var selectedCells = GetSelectedCells();
        if (selectedCells.Count == 0)
        {
            return false;
        }

        // Pasting is possible if at least one selected cell is editable
        foreach (var cell in selectedCells)
        {
            // A cell is editable if it's either:
            // 1. Not in a read-only column, OR
            // 2. Has an explicit read-only status set to false
            bool isReadOnly = _cellReadOnlyStatus.GetValueOrDefault(cell, IsColumnReadOnly(cell.Column));

            // One editable cell is enough to allow a paste.
            if (!isReadOnly)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns a copy, so callers cannot change the internal selection.
    /// </summary>
    public HashSet<CellPosition> GetSelectedCells()
    {
        var result = new HashSet<CellPosition>();
        foreach (var position in _selectedCells)
        {
            result.Add(position);
        }
        return result;
    }

    public void DebugGridState()
    {
        if (_cellData.Count > 0)
        {
            foreach (var row in _cellData.Keys.GroupBy(k => k.Row).OrderBy(g => g.Key))
            {
                var cells = row.OrderBy(k => k.Column).Select(k => k.Column);
            }
        }
    }

    /// <summary>
    /// Out-of-range indices are ignored. Colors change only on the next repaint.
    /// </summary>
    public void SetColumnReadOnly(int columnIndex, bool isReadOnly)
    {
        if (columnIndex >= 0 && columnIndex < _readOnlyColumns.Count)
        {
            _readOnlyColumns[columnIndex] = isReadOnly;
        }
    }

    public void SetColumnResizable(int columnIndex, bool isResizable)
    {
        if (columnIndex >= 0 && columnIndex < _resizableColumns.Count)
        {
            _resizableColumns[columnIndex] = isResizable;

            // Recreate splitters if needed
            if (_splitters.Count > 0)
            {
                // Splitters are rebuilt only when they already exist. Otherwise the new flag takes
                // effect when they are first created.
                AddSplitters();
            }
        }
    }

    public bool IsColumnReadOnly(int columnIndex)
    {
        return columnIndex >= 0 && columnIndex < _readOnlyColumns.Count &&
               _readOnlyColumns[columnIndex];
    }

    public bool IsColumnResizable(int columnIndex)
    {
        return columnIndex >= 0 && columnIndex < _resizableColumns.Count &&
               _resizableColumns[columnIndex];
    }

    protected override void OnChildAdded(Element child)
    {
        base.OnChildAdded(child);
        // The first View added to the grid builds the splitters if they do not exist yet, so cells
        // registered before the dispatched call in InitializeResizableColumns still get resize
        // handles.
        if (child is View && _splitters.Count == 0 && _columnWidths.Count > 1)
        {
            AddSplitters();
        }
    }

    private void AddSplitters()
    {
        foreach (var splitter in _splitters)
        {
            if (Children.Contains(splitter))
                Children.Remove(splitter);
        }
        _splitters.Clear();

        for (int i = 0; i < _columnWidths.Count; i++)
        {
            if (IsColumnResizable(i))
            {
                var splitter = new GridSplitter(i, this);
                _splitters.Add(splitter);

                // Position splitter at the boundary between columns
                if (i < _columnWidths.Count - 1)
                {
                    // Put splitter at the start of the next column
                    // This way it won't overlap with header buttons at the right edge
                    splitter.SetValue(Grid.ColumnProperty, i + 1);
                    // Column i's handle sits at the start of column i+1, so the handle for column
                    // 0 is in column 1. Only the last column's handle stays in its own column.
                    splitter.SetValue(Grid.ColumnSpanProperty, 1);
                }
                else
                {
                    // For the last column, keep the splitter in that column
                    splitter.SetValue(Grid.ColumnProperty, i); // Still in last column
                    splitter.SetValue(Grid.ColumnSpanProperty, 1);
                }
                splitter.SetValue(Grid.RowProperty, 0);
                // The splitter spans every row that exists now, and at least one when no rows are
                // defined. Rows added later are not covered until the next rebuild.
                splitter.SetValue(Grid.RowSpanProperty, Math.Max(1, RowDefinitions.Count));
                // Each splitter goes into _splitters before Children.Add, so OnChildAdded already
                // sees a non-empty list and does not start a second rebuild from inside this one.
                Children.Add(splitter);
            }
        }
    }

    public void UpdateColumnWidth(int columnIndex, double newWidth)
    {
        if (columnIndex >= 0 && columnIndex < ColumnDefinitions.Count && IsColumnResizable(columnIndex))
        {
            // Widths below MinColumnWidth are raised to it. With the default of 80, a drag to 50
            // gives 80. Columns that are not resizable and out-of-range indices are ignored.
            newWidth = Math.Max(newWidth, MinColumnWidth);
            ColumnDefinitions[columnIndex].Width = new GridLength(newWidth);
            _columnWidths[columnIndex] = newWidth;
        }
    }

    /// <summary>
    /// UpdateColumnWidth does not raise ColumnWidthsChanged itself. This has to be called
    /// separately.
    /// </summary>
    internal void NotifyColumnWidthChanged() => ColumnWidthsChanged?.Invoke(this, EventArgs.Empty);
    /// <summary>
    /// These getters return copies, so callers cannot change the grid's lists.
    /// </summary>
    public List<double> GetColumnWidths() => _columnWidths.ToList();
    public List<bool> GetReadOnlyColumns() => _readOnlyColumns.ToList();
    public List<bool> GetResizableColumns() => _resizableColumns.ToList();
    public void OnHeaderClick(int columnIndex) => HeaderClicked?.Invoke(this, columnIndex);

    /// <summary>
    /// Adds a new column to the grid
    /// </summary>
    /// <param name="columnHeader">Header text for the new column</param>
    /// <param name="columnWidth">Width of the new column (uses DefaultColumnWidth if not specified)</param>
    /// <param name="isReadOnly">Whether the column should be read-only</param>
    /// <param name="isResizable">Whether the column should be resizable</param>
    /// <param name="isCustom">Whether this is a custom column (will show options button)</param>
    /// <returns>The index of the newly added column</returns>
    public int AddColumn(string columnHeader = "", double? columnWidth = null, bool isReadOnly = false, bool isResizable = true, bool isCustom = true)
    {
        if (!AllowAddColumns)
        {
            throw new InvalidOperationException("Adding columns is not enabled. Set AllowAddColumns to true.");
        }

        // Calculate the actual width to use
        double actualWidth = columnWidth ?? DefaultColumnWidth;
        // With no width given, DefaultColumnWidth is used, 120 by default. Any width is then
        // raised to at least MinColumnWidth, so 40 becomes 80.
        actualWidth = Math.Max(actualWidth, MinColumnWidth);

        // Get the new column index
        int newColumnIndex = _columnWidths.Count;

        // Add the column definition
        _columnWidths.Add(actualWidth);
        _readOnlyColumns.Add(isReadOnly);
        _resizableColumns.Add(isResizable);
        _customColumns.Add(isCustom);

        // Add the actual column to the grid
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(actualWidth) });

        // Create action buttons ONLY for custom columns
        if (isCustom && ShowColumnActions)
        {
            CreateColumnActionButtons(newColumnIndex);
        }

        // Add splitters if needed
        if (_columnWidths.Count > 1)
        {
            AddSplitters();
        }

        // Fire column added event
        ColumnAdded?.Invoke(this, new ColumnAddedEventArgs(newColumnIndex, columnHeader));

        // New columns are always appended, so the index equals the previous column count and
        // existing cells keep their positions.
        return newColumnIndex;
    }

    /// <summary>
    /// Buttons are created only for custom columns while ShowColumnActions is on.
    /// </summary>
    private void CreateColumnActionButtons(int columnIndex)
    {
        // Only create action buttons for custom columns
        if (columnIndex >= _customColumns.Count || !_customColumns[columnIndex] || !ShowColumnActions)
        {
            return;
        }

        var actionButtons = new ColumnActionButtons(columnIndex, this);

        // Store reference
        _columnActionButtons[columnIndex] = actionButtons;

        // Position in header row, far right corner
        Grid.SetColumn(actionButtons, columnIndex);
        Grid.SetRow(actionButtons, 0); // Headers are in row 0
        actionButtons.HorizontalOptions = LayoutOptions.End;
        actionButtons.VerticalOptions = LayoutOptions.Start; // Align to top
        // The buttons share the header cell with its content and are drawn above it.
        actionButtons.ZIndex = 2000;

        // Add to grid
        Children.Add(actionButtons);
    }

    private void RemoveColumnActionButtons(int columnIndex)
    {
        if (_columnActionButtons.TryGetValue(columnIndex, out var actionButtons))
        {
            if (Children.Contains(actionButtons))
            {
                Children.Remove(actionButtons);
            }
            _columnActionButtons.Remove(columnIndex);
        }
    }

    /// <summary>
    /// ColumnActionButtons is built with its column index, so after indices shift the buttons are
    /// recreated rather than moved.
    /// </summary>
    private void UpdateColumnActionButtonPositions()
    {
        // Only update positions if custom columns show action buttons
        if (!ShowColumnActions)
        {
            return; // Nothing to update if no action buttons are shown
        }

        // Remove all existing action buttons
        foreach (var actionButton in _columnActionButtons.Values)
        {
            if (Children.Contains(actionButton))
            {
                Children.Remove(actionButton);
            }
        }
        _columnActionButtons.Clear();

        // Recreate action buttons with correct indices ONLY for custom columns
        for (int i = 0; i < _customColumns.Count; i++)
        {
            if (_customColumns[i])
            {
                CreateColumnActionButtons(i);
            }
        }
    }

    /// <summary>
    /// Removes a column from the grid and moves all data accordingly
    /// </summary>
    /// <param name="columnIndex">Index of the column to remove</param>
    /// <returns>True if successful, false if removal was not possible</returns>
    public bool RemoveColumn(int columnIndex)
    {
        // Unlike CanRemoveColumn, this throws when columns are locked instead of returning false.
        if (!AllowAddColumns)
        {
            throw new InvalidOperationException("Modifying columns is not enabled. Set AllowAddColumns to true.");
        }

        if (columnIndex < 0 || columnIndex >= _columnWidths.Count)
        {
            return false;
        }

        // At least one column always remains, and CanRemoveColumn applies the same rule.
        if (_columnWidths.Count <= 1)
        {
            return false; // Cannot remove the last column
        }

        // The buttons for the removed column are dropped while _columnActionButtons is still keyed
        // by the old indices.
        RemoveColumnActionButtons(columnIndex);

        // Store the cells to remove and data to keep
        var cellsToRemove = _cellViews.Keys.Where(pos => pos.Column == columnIndex).ToList();
        foreach (var cellPos in cellsToRemove)
        {
            // The cell, or the border around it, also leaves the layout that holds it.
            View removedView = _cellBorders.TryGetValue(cellPos, out var removedBorder) ? removedBorder : _cellViews[cellPos];
            (removedView.Parent as Layout)?.Remove(removedView);
            _cellViews.Remove(cellPos);
            _cellData.Remove(cellPos);
            _cellReadOnlyStatus.Remove(cellPos);
            _cellBorders.Remove(cellPos);
            _selectedCells.Remove(cellPos);
        }

        // Shift all cells to the right of this column one position to the left
        var cellsToShift = _cellViews.Keys.Where(pos => pos.Column > columnIndex).ToList();
        // New collections are built, not edited in place, because moving key (r, c) to (r, c-1) in
        // the same dictionary would overwrite an entry not yet moved. For example, removing column
        // 1 of 4 maps (r,2) to (r,1) and (r,3) to (r,2).
        var updatedCellViews = new Dictionary<CellPosition, View>();
        var updatedCellData = new Dictionary<CellPosition, string>();
        var updatedCellBorders = new Dictionary<CellPosition, Border>();
        var updatedCellReadOnlyStatus = new Dictionary<CellPosition, bool>();
        var updatedSelectedCells = new HashSet<CellPosition>();

        // First, copy cells that are to the left of the removed column
        foreach (var kvp in _cellViews)
        {
            if (kvp.Key.Column < columnIndex)
            {
                updatedCellViews[kvp.Key] = kvp.Value;
            }
        }
        foreach (var kvp in _cellData)
        {
            if (kvp.Key.Column < columnIndex)
            {
                updatedCellData[kvp.Key] = kvp.Value;
            }
        }
        foreach (var kvp in _cellBorders)
        {
            if (kvp.Key.Column < columnIndex)
            {
                updatedCellBorders[kvp.Key] = kvp.Value;
            }
        }
        foreach (var kvp in _cellReadOnlyStatus)
        {
            if (kvp.Key.Column < columnIndex)
            {
                updatedCellReadOnlyStatus[kvp.Key] = kvp.Value;
            }
        }
        foreach (var pos in _selectedCells)
        {
            if (pos.Column < columnIndex)
            {
                updatedSelectedCells.Add(pos);
            }
        }

        // Now shift cells to the right of the removed column
        foreach (var cellPos in cellsToShift)
        {
            var newPos = new CellPosition(cellPos.Row, cellPos.Column - 1);

            // Move the cell view
            if (_cellViews.TryGetValue(cellPos, out var view))
            {
                // The view also has to move in the layout. Otherwise it would still draw in its
                // old column after ColumnDefinitions shrinks.
                updatedCellViews[newPos] = view;
                // Update the Grid column position in the UI
                Grid.SetColumn(view, newPos.Column);
            }

            // Move the cell data
            if (_cellData.TryGetValue(cellPos, out var data))
            {
                updatedCellData[newPos] = data;
            }

            // Move the cell border
            if (_cellBorders.TryGetValue(cellPos, out var border))
            {
                updatedCellBorders[newPos] = border;
                // A wrapped cell is placed in the layout through its border.
                Grid.SetColumn(border, newPos.Column);
            }

            // Move the cell's read-only override
            if (_cellReadOnlyStatus.TryGetValue(cellPos, out var isReadOnly))
            {
                updatedCellReadOnlyStatus[newPos] = isReadOnly;
            }

            // Update selection if this cell was selected
            if (_selectedCells.Contains(cellPos))
            {
                updatedSelectedCells.Add(newPos);
            }
        }

        // Replace the dictionaries with the updated ones
        _cellViews.Clear();
        _cellData.Clear();
        _cellBorders.Clear();
        _cellReadOnlyStatus.Clear();
        _selectedCells.Clear();

        foreach (var kvp in updatedCellViews)
        {
            _cellViews[kvp.Key] = kvp.Value;
        }
        foreach (var kvp in updatedCellData)
        {
            _cellData[kvp.Key] = kvp.Value;
        }
        foreach (var kvp in updatedCellBorders)
        {
            _cellBorders[kvp.Key] = kvp.Value;
        }
        foreach (var kvp in updatedCellReadOnlyStatus)
        {
            _cellReadOnlyStatus[kvp.Key] = kvp.Value;
        }
        foreach (var pos in updatedSelectedCells)
        {
            _selectedCells.Add(pos);
        }

        // Remove the column from tracking lists
        _columnWidths.RemoveAt(columnIndex);
        // The four per-column lists must stay the same length as ColumnDefinitions, so all of them
        // lose the same index.
        _readOnlyColumns.RemoveAt(columnIndex);
        _resizableColumns.RemoveAt(columnIndex);
        _customColumns.RemoveAt(columnIndex);

        // Remove the actual column from the grid
        ColumnDefinitions.RemoveAt(columnIndex);

        // Update splitters
        if (_columnWidths.Count > 1)
        {
            AddSplitters();
        }

        // Update column action buttons
        UpdateColumnActionButtonPositions();

        // Update visual appearance
        UpdateCellAppearance();

        // Notify of change
        ColumnDeleted?.Invoke(this, new ColumnDeletedEventArgs(columnIndex));

        return true;
    }

    /// <summary>
    /// Renames a column header
    /// </summary>
    /// <param name="columnIndex">Index of the column to rename</param>
    /// <param name="newHeader">New header text</param>
    public void RenameColumn(int columnIndex, string newHeader)
    {
        // Out-of-range and non-custom columns are ignored without notice. The grid stores no
        // header text and only raises the event. Unlike RemoveColumn, this does not require
        // AllowAddColumns.
        if (columnIndex < 0 || columnIndex >= _customColumns.Count)
        {
            return;
        }

        // Only custom columns can be renamed
        if (!_customColumns[columnIndex])
        {
            return;
        }

        // Fire the column renamed event so the parent can update the header text
        ColumnRenamed?.Invoke(this, new ColumnRenamedEventArgs(columnIndex, newHeader));
    }

    /// <summary>
    /// Determines if a column is a custom column
    /// </summary>
    /// <param name="columnIndex">Index of the column to check</param>
    /// <returns>True if the column is a custom column</returns>
    public bool IsColumnCustom(int columnIndex)
    {
        return columnIndex >= 0 && columnIndex < _customColumns.Count && _customColumns[columnIndex];
    }

    /// <summary>
    /// Gets the current number of columns in the grid
    /// </summary>
    public int ColumnCount => _columnWidths.Count;

    /// <summary>
    /// Checks if a column can be removed
    /// </summary>
    public bool CanRemoveColumn(int columnIndex)
    {
        return AllowAddColumns && columnIndex >= 0 && columnIndex < _columnWidths.Count && _columnWidths.Count > 1;
    }

    /// <summary>
    /// Gets the custom column flags
    /// </summary>
    public List<bool> GetCustomColumns() => _customColumns.ToList();

    /// <summary>
    /// Recreates action buttons for all custom columns - useful when enabling AllowAddColumns after initialization
    /// </summary>
    public void CreateActionButtonsForCustomColumns()
    {
        if (!ShowColumnActions)
        {
            return;
        }

        // Remove existing action buttons first
        foreach (var actionButton in _columnActionButtons.Values.ToList())
        {
            if (Children.Contains(actionButton))
            {
                Children.Remove(actionButton);
            }
        }
        _columnActionButtons.Clear();

        // Recreate action buttons for custom columns only
        for (int i = 0; i < _customColumns.Count; i++)
        {
            if (_customColumns[i])
            {
                CreateColumnActionButtons(i);
            }
        }
    }
}
