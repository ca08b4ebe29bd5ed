/*
 * Keeps annotation rows from a CSV file as ordered column-to-value dictionaries plus a list of
 * display headers, for a table view to edit, copy, paste and save. Loading runs on a thread-pool
 * thread, sorts rows by unique_id, maps known CSV column names to display names through
 * _knownColumns and normalizes columns ending in "_discard"; saving maps the headers back before
 * writing. The table is reached only through events: request methods raise an event and await a
 * result task carried in its args, so their answers come from the subscribed handler. Loads,
 * saves, updates, clears and column edits end by raising DataChanged with the current collections.
 */
using Microsoft.Maui.ApplicationModel.DataTransfer;
using norbeLix.BL.Models;
using norbeLix.BL.Utils;
using norbeLix.UI.Extensions;
using norbeLix.UI.Services;
using System.Collections.Specialized;

namespace norbeLix.UI.Services.Impl;

public class AnnotationDataService : IAnnotationDataService
{
    /// <summary>
    /// Rows are keyed by column name as parsed from the file. The same instance is handed out in
    /// DataChanged, so clearing or editing it here is seen by listeners until LoadDataAsync swaps
    /// in a new collection.
    /// </summary>
    public BufferedObservableCollection<OrderedDictionary<string, string>> AnnotationData { get; private set; } =
        new BufferedObservableCollection<OrderedDictionary<string, string>>();
    /// <summary>
    /// Display headers in column order: known names such as "unique_id" appear as "Unique ID" and
    /// others are unchanged. The indices that rename and delete take are positions in this list.
    /// </summary>
    public List<string> HeaderTexts { get; private set; } = new List<string>();

    /// <summary>
    /// Raised after load, save, UpdateData, ClearData and each column add, rename or delete, always
    /// carrying the live AnnotationData and HeaderTexts objects rather than copies.
    /// </summary>
    public event EventHandler<AnnotationDataChangedEventArgs>? DataChanged;
    public event EventHandler? SelectAllRequested;
    public event EventHandler? ClearSelectionRequested;
    /// <summary>
    /// SyncTableDataRequested, PasteDataRequested, CopyDataRequested and the request events after
    /// ColumnDeleted pass args holding a result task that the subscribed handler completes; the
    /// calling method awaits that task for its answer.
    /// </summary>
    public event EventHandler<SyncTableDataRequestEventArgs>? SyncTableDataRequested;
    public event EventHandler<PasteDataRequestEventArgs>? PasteDataRequested;
    public event EventHandler<CopyDataRequestEventArgs>? CopyDataRequested;
    /// <summary>
    /// These three are raised after this service has already changed HeaderTexts and the rows, and
    /// before DataChanged, with the index the change applied to.
    /// </summary>
    public event EventHandler<ColumnAddedEventArgs>? ColumnAdded;
    public event EventHandler<ColumnRenamedEventArgs>? ColumnRenamed;
    public event EventHandler<ColumnDeletedEventArgs>? ColumnDeleted;
    public event EventHandler<ColumnDeleteRequestEventArgs>? ColumnDeleteRequested;
    public event EventHandler<ColumnRenameRequestEventArgs>? ColumnRenameRequested;
    public event EventHandler<GetSelectedColumnNameRequestEventArgs>? GetSelectedColumnNameRequested;
    public event EventHandler<GetSelectedColumnIndexRequestEventArgs>? GetSelectedColumnIndexRequested;
    public event EventHandler<GetColumnIsCustomRequestEventArgs>? GetColumnIsCustomRequested;
    public event EventHandler<DisposeTableServiceEventArgs>? DisposeTableServiceRequested;
    /// <summary>
    /// Maps CSV column names to header display names; looked up forward when loading, and in
    /// reverse by exact display text when saving or renaming.
    /// </summary>
    static readonly Dictionary<string, string> _knownColumns = new()
    {
        { "unique_id", "Unique ID" },
        { "display_id", "Display ID" },
        { "is_reference", "Is Reference" }
    };

    public async Task LoadDataAsync(string filePath)
    {
        // All of this work, including the DataChanged handlers at the end, runs on a thread-pool
        // thread, so those handlers are not called on the UI thread.
        await Task.Run(() =>
        {
            try
            {
                // Suppress individual notifications during bulk operations
                AnnotationData.SuppressNotifications = true;
                // Clearing the old instances also empties what earlier DataChanged listeners were
                // given, since both were passed by reference.
                AnnotationData.Clear();
                HeaderTexts.Clear();

                // Load and parse CSV data
                var fileContent = CsvUtil.LoadFile(filePath) ?? [];
                // A null result from LoadFile became an empty collection above, so parsing always
                // gets a non-null input.
                var data = CsvUtil.ParseCsvWithHeaders(fileContent);
                
                // Sort by unique_id
                data.Sort((a, b) =>
                {
                    // A row without unique_id, or with a null value, sorts as "", which places it
                    // before every row that has an ID.
                    var aId = a.TryGetValue("unique_id", out var valueA) ? valueA ?? "" : "";
                    var bId = b.TryGetValue("unique_id", out var valueB) ? valueB ?? "" : "";
                    // The comparison is textual, culture-aware and ignores case, so "ID10" sorts
                    // before "id2" because "1" precedes "2". List.Sort is not stable, so rows with
                    // equal IDs may change their relative order.
                    return string.Compare(aId, bId, StringComparison.CurrentCultureIgnoreCase);
                });

                // Batch add all data at once
                var bufferedData = new BufferedObservableCollection<OrderedDictionary<string, string>>();
                foreach (var row in data)
                {
                    bufferedData.Add(row);
                }
                // AnnotationData now refers to this new collection. A listener that kept the
                // instance cleared above sees it stay empty; the new one reaches listeners through
                // DataChanged.
                AnnotationData = bufferedData;

                // Parse headers
                var headers = CsvUtil.ParseHeaders(fileContent)?.ToList() ?? new List<string>();
                
                // Headers come from a separate parse of the same content. Display names replace
                // the known ones, so HeaderTexts and the row keys differ for those columns, e.g.
                // header "Display ID" for key "display_id".
                HeaderTexts = CreateDisplayHeaders(headers);

                // Validate boolean columns in data
                foreach (var row in AnnotationData)
                {
                    // This loop runs over the parsed CSV header names, not HeaderTexts, so the
                    // keys match the row dictionaries; with no headers, nothing is normalized.
                    foreach (var key in headers)
                    {
                        // Matching ignores case, so a header such as "Sample_DISCARD" is
                        // normalized as well.
                        if (key.EndsWith("_discard", StringComparison.CurrentCultureIgnoreCase))
                        {
                            if (row.TryGetValue(key, out var value))
                            {
                                // Existing values go through the shared R boolean normalizer, and
                                // its result replaces the text stored in the row.
                                row[key] = ValueUtil.ValidateAndNormalizeBooleansForR(value);
                            }
                            else
                            {
                                // A row lacking the column gets "FALSE", so after this loop each
                                // row has a value for each _discard column.
                                row.Add(key, "FALSE");
                            }
                        }
                    }
                }

                // Re-enable notifications and trigger update
                AnnotationData.SuppressNotifications = false;
                
                // Notify data was changed
                DataChanged?.Invoke(this, new AnnotationDataChangedEventArgs
                {
                    Data = AnnotationData,
                    Headers = HeaderTexts,
                    FilePath = filePath
                });
            }
            catch (Exception)
            {
                // A failed load leaves the collection notifying again.
                AnnotationData.SuppressNotifications = false;
                // The bare throw keeps the original stack trace and faults the task that
                // LoadDataAsync returns.
                throw;
            }
        });
    }

    /// <summary>
    /// Returns false at once when no handler is subscribed; otherwise the result is whatever the
    /// handler sets on SyncResult.
    /// </summary>
    public async Task<bool> RequestSyncTableDataAsync()
    {
        if (SyncTableDataRequested != null)
        {
            var args = new SyncTableDataRequestEventArgs();
            SyncTableDataRequested(this, args);
            
            // Wait for sync to complete
            var result = await args.SyncResult.Task;
            return result;
        }
        return false;
    }

    public async Task SaveDataAsync(string filePath)
    {
        // Don't attempt normalization in R when saving. There are cases when it fails, and we don't want to lose user data.
        // We normalize when loading data.

        await Task.Run(async () =>
        {
            // The table's edits are pulled into the rows first. The sync result is ignored, so
            // saving goes on even when no handler is subscribed or the sync reports false.
            try
            {
                // First sync current table data to service
                await RequestSyncTableDataAsync();

                // Lines are collected in memory and written in one File.WriteAllLines call, which
                // replaces any existing file, so a failure before that call leaves the old file as
                // it was.
                var csvLines = new List<string>();
                
                // Use display headers for CSV headers since we now work with original column names throughout
                var csvHeaders = HeaderTexts.Select(GetOriginalColumnName).ToList();
                // Headers are written as CSV names, e.g. "Is Reference" becomes "is_reference", so
                // the saved file loads back into the same row keys.
                csvLines.Add(string.Join(",", csvHeaders.Select(EscapeCsvValue)));

                foreach (var row in AnnotationData)
                {
                    var values = new List<string>();
                    // Values follow HeaderTexts order, whatever order a row's own keys are in.
                    foreach (var displayHeader in HeaderTexts)
                    {
                        var originalColumnName = GetOriginalColumnName(displayHeader);
                        if (row.TryGetValue(originalColumnName, out var value))
                        {
                            values.Add(EscapeCsvValue(value));
                        }
                        else
                        {
                            // A missing key writes an empty field, so each line keeps the header's
                            // column count.
                            values.Add("");
                        }
                    }
                    csvLines.Add(string.Join(",", values));
                }

                // Header names are quoted like values, so a name with a comma keeps its column.
                File.WriteAllLines(filePath, csvLines);
                
                // Notify data was saved
                DataChanged?.Invoke(this, new AnnotationDataChangedEventArgs
                {
                    Data = AnnotationData,
                    Headers = HeaderTexts,
                    FilePath = filePath
                });
            }
            catch (Exception)
            {
                // Exceptions from the sync, from formatting or from the file write fault the task
                // that SaveDataAsync returns.
                throw;
            }
        });
    }

    /// <summary>
    /// Raises the dispose request and awaits nothing, so asynchronous cleanup started by a handler
    /// may still be running when the returned task has completed.
    /// </summary>
    public async Task DisposeRazorPage()
    {

        if (DisposeTableServiceRequested != null)
        {
            var args = new DisposeTableServiceEventArgs();
            DisposeTableServiceRequested(this, args);
        }

    }

    /// <summary>
    /// Runs on the calling thread and keeps the same AnnotationData instance, clearing and
    /// refilling it, whereas LoadDataAsync swaps in a new one.
    /// </summary>
    public void UpdateData(BufferedObservableCollection<OrderedDictionary<string, string>> newData, List<string> headers)
    {
        // Suppress individual notifications during bulk operations
        AnnotationData.SuppressNotifications = true;
        AnnotationData.Clear();
        
        foreach (var row in newData)
        {
            // A new dictionary for each row keeps this service's rows separate from the caller's,
            // so later edits to newData do not reach AnnotationData.
            var newRow = new OrderedDictionary<string, string>();
            foreach (var kvp in row)
            {
                var value = kvp.Value;
                // Validate boolean columns
                if (kvp.Key.EndsWith("_discard", StringComparison.CurrentCultureIgnoreCase))
                {
                    // Normalization is chosen by each row's own keys here, so only the _discard
                    // columns a row has are touched; unlike loading, absent ones are not filled
                    // with "FALSE".
                    value = ValueUtil.ValidateAndNormalizeBooleansForR(kvp.Value);
                }
                newRow.Add(kvp.Key, value);
            }
            AnnotationData.Add(newRow);
        }
        
        // Re-enable notifications and trigger update
        AnnotationData.SuppressNotifications = false;
        
        // The header list is copied, so the caller can reuse its own list. The old HeaderTexts
        // instance that earlier listeners were given is left unchanged.
        HeaderTexts = headers.ToList();
        DataChanged?.Invoke(this, new AnnotationDataChangedEventArgs
        {
            Data = AnnotationData,
            Headers = HeaderTexts
        });
    }

    /// <summary>
    /// Empties the existing instances in place rather than replacing them, so any holder of
    /// AnnotationData or HeaderTexts sees them empty. No file path is sent.
    /// </summary>
    public void ClearData()
    {
        AnnotationData.Clear();
        HeaderTexts.Clear();
        DataChanged?.Invoke(this, new AnnotationDataChangedEventArgs
        {
            Data = AnnotationData,
            Headers = HeaderTexts
        });
    }

    public void RequestSelectAll()
    {
        SelectAllRequested?.Invoke(this, EventArgs.Empty);
    }

    public void RequestClearSelection()
    {
        ClearSelectionRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The name is stored as given in both HeaderTexts and the rows, without mapping through
    /// _knownColumns, and each row gets an empty value.
    /// </summary>
    public void AddColumn(string columnName)
    {
        // Add the column header (now using original column name directly)
        HeaderTexts.Add(columnName);
        
        // Add the column to all existing data rows
        foreach (var row in AnnotationData)
        {
            row.Add(columnName, "");
        }
        
        // Trigger updates
        var columnIndex = HeaderTexts.Count - 1;
        // The new column is always last: with five headers before the call, the event reports
        // index 5.
        ColumnAdded?.Invoke(this, new ColumnAddedEventArgs(columnIndex, columnName));
        DataChanged?.Invoke(this, new AnnotationDataChangedEventArgs
        {
            Data = AnnotationData,
            Headers = HeaderTexts
        });
    }

    /// <summary>
    /// An index outside HeaderTexts does nothing and raises no event.
    /// </summary>
    public void RenameColumn(int columnIndex, string newName)
    {
        if (columnIndex >= 0 && columnIndex < HeaderTexts.Count)
        {
            // The header is mapped back to its row key first, so renaming "Display ID" moves the
            // values stored under "display_id".
            var oldColumnName = GetOriginalColumnName(HeaderTexts[columnIndex]);
            
            // Update the header
            HeaderTexts[columnIndex] = newName;
            
            // Update existing data rows to use the new column name
            foreach (var row in AnnotationData)
            {
                // Rows are keyed by original column names, so a known column is matched by its
                // original name, not its display name.
                if (row.TryGetValue(oldColumnName, out var value))
                {
                    row.Remove(oldColumnName);
                    // Remove followed by Add re-inserts the key instead of renaming it in place.
                    // Saving reads values in HeaderTexts order, so where the key sits in a row
                    // does not change the CSV. Rows that lack the old key get no new key.
                    row.Add(newName, value);
                }
            }
            
            // Trigger updates
            ColumnRenamed?.Invoke(this, new ColumnRenamedEventArgs(columnIndex, newName));
            DataChanged?.Invoke(this, new AnnotationDataChangedEventArgs
            {
                Data = AnnotationData,
                Headers = HeaderTexts
            });
        }
    }

    /// <summary>
    /// Out-of-range indices are ignored. The header text itself is removed from each row as a key,
    /// and ColumnDeleted reports only the index.
    /// </summary>
    public void DeleteColumn(int columnIndex)
    {
        if (columnIndex >= 0 && columnIndex < HeaderTexts.Count)
        {
            var columnNameToDelete = HeaderTexts[columnIndex];
            
            // Remove the column header
            HeaderTexts.RemoveAt(columnIndex);
            
            // Remove the column from all data rows
            foreach (var row in AnnotationData)
            {
                row.Remove(columnNameToDelete);
            }
            
            // Trigger updates
            ColumnDeleted?.Invoke(this, new ColumnDeletedEventArgs(columnIndex));
            DataChanged?.Invoke(this, new AnnotationDataChangedEventArgs
            {
                Data = AnnotationData,
                Headers = HeaderTexts
            });
        }
    }

    /// <summary>
    /// Only asks the table handler to delete and changes no data itself; returns false when no
    /// handler is subscribed.
    /// </summary>
    public async Task<bool> RequestDeleteColumnAsync(int index)
    {
        if (ColumnDeleteRequested != null)
        {
            var args = new ColumnDeleteRequestEventArgs
            {
                ColumnIndex = index
            };
            ColumnDeleteRequested(this, args);
            return await args.DeleteResult.Task;
        }
        return false;
    }

    /// <summary>
    /// Same pattern for renames: the handler gets the index and the new name and reports success
    /// through RenameResult.
    /// </summary>
    public async Task<bool> RequestRenameColumnAsync(int index, string newName)
    {
        if (ColumnRenameRequested != null)
        {
            var args = new ColumnRenameRequestEventArgs
            {
                NewName = newName,  
                ColumnIndex = index
            };
            ColumnRenameRequested(this, args);
            return await args.RenameResult.Task;
        }
        return false;
    }

    /// <summary>
    /// Returns null, not an empty string, when no handler is subscribed; otherwise it returns the
    /// handler's value from NameResult.
    /// </summary>
    public async Task<string?> RequestGetSelectedColumnNameAsync()
    {
        if (GetSelectedColumnNameRequested != null)
        {
            var args = new GetSelectedColumnNameRequestEventArgs();
            GetSelectedColumnNameRequested(this, args);
            return await args.NameResult.Task;
        }
        return null;
    }

    public async Task<int?> RequestGetSelectedColumnIndexAsync()
    {
        if (GetSelectedColumnIndexRequested != null)
        {
            var args = new GetSelectedColumnIndexRequestEventArgs();
            GetSelectedColumnIndexRequested(this, args);
            return await args.IndexResult.Task;
        }
        return null;
    }

    public async Task<bool> RequestGetColumnIsCustomAsync(int index)
    {
        if (GetColumnIsCustomRequested != null)
        {
            var eventArgs = new GetColumnIsCustomRequestEventArgs { ColumnIndex = index };
            GetColumnIsCustomRequested(this, eventArgs);
            // IsCustom is read only after ColumnFound completes, so the handler sets it first. A
            // column that was not found yields false.
            if (!await eventArgs.ColumnFound.Task)
                return false;
            
            return eventArgs.IsCustom;
        }
        return false;
    }

    public async Task<bool> CopySelectedToClipboardAsync()
    {
        try
        {
            if (CopyDataRequested != null)
            {
                var eventArgs = new CopyDataRequestEventArgs();
                
                CopyDataRequested(this, eventArgs);
                var success = await eventArgs.CopyResult.Task;

                // True needs a subscribed handler, success through CopyResult and non-empty
                // CopiedData. CopiedData is read after the await, so the handler fills it before
                // completing CopyResult.
                if (success && !string.IsNullOrEmpty(eventArgs.CopiedData))
                {
                    await Clipboard.Default.SetTextAsync(eventArgs.CopiedData);
                    return true;
                }
                return false;
            }
            return false;
        }
        catch (Exception)
        {
            // Any exception, whether from the handler's task or from the clipboard write, becomes
            // false instead of propagating.
            return false;
        }
    }

    public async Task<bool> PasteFromClipboardAsync(bool repeated = false)
    {
        try
        {
            var clipboard = Clipboard.Default;
            if (!clipboard.HasText)
            {
                if (!repeated)
                {
                    // With no text on the clipboard the method calls itself once with repeated set
                    // to true. That second call returns false instead of recursing, so there are
                    // at most two attempts.
                    return await PasteFromClipboardAsync(true);
                }
                
                return false;
            }

            var clipboardText = await clipboard.GetTextAsync() ?? string.Empty;
            // Whitespace-only text counts as empty and gets the same single retry.
            if (string.IsNullOrWhiteSpace(clipboardText))
            {
                if (!repeated)
                {
                    return await PasteFromClipboardAsync(true);
                }
                return false;
            }

            if (PasteDataRequested != null)
            {
                var eventArgs = new PasteDataRequestEventArgs
                {
                    ClipboardData = clipboardText
                };

                // The whole clipboard text goes to the handler unchanged, and the result is
                // whatever it sets on PasteResult.
                PasteDataRequested(this, eventArgs);
                return await eventArgs.PasteResult.Task;
            }
            return false;
        }
        catch (Exception)
        {
            return false;
        }
    }
    private string GetDisplayColumnName(string originalColumnName)
    {
        // Unknown names pass through: "batch" stays "batch", while "is_reference" becomes "Is
        // Reference".
        return _knownColumns.TryGetValue(originalColumnName, out var displayName) ? displayName : originalColumnName;
    }

    private List<string> CreateDisplayHeaders(List<string> originalHeaders)
    {
        return originalHeaders.Select(GetDisplayColumnName).ToList();
    }

    private string GetOriginalColumnName(string displayName)
    {
        // This is a reverse lookup by exact, case-sensitive display text. With no match,
        // FirstOrDefault gives a default pair whose Key is null, so the input comes back, e.g.
        // "Batch" stays "Batch".
        return _knownColumns.FirstOrDefault(x => x.Value == displayName).Key ?? displayName;
    }

    
    private static string EscapeCsvValue(string value)
    {
        if (string.IsNullOrEmpty(value))
            return "";
        
        // Only commas, quotes and line breaks force quoting. For example, a "b",c becomes "a
        // ""b"",c", while plain text, including leading spaces, is written unchanged.
        if (value.Contains(',') || value.Contains('\n') || value.Contains('\r') || value.Contains('"'))
        {
            // Escape the value by doubling any quotes and wrapping in quotes
            var escapedValue = value.Replace("\"", "\"\"");
            return $"\"{escapedValue}\"";
        }
        
        return value;
    }
}
