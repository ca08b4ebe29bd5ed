/*
 * Presents an available update and returns the user's choice, or null when the popup is dismissed.
 * Update downloads the installer to the temp folder through IUpdateService, with progress reports
 * and a cancellation source, then starts the install and closes with UpdateNow. A failed or
 * cancelled download resets the view so another choice can be made. Manual update only opens the
 * download link. Skip and Ignore close with their own values. A mandatory update hides those
 * buttons, stops background and back-button dismissal, and hides the Cancel button during the
 * download. Every way of closing sets a result, and the first one set wins.
 */
using Microsoft.Maui.ApplicationModel;
using Mopups.Services;
using norbeLix.BL.Enums;
using norbeLix.Updater;
using norbeLix.Updater.Models;
using System;
using System.Diagnostics.CodeAnalysis;


namespace norbeLix.UI.Popups;

[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors)]
public partial class UpdaterPopup
{
    /// <summary>
    /// Null means dismissed by the back button or a background click; the enum values come from
    /// the action buttons.
    /// </summary>
    private readonly TaskCompletionSource<EUpdateAction?> _tcs;
    private readonly IUpdateService _updateService;
    private readonly UpdateInfo _updateInfo;
    private readonly string _currentVersion;

    /// <summary>
    /// Exists only while StartDownload runs and is null otherwise, which OnCancelDownloadClicked
    /// checks before cancelling.
    /// </summary>
    private CancellationTokenSource? _downloadCancellationSource;
    /// <summary>
    /// While true, the back button is swallowed, and a cancel click has a source to act on.
    /// </summary>
    private bool _isDownloading = false;

    public UpdaterPopup(IUpdateService updateService, UpdateInfo updateInfo, string currentVersion)
    {
        InitializeComponent();

        _tcs = new TaskCompletionSource<EUpdateAction?>();
        _updateService = updateService;
        _updateInfo = updateInfo;
        _currentVersion = currentVersion;

        InitializeUI();
    }

    private void InitializeUI()
    {
        // Set version info
        CurrentVersionLabel.Text = $"Current Version: {_currentVersion}";
        NewVersionLabel.Text = $"New Version: {_updateInfo.Version}";

        // Hide skip button if mandatory
        if (_updateInfo.Mandatory)
        {
            HeaderLabel.Text = "Mandatory Update Required";
            SkipButton.IsVisible = false;
            IgnoreButton.IsVisible = false;
            // A mandatory popup can then close only through a completed download.
            CloseWhenBackgroundIsClicked = false;
        }
    }

    private async void OnUpdateClicked(object sender, EventArgs e)
    {
        // Background dismissal stays off during the download; ResetToInitialState turns it back on
        // only for optional updates.
        CloseWhenBackgroundIsClicked = false;
        await StartDownload();
    }

    private async void OnManualUpdateClicked(object sender, EventArgs e)
    {
        CloseWhenBackgroundIsClicked = false;
        await StartManualDownload();
    }

    private void OnSkipClicked(object sender, EventArgs e)
    {
        // The result is set before closing, so the null that OnDisappearing tries to set is
        // ignored.
        _tcs.TrySetResult(EUpdateAction.RemindMeLater);
        ClosePopup();
    }

    private void OnIgnoreClicked(object sender, EventArgs e)
    {
        _tcs.TrySetResult(EUpdateAction.Ignore);
        ClosePopup();
    }

    private void OnCancelDownloadClicked(object sender, EventArgs e)
    {
        if (_isDownloading && _downloadCancellationSource != null)
        {
            _downloadCancellationSource.Cancel();
        }
    }

    private async Task StartManualDownload()
    {
        try
        {
            // The popup stays open without a result, so the user can still pick another action.
            await Browser.Default.OpenAsync(_updateInfo.DownloadUrl);
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", $"Failed to open the download link: {ex.Message}", "OK");
        }
    }

    private async Task StartDownload()
    {
        try
        {
            try
            {
                _isDownloading = true;
                _downloadCancellationSource = new CancellationTokenSource();

                // Hide buttons, show progress
                ButtonSection.IsVisible = false;
                ProgressSection.IsVisible = true;
                CancelButton.IsVisible = !_updateInfo.Mandatory; // Allow cancel only if not mandatory

                string tempPath = Path.GetTempPath();
                // The installer is saved under the system temp folder with the name from the
                // update info, e.g. temp folder plus InstallerName.
                string filePath = Path.Combine(tempPath, _updateInfo.InstallerName);

                // OnDownloadProgress still posts its UI changes to the main thread itself,
                // whatever thread reports arrive on.
                var progress = new Progress<DownloadProgress>(OnDownloadProgress);

                // Download the installer
                bool success = await _updateService.DownloadUpdateAsync(
                    _updateInfo.DownloadUrl,
                    filePath,
                    progress,
                    _downloadCancellationSource.Token
                );

                // Cancellation is checked even when the download reports success, so a Cancel
                // click that lands just as the download finishes shows "Download cancelled" and no
                // install starts.
                if (success && !_downloadCancellationSource.Token.IsCancellationRequested)
                {
                    // Update UI to show completion
                    ProgressLabel.Text = "Download completed! Installing (application will terminate shortly)...";
                    ProgressPercentLabel.Text = "100%";
                    DownloadProgressBar.Progress = 1.0;
                    // Install the update
                    _updateService.InstallUpdate(filePath);

                    // InstallUpdate is called without awaiting, and UpdateNow is set after it
                    // returns.
                    _tcs.TrySetResult(EUpdateAction.UpdateNow);
                    ClosePopup();
                }
                else if (_downloadCancellationSource.Token.IsCancellationRequested)
                {
                    ProgressLabel.Text = "Download cancelled";
                    await Task.Delay(1000); // Show cancellation message briefly
                    ResetToInitialState();
                }
                else
                {
                    ProgressLabel.Text = "Download failed. Please try again.";
                    await Task.Delay(2000);
                    ResetToInitialState();
                    // Don't return, user can try again
                }
            }
            catch (OperationCanceledException)
            {
                ProgressLabel.Text = "Download cancelled";
                await Task.Delay(1000);
                ResetToInitialState();
                // Don't return, user can try again or close
            }
            catch (Exception ex)
            {
                ProgressLabel.Text = $"Error: {ex.Message}";
                await Task.Delay(2000);
                ResetToInitialState();
                // Don't return, user can try again
            }
        }
        finally
        {
            // The finally block runs only after the 1- or 2-second message delay, so the back
            // button stays blocked until the view has been reset.
            _isDownloading = false;
            _downloadCancellationSource?.Dispose();
            _downloadCancellationSource = null;
        }
    }

    private void OnDownloadProgress(DownloadProgress progress)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // A percentage from 0 to 100 is scaled to the bar's 0 to 1 range, e.g. 37.4 gives
            // 0.374 and the label "37%".
            double progressValue = progress.ProgressPercentage / 100.0;
            DownloadProgressBar.Progress = progressValue;
            ProgressPercentLabel.Text = $"{progress.ProgressPercentage:F0}%";

            // Without a known total, only the downloaded amount is shown.
            if (progress.TotalBytes.HasValue)
            {
                DownloadSizeLabel.Text = $"{progress.DownloadedMB} MB / {progress.TotalMB} MB";
            }
            else
            {
                DownloadSizeLabel.Text = $"{progress.DownloadedMB} MB";
            }
        });
    }

    private void ResetToInitialState()
    {
        // Background dismissal is turned back on only when the update is optional.
        if (!_updateInfo.Mandatory)
        {
            CloseWhenBackgroundIsClicked = true;
        }

        MainThread.BeginInvokeOnMainThread(() =>
        {
            ProgressSection.IsVisible = false;
            CancelButton.IsVisible = false;
            ButtonSection.IsVisible = true;

            // Reset progress
            DownloadProgressBar.Progress = 0;
            ProgressPercentLabel.Text = "0%";
            DownloadSizeLabel.Text = "0 MB / 0 MB";
            ProgressLabel.Text = "Downloading update...";
        });
    }

    /// <summary>
    /// Pops whatever popup is on top; errors from this async void method are not caught here.
    /// </summary>
    private async void ClosePopup()
    {
        await MopupService.Instance.PopAsync();
    }

    public async Task<EUpdateAction?> ShowAsync()
    {
        await MopupService.Instance.PushAsync(this);
        return await _tcs.Task;
    }

    protected override bool OnBackButtonPressed()
    {
        // Returning true consumes the press, so the popup stays open.
        if (_updateInfo.Mandatory || _isDownloading)
        {
            return true;
        }

        // The result is set to null before the base handling runs, so a back dismissal reports
        // null even before OnDisappearing.
        _tcs.TrySetResult(null);
        return base.OnBackButtonPressed();
    }

    protected override void OnDisappearing()
    {
        // However the popup is closed (a background click included), the caller gets an answer;
        // an action button's result set before this is kept.
        _tcs.TrySetResult(null);
        base.OnDisappearing();
    }
}
