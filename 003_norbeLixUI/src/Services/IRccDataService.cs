using norbeLix.BL.Models;
using norbeLix.UI.Extensions;
using System;
using System.Threading.Tasks;

namespace norbeLix.UI.Services;

/// <summary>
/// Provides access to RCC annotation data for the table view.
/// </summary>
public interface IRccDataService
{
	/// <summary>
	/// Gets the data collection containing RCC annotation table rows.
	/// </summary>
	/// <value>A <see cref="BufferedObservableCollection{RccAnnotationRow}"/> containing annotation data as <see cref="RccAnnotationRow"/>.</value>
	BufferedObservableCollection<RccAnnotationRow> AnnotationData { get; }

	/// <summary>
	/// Occurs when the annotation data has changed, providing details about the change.
	/// </summary>
	event EventHandler<RccDataChangedEventArgs> DataChanged;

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
	/// Saves RCC annotation data to the specified file path asynchronously.
	/// </summary>
	/// <param name="filePath">The path to the annotation data file.</param>
	/// <returns>A task representing the asynchronous operation.</returns>
	Task SaveDataAsync(string filePath);

	/// <summary>
	/// Updates the annotation data with new data.
	/// </summary>
	/// <param name="newData">The new RCC annotation data.</param>
	void UpdateData(BufferedObservableCollection<RccAnnotationRow> newData);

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
	/// Requests disposal of the hosting Razor Page
	/// </summary>
	Task DisposeRazorPage();
}
