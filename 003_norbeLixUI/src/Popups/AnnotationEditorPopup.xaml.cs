/*
 * Shows a popup for editing annotation table data loaded from a file path, and hands all loading,
 * saving, selection, clipboard and column work to an injected annotation data service. The
 * constructor starts the load, and each button calls the service; the column buttons first sync
 * table data from the service before reading the selection or changing columns. Save writes to the
 * same path given at construction, then pops the popup, disposes the Razor page through the
 * service and raises SaveCompleted followed by Closed; Cancel skips the save and raises only
 * Closed. Errors in load, save and column edits show as alerts, while clipboard and selection
 * failures are ignored.
 */
using System.Linq;

using Mopups.Pages;
using Microsoft.AspNetCore.Components;
using norbeLix.UI.Services;
using norbeLix.BL;

namespace norbeLix.UI.Popups
{
    public partial class AnnotationEditorPopup : PopupPage
    {
        /// <summary>
        /// Path given at construction; both the initial load and the save use it, so saving writes
        /// back to the file that was opened.
        /// </summary>
        private readonly string _filePath = string.Empty;
        private readonly IAnnotationDataService _annotationDataService;
        /// <summary>
        /// Subscribers are awaited in order: SaveCompleted after a successful save, and Closed
        /// after both save and cancel, each only once the popup has been popped and the Razor page
        /// disposed.
        /// </summary>
        public event Func<Task>? SaveCompleted;
        public event Func<Task>? Closed;

        public AnnotationEditorPopup(string filePath, IAnnotationDataService annotationDataService)
        {
            InitializeComponent();

            // Binding to the popup itself lets the XAML bind to its members; background taps are
            // turned off so a stray tap outside cannot dismiss the popup without raising Closed.
            BindingContext = this;
            CloseWhenBackgroundIsClicked = false;

            _filePath = filePath;
            _annotationDataService = annotationDataService;

            // Load the CSV data based on the provided file path
            LoadCsvDataAsync(_filePath);
        }

        /// <summary>
        /// Runs as async void, so the constructor returns before loading finishes and cannot see a
        /// failure; any exception from the service is caught here and shown as an alert on this
        /// popup instead.
        /// </summary>
        private async void LoadCsvDataAsync(string filePath)
        {
            try
            {
                await _annotationDataService.LoadDataAsync(filePath);
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", "Failed to load CSV file: " + ex.Message, "OK");
            }
        }

        private async void OnSaveClicked(object sender, EventArgs e)
        {
            // Save comes first so that if it throws, nothing after it runs: the popup stays open,
            // no events fire, and the alert lets the user try again.
            try
            {
                // Save the CSV data using the injected service
                await _annotationDataService.SaveDataAsync(_filePath);
                await Mopups.Services.MopupService.Instance.PopAsync();
                await _annotationDataService.DisposeRazorPage();

                // Fire save completed event to trigger refresh of chart, groups, etc.
                if (SaveCompleted != null) await SaveCompleted();
                // Fire event to notify that the popup is closed
                if (Closed != null) await Closed();
            }
            catch (Exception ex)
            {
                // Handle save errors
                await DisplayAlert("Error", "Failed to save CSV file: " + ex.Message, "OK");
            }
        }

        /// <summary>
        /// Unlike Save, this handler has no catch of its own, and Closed is raised only after both
        /// the pop and the dispose complete.
        /// </summary>
        private async void OnCancelClicked(object sender, EventArgs e)
        {
            // Close the popup without saving changes
            await Mopups.Services.MopupService.Instance.PopAsync();
            await _annotationDataService.DisposeRazorPage();

            // Fire event to trigger refresh of chart, groups, etc.
            if (Closed != null) await Closed();
        }

        /// <summary>
        /// Copy, select-all, clear-selection and paste only pass the request to the service; any
        /// exception is swallowed, so a failed clipboard or selection action gives the user no
        /// message.
        /// </summary>
        private async void OnCopyClicked(object sender, EventArgs e)
        {
            try
            {
                await _annotationDataService.CopySelectedToClipboardAsync();
            }
            catch (Exception)
            {
            }
        }

        private void OnSelectAllClicked(object sender, EventArgs e)
        {
            try
            {
                _annotationDataService.RequestSelectAll();
            }
            catch (Exception)
            {
            }
        }

        private void OnClearSelectionClicked(object sender, EventArgs e)
        {
            try
            {
                _annotationDataService.RequestClearSelection();
            }
            catch (Exception)
            {
            }
        }

        private async void OnPasteClicked(object sender, EventArgs e)
        {
            try
            {
                await _annotationDataService.PasteFromClipboardAsync(false);
            }
            catch (Exception)
            {
            }
        }

        private async void OnAddColumnClicked(object sender, EventArgs e)
        {
            string newColName;

            // Prompts again until the trimmed name is non-empty and unused, or the user cancels;
            // e.g. with an existing 'Notes' column, typing ' notes ' trims to 'notes', matches
            // case-insensitively and brings the prompt back.
            while (true)
            {
                string? rawName = await DisplayPromptAsync("Input", "New Column Name");

                // User cancelled → exit silently
                if (rawName == null)
                    return;

                // Trim user input
                newColName = rawName.Trim();

                // Check empty / whitespace
                if (string.IsNullOrWhiteSpace(newColName))
                {
                    await DisplayAlert("Error", "Column name cannot be empty.", "OK");
                    continue;
                }

                // Check duplicates (case-insensitive)
                if (_annotationDataService.HeaderTexts.Contains(newColName, StringComparer.OrdinalIgnoreCase))
                {
                    await DisplayAlert("Error", "A column with that name already exists.", "OK");
                    continue;
                }

                // Valid name → exit loop
                break;
            }

            // Validation reads HeaderTexts before this sync; the sync happens only once a valid
            // name is chosen, right before the column is added.
            try
            {
                // Sync before modifying (important!)
                await _annotationDataService.RequestSyncTableDataAsync();
                _annotationDataService.AddColumn(newColName);
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", "Failed to add column: " + ex.Message, "OK");
            }
        }

        /// <summary>
        /// Steps run as sync, read the selected column, check it is custom, then confirm; each
        /// failed check shows an alert and returns with the table unchanged.
        /// </summary>
        private async void OnRemoveColumnClicked(object sender, EventArgs e)
        {
            try
            {
                // Sync before modifying (important!)
                await _annotationDataService.RequestSyncTableDataAsync();

                // Get selected column index (this will be the column to remove)
                int? currentColumnIndex = await _annotationDataService.RequestGetSelectedColumnIndexAsync();

                // No column selected
                if (currentColumnIndex == null || currentColumnIndex == -1)
                {
                    await DisplayAlert("Error", "Please select a column to delete.", "OK");
                    return;
                }

                // Check if column to be removed is custom, otherwise any of the predefined columns cannot be removed
                bool columnIsCustom = await _annotationDataService.RequestGetColumnIsCustomAsync((int)currentColumnIndex);
                if (!columnIsCustom)
                {
                    await DisplayAlert("Error", "Only custom columns can be deleted.", "OK");
                    return;
                }

                // Double-check with user
                bool remove = await DisplayAlert(
                    "Confirm Column Removal",
                    $"Are you sure you want to delete currently selected column? This process is not reversible.",
                    "Yes",
                    "No");

                if (!remove) return;

                // Remove column from data
                await _annotationDataService.RequestDeleteColumnAsync((int)currentColumnIndex);
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", "Failed to delete column: " + ex.Message, "OK");
            }
        }

        /// <summary>
        /// Follows the same sync-then-selection steps as removal but has no custom-column check, so
        /// any selected column can be renamed.
        /// </summary>
        private async void OnRenameColumnClicked(object sender, EventArgs e)
        {
            try
            {
                // Sync before modifying (important!)
                await _annotationDataService.RequestSyncTableDataAsync();

                // Get selected column index (this will be the column to rename)
                int? currentColumnIndex = await _annotationDataService.RequestGetSelectedColumnIndexAsync();

                // No column selected
                if (currentColumnIndex == null || currentColumnIndex == -1)
                {
                    await DisplayAlert("Error", "Please select a column to rename.", "OK");
                    return;
                }

                // The selected index is used directly as a position in HeaderTexts, read after the
                // sync, and its text fills the prompt.
                string currentColumnName = _annotationDataService.HeaderTexts[(int)currentColumnIndex];
                string newColName;

                // The duplicate check also matches the column's own current name, so accepting the
                // prefilled value or changing only its case, e.g. 'Notes' to 'NOTES', is rejected
                // and the prompt comes back; only a different name or cancel ends the loop.
                while (true)
                {
                    string? rawName = await DisplayPromptAsync("Rename Column", $"New name for '{currentColumnName}':", initialValue: currentColumnName);

                    // User cancelled → exit silently
                    if (rawName == null)
                        return;

                    // Trim user input
                    newColName = rawName.Trim();

                    // Check empty / whitespace
                    if (string.IsNullOrWhiteSpace(newColName))
                    {
                        await DisplayAlert("Error", "Column name cannot be empty.", "OK");
                        continue;
                    }

                    // Check duplicates (case-insensitive)
                    if (_annotationDataService.HeaderTexts
                            .Contains(newColName, StringComparer.OrdinalIgnoreCase))
                    {
                        await DisplayAlert("Error", "A column with that name already exists.", "OK");
                        continue;
                    }

                    // Valid name → exit loop
                    break;
                }

                // Rename column in data
                await _annotationDataService.RequestRenameColumnAsync((int)currentColumnIndex, newColName);
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", "Failed to rename column: " + ex.Message, "OK");
            }
        }
    }
}
