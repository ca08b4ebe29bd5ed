/*
 * Lets the user choose the base study folder, starting from the one stored in the registry, and
 * tells the caller whether OK or Cancel was pressed. The picker only changes the pending path and
 * the label. OK writes the path to the registry if one is set, then completes the task with true.
 * Cancel completes it with false, and ShowAsync shows the popup and returns the task.
 */
using CommunityToolkit.Maui.Storage;
using Mopups.Services;
using norbeLix.BL.Utils;
using System.Runtime.Versioning;


namespace norbeLix.UI.Popups;

public partial class StudyDirectoryPopup
{
    private TaskCompletionSource<bool> _tcs;
    private string? _selectedPath;

    public StudyDirectoryPopup()
    {
        InitializeComponent();
        _tcs = new();

        // NONE is display text only; OK without a folder stores nothing.
        _selectedPath = RegistryUtil.GetBaseStudyFolder();

        DirectoryLabel.Text = $"Selected Directory: {_selectedPath ?? "NONE"}";
    }

    [SupportedOSPlatform("android")]
    [SupportedOSPlatform("ios14.0")]
    [SupportedOSPlatform("maccatalyst14.0")]
    [SupportedOSPlatform("windows")]
    private async void OnSelectDirectoryClicked(object? sender, EventArgs e)
    {
        try
        {
            // Picker errors are ignored, so the previous selection and label stay.
            var result = await FolderPicker.Default.PickAsync(CancellationToken.None);

            if (result.IsSuccessful)
            {
                _selectedPath = result.Folder.Path;
                DirectoryLabel.Text = $"Selected Directory: {_selectedPath}";
            }
        }
        catch (Exception)
        {

        }
    }

    private async void OnOkClicked(object? sender, EventArgs e)
    {
        if (_selectedPath != null)
            RegistryUtil.SetBaseStudyFolder(_selectedPath);
        _tcs.TrySetResult(true); // Return true on OK

        await MopupService.Instance.PopAsync();
    }

    private async void OnCancelClicked(object? sender, EventArgs e)
    {
        _tcs.TrySetResult(false); // Return false on Cancel

        await MopupService.Instance.PopAsync();
    }

    public Task<bool> ShowAsync()
    {
        // The push is not awaited; the returned task finishes only when OK or Cancel sets it.
        _ = MopupService.Instance.PushAsync(this);
        return _tcs.Task;
    }
}
