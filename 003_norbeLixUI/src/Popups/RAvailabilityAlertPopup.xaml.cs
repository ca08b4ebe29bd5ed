/*
 * Lets the user confirm or choose the R installation folder and tells the caller whether they
 * accepted. The constructor fills in a starting path, either from the registry when R counts as
 * installed or from the newest version found. Picking a folder replaces that path and checks it
 * again, and Save is enabled only for a valid location. OK stores the path in the registry and
 * completes the shared task with true. Cancel completes it with false, and ShowAsync shows the
 * popup and hands back that task.
 */
using CommunityToolkit.Maui.Storage;
using Mopups.Services;
using norbeLix.BL.Utils;
using System.Runtime.Versioning;


namespace norbeLix.UI.Popups;

public partial class RAvailabilityAlertPopup
{
    /// <summary>
    /// Completed once, by OK or Cancel; TrySetResult ignores any later attempt.
    /// </summary>
    private readonly TaskCompletionSource<bool> _tcs;
    private string _selectedPath = "";


    public RAvailabilityAlertPopup()
    {
        InitializeComponent();
        _tcs = new();

        // The placeholder texts end up in _selectedPath, so CheckRLocation on the next line
        // decides Save for them as well; unlike the picker, this start path gets no version check.
        _selectedPath = RUtil.IsRInstalled() ? RegistryUtil.GetRInstallationFolder() ?? "INVALID LOCATION, PLEASE RE-SELECT" : RUtil.FindLatestRVersionPath() ?? "NONE";
        SaveButton.IsEnabled = RUtil.CheckRLocation(_selectedPath);
        DirectoryLabel.Text = $"Selected Directory: {_selectedPath}";
        
        CloseWhenBackgroundIsClicked = false;
    }
    
    [SupportedOSPlatform("android")]
    [SupportedOSPlatform("ios14.0")]
    [SupportedOSPlatform("maccatalyst14.0")]
    [SupportedOSPlatform("windows")]
    private async void OnSelectDirectoryClicked(object? sender, EventArgs e)
    {
        try
        {
            var result = await FolderPicker.Default.PickAsync(CancellationToken.None);

            if (result.IsSuccessful)
            {
                // The path is stored before it is validated, so the label also shows a folder that
                // was rejected.
                _selectedPath = result.Folder.Path;

                if (!RUtil.CheckRLocation(_selectedPath))
                {
                    SaveButton.IsEnabled = false;
                    await DisplayAlert("Error", "Could not locate R binary (target directory needs to have R.exe in the bin folder)!", "OK");
                }
                else if (!RUtil.IsRVersionAtLeast(_selectedPath))
                {
                    SaveButton.IsEnabled = false;
                    await DisplayAlert("Error", "R 4.0 or newer is required!", "OK");
                }
                else
                {
                    SaveButton.IsEnabled = true;
                }
                
                DirectoryLabel.Text = $"Selected Directory: {_selectedPath}";
            }
        }
        catch (Exception)
        {
            // A picker failure disables Save but leaves the label showing the previous path.
            SaveButton.IsEnabled = false;
        }
    }

    private async void OnOkClicked(object? sender, EventArgs e)
    {
        RegistryUtil.SetRInstallationFolder(_selectedPath);
        _tcs.TrySetResult(true); // Return true on OK
        await MopupService.Instance.PopAsync();
    }

    private void OnCancelClicked(object? sender, EventArgs e)
    {
        _tcs.TrySetResult(false); // Return false on Cancel
        MopupService.Instance.PopAsync();
    }

    public Task<bool> ShowAsync()
    {
        // The push is not awaited, so the caller gets the task at once; it completes only when OK
        // or Cancel sets it.
        _ = MopupService.Instance.PushAsync(this);
        return _tcs.Task;
    }
}
