/*
 * Event argument types carried between table components. Change notifications carry file paths,
 * row collections and column details, while request types each hold a TaskCompletionSource that
 * the handler can complete so the raiser can await a bool, string or nullable int result. Every
 * collection and TaskCompletionSource is created with a default instance, so these properties
 * start non-null.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using norbeLix.BL.Models;
using norbeLix.UI.Extensions;

namespace norbeLix.UI.Services;

public class AnnotationDataChangedEventArgs : EventArgs
{
    public string? FilePath { get; set; }
    public BufferedObservableCollection<OrderedDictionary<string, string>> Data { get; set; } = new();
    public List<string> Headers { get; set; } = new();
}

public class GetColumnIsCustomRequestEventArgs : EventArgs
{
    public int ColumnIndex { get; set; }
    /// <summary>
    /// ColumnFound and IsCustom are set independently, so nothing here keeps the task's result and
    /// the IsCustom flag in agreement.
    /// </summary>
    public TaskCompletionSource<bool> ColumnFound { get; set; } = new TaskCompletionSource<bool>();
    public bool IsCustom { get; set; }
}

public class RccDataChangedEventArgs : EventArgs
{
    public string? FilePath { get; set; }
    public BufferedObservableCollection<RccAnnotationRow> Data { get; set; } = new();
}

public class SyncTableDataRequestEventArgs : EventArgs
{
    public TaskCompletionSource<bool> SyncResult { get; set; } = new TaskCompletionSource<bool>();
}

public class PasteDataRequestEventArgs : EventArgs
{
    public string? ClipboardData { get; set; }
    /// <summary>
    /// Computed again on each read, so changing ClipboardData changes the delimiter, and a tab
    /// anywhere in the text, even on a later line, selects tab for every line.
    /// </summary>
    public char DetectedDelimiter => DetectDelimiter();
    public bool IsTabSeparated => ClipboardData?.Contains('\t') ?? false;
    public bool IsMultiColumn => GetColumnCount() > 1;
    public int ColumnCount => GetColumnCount();
    
    public TaskCompletionSource<bool> PasteResult { get; set; } = new TaskCompletionSource<bool>();
    
    private char DetectDelimiter()
    {
        // Null or empty clipboard text falls back to comma, while GetColumnCount reports 0 for the
        // same input.
        if (string.IsNullOrEmpty(ClipboardData)) return ',';
        
        // Simple detection: if contains tabs, assume tab-delimited, otherwise comma
        return ClipboardData.Contains('\t') ? '\t' : ',';
    }
    
    private int GetColumnCount()
    {
        if (string.IsNullOrEmpty(ClipboardData)) return 0;
        
        // Splitting on both '\r' and '\n' with empty entries removed means "\r\n" endings leave no
        // blank lines, so lines[0] is the first non-empty line.
        var lines = ClipboardData.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length == 0) return 0;
        
        var firstLine = lines[0];
        var delimiter = DetectDelimiter();
        // For "a\tb\tc\r\n1\t2\t3" the delimiter is tab and this yields 3 columns, so
        // IsMultiColumn is true; for "a,b\nc\td" the tab forces tab splitting and "a,b" counts as
        // 1 column.
        var columns = firstLine.Split(delimiter);
        
        return columns.Length;
    }
}

public class CopyDataRequestEventArgs : EventArgs
{
    public string? CopiedData { get; set; }
    public TaskCompletionSource<bool> CopyResult { get; set; } = new TaskCompletionSource<bool>();
}

// Column operation events
public class ColumnAddedEventArgs : EventArgs
{
    public int ColumnIndex { get; }
    public string ColumnName { get; }

    public ColumnAddedEventArgs(int columnIndex, string columnName)
    {
        ColumnIndex = columnIndex;
        ColumnName = columnName;
    }
}

public class ColumnRenamedEventArgs : EventArgs
{
    public int ColumnIndex { get; }
    public string NewName { get; }

    public ColumnRenamedEventArgs(int columnIndex, string newName)
    {
        ColumnIndex = columnIndex;
        NewName = newName;
    }
}

public class ColumnDeletedEventArgs : EventArgs
{
    public int ColumnIndex { get; }

    public ColumnDeletedEventArgs(int columnIndex)
    {
        ColumnIndex = columnIndex;
    }
}

// Service method request/response events
public class ColumnDeleteRequestEventArgs : EventArgs
{
    /// <summary>
    /// -1 stays in place until a caller sets a real column index.
    /// </summary>
    public int ColumnIndex { get; set; } = -1;
    public TaskCompletionSource<bool> DeleteResult { get; set; } = new TaskCompletionSource<bool>();
}

public class ColumnRenameRequestEventArgs : EventArgs
{
    public int ColumnIndex { get; set; } = -1;
    public string NewName { get; set; } = string.Empty;
    public TaskCompletionSource<bool> RenameResult { get; set; } = new TaskCompletionSource<bool>();
}

public class GetSelectedColumnNameRequestEventArgs : EventArgs
{
    public TaskCompletionSource<string> NameResult { get; set; } = new TaskCompletionSource<string>();
}

public class GetSelectedColumnIndexRequestEventArgs : EventArgs
{
    /// <summary>
    /// Nullable so the handler can report that no column is selected.
    /// </summary>
    public TaskCompletionSource<int?> IndexResult { get; set; } = new TaskCompletionSource<int?>();
}

// Disposal events
public class DisposeTableServiceEventArgs : EventArgs
{
    public TaskCompletionSource<bool> DisposeResult { get; set; } = new TaskCompletionSource<bool>();
}
