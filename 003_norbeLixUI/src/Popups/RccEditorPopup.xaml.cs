/*
 * Hosts an editor popup for an RCC CSV file and hands all data work to an IRccDataService. The
 * constructor starts loading the file. Save writes the file back, closes the popup, disposes the
 * Razor page, then raises SaveCompleted and after it Closed. Cancel does the same without saving
 * and without SaveCompleted. The grid commands (copy, paste, select all, clear selection) go to
 * the service, and their errors are swallowed so the popup stays usable.
 */
using Mopups.Services;
using norbeLix.UI.Services;
using System;
using System.Threading.Tasks;


namespace norbeLix.UI.Popups;

public partial class RccEditorPopup
{
    private readonly IRccDataService _rccDataService;
    private readonly string _filePath = string.Empty;
    

    /// <summary>
    /// Subscribers are awaited by the popup; with several subscribers, Invoke returns only the last
    /// delegate's task, so only that one is awaited.
    /// </summary>
    public event Func<Task> SaveCompleted;
    public event Func<Task> Closed;

    public RccEditorPopup(string filePath, IRccDataService rccDataService)
    {
        InitializeComponent();

        BindingContext = this;
        CloseWhenBackgroundIsClicked = false;

        _filePath = filePath;
        _rccDataService = rccDataService;

        // Fire-and-forget from the constructor; a failed load is shown in an alert.
        LoadCsvDataAsync(_filePath);
    }

    /// <summary>
    /// As an async void method, nothing can catch its errors outside, so load failures are caught
    /// here and shown in an alert.
    /// </summary>
    private async void LoadCsvDataAsync(string filePath)
    {
        try
        {
            await _rccDataService.LoadDataAsync(filePath);
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", "Failed to load CSV file: " + ex.Message, "OK");
        }
    }

    private async void OnSaveClicked(object? sender, EventArgs e)
    {
        try
        {
            // Saving comes first, so if it throws, the popup stays open with the alert and neither
            // event is raised.
            await _rccDataService.SaveDataAsync(_filePath);
            await MopupService.Instance.PopAsync();
            // The Razor page is disposed only after the popup has left the stack.
            await _rccDataService.DisposeRazorPage();

            // An event with no subscribers is null, so each one is checked before it is invoked.
            if(SaveCompleted != null)
            {
                await SaveCompleted.Invoke();
            }

            if (Closed != null)
            {
                await Closed.Invoke();
            }
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", "Failed to save CSV file: " + ex.Message, "OK");
        }
    }

    private async void OnCancelClicked(object? sender, EventArgs e)
    {
        await MopupService.Instance.PopAsync();
        await _rccDataService.DisposeRazorPage();

        if (Closed != null)
        {
            await Closed.Invoke();
        }
    }

    /// <summary>
    /// As with the other grid commands below, a failure is dropped without any message.
    /// </summary>
    private async void OnCopyClicked(object? sender, EventArgs e)
    {
        try
        {
            await _rccDataService.CopySelectedToClipboardAsync();
        }
        catch (Exception)
        {
            // Swallow to keep UI responsive
        }
    }

    private void OnSelectAllClicked(object? sender, EventArgs e)
    {
        try 
        {           
            _rccDataService.RequestSelectAll();
        } 
        catch (Exception) 
        { 
            
        }
    }

    private void OnClearSelectionClicked(object? sender, EventArgs e)
    {
        try
        {
            _rccDataService.RequestClearSelection();
        }
        catch (Exception) 
        { 
            
        }
    }

    private async void OnPasteClicked(object? sender, EventArgs e)
    {
        try
        {
            // Paste from clipboard into RCC grid
            await _rccDataService.PasteFromClipboardAsync(false);
        }
        catch (Exception) 
        { 
            
        }
    }
}
