/*
 * Displays the annotation rows held by IRccDataService in a Tabulator table in the browser, and
 * answers the service's requests to select all, clear the selection, copy, paste, sync and tear
 * down. OnInitialized subscribes seven service events and takes the service's current rows. After
 * the first render, OnAfterRenderAsync imports the JS module, registers a DotNetObjectReference
 * with the window so browser code can call the JSInvokable methods, and builds the table. Each
 * table action calls one module function with TableElementId, deserializes the JSON reply into a
 * TabulatorResult shape, and reports failures through a shared status message. Request events
 * carry a result that the handler completes with the outcome, and DisposeAsync detaches every
 * subscription and releases the JS references.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using norbeLix.BL.Models;
using norbeLix.UI.Extensions;
using norbeLix.UI.Services;
using System.Text.Json;

namespace norbeLix.UI.Components
{
    /// <summary>
    /// Implements IAsyncDisposable so the framework can await release of the JS module; the same
    /// DisposeAsync also runs when the service raises its dispose request.
    /// </summary>
    public class RccEditor : LayoutComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Selects the loading branch in BuildRenderTree; OnInitialized clears it before the first
        /// render, and OnDataChanged clears it again whenever new rows arrive.
        /// </summary>
        private bool isLoading = true;
        /// <summary>
        /// Rows shown in the table. The field is replaced by the service's collection in
        /// OnInitialized and by the event data in OnDataChanged, and is never edited in place here;
        /// a sync builds a fresh collection and hands it to the service instead.
        /// </summary>
        private BufferedObservableCollection<RccAnnotationRow> annotationData = new BufferedObservableCollection<RccAnnotationRow>();
        /// <summary>
        /// Empty means no message. BuildRenderTree shows it only inside the table branch, so a
        /// message set while loading or with zero rows stays hidden.
        /// </summary>
        private string statusMessage = "";
        private string statusMessageType = "info"; // success, warning, error, info

        [Inject]
        private IJSRuntime JSRuntime { get; set; } = default!;

        [Inject]
        private IRccDataService RccDataService { get; set; } = default!;

        /// <summary>
        /// Set once after the first render and null before that or if the import failed; every
        /// table method checks it before calling into JS.
        /// </summary>
        private IJSObjectReference? tabulatorModule = null;
        /// <summary>
        /// Kept so DisposeAsync can release it; the browser holds it through
        /// window.setBlazorComponentReference.
        /// </summary>
        private DotNetObjectReference<RccEditor>? dotNetObjectRef = null;
        /// <summary>
        /// Must equal the id in the markup BuildRenderTree writes, since every module call finds
        /// the table by this id.
        /// </summary>
        private const string TableElementId = "tabulator-table";

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
        {
            // Sequence numbers are fixed per call site so the diff can match elements across
            // renders; each of the three branches uses its own numbers.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "page");
            builder.OpenElement(2, "main");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "container");
            if (isLoading)
            {
                builder.AddMarkupContent(5, "<div class=\"loading\"><p>Loading data...</p></div>");
            }
            else if (annotationData?.Count > 0)
            {
                builder.OpenElement(6, "div");
                builder.AddAttribute(7, "class", "data-display");
                // The literal id here must match TableElementId. This div exists only when there
                // are rows, which is also the only case in which InitializeTabulator builds a
                // table.
                builder.AddMarkupContent(8, "<div id=\"tabulator-table\" class=\"tabulator-table\" tabindex=\"0\"></div>");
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
                // Reached when the collection is null or empty, including after a data update that
                // carries zero rows.
                builder.AddMarkupContent(13, "<div class=\"empty-state\"><p>Error: No data loaded!</p></div>");
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();
            // Handlers are attached before the rows are read. DisposeAsync must detach exactly
            // this set of seven, or the service keeps calling a disposed component.
            RccDataService.DataChanged += OnDataChanged;
            RccDataService.SelectAllRequested += OnSelectAllRequested;
            RccDataService.ClearSelectionRequested += OnClearSelectionRequested;
            RccDataService.SyncTableDataRequested += OnSyncTableDataRequested;
            RccDataService.PasteDataRequested += OnPasteDataRequested;
            RccDataService.CopyDataRequested += OnCopyDataRequested;
            RccDataService.DisposeTableServiceRequested += OnDisposeRequested;

            // Takes the service's collection instance rather than a copy, so isLoading can drop at
            // once without waiting for DataChanged.
            annotationData = RccDataService.AnnotationData;
            isLoading = false;
        }

        /// <summary>
        /// Maps the type to a CSS class; any unknown type, including a misspelled one, falls back
        /// to info styling.
        /// </summary>
        private string GetStatusMessageClass()
        {
            switch (statusMessageType)
            {
                case "success":
                    return "success";
                case "warning":
                    return "warning";
                case "error":
                    return "error";
                case "info":
                    return "info";
                default:
                    return "info";
            }
        }

        private void SetStatusMessage(string message, string type = "info")
        {
            statusMessage = message;
            statusMessageType = type;
            StateHasChanged();

            // Error messages stay until replaced. Other types start a five-second timer that
            // clears the text only if it still equals this message. Example: warning A at 0s and
            // info B at 2s; A's timer fires at 5s, sees B and leaves it, and B's own timer clears
            // it at 7s. The same text set again inside the window is cleared by the earlier timer.
            if (type is not "error")
            {
                Task.Delay(5000).ContinueWith(_ =>
                {
                    // The delay continuation runs off the renderer's context, so the comparison
                    // and StateHasChanged are marshalled back through InvokeAsync.
                    InvokeAsync(() =>
                    {
                        if (statusMessage == message)
                        {
                            statusMessage = "";
                            StateHasChanged();
                        }
                    });
                });
            }
        }

        /// <summary>
        /// Called from browser code through the registered DotNetObjectReference. Failures appear
        /// only as SelectAllDataAsync's status message and are not returned to JS.
        /// </summary>
        [JSInvokable]
        public async Task SelectAllFromExternal()
        {
            await SelectAllDataAsync();
        }

        /// <summary>
        /// Entry point for a paste started in the browser. A false result from the service becomes
        /// a warning that auto-clears, and an exception becomes a persisting error.
        /// </summary>
        [JSInvokable]
        public async Task TriggerPasteFromClipboard()
        {
            try
            {
                if(!await RccDataService.PasteFromClipboardAsync(false))
                    SetStatusMessage("Failed to paste data", "warning");
            }
            catch (Exception ex)
            {
                SetStatusMessage($"Error pasting data: {ex.Message}", "error");
            }
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Only the first render loads the module; later data changes rebuild the table through
            // OnDataChanged instead.
            if (firstRender)
            {
                try
                {
                    // The module is stored before the window registration, so a JS callback
                    // arriving afterwards finds it set, although the table itself exists only
                    // after InitializeTabulator.
                    IJSObjectReference module = await JSRuntime.InvokeAsync<IJSObjectReference>("import", "./js/tabulator-interop.js");
                    tabulatorModule = module;

                    // Create DotNetObjectReference for JS to call back
                    dotNetObjectRef = DotNetObjectReference.Create(this);

                    // Set this component as the active one for keyboard events
                    await JSRuntime.InvokeVoidAsync("window.setBlazorComponentReference", dotNetObjectRef);

                    await InitializeTabulator();
                }
                catch (Exception ex)
                {
                    // An import or registration failure lands here, because InitializeTabulator
                    // catches its own errors. If the import failed, tabulatorModule stays null and
                    // later table calls fail their null check.
                    SetStatusMessage("Error loading table module: " + ex.Message, "error");
                }
            }
        }

        /// <summary>
        /// Returns true only when the module replies with Success true. A null module returns false
        /// with no message, a failed reply shows a warning, and a thrown call shows an error.
        /// </summary>
        public async Task<bool> SelectAllDataAsync()
        {
            if (tabulatorModule != null)
            {
                try
                {
                    var result = await tabulatorModule.InvokeAsync<JsonElement>("selectAllTabulatorData", TableElementId);
                    // Deserializes the reply again from its raw JSON text. With default options,
                    // property names match Success and Message case-sensitively, and an unmatched
                    // Success stays false.
                    var parsedResult = JsonSerializer.Deserialize<TabulatorResult>(result.GetRawText());
                    if (parsedResult?.Success == true)
                        return true;
                    else
                    {
                        SetStatusMessage(parsedResult?.Message ?? "Failed to select all data", "warning");
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    SetStatusMessage("Error selecting data: " + ex.Message, "error");
                    return false;
                }
            }
            else
                return false;
        }

        /// <summary>
        /// Same contract as SelectAllDataAsync, but calls clearTabulatorSelection.
        /// </summary>
        public async Task<bool> ClearSelectionAsync()
        {
            if (tabulatorModule != null)
            {
                try
                {
                    var result = await tabulatorModule.InvokeAsync<JsonElement>("clearTabulatorSelection", TableElementId);
                    var parsedResult = JsonSerializer.Deserialize<TabulatorResult>(result.GetRawText());
                    if (parsedResult?.Success == true)
                        return true;
                    else
                    {
                        SetStatusMessage(parsedResult?.Message ?? "Failed to clear selection", "warning");
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    SetStatusMessage("Error clearing selection: " + ex.Message, "error");
                    return false;
                }
            }
            else
                return false;
        }

        /// <summary>
        /// Syncs table data directly to the service.
        /// </summary>
        public async Task<bool> SyncTableDataToServiceAsync()
        {
            // Unlike the select and clear methods, a missing module here also sets an error
            // message, so a requester awaiting the sync sees both the false result and the text.
            if (tabulatorModule != null)
            {
                try
                {
                    var result = await tabulatorModule.InvokeAsync<JsonElement>("getTabulatorData", TableElementId);
                    var parsedResult = JsonSerializer.Deserialize<TabulatorDataResult>(result.GetRawText());
                    if (parsedResult?.Success == true)
                    {
                        var newData = new BufferedObservableCollection<RccAnnotationRow>();

                        // Data holds a default JsonElement of kind Undefined when the reply has no
                        // Data property, which fails this check and reports an unexpected format.
                        if (parsedResult.Data.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var rowElement in parsedResult.Data.EnumerateArray())
                            {
                                // Every array element yields a row, even one that is not an
                                // object, which becomes a row with every property at its default.
                                // Row order follows the table's order.
                                var annotationRow = new RccAnnotationRow();

                                if (rowElement.ValueKind == JsonValueKind.Object)
                                {
                                    foreach (var property in rowElement.EnumerateObject())
                                    {
                                        // Non-string values keep their JSON text form: the number
                                        // 42 becomes "42", and a JSON null becomes an empty
                                        // string.
                                        string stringValue = property.Value.ValueKind == JsonValueKind.String
                                            ? property.Value.GetString()!
                                            : property.Value.ToString()!;

                                        // Names must match the camelCase fields sent in
                                        // InitializeTabulator. Unknown names are ignored, so a
                                        // renamed column stops syncing without any error.
                                        switch (property.Name)
                                        {
                                            case "path":
                                                annotationRow.Path = stringValue;
                                                break;
                                            case "filename":
                                                annotationRow.Filename = stringValue;
                                                break;
                                            case "idFromRcc":
                                                annotationRow.IdFromRcc = stringValue;
                                                break;
                                            case "cartridge":
                                                annotationRow.Cartridge = stringValue;
                                                break;
                                            case "rlf":
                                                annotationRow.Rlf = stringValue;
                                                break;
                                            case "analyte":
                                                annotationRow.Analyte = stringValue;
                                                break;
                                            case "uniqueSampleId":
                                                annotationRow.UniqueSampleId = stringValue;
                                                break;
                                            case "batch":
                                                annotationRow.Batch = stringValue;
                                                break;
                                            case "isReference":
                                                // Only isReference is normalized; for example " yes
                                                // " becomes TRUE and "maybe" becomes FALSE.
                                                annotationRow.IsReference = ValidateIsReferenceValue(stringValue);
                                                break;
                                            case "proteinPrepBatch":
                                                annotationRow.ProteinPrepBatch = stringValue;
                                                break;
                                        }
                                    }
                                }

                                newData.Add(annotationRow);
                            }

                            // Hands the whole rebuilt collection to the service instead of editing
                            // existing rows.
                            RccDataService.UpdateData(newData);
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
                        SetStatusMessage(parsedResult?.Message ?? "Failed to sync table data", "error");
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    SetStatusMessage("Error syncing data: " + ex.Message, "error");
                    return false;
                }
            }
            else
            {
                SetStatusMessage("Table not initialized", "error");
                return false;
            }
        }

        /// <summary>
        /// Builds the table only when there are rows and the module is loaded; with zero rows it
        /// only sets a message, and with a null collection it does nothing. Failures assign
        /// statusMessage directly, without StateHasChanged or the auto-clear timer, so the text
        /// shows on the next render and stays until replaced.
        /// </summary>
        private async Task InitializeTabulator()
        {
            if (annotationData?.Count > 0 && tabulatorModule != null)
            {
                try
                {
                    // Projects each row to camelCase fields and replaces null with an empty
                    // string, so the JS side receives no null cells.
                    var tableData = annotationData.Select(item => new
                    {
                        path = item.Path ?? "",
                        filename = item.Filename ?? "",
                        idFromRcc = item.IdFromRcc ?? "",
                        cartridge = item.Cartridge ?? "",
                        rlf = item.Rlf ?? "",
                        analyte = item.Analyte ?? "",
                        uniqueSampleId = item.UniqueSampleId ?? "",
                        batch = item.Batch ?? "",
                        isReference = item.IsReference ?? "",
                        proteinPrepBatch = item.ProteinPrepBatch ?? ""
                    }).ToArray();

                    // Each field here must match a projected property name and a case label in
                    // SyncTableDataToServiceAsync. Only Is Reference uses a list editor limited to
                    // TRUE and FALSE; every other column sets editor to false.
                    var columns = new object[]
                    {
                        new { title = "Path", field = "path", editor = false, display = "input", clickSelects = false, placeholder = "File path" },
                        new { title = "Filename", field = "filename", editor = false, display = "input", clickSelects = false, placeholder = "Filename" },
                        new { title = "ID from RCC", field = "idFromRcc", editor = false, display = "input", clickSelects = false, placeholder = "ID from RCC file" },
                        new { title = "Cartridge", field = "cartridge", editor = false, display = "input", clickSelects = false, placeholder = "Cartridge information" },
                        new { title = "RLF", field = "rlf", editor = false, display = "input", clickSelects = false, placeholder = "RLF information" },
                        new { title = "Analyte", field = "analyte", editor = false, display = "input", clickSelects = false, placeholder = "Analyte name" },
                        new { title = "Unique Sample ID", field = "uniqueSampleId", editor = false, display = "input", clickSelects = true, placeholder = "Unique sample identifier - click to select" },
                        new { title = "Batch", field = "batch", editor = false, display = "input", clickSelects = true, placeholder = "Batch information - click to select" },
                        new { title = "Is Reference", field = "isReference", editable = false, editor = "list", clickSelects = true, display = "dropdownArrow", editorParams = new { values = new[] { "TRUE", "FALSE" }, allowEmpty = false, listOnEmpty = false}, placeholder = "Reference sample indicator - click to select" },
                        new { title = "Protein Prep Batch", field = "proteinPrepBatch", editor = false, display = "input", clickSelects = true, placeholder = "Protein preparation batch - click to select" },
                    };

                    var tableOptions = new
                    {
                        data = tableData,
                        columns = columns,
                        layout = "fitColumns",
                        height = "100%",
                        selectable = false,
                        selectableRows = false,
                        selectableRangeColumns = false,
                        selectableRangeRows = false,
                        selectableRangeClearCells = true,
                        clipboard = "copy",
                        clipboardCopyRowRange = "range",
                        ajaxRequesting = false,
                        clipboardCopyConfig = new { columnHeaders = false, columnGroups = false, rowHeaders = false, rowGroups = false, columnCalcs = false, dataTree = false, formatCells = false },
                        resizableColumns = true,
                        includeInvalid = true,
                        resizableRows = false,
                        editTriggerEvent = "click",
                        columnDefaults = new { resizable = true, headerSort = false, headerWordWrap = false, frozen = false },
                        placeholder = "No data available"
                    };

                    // Runs again on each data change with the same element id and the full options
                    // rebuilt from the current rows.
                    var result = await tabulatorModule.InvokeAsync<JsonElement>("initializeTabulator", TableElementId, tableOptions);
                    var parsedResult = JsonSerializer.Deserialize<TabulatorResult>(result.GetRawText());

                    if (parsedResult?.Success != true)
                        statusMessage = $"Table initialization failed: {parsedResult?.Message ?? "Unknown error"}";
                }
                catch (Exception ex)
                {
                    statusMessage = "Error initializing table: " + ex.Message;
                }
            }
            else if (annotationData?.Count == 0)
                statusMessage = "No data available to display in table.";
        }

        /// <summary>
        /// Declared async void because it is an event handler. InvokeAsync runs the update on the
        /// renderer's context. If the module is not loaded yet, OnAfterRenderAsync later builds the
        /// table from these new rows.
        /// </summary>
        private async void OnDataChanged(object? sender, RccDataChangedEventArgs e)
        {
            await InvokeAsync(async () =>
            {
                annotationData = e.Data;
                isLoading = false;
                StateHasChanged();

                if (tabulatorModule != null)
                    await InitializeTabulator();
            });
        }

        private async void OnSelectAllRequested(object? sender, EventArgs e)
        {
            // Runs on the renderer's context. The boolean result is discarded, so a failure is
            // visible only as the status message.
            await InvokeAsync(SelectAllDataAsync);
        }

        private async void OnClearSelectionRequested(object? sender, EventArgs e)
        {
            await InvokeAsync(ClearSelectionAsync);
        }

        /// <summary>
        /// Unlike the paste handler, this is not wrapped in InvokeAsync. The awaiting requester
        /// receives true or false through e.SyncResult, and false also when an exception escapes.
        /// </summary>
        private async void OnSyncTableDataRequested(object? sender, SyncTableDataRequestEventArgs e)
        {
            try
            {
                bool result = await SyncTableDataToServiceAsync();
                e.SyncResult.SetResult(result);
            }
            catch
            {
                e.SyncResult.SetResult(false);
            }
        }

        private async void OnPasteDataRequested(object? sender, PasteDataRequestEventArgs e)
        {
            await InvokeAsync(async () =>
            {
                try
                {
                    // Blank or whitespace-only clipboard text is rejected before any JS call, with
                    // a warning and a false result.
                    if (string.IsNullOrWhiteSpace(e.ClipboardData))
                    {
                        SetStatusMessage("No data in clipboard to paste", "warning");
                        e.PasteResult.SetResult(false);
                        return;
                    }

                    bool success = await PasteDataIntoTableAsync(e.ClipboardData);
                    // On failure, this error replaces any more specific message
                    // PasteDataIntoTableAsync has just set.
                    if (!success) SetStatusMessage("Failed to paste data into table", "error");
                    e.PasteResult.SetResult(success);
                }
                catch (Exception ex)
                {
                    SetStatusMessage($"Error pasting data: {ex.Message}", "error");
                    e.PasteResult.SetResult(false);
                }
            });
        }

        private async void OnCopyDataRequested(object? sender, CopyDataRequestEventArgs e)
        {
            try
            {
                string? result = await CopySelectedDataFromTableAsync();
                if (!string.IsNullOrEmpty(result))
                {
                    // CopiedData is filled before CopyResult completes, so a requester awaiting
                    // the result can read it right away. An empty copy counts as a failure.
                    e.CopiedData = result;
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
        /// Returns the copied text, or null on a missing module, a failed or empty reply, or an
        /// exception, each with its own status message.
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
                var parsedResult = JsonSerializer.Deserialize<TabulatorCopyResult>(result.GetRawText());

                if (parsedResult?.Success == true && !string.IsNullOrEmpty(parsedResult.Data))
                    return parsedResult.Data;
                else
                {
                    SetStatusMessage(parsedResult?.Message ?? "Failed to copy selected data", "warning");
                    return null;
                }
            }
            catch (Exception ex)
            {
                SetStatusMessage("Error copying data: " + ex.Message, "error");
                return null;
            }
        }

        /// <summary>
        /// Returns the module's success flag. After the module call, StateHasChanged runs on every
        /// outcome so the view refreshes whether the paste worked or not.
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
                var result = await tabulatorModule.InvokeAsync<JsonElement>("pasteTabulatorData", TableElementId, clipboardData);
                var parsedResult = JsonSerializer.Deserialize<TabulatorResult>(result.GetRawText());

                if (parsedResult?.Success == true)
                {
                    StateHasChanged();
                    return true;
                }
                else
                {
                    SetStatusMessage(parsedResult?.Message ?? "Failed to paste data into selected range", "error");
                    StateHasChanged();
                    return false;
                }
            }
            catch (Exception ex)
            {
                SetStatusMessage("Error pasting data: " + ex.Message, "error");
                StateHasChanged();
                return false;
            }
        }

        /// <summary>
        /// Validates and normalizes IsReference values to ensure they are valid TRUE/FALSE values.
        /// </summary>
        /// <param name="value">The raw value from the table</param>
        /// <returns>Normalized "TRUE" or "FALSE" string</returns>
        private static string ValidateIsReferenceValue(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "FALSE"; // Default for empty values
            }

            // Trimming and invariant upper-casing make the match case-insensitive: " y " becomes
            // "Y" and maps to TRUE, and "True" maps to TRUE.
            string normalized = value.Trim().ToUpperInvariant();        

            return normalized switch
            {
                "TRUE" or "YES" or "1" or "Y" => "TRUE",
                "FALSE" or "NO" or "0" or "N" or "" => "FALSE",
                _ => "FALSE" // Default for invalid values
            };
        }

        /// <summary>
        /// DisposeAsync also unsubscribes this handler. The result is set only after cleanup has
        /// finished, so whoever awaits it sees a fully released component; it is false when the
        /// cleanup failed.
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


        /// <summary>
        /// Handlers are detached first, so no service request reaches a component whose JS
        /// references are being released.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            RccDataService.DataChanged -= OnDataChanged;
            RccDataService.SelectAllRequested -= OnSelectAllRequested;
            RccDataService.ClearSelectionRequested -= OnClearSelectionRequested;
            RccDataService.SyncTableDataRequested -= OnSyncTableDataRequested;
            RccDataService.PasteDataRequested -= OnPasteDataRequested;
            RccDataService.CopyDataRequested -= OnCopyDataRequested;
            RccDataService.DisposeTableServiceRequested -= OnDisposeRequested;

            try
            {
                // Clear the component reference
                await JSRuntime.InvokeVoidAsync("window.setBlazorComponentReference", (object?)null);
            }
            catch
            {
                // Ignore errors during cleanup
            }

            // Released after the window reference is cleared, so the browser drops its handle
            // before the .NET side disposes it.
            dotNetObjectRef?.Dispose();

            // Null when the import never succeeded, in which case there is no module to release.
            if (tabulatorModule != null)
                await tabulatorModule.DisposeAsync();
        }

        /// <summary>
        /// Base reply shape shared by all module calls; the derived types add a Data payload.
        /// </summary>
        private class TabulatorResult
        {
            public bool Success { get; set; }
            public string? Message { get; set; }
        }

        private class TabulatorDataResult : TabulatorResult
        {
            public JsonElement Data { get; set; }
        }

        private class TabulatorCopyResult : TabulatorResult
        {
            /// <summary>
            /// Carries the copied text; CopySelectedDataFromTableAsync treats null or empty as a
            /// failure.
            /// </summary>
            public string? Data { get; set; }
        }

        private class TabulatorRange
        {
            public int[] Rows { get; set; } = Array.Empty<int>();
            public int[] Columns { get; set; } = Array.Empty<int>();
        }
    }
}
