/*
 * Keeps RCC annotation rows as RccAnnotationRow objects, loads them from CSV sorted by filename
 * and writes them back with a fixed header line. Loading runs on a thread-pool thread and
 * normalizes each row's IsReference before raising DataChanged. Saving first asks the table to
 * sync through SyncTableDataRequested, stops if any row lacks a unique sample ID, and then writes
 * ten escaped values per row. Copy, paste and selection requests go out as events whose args carry
 * result tasks that table handlers complete. Clipboard access uses the MAUI Clipboard.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using norbeLix.BL.Models;
using norbeLix.BL.Utils;
using norbeLix.UI.Extensions;
using norbeLix.UI.Services;

namespace norbeLix.UI.Services.Impl;

public class RccDataService : IRccDataService
{
    /// <summary>
    /// This one instance is cleared and refilled by load, update and clear, never replaced, so
    /// listeners that keep it see the new rows.
    /// </summary>
    public BufferedObservableCollection<RccAnnotationRow> AnnotationData { get; private set; } = [];

    public event EventHandler<RccDataChangedEventArgs>? DataChanged;
    public event EventHandler? SelectAllRequested;
    public event EventHandler? ClearSelectionRequested;
    public event EventHandler<SyncTableDataRequestEventArgs>? SyncTableDataRequested;
    public event EventHandler<PasteDataRequestEventArgs>? PasteDataRequested;
    public event EventHandler<CopyDataRequestEventArgs>? CopyDataRequested;
    public event EventHandler<DisposeTableServiceEventArgs>? DisposeTableServiceRequested;
    /// <summary>
    /// Ten display names. The array's length also sets how many values each saved row gets through
    /// GetValueByIndex, indices 0 to 9.
    /// </summary>
    private static readonly string[] columnHeaders = ["Path", "Filename", "ID from RCC", "Cartridge", "RLF", "Analyte", "Unique Sample ID", "Batch", "Is Reference", "Protein Prep Batch"];


    public async Task LoadDataAsync(string filePath)
    {
        // The load, including the DataChanged handlers at the end, runs on a thread-pool thread
        // rather than the UI thread.
        await Task.Run(() =>
        {
            try
            {
                // Suppress individual notifications during bulk operations
                AnnotationData.SuppressNotifications = true;
                AnnotationData.Clear();

                // Load and parse RCC data
                var fileContent = CsvUtil.LoadFile(filePath) ?? [];
                var rows = CsvUtil.ParseRccCsv(fileContent);

                // Ordinal comparison ignoring case, so "a.RCC" and "A.RCC" compare equal and
                // "B.RCC" follows both. A null Filename sorts first.
                rows.Sort((a, b) => string.Compare(a.Filename, b.Filename, StringComparison.OrdinalIgnoreCase));

                foreach (var row in rows)
                {
                    // Only IsReference is normalized, through the shared R boolean helper; the
                    // other fields stay as parsed.
                    row.IsReference = ValueUtil.ValidateAndNormalizeBooleansForR(row.IsReference);
                    AnnotationData.Add(row);
                }

                // Re-enable notifications and trigger update
                AnnotationData.SuppressNotifications = false;
                DataChanged?.Invoke(this, new RccDataChangedEventArgs
                {
                    Data = AnnotationData,
                    FilePath = filePath
                });
            }
            catch (Exception)
            {
                // A failed load leaves the collection notifying again.
                AnnotationData.SuppressNotifications = false;
                // The bare throw keeps the stack trace and faults the task that LoadDataAsync
                // returns.
                throw;
            }
        });
    }

    public async Task<bool> RequestSyncTableDataAsync()
    {
        // Returns false without waiting when no handler is subscribed; otherwise the handler's
        // SyncResult decides.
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
            // The sync runs first, so the check below sees the table's latest edits; its boolean
            // result is ignored.
            try
            {
                // First sync current table data to service
                await RequestSyncTableDataAsync();

                // Validate that all rows have non-empty UniqueSampleId
                if (AnnotationData.Any(rcc => string.IsNullOrEmpty(rcc.UniqueSampleId)))
                {
                    // This throws before any line is built or written, so an existing file is left
                    // unchanged and the message reaches the caller of SaveDataAsync.
                    throw new Exception("Some rows have empty Unique Sample ID.");
                }

                var csvLines = new List<string>();
                
                // Add headers
                var headerLine = "path,filename,id_from_rcc,cartridge,rlf,analyte,unique_sample_id,batch,is_reference,protein_prep_batch";
                // The header line is a fixed literal of ten CSV names, kept separately from
                // columnHeaders. Its order has to match the order of the values GetValueByIndex
                // returns.
                csvLines.Add(headerLine);

                // Add data rows
                foreach (var row in AnnotationData)
                {
                    // Every value is escaped on its own. A row with an empty batch therefore
                    // yields an empty field between two commas, not a missing column.
                    var values = Enumerable.Range(0, columnHeaders.Length).Select(idx => row.GetValueByIndex(idx)).Select(EscapeCsvValue);
                    csvLines.Add(string.Join(",", values));
                }

                File.WriteAllLines(filePath, csvLines);
                
                // Notify data was saved
                DataChanged?.Invoke(this, new RccDataChangedEventArgs
                {
                    Data = AnnotationData,
                    FilePath = filePath
                });
            }
            catch (Exception)
            {
                throw;
            }
        });
    }

    /// <summary>
    /// Raises the dispose request and awaits nothing, so the returned task completes as soon as the
    /// handlers return.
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
    /// Returns the shared static array itself, not a copy.
    /// </summary>
    public string[] GetHeaderNames => columnHeaders;

    public void UpdateData(BufferedObservableCollection<RccAnnotationRow> newData)
    {
        // Suppress individual notifications during bulk operations
        AnnotationData.SuppressNotifications = true;
        AnnotationData.Clear();
        
        foreach (var row in newData)
        {
            // Rows are added by reference and their IsReference is rewritten in place, so the
            // caller's objects are changed and then shared with this service.
            row.IsReference = ValueUtil.ValidateAndNormalizeBooleansForR(row.IsReference);
            AnnotationData.Add(row);
        }
        
        // Re-enable notifications and trigger update
        AnnotationData.SuppressNotifications = false;
        DataChanged?.Invoke(this, new RccDataChangedEventArgs
        {
            Data = AnnotationData
        });
    }

    /// <summary>
    /// Empties the collection in place and sends no file path with the event.
    /// </summary>
    public void ClearData()
    {
        AnnotationData.Clear();
        DataChanged?.Invoke(this, new RccDataChangedEventArgs
        {
            Data = AnnotationData
        });
    }
    
    private static string EscapeCsvValue(string value)
    {
        if (string.IsNullOrEmpty(value))
            return "";
        
        // A field with a comma, quote, CR or LF is quoted with its inner quotes doubled, so 5"
        // tube becomes "5"" tube"; null or empty becomes an empty field.
        if (value.Contains(',') || value.Contains('\n') || value.Contains('\r') || value.Contains('"'))
        {
            // Escape the value by doubling any quotes and wrapping in quotes
            var escapedValue = value.Replace("\"", "\"\"");
            return $"\"{escapedValue}\"";
        }
        
        return value;
    }

    public void RequestSelectAll()
    {
        SelectAllRequested?.Invoke(this, EventArgs.Empty);
    }

    public void RequestClearSelection()
    {
        ClearSelectionRequested?.Invoke(this, EventArgs.Empty);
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

                // True only when a handler reports success through CopyResult and has set
                // non-empty CopiedData before completing it.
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
                    // With no text on the clipboard the method retries once with repeated set to
                    // true, and that second call returns false instead of recursing.
                    return await PasteFromClipboardAsync(true);
                }
                
                return false;
            }

            var clipboardText = string.Empty;
            // The read runs on the main thread and is awaited, so the lambda has set clipboardText
            // before the check below; the HasText check above runs on the calling thread.
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                var text = await clipboard.GetTextAsync();
                clipboardText = text ?? string.Empty;
            });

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

                PasteDataRequested(this, eventArgs);
                // The clipboard text goes to the handler unchanged, and its PasteResult is the
                // return value.
                return await eventArgs.PasteResult.Task;
            }
            return false;
        }
        catch (Exception)
        {
            // Any exception from the clipboard, the main-thread call or the handler's task becomes
            // false.
            return false;
        }
    }
}
