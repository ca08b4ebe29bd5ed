/*
 * Blazor component that shows annotation rows in a Tabulator grid, driven through a JavaScript
 * module, and acts as the table side of IAnnotationDataService. On init it subscribes to the
 * service's events and takes the service's rows and header list. After the first render it imports
 * the module, registers a DotNetObjectReference on window for JS callbacks, and builds the grid.
 * Grid fields are named "col_{i}" by position in headerTexts, and row keys are mapped between
 * display headers and original names through _knownColumns. Request-style events carry a result
 * object that the handler completes, and column rename and delete are allowed only for columns
 * after the is-reference column.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using norbeLix.UI.Services;
using norbeLix.UI.Extensions;
using System.Text.Json;

namespace norbeLix.UI.Components;

/// <summary>
/// Event subscriptions made in OnInitialized and the JS module and object reference created after
/// the first render are all released in DisposeAsync, which the service can also trigger through
/// OnDisposeRequested.
/// </summary>
public class AnnotationEditor : LayoutComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime JSRuntime { get; set; } = default!;
    /// <summary>
    /// The service is both the data source and a message hub: it raises change notifications and
    /// request events that this component handles, and it receives rows back through UpdateData.
    /// </summary>
    [Inject] private IAnnotationDataService AnnotationDataService { get; set; } = default!;

    // UI State
    private bool isLoading = true;
    /// <summary>
    /// Rows keyed by original column names (for example "display_id", not "Display ID"), in the
    /// order they appear in the grid.
    /// </summary>
    private BufferedObservableCollection<OrderedDictionary<string, string>> annotationData = new();
    /// <summary>
    /// Header texts in display order; position i here is the grid field "col_i", so every
    /// index-based lookup in this class depends on this list's order.
    /// </summary>
    private List<string> headerTexts = new();
    /// <summary>
    /// Empty string means no status block is rendered.
    /// </summary>
    private string statusMessage = "";
    private string statusMessageType = "info"; // success, warning, error, info
    
    // JavaScript Module References
    private IJSObjectReference? tabulatorModule;
    /// <summary>
    /// Passed to window.setBlazorComponentReference so the page's JS can call the [JSInvokable]
    /// methods; it is disposed in DisposeAsync.
    /// </summary>
    private DotNetObjectReference<AnnotationEditor>? dotNetObjectRef;
    
    // Known annotation columns for display name mapping
    private static readonly Dictionary<string, string> _knownColumns = new()
    {
        { "unique_id", "Unique ID" },
        { "display_id", "Display ID" },
        { "is_reference", "Is Reference" }
    };

    // Element IDs for JavaScript interop
    private const string TableElementId = "tabulator-table";

    #region Blazor Lifecycle Methods

    /// <summary>
    /// Hand-written render tree: page div &gt; main &gt; container div, holding a loading note, the
    /// table host, or an empty-state message. Sequence numbers are fixed per element so Blazor can
    /// diff branches between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "page");
        builder.OpenElement(2, "main");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "container");

        // isLoading is cleared synchronously in OnInitialized, so the first render already takes
        // the data or empty branch.
        if (isLoading)
        {
            // Loading indicator
            builder.AddMarkupContent(5, "<div class=\"loading\"><p>Loading data...</p></div>");
        }
        else if (annotationData?.Count > 0)
        {
            // The host div below is only rendered when rows exist, which matches the row-count
            // guard in InitializeTabulator; its id must equal TableElementId.
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "data-display");

            // Host element for the table
            builder.AddMarkupContent(8, "<div id=\"tabulator-table\" class=\"tabulator-table\" tabindex=\"0\"></div>");

            // Status text is only rendered inside the data branch, so messages set while there are
            // no rows are not shown.
            if (!string.IsNullOrEmpty(statusMessage))
            {
                builder.OpenElement(9, "div");
                builder.AddAttribute(10, "class", "status-message " + GetStatusMessageClass());
                builder.OpenElement(11, "p");
                builder.AddContent(12, statusMessage);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }
        else
        {
            // Nothing to show
            builder.AddMarkupContent(13, "<div class=\"empty-state\"><p>Error: No data loaded!</p></div>");
        }

        // These three closes pair with the outer div, main and container div opened at the top,
        // and must stay balanced with those opens.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Subscribes to every service event before taking the data; each subscription has a matching
    /// unsubscribe in DisposeAsync, so a new event needs entries in both places.
    /// </summary>
    protected override void OnInitialized()
    {
        base.OnInitialized();

        // Subscribe to data change events
        AnnotationDataService.DataChanged += OnDataChanged;
        AnnotationDataService.SelectAllRequested += OnSelectAllRequested;
        AnnotationDataService.ClearSelectionRequested += OnClearSelectionRequested;
        AnnotationDataService.SyncTableDataRequested += OnSyncTableDataRequested;
        AnnotationDataService.PasteDataRequested += OnPasteDataRequested;
        AnnotationDataService.CopyDataRequested += OnCopyDataRequested;
        AnnotationDataService.ColumnAdded += OnColumnAdded;
        AnnotationDataService.ColumnRenamed += OnColumnRenamed;
        AnnotationDataService.ColumnDeleted += OnColumnDeleted;
        AnnotationDataService.ColumnDeleteRequested += OnColumnDeleteRequested;
        AnnotationDataService.ColumnRenameRequested += OnColumnRenameRequested;
        AnnotationDataService.GetSelectedColumnNameRequested += OnGetSelectedColumnNameRequested;
        AnnotationDataService.GetSelectedColumnIndexRequested += OnGetSelectedColumnIndexRequested;
        AnnotationDataService.GetColumnIsCustomRequested += OnGetColumnIsCustomRequested;
        AnnotationDataService.DisposeTableServiceRequested += OnDisposeRequested;

        // Load initial data
        annotationData = AnnotationDataService.AnnotationData;
        // Both fields come straight from the service's properties; later refreshes come from
        // OnDataChanged or the column events.
        headerTexts = AnnotationDataService.HeaderTexts;

        // Cleared even if the service has no rows, which leads to the empty-state branch rather
        // than the loading note.
        isLoading = false;
    }

    /// <summary>
    /// Maps the stored type to a CSS class; any value other than the four known ones renders as
    /// "info".
    /// </summary>
    private string GetStatusMessageClass()
    {
        return statusMessageType switch
        {
            "success" => "success",
            "warning" => "warning", 
            "error" => "error",
            "info" => "info",
            _ => "info"
        };
    }

    /// <summary>
    /// Sets the message and re-renders at once. For any type except "error", it schedules a clear
    /// five seconds later.
    /// </summary>
    private void SetStatusMessage(string message, string type = "info")
    {
        statusMessage = message;
        statusMessageType = type;
        StateHasChanged();
        
        // Auto-clear non-error messages after 5 seconds
        if (type != "error")
        {
            // The delay continuation runs off the renderer's context, so the clear is marshalled
            // back through InvokeAsync before touching state.
            Task.Delay(5000).ContinueWith(_ =>
            {
                InvokeAsync(() =>
                {
                    // Compared by text, so a newer different message survives this timer, while
                    // setting the same text again within five seconds is still cleared by the
                    // earlier timer.
                    if (statusMessage == message) // Only clear if it's still the same message
                    {
                        statusMessage = "";
                        StateHasChanged();
                    }
                });
            });
        }
    }

    // External interface for ribbon integration
    [JSInvokable]
    public async Task SelectAllFromExternal()
    {
        // Entry point for JS through the window reference; failures surface as status messages
        // from SelectAllDataAsync rather than as exceptions.
        await SelectAllDataAsync();
    }

    // Paste functionality triggered from ribbon
    [JSInvokable]
    public async Task TriggerPasteFromClipboard()
    {
        try
        {
            // The service handles the paste and raises PasteDataRequested, which reaches
            // OnPasteDataRequested; a false return here only adds a warning.
            var success = await AnnotationDataService.PasteFromClipboardAsync(false);
            if (!success)
            {
                SetStatusMessage("Failed to paste data", "warning");
            }
        }
        catch (Exception ex)
        {
            SetStatusMessage($"Error pasting data: {ex.Message}", "error");
        }
    }

    #endregion

    #region Column Management Methods

    /// <summary>
    /// Called from JS to add a column. It returns false with an error message for blank or
    /// duplicate names, and true once the service accepted the call; the grid is rebuilt later by
    /// OnColumnAdded.
    /// </summary>
    [JSInvokable("AddColumnFromTable")]
    public async Task<bool> AddColumnFromTable(string columnName)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(columnName))
            {
                SetStatusMessage("Column name cannot be empty", "error");
                return false;
            }

            // Case-insensitive, so "Notes" is rejected when "notes" already exists.
            if (headerTexts.Contains(columnName, StringComparer.OrdinalIgnoreCase))
            {
                SetStatusMessage("A column with that name already exists", "error");
                return false;
            }

            // Only the service is changed here; headerTexts is refreshed when the service raises
            // ColumnAdded.
            AnnotationDataService.AddColumn(columnName);
            return true;
        }
        catch (Exception ex)
        {
            SetStatusMessage($"Error adding column: {ex.Message}", "error");
            return false;
        }
    }

    /// <summary>
    /// Called from JS with a headerTexts position. It validates the new name the same way as
    /// AddColumnFromTable, then requires the target to be a custom column.
    /// </summary>
    [JSInvokable("RenameColumnFromTable")]
    public async Task<bool> RenameColumnFromTable(int columnIndex, string newName)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(newName))
            {
                SetStatusMessage("Column name cannot be empty", "error");
                return false;
            }

            // The check runs against all headers, including the target itself, so a rename that
            // only changes case, such as "notes" to "Notes", is rejected.
            if (headerTexts.Contains(newName, StringComparer.OrdinalIgnoreCase))
            {
                SetStatusMessage("A column with that name already exists", "error");
                return false;
            }

            // Check if column is custom (not read-only)
            var customColumns = GetCustomColumns();
            // An index at or past the end is rejected here; a negative index makes the list
            // indexer throw, which the catch reports as an error message.
            if (columnIndex >= customColumns.Count || !customColumns[columnIndex])
            {
                SetStatusMessage("Column editing is only allowed on custom columns (columns after 'Is Reference')", "error");
                return false;
            }

            AnnotationDataService.RenameColumn(columnIndex, newName);
            return true;
        }
        catch (Exception ex)
        {
            SetStatusMessage($"Error renaming column: {ex.Message}", "error");
            return false;
        }
    }

    /// <summary>
    /// Deletes by headerTexts position with the same custom-column rule as rename; the grid is
    /// rebuilt by OnColumnDeleted once the service raises it.
    /// </summary>
    [JSInvokable("DeleteColumnFromTable")]
    public async Task<bool> DeleteColumnFromTable(int columnIndex)
    {
        try
        {
            // Check if column is custom (not read-only)
            var customColumns = GetCustomColumns();
            if (columnIndex >= customColumns.Count || !customColumns[columnIndex])
            {
                SetStatusMessage("Column editing is only allowed on custom columns (columns after 'Is Reference')", "error");
                return false;
            }

            AnnotationDataService.DeleteColumn(columnIndex);
            return true;
        }
        catch (Exception ex)
        {
            SetStatusMessage($"Error deleting column: {ex.Message}", "error");
            return false;
        }
    }

    // Simplified methods that get column info from table instead of expecting it to be selected
    public async Task<int> GetSelectedColumnIndexAsync()
    {
        // Asks the JS module for the selected column and turns its field back into a headerTexts
        // index. It returns -1 when the module is not loaded, the call fails or throws, the field
        // is not "col_n", or n is outside headerTexts.
        if (tabulatorModule == null)
        {
            return -1;
        }

        try
        {
            // Get the currently selected column from table
            var result = await tabulatorModule.InvokeAsync<JsonElement>("getSelectedColumn", TableElementId);
            // The raw JSON is deserialized into a private result type with default serializer
            // options.
            var tabulatorResult = JsonSerializer.Deserialize<TabulatorColumnResult>(result.GetRawText());
            
            if (tabulatorResult?.Success == true && tabulatorResult.Column != null)
            {
                // Extract index from field name (e.g., "col_2" -> 2)
                var field = tabulatorResult.Column.Field ?? "";
                int displayIndex = -1;
                
                // Extract number from field like "col_2"
                if (field.StartsWith("col_") && int.TryParse(field.Substring(4), out int parsedIndex))
                {
                    // For "col_2", Substring(4) is "2", so this is index 2; "col_-1" parses to -1
                    // and is dropped by the range check below.
                    int dataIndex = parsedIndex;
                    
                    // Validate that this is a valid dataset column
                    if (dataIndex >= 0 && dataIndex < headerTexts.Count)
                    {
                        // Reached only when the index is valid for the current headers; any other
                        // field leaves -1.
                        displayIndex = dataIndex;
                    }
                }
                
                // Only return the column if it's a valid dataset column
                if (displayIndex >= 0)
                {
                    return displayIndex;
                }
            }
        }
        catch
        {
        }

        // Exceptions from interop or deserialization are swallowed in the catch above and also end
        // here as -1.
        return -1;
    }

    /// <summary>
    /// Maps the selected index to its header text; the null returned for no selection is passed on
    /// unchanged by OnGetSelectedColumnNameRequested.
    /// </summary>
    public async Task<string?> GetSelectedColumnNameAsync()
    {
        var selectedIndex = await GetSelectedColumnIndexAsync();
        if (selectedIndex >= 0 && selectedIndex < headerTexts.Count)
        {
            return headerTexts[selectedIndex];
        }
        return null;
    }

    #endregion

    #region JavaScript Interop & Table Management

    /// <summary>
    /// Runs only once: it imports the module, creates the .NET reference, registers it on window,
    /// then builds the grid. Any failure in that chain leaves an error message and skips the
    /// remaining steps.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            try
            {
                // Load the Tabulator interop module
                tabulatorModule = await JSRuntime.InvokeAsync<IJSObjectReference>("import", "./js/tabulator-interop.js");
                
                // Create a DotNetObjectReference to this component instance
                dotNetObjectRef = DotNetObjectReference.Create(this);
                
                // Set the component reference on window object for JavaScript callbacks
                await JSRuntime.InvokeVoidAsync("window.setBlazorComponentReference", dotNetObjectRef);
                
                // Called after registration so that callbacks raised during grid setup can already
                // reach this component.
                await InitializeTabulator();
            }
            catch (Exception ex)
            {
                SetStatusMessage($"Error loading table module: {ex.Message}", "error");
            }
        }
    }

    /// <summary>
    /// Asks the grid to select everything. It returns false without a message when the module is
    /// not loaded, and with a warning or error message when JS reports failure or throws.
    /// </summary>
    public async Task<bool> SelectAllDataAsync()
    {
        if (tabulatorModule == null) return false;

        try
        {
            // The module looks the grid up by the host element's id.
            var result = await tabulatorModule.InvokeAsync<JsonElement>("selectAllTabulatorData", TableElementId);
            var tabulatorResult = JsonSerializer.Deserialize<TabulatorResult>(result.GetRawText());
            
            if (tabulatorResult?.Success == true)
            {
                return true;
            }
            else
            {
                SetStatusMessage(tabulatorResult?.Message ?? "Failed to select all data", "warning");
                return false;
            }
        }
        catch (Exception ex)
        {
            SetStatusMessage($"Error selecting data: {ex.Message}", "error");
            return false;
        }
    }

    /// <summary>
    /// Same pattern as SelectAllDataAsync, but for clearing the selection.
    /// </summary>
    public async Task<bool> ClearSelectionAsync()
    {
        if (tabulatorModule == null) return false;

        try
        {
            var result = await tabulatorModule.InvokeAsync<JsonElement>("clearTabulatorSelection", TableElementId);
            var tabulatorResult = JsonSerializer.Deserialize<TabulatorResult>(result.GetRawText());
            
            if (tabulatorResult?.Success == true)
            {
                return true;
            }
            else
            {
                SetStatusMessage(tabulatorResult?.Message ?? "Failed to clear selection", "warning");
                return false;
            }
        }
        catch (Exception ex)
        {
            SetStatusMessage($"Error clearing selection: {ex.Message}", "error");
            return false;
        }
    }

    /// <summary>
    /// Pulls the grid's current rows from JS and rebuilds them as dictionaries keyed by original
    /// names, then replaces the service's data. Columns are read by "col_i" position, so
    /// headerTexts must still match the grid's columns when this runs.
    /// </summary>
    public async Task<bool> SyncTableDataToServiceAsync()
    {
        if (tabulatorModule == null)
        {
            SetStatusMessage("Table not initialized", "error");
            return false;
        }

        try
        {
            // Expected shape is { Success, Message, Data }, with Data as an array of row objects.
            var result = await tabulatorModule.InvokeAsync<JsonElement>("getTabulatorData", TableElementId);
            var tabulatorResult = JsonSerializer.Deserialize<TabulatorDataResult>(result.GetRawText());
            
            if (tabulatorResult?.Success == true)
            {
                var syncedData = new BufferedObservableCollection<OrderedDictionary<string, string>>();
                
                // A missing Data property deserializes to an undefined JsonElement, which fails
                // this check and reports an unexpected format.
                if (tabulatorResult.Data.ValueKind == JsonValueKind.Array)
                {
                    var dataArray = tabulatorResult.Data.EnumerateArray();
                    foreach (var row in dataArray)
                    {
                        var orderedDict = new OrderedDictionary<string, string>();
                        // A non-object entry still adds an empty dictionary, so the row count
                        // stays equal to the grid's.
                        if (row.ValueKind == JsonValueKind.Object)
                        {
                            // Convert back to original column names using columnIndex
                            for (int dataIndex = 0; dataIndex < headerTexts.Count; dataIndex++)
                            {
                                // For header "Display ID", originalName is "display_id", so the
                                // row key matches the one the service supplied.
                                string header = headerTexts[dataIndex];
                                string originalName = GetOriginalColumnName(header);
                                
                                // Use columnIndex-based field name
                                string columnField = $"col_{dataIndex}";
                                
                                string value = "";
                                // A missing field becomes an empty string, so every row gets all
                                // headers as keys.
                                if (row.TryGetProperty(columnField, out var prop))
                                {
                                    // Strings are unwrapped; other JSON kinds (numbers, booleans)
                                    // are stored via JsonElement.ToString().
                                    value = prop.ValueKind == JsonValueKind.String ? prop.GetString() ?? "" : prop.ToString();
                                }
                                // Add on an OrderedDictionary throws on a repeated key, so two
                                // headers that map to the same original name make the sync fail
                                // through the catch.
                                orderedDict.Add(originalName, value);
                            }
                        }
                        syncedData.Add(orderedDict);
                    }
                    
                    // Update the service
                    AnnotationDataService.UpdateData(syncedData, headerTexts);
                    // The headers passed with the data are this component's current list.
                    return true;
                }
                else
                {
                    SetStatusMessage("Unexpected data format received from table", "error");
                    return false;
                }
            }
            else
            {
                SetStatusMessage(tabulatorResult?.Message ?? "Failed to sync table data", "error");
                return false;
            }
        }
        catch (Exception ex)
        {
            SetStatusMessage($"Error syncing data: {ex.Message}", "error");
            return false;
        }
    }

    #endregion

    #region Private Implementation Methods

    /// <summary>
    /// Builds the grid from annotationData and headerTexts, and does nothing when either is empty
    /// or the module is not loaded. Failures only set statusMessage, with no StateHasChanged, so
    /// the text appears on the next render.
    /// </summary>
    private async Task InitializeTabulator()
    {
        // All three conditions must hold; a null list fails the ?. comparison.
        if (annotationData?.Count > 0 && tabulatorModule != null && headerTexts?.Count > 0)
        {
            try
            {
                // Convert annotation data to Tabulator format
                var tableData = annotationData.Select((row, rowIndex) =>
                {
                    // One object per row with "col_i" keys, matching the field names given to the
                    // column definitions below.
                    var tableRow = new Dictionary<string, object?>();
                    
                    foreach (var header in headerTexts)
                    {
                        var originalName = GetOriginalColumnName(header);
                        // Lookup uses the original name, so header "Is Reference" reads the row's
                        // "is_reference" value; a missing key or null value becomes an empty
                        // string.
                        var cellValue = row.TryGetValue(originalName, out var val) ? val ?? "" : "";
                        
                        // Apply default value for _discard columns
                        if (string.IsNullOrEmpty(cellValue) && originalName.EndsWith("_discard", StringComparison.CurrentCultureIgnoreCase))
                            cellValue = "FALSE";
                        
                        // Use columnIndex-based field names
                        var columnField = $"col_{headerTexts.IndexOf(header)}";
                        // IndexOf returns the first match, so the field number is the header's
                        // first position in headerTexts.
                        tableRow[columnField] = cellValue;
                    }
                    
                    return tableRow;
                }).ToArray();

                // Determine editable columns (exclude display_id and is_reference)
                var columns = headerTexts.Select((header, index) =>
                {
                    // Both helper lists are recomputed for every column. Their entries line up
                    // with headerTexts positions, so indexing by the same position is in range.
                    bool isReadOnly = GetReadOnlyColumns()[index];
                    bool isCustomColumn = GetCustomColumns()[index];
                    bool isDiscardColumn = IsDiscardColumn(index);

                    // Anonymous object serialized to JSON for the module. Discard columns get a
                    // FALSE/TRUE list editor, and all others get a text input.
                    var columnDef = new
                    {
                        title = header,
                        field = $"col_{index}",
                        editable = false,
                        editor = isDiscardColumn ? "list" : "input",
                        selectable = !isReadOnly,
                        tooltip = GetColumnTooltip(header, isReadOnly),
                        editorParams = isDiscardColumn ? new
                        {
                            values = new[] { "FALSE", "TRUE" },
                            showListOnEmpty = false,
                            freetext = false
                        } : null,
                        cellClick = isDiscardColumn ? "dropdownArrow" : "plaintext"
                    };
                    
                    return columnDef;
                }).ToArray();

                // Configuration with table height configured in display class
                var config = new
                {
                    data = tableData,
                    columns = columns,
                    layout = "fitColumns",
                    height = "100%",
                    movableColumns = false,
                    history = false, // Disable undo/redo
                    autoColumns = false,
                    selectableRows = false, // No row selection
                    selectableRange = true, // Enable range selection
                    clipboard = "copy", // Only copy, no paste
                    clipboardCopyRowRange = "range",
                    clipboardCopyStyled = false,
                    clipboardCopyConfig = new
                    {
                        columnHeaders = false,
                        columnGroups = false,
                        rowHeaders = false,
                        rowGroups = false,
                        columnCalcs = false,
                        dataTree = false,
                        formatCells = false
                    },
                    selectableRangeColumns = true,
                    selectableRangeRows = true,
                    selectableRangeClearCells = false,
                    editTriggerEvent = "click",
                    columnDefaults = new
                    {
                        resizable = true,
                        headerSort = false,
                        headerTooltip = false,
                        editable = false
                    },
                    placeholder = "No data available"
                };

                // The whole config, including data, crosses to JS in one call; the module's
                // response is checked for Success.
                var result = await tabulatorModule.InvokeAsync<JsonElement>("initializeTabulator", TableElementId, config);
                var tabulatorResult = JsonSerializer.Deserialize<TabulatorResult>(result.GetRawText());
                
                // A null result (for example JSON null) also counts as failure and reports
                // "Unknown error".
                if (tabulatorResult?.Success != true)
                {
                    statusMessage = $"Table initialization failed: {tabulatorResult?.Message ?? "Unknown error"}";
                }
            }
            catch (Exception ex)
            {
                statusMessage = $"Error initializing table: {ex.Message}";
            }
        }
        else if (annotationData?.Count == 0)
        {
            // Only reached when the rows collection exists and is empty; a null collection sets
            // nothing.
            statusMessage = "No data available to display in table.";
        }
    }

    #endregion

    #region Event Handlers

    /// <summary>
    /// async void event handler: the work runs inside InvokeAsync so state changes and rendering
    /// happen on the renderer's context, whatever thread raised the event.
    /// </summary>
    private async void OnDataChanged(object? sender, AnnotationDataChangedEventArgs e)
    {
        await InvokeAsync(async () =>
        {
            // Takes the event's data and headers instead of re-reading the service, then requests
            // a render and rebuilds the grid.
            annotationData = e.Data;
            headerTexts = e.Headers;
            isLoading = false;
            
            StateHasChanged();
            
            // Reinitialize the table with new data
            if (tabulatorModule != null)
            {
                // Skipped before the first render has loaded the module; OnAfterRenderAsync then
                // builds the grid from the fields set here.
                await InitializeTabulator();
            }
        });
    }

    /// <summary>
    /// Marshals to the renderer's context; the bool result is discarded, and failures surface only
    /// as status messages.
    /// </summary>
    private async void OnSelectAllRequested(object? sender, EventArgs e)
    {
        await InvokeAsync(SelectAllDataAsync);
    }

    private async void OnClearSelectionRequested(object? sender, EventArgs e)
    {
        await InvokeAsync(ClearSelectionAsync);
    }

    /// <summary>
    /// Runs the sync and completes the request object so the awaiting service gets true or false.
    /// An exception completes it with false rather than leaving it pending.
    /// </summary>
    private async void OnSyncTableDataRequested(object? sender, SyncTableDataRequestEventArgs e)
    {
        try
        {
            var result = await SyncTableDataToServiceAsync();
            // SetResult is called exactly once on each path.
            e.SyncResult.SetResult(result);
        }
        catch
        {
            e.SyncResult.SetResult(false);
        }
    }

    /// <summary>
    /// Validates the clipboard text, pastes it through JS, and completes PasteResult on every path;
    /// the early return after the empty check is needed so the result is not set twice.
    /// </summary>
    private async void OnPasteDataRequested(object? sender, PasteDataRequestEventArgs e)
    {
        await InvokeAsync(async () =>
        {
            try
            {
                // Whitespace-only clipboard text counts as empty and is not sent to JS.
                if (string.IsNullOrWhiteSpace(e.ClipboardData))
                {
                    SetStatusMessage("No data in clipboard to paste", "warning");
                    e.PasteResult.SetResult(false);
                    return;
                }

                var success = await PasteDataIntoTableAsync(e.ClipboardData);
                if (!success)
                {
                    SetStatusMessage("Failed to paste data into table", "error");
                }
                e.PasteResult.SetResult(success);
            }
            catch (Exception ex)
            {
                SetStatusMessage($"Error pasting data: {ex.Message}", "error");
                e.PasteResult.SetResult(false);
            }
        });
    }

    /// <summary>
    /// Copies the grid's selection and hands it back through the event args. An empty copy counts
    /// as failure, so callers get true only with text in CopiedData.
    /// </summary>
    private async void OnCopyDataRequested(object? sender, CopyDataRequestEventArgs e)
    {
        try
        {
            var copiedData = await CopySelectedDataFromTableAsync();
            if (!string.IsNullOrEmpty(copiedData))
            {
                // Set before completing CopyResult so a caller resuming on that result already
                // sees the text.
                e.CopiedData = copiedData;
                e.CopyResult.SetResult(true);
            }
            else
            {
                e.CopyResult.SetResult(false);
            }
        }
        catch
        {
            e.CopyResult.SetResult(false);
        }
    }

    /// <summary>
    /// Reloads headers and rows from the service after a column was added, rebuilds the grid when
    /// the module exists, then re-renders.
    /// </summary>
    private async void OnColumnAdded(object? sender, ColumnAddedEventArgs e)
    {
        await InvokeAsync(async () =>
        {
            // Sync with the data service
            headerTexts = AnnotationDataService.HeaderTexts;
            annotationData = AnnotationDataService.AnnotationData;
            
            // Reinitialize table with updated structure
            if (tabulatorModule != null)
            {
                await InitializeTabulator();
            }
            
            StateHasChanged();
        });
    }

    /// <summary>
    /// Same refresh sequence as OnColumnAdded, run after a rename.
    /// </summary>
    private async void OnColumnRenamed(object? sender, ColumnRenamedEventArgs e)
    {
        await InvokeAsync(async () =>
        {
            // Sync with the data service
            headerTexts = AnnotationDataService.HeaderTexts;
            annotationData = AnnotationDataService.AnnotationData;
            
            // Reinitialize table with updated structure
            if (tabulatorModule != null)
            {
                await InitializeTabulator();
            }
            
            StateHasChanged();
        });
    }

    /// <summary>
    /// Same refresh sequence as OnColumnAdded, run after a delete.
    /// </summary>
    private async void OnColumnDeleted(object? sender, ColumnDeletedEventArgs e)
    {
        await InvokeAsync(async () =>
        {
            // Sync with the data service
            headerTexts = AnnotationDataService.HeaderTexts;
            annotationData = AnnotationDataService.AnnotationData;
            
            // Reinitialize table with updated structure
            if (tabulatorModule != null)
            {
                await InitializeTabulator();
            }
            
            StateHasChanged();
        });
    }

    /// <summary>
    /// Service-driven delete by headerTexts position, usually the index from
    /// GetSelectedColumnIndexAsync. Negative means nothing selected and gives a warning; non-custom
    /// or out-of-range columns give an error; DeleteResult is completed on every path.
    /// </summary>
    private async void OnColumnDeleteRequested(object? sender, ColumnDeleteRequestEventArgs e)
    {
        try
        {
            // Use displayIndex and look up the column name in headerTexts
            int targetIndex = e.ColumnIndex;
            
            // -1 is what GetSelectedColumnIndexAsync returns when no valid column is selected.
            if (targetIndex >= 0)
            {
                // Check if column is custom (not read-only)
                var customColumns = GetCustomColumns();
                // Also guards the headerTexts access below, since customColumns has one entry per
                // header.
                if (targetIndex >= customColumns.Count || !customColumns[targetIndex])
                {
                    SetStatusMessage("Column editing is only allowed on custom columns (columns after 'Is Reference')", "error");
                    e.DeleteResult.SetResult(false);
                    return;
                }

                // Call the service using the display index
                string columnName = headerTexts[targetIndex];
                // The grid refresh follows through the ColumnDeleted event, not here.
                AnnotationDataService.DeleteColumn(targetIndex); // Pass display index, let service handle conversion
                e.DeleteResult.SetResult(true);
            }
            else
            {
                SetStatusMessage("Please select a column to delete", "warning");
                e.DeleteResult.SetResult(false);
            }
        }
        catch (Exception ex)
        {
            SetStatusMessage($"Error deleting column: {ex.Message}", "error");
            e.DeleteResult.SetResult(false);
        }
    }

    /// <summary>
    /// Service-driven rename, with the same index rules and result handling as
    /// OnColumnDeleteRequested. Name validation is left to the service, unlike
    /// RenameColumnFromTable.
    /// </summary>
    private async void OnColumnRenameRequested(object? sender, ColumnRenameRequestEventArgs e)
    {
        try
        {
            // Use displayIndex and look up the column name in headerTexts
            int targetIndex = e.ColumnIndex;
            
            if (targetIndex >= 0)
            {
                // Check if column is custom (not read-only)
                var customColumns = GetCustomColumns();
                if (targetIndex >= customColumns.Count || !customColumns[targetIndex])
                {
                    SetStatusMessage("Column editing is only allowed on custom columns (columns after 'Is Reference')", "error");
                    e.RenameResult.SetResult(false);
                    return;
                }

                // Call the service using the display index
                string columnName = headerTexts[targetIndex];
                e.ColumnIndex = targetIndex; // Keep the display index for the service call
                AnnotationDataService.RenameColumn(targetIndex, e.NewName);
                e.RenameResult.SetResult(true);
            }
            else
            {
                SetStatusMessage("Please select a column to rename", "warning");
                e.RenameResult.SetResult(false);
            }
        }
        catch (Exception ex)
        {
            SetStatusMessage($"Error renaming column: {ex.Message}", "error");
            e.RenameResult.SetResult(false);
        }
    }

    /// <summary>
    /// Completes NameResult with the selected header or null; an exception also gives null.
    /// </summary>
    private async void OnGetSelectedColumnNameRequested(object? sender, GetSelectedColumnNameRequestEventArgs e)
    {
        try
        {
            var result = await GetSelectedColumnNameAsync();
            e.NameResult.SetResult(result);
        }
        catch
        {
            e.NameResult.SetResult(null);
        }
    }

    /// <summary>
    /// Completes IndexResult with the selected index, -1 for no selection, or null when an
    /// exception occurred.
    /// </summary>
    private async void OnGetSelectedColumnIndexRequested(object? sender, GetSelectedColumnIndexRequestEventArgs e)
    {
        try
        {
            var result = await GetSelectedColumnIndexAsync();
            e.IndexResult.SetResult(result);
        }
        catch
        {
            e.IndexResult.SetResult(null);
        }
    }

    /// <summary>
    /// Answers whether a headerTexts position is a custom column. IsCustom is assigned before
    /// ColumnFound is completed, so a caller awaiting ColumnFound reads the final value; null or
    /// out-of-range indexes give false and false.
    /// </summary>
    private async void OnGetColumnIsCustomRequested(object? sender, GetColumnIsCustomRequestEventArgs e)
    {
        try
        {
            int? columnIndex = e.ColumnIndex;
            var customColumns = GetCustomColumns();
            if (columnIndex.HasValue && columnIndex.Value >= 0 && columnIndex.Value < customColumns.Count)
            {
                e.IsCustom = customColumns[columnIndex.Value];
                e.ColumnFound.SetResult(true);
            }
            else
            {
                e.IsCustom = false;
                e.ColumnFound.SetResult(false);
            }
        }
        catch
        {
            e.IsCustom = false;
            e.ColumnFound.SetResult(false);
        }
    }

    #endregion

    #region Copy/Paste Implementation

    /// <summary>
    /// Asks JS for the selected cells as text and returns it. It returns null with a message when
    /// the module is missing, JS reports failure, the text is empty, or the call throws.
    /// </summary>
    private async Task<string?> CopySelectedDataFromTableAsync()
    {
        if (tabulatorModule == null)
        {
            SetStatusMessage("Table not initialized", "error");
            return null;
        }

        try
        {
            var result = await tabulatorModule.InvokeAsync<JsonElement>("copyTabulatorSelection", TableElementId);
            var tabulatorResult = JsonSerializer.Deserialize<TabulatorCopyResult>(result.GetRawText());
            
            // A successful call with empty Data is treated as a failed copy.
            if (tabulatorResult?.Success == true && !string.IsNullOrEmpty(tabulatorResult.Data))
            {
                return tabulatorResult.Data;
            }
            else
            {
                SetStatusMessage(tabulatorResult?.Message ?? "Failed to copy selected data", "warning");
                return null;
            }
        }
        catch (Exception ex)
        {
            SetStatusMessage($"Error copying data: {ex.Message}", "error");
            return null;
        }
    }

    /// <summary>
    /// Sends clipboard text to the JS paste routine for the selected range. Only the grid is
    /// changed here; the service data catches up when SyncTableDataToServiceAsync runs.
    /// </summary>
    private async Task<bool> PasteDataIntoTableAsync(string clipboardData)
    {
        if (tabulatorModule == null)
        {
            SetStatusMessage("Table not initialized", "error");
            return false;
        }

        try
        {
            // Paste data into the table
            var result = await tabulatorModule.InvokeAsync<JsonElement>("pasteTabulatorData", TableElementId, clipboardData);
            var tabulatorResult = JsonSerializer.Deserialize<TabulatorResult>(result.GetRawText());
            
            // On success the re-render draws no new rows (the grid is JS-owned); it refreshes
            // status and layout state.
            if (tabulatorResult?.Success == true)
            {
                // Trigger a refresh to sync data
                StateHasChanged();
                return true;
            }
            else
            {
                SetStatusMessage(tabulatorResult?.Message ?? "Failed to paste data into selected range", "error");
                StateHasChanged();
                return false;
            }
        }
        catch (Exception ex)
        {
            SetStatusMessage($"Error pasting data: {ex.Message}", "error");
            StateHasChanged();
            return false;
        }
    }

    #endregion

    #region Column Name Mapping Helpers

    /// <summary>
    /// Keys in _knownColumns are lower case, so the input is lowered first: "UNIQUE_ID" gives
    /// "Unique ID", and unknown names are returned as given.
    /// </summary>
    private string GetDisplayColumnName(string originalColumnName)
    {
        return _knownColumns.TryGetValue(originalColumnName.ToLower(), out var displayName) ? displayName : originalColumnName;
    }

    /// <summary>
    /// Reverse lookup over _knownColumns by display text, ignoring case: "display id" gives
    /// "display_id". Unmatched names come back unchanged, so custom columns and raw keys map to
    /// themselves. A miss yields the default pair, whose Key is null, which is why the empty check
    /// is needed.
    /// </summary>
    private string GetOriginalColumnName(string displayName)
    {
        // Find the original name that maps to this display name
        var originalName = _knownColumns.FirstOrDefault(x => 
            string.Equals(x.Value, displayName, StringComparison.CurrentCultureIgnoreCase)).Key;
        
        return !string.IsNullOrEmpty(originalName) ? originalName : displayName;
    }

    /// <summary>
    /// Position-based form of GetOriginalColumnName. An out-of-range index gives an empty string,
    /// which matches no "_discard" suffix.
    /// </summary>
    private string GetOriginalColumnNameByIndex(int columnIndex)
    {
        // Get the original column name using columnIndex
        if (columnIndex >= 0 && columnIndex < headerTexts.Count)
        {
            var displayName = headerTexts[columnIndex];
            return GetOriginalColumnName(displayName);
        }
        return "";
    }

    /// <summary>
    /// Returns one flag per header. It is false for the display-id column, any "_discard" column,
    /// and every column after the is-reference column; it is true otherwise, including for the
    /// is-reference column itself. For headers [unique_id, Display ID, Is Reference, Notes,
    /// x_discard] the result is [true, false, true, false, false].
    /// </summary>
    private List<bool> GetReadOnlyColumns()
    {
        bool afterIsReference = false;
        var readOnlyColumns = new List<bool>();

        // tabulator gets the header rows from the annotation data, list of just a feww things that are read-only
        for (int i = 0; i < headerTexts.Count; i++)
        {
            // The title is lowered, but the comparisons below ignore case anyway, so both
            // "display_id" and "Display ID" match.
            var columnTitle = headerTexts[i].ToLower();
            var originalColumnName = GetOriginalColumnNameByIndex(i).ToLower(); // Use columnIndex-based lookup

            // Check if this is the display_id or discard columns
            if (columnTitle.Equals("display_id", StringComparison.CurrentCultureIgnoreCase) || 
                columnTitle.Equals(GetDisplayColumnName("display_id"), StringComparison.CurrentCultureIgnoreCase) ||
                originalColumnName.EndsWith("_discard", StringComparison.CurrentCultureIgnoreCase) 
                || afterIsReference)
            {
                // afterIsReference is tested in the same condition, so once it is set every later
                // column lands here.
                readOnlyColumns.Add(false);
                
            }
            else
            {
                readOnlyColumns.Add(true);
                // Check if we're at the is_reference column
                if (columnTitle.Equals("is_reference", StringComparison.CurrentCultureIgnoreCase) || 
                    columnTitle.Equals(GetDisplayColumnName("is_reference"), StringComparison.CurrentCultureIgnoreCase))
                {
                    // Only set in the true branch, so an is-reference header that also matched the
                    // first condition would not start the after-reference run.
                    afterIsReference = true;
                }
            }
        }
        return readOnlyColumns;
    }

    /// <summary>
    /// Marks each header as custom when it comes after the first is-reference column, matched by
    /// raw or display name. For [unique_id, Display ID, Is Reference, Notes, x_discard] this gives
    /// [false, false, false, true, true]; with no is-reference header every entry is false, so
    /// rename and delete are refused for all columns.
    /// </summary>
    private List<bool> GetCustomColumns()
    {
        bool afterIsReference = false;
        var customColumns = new List<bool>();

        for (int i = 0; i < headerTexts.Count; i++)
        {
            var columnTitle = headerTexts[i].ToLower();

            if (afterIsReference)
            {
                customColumns.Add(true);
            }
            else
            {
                customColumns.Add(false);
                // Check if we're at the is_reference column
                if (columnTitle.Equals("is_reference", StringComparison.CurrentCultureIgnoreCase) || 
                    columnTitle.Equals(GetDisplayColumnName("is_reference"), StringComparison.CurrentCultureIgnoreCase))
                {
                    // The is-reference column itself stays false; only the columns after it are
                    // custom.
                    afterIsReference = true;
                }
            }
        }
        return customColumns;
    }

    /// <summary>
    /// True when the original name at that position ends with "_discard", ignoring case. Such
    /// columns get the FALSE/TRUE list editor and default to "FALSE" when empty.
    /// </summary>
    private bool IsDiscardColumn(int columnIndex)
    {
        if (columnIndex >= 0 && columnIndex < headerTexts.Count)
        {
            var originalName = GetOriginalColumnNameByIndex(columnIndex);
            return originalName.EndsWith("_discard", StringComparison.CurrentCultureIgnoreCase);
        }
        return false;
    }
    /// <summary>
    /// The text depends only on the flag from GetReadOnlyColumns.
    /// </summary>
    private string GetColumnTooltip(string header, bool isReadOnly)
    {
        if (isReadOnly)
        {
            return $"{header} (Read-only)";
        }
        return $"{header} - Click to select";
    }
   
    /// <summary>
    /// Lets the service dispose this component's table resources. DisposeResult is set after
    /// DisposeAsync finishes, false when it failed.
    /// </summary>
    private async void OnDisposeRequested(object? sender, DisposeTableServiceEventArgs e)
    {
        try
        {
            await DisposeAsync();
            e.DisposeResult.SetResult(true);
        }
        catch
        {
            e.DisposeResult.SetResult(false);
        }
    }

    #endregion

    // dispose+needed interfaces
    public async ValueTask DisposeAsync()
    {
        // Unsubscribe from events FIRST to prevent any callbacks during disposal
        AnnotationDataService.DataChanged -= OnDataChanged;
        // Each of these removes a handler added in OnInitialized; the two lists must stay in step
        // or a handler would keep the component reachable from the service.
        AnnotationDataService.SelectAllRequested -= OnSelectAllRequested;
        AnnotationDataService.ClearSelectionRequested -= OnClearSelectionRequested;
        AnnotationDataService.SyncTableDataRequested -= OnSyncTableDataRequested;
        AnnotationDataService.PasteDataRequested -= OnPasteDataRequested;
        AnnotationDataService.CopyDataRequested -= OnCopyDataRequested;
        AnnotationDataService.ColumnAdded -= OnColumnAdded;
        AnnotationDataService.ColumnRenamed -= OnColumnRenamed;
        AnnotationDataService.ColumnDeleted -= OnColumnDeleted;
        AnnotationDataService.ColumnDeleteRequested -= OnColumnDeleteRequested;
        AnnotationDataService.ColumnRenameRequested -= OnColumnRenameRequested;
        AnnotationDataService.GetSelectedColumnNameRequested -= OnGetSelectedColumnNameRequested;
        AnnotationDataService.GetSelectedColumnIndexRequested -= OnGetSelectedColumnIndexRequested;
        AnnotationDataService.GetColumnIsCustomRequested -= OnGetColumnIsCustomRequested;        
        AnnotationDataService.DisposeTableServiceRequested -= OnDisposeRequested;

        // Clean up JavaScript references
        try
        {
            // The null is wrapped in an array so JS receives one null argument instead of the
            // params array itself being null. Any failure is ignored so the reference and module
            // below are still released.
            await JSRuntime.InvokeVoidAsync("window.setBlazorComponentReference", new object?[] { null });
        }
        catch
        {
        }

        // Disposed after the window reference is cleared, so JS no longer holds a live handle to
        // this reference.
        dotNetObjectRef?.Dispose();
        if (tabulatorModule is not null)
        {
            // Null when the first render never imported the module.
            await tabulatorModule.DisposeAsync();
        }
    }

    // Response classes
    private class TabulatorResult
    {
        /// <summary>
        /// Common shape of every module response: Success decides the path, and Message supplies
        /// the text for failure messages.
        /// </summary>
        public bool Success { get; set; }
        public string? Message { get; set; }
    }

    private class TabulatorDataResult : TabulatorResult
    {
        /// <summary>
        /// JsonElement keeps the row array raw so SyncTableDataToServiceAsync can read each "col_i"
        /// field itself.
        /// </summary>
        public JsonElement Data { get; set; }
    }

    private class TabulatorCopyResult : TabulatorResult
    {
        /// <summary>
        /// Selected cells as one text block, returned by CopySelectedDataFromTableAsync.
        /// </summary>
        public string? Data { get; set; }
    }

    private class TabulatorColumnResult : TabulatorResult
    {
        /// <summary>
        /// The selected column, or null when nothing is selected; only Field is used, to recover
        /// the index.
        /// </summary>
        public TabulatorColumn? Column { get; set; }
    }

    private class TabulatorColumn
    {
        /// <summary>
        /// Grid field name in the "col_i" form set by InitializeTabulator.
        /// </summary>
        public string? Field { get; set; }
        public string? Title { get; set; }
        public bool Editable { get; set; }
    }
}
