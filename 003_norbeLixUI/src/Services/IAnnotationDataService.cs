using norbeLix.UI.Extensions;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace norbeLix.UI.Services;

/// <summary>
/// Provides access to annotation data for the table view.
/// </summary>
public interface IAnnotationDataService
{
	/// <summary>
	/// Gets the data collection containing annotation table rows.
	/// </summary>
	/// <value>A <see cref="BufferedObservableCollection{T}"/> containing records as <see cref="OrderedDictionary{TKey,TValue}"/> for the annotation data.</value>
	BufferedObservableCollection<OrderedDictionary<string, string>> AnnotationData { get; }

	/// <summary>
	/// Gets a list of column header names.
	/// </summary>
	/// <value>A list of strings representing the column headers.</value>
	List<string> HeaderTexts { get; }

	/// <summary>
	/// Occurs when the annotation data has changed, providing details about the change.
	/// </summary>
	event EventHandler<AnnotationDataChangedEventArgs> DataChanged;

	/// <summary>
	/// Occurs when all rows should be selected.
	/// </summary>
	event EventHandler SelectAllRequested;

	/// <summary>
	/// Occurs when all rows should be deselected.
	/// </summary>
	event EventHandler ClearSelectionRequested;

	/// <summary>
	/// Occurs when the data should be synchronized if it is in edit mode.
	/// </summary>
	event EventHandler<SyncTableDataRequestEventArgs> SyncTableDataRequested;

	/// <summary>
	/// Occurs when clipboard data should be pasted.
	/// </summary>
	event EventHandler<PasteDataRequestEventArgs> PasteDataRequested;

	/// <summary>
	/// Occurs when selected rows should be copied to the clipboard.
	/// </summary>
	event EventHandler<CopyDataRequestEventArgs> CopyDataRequested;

	/// <summary>
	/// Occurs when a new column has been added.
	/// </summary>
	event EventHandler<ColumnAddedEventArgs> ColumnAdded;

	/// <summary>
	/// Occurs when a column has been renamed.
	/// </summary>
	event EventHandler<ColumnRenamedEventArgs> ColumnRenamed;

	/// <summary>
	/// Occurs when a column has been deleted.
	/// </summary>
	event EventHandler<ColumnDeletedEventArgs> ColumnDeleted;

	/// <summary>
	/// Occurs when a column deletion is requested.
	/// </summary>
	event EventHandler<ColumnDeleteRequestEventArgs> ColumnDeleteRequested;

	/// <summary>
	/// Occurs when a column rename is requested.
	/// </summary>
	event EventHandler<ColumnRenameRequestEventArgs> ColumnRenameRequested;

	/// <summary>
	/// Occurs when a request is made to get the selected column name.
	/// </summary>
	event EventHandler<GetSelectedColumnNameRequestEventArgs> GetSelectedColumnNameRequested;

	/// <summary>
	/// Occurs when a request is made to get the selected column index.
	/// </summary>
	event EventHandler<GetSelectedColumnIndexRequestEventArgs> GetSelectedColumnIndexRequested;

	/// <summary>
	/// Occurs when a request is made to check if a column is custom.
	/// </summary>
	event EventHandler<GetColumnIsCustomRequestEventArgs> GetColumnIsCustomRequested;

	/// <summary>
	/// Occurs when a request is made to dispose the hosting Razor Page
	/// </summary>
	event EventHandler<DisposeTableServiceEventArgs> DisposeTableServiceRequested;

	/// <summary>
	/// Loads annotation data from the specified file path asynchronously.
	/// </summary>
	/// <param name="filePath">The path to the annotation data file.</param>
	/// <returns>A task representing the asynchronous operation.</returns>
	Task LoadDataAsync(string filePath);

	/// <summary>
	/// Saves annotation data to the specified file path asynchronously.
	/// </summary>
	/// <param name="filePath">The path to the annotation data file.</param>
	/// <returns>A task representing the asynchronous operation.</returns>
	Task SaveDataAsync(string filePath);

	/// <summary>
	/// Updates the annotation data with new data and headers.
	/// </summary>
	/// <param name="newData">The new annotation data.</param>
	/// <param name="headers">The new column headers.</param>
	void UpdateData(BufferedObservableCollection<OrderedDictionary<string, string>> newData, List<string> headers);

	/// <summary>
	/// Clears all annotation data.
	/// </summary>
	void ClearData();

	/// <summary>
	/// Requests that all rows be selected.
	/// </summary>
	void RequestSelectAll();

	/// <summary>
	/// Requests that all rows be deselected.
	/// </summary>
	void RequestClearSelection();

	/// <summary>
	/// Requests synchronization of table data if in edit mode.
	/// </summary>
	/// <returns>
	/// A task that represents the asynchronous operation. The task result is <c>true</c> if any table data was updated,
	/// otherwise <c>false</c>.
	/// </returns>
	Task<bool> RequestSyncTableDataAsync();

	/// <summary>
	/// Pastes data from the clipboard.
	/// </summary>
	/// <param name="repeated">
	/// Indicates whether to paste repeated data.
	/// If <c>true</c>, the same data is pasted for all selected rows;
	/// otherwise, the data is pasted sequentially starting at the top row.
	/// </param>
	/// <returns>
	/// A task that represents the asynchronous operation. The task result is <c>true</c> if pasting succeeded,
	/// otherwise <c>false</c>.
	/// </returns>
	Task<bool> PasteFromClipboardAsync(bool repeated = false);

	/// <summary>
	/// Copies the selected rows to the clipboard.
	/// </summary>
	/// <returns>
	/// A task that represents the asynchronous operation. The task result is <c>true</c> if copying succeeded,
	/// otherwise <c>false</c>.
	/// </returns>
	Task<bool> CopySelectedToClipboardAsync();

	/// <summary>
	/// Adds a new column with the specified name.
	/// </summary>
	/// <param name="columnName">The name of the new column.</param>
	void AddColumn(string columnName);

	/// <summary>
	/// Renames an existing column.
	/// </summary>
	/// <param name="columnIndex">The index of the column to rename.</param>
	/// <param name="newName">The new name for the column.</param>
	void RenameColumn(int columnIndex, string newName);

	/// <summary>
	/// Deletes an existing column.
	/// </summary>
	/// <param name="columnIndex">The index of the column to delete.</param>
	void DeleteColumn(int columnIndex);

	/// <summary>
	/// Requests deletion of an existing column.
	/// </summary>
	/// <param name="index">The index of the column to delete.</param>
	Task<bool> RequestDeleteColumnAsync(int index);

	/// <summary>
	/// Requests renaming of an existing column.
	/// </summary>
	/// <param name="index">The index of the column to rename.</param>
	/// <param name="newName">The new name for the column.</param>
	Task<bool> RequestRenameColumnAsync(int index, string newName);

	/// <summary>
	/// Requests the selected column name.
	/// </summary>
	Task<string> RequestGetSelectedColumnNameAsync();

	/// <summary>
	/// Requests the selected column index.
	/// </summary>
	Task<int?> RequestGetSelectedColumnIndexAsync();

	/// <summary>
	/// Requests whether a column is a custom column.
	/// </summary>
	/// <param name="index">The index of the column.</param>
	Task<bool> RequestGetColumnIsCustomAsync(int index);

	/// <summary>
	/// Requests disposal of the hosting Razor Page
	/// </summary>
	Task DisposeRazorPage();
}
