/*
 * Shows the progress of a running script with a newest-first log and lets the caller wait until
 * the run is moved on. ShowAsync pushes the popup and waits on a task that GoToNextStep completes
 * with true, either when called directly or through the Close button once EnableCloseButton has
 * run. The runner sends text through SetMessage and AddLog and calls FinishRun, which stops the
 * spinner and, if a debug path was given, appends the log to that file. The Windows TextBox behind
 * the log editor is set up once to wrap and scroll vertically.
 */
using Mopups.Pages;
using Mopups.Services;
using System.IO;


namespace norbeLix.UI.Popups;

public partial class RunningStudyPopup
{
    private readonly TaskCompletionSource<bool> _tcs;
    /// <summary>
    /// Null, as set by the parameterless constructor, means FinishRun writes no file.
    /// </summary>
    private readonly string DebugFilePath;
    private bool _logsEditorInit = false;

    public RunningStudyPopup()
    {
        InitializeComponent();
        _tcs = new();

        BindingContext = this;
        CloseWhenBackgroundIsClicked = false;
        DebugFilePath = null;
    }
    public RunningStudyPopup(string debugLocation)
    {
        InitializeComponent();
        _tcs = new();

        BindingContext = this;
        CloseWhenBackgroundIsClicked = false;
        DebugFilePath = debugLocation;
    }

    public void SetMessage(string message)
    {
        RunningStudyMessage.Text = message;
    }

    /// <summary>
    /// Only true is ever set on the task, so this returns true once GoToNextStep has run; an empty
    /// or null message falls back to the default text.
    /// </summary>
    public async Task<bool> ShowAsync(string? message = null)
    {
        if (!string.IsNullOrEmpty(message))
        {
            RunningStudyMessage.Text = message;
        }
        else
        {
            RunningStudyMessage.Text = "Running script...";
        }

        await MopupService.Instance.PushAsync(this);
        return await _tcs.Task;
    }

    public void AddLog(string message)
    {
        // New lines go on top, e.g. "14:02:05 - Done" above "14:02:01 - Start".
        LogsEditor.Text = $"{DateTime.Now:HH:mm:ss} - {message}\n{LogsEditor.Text}";
    }

    public void FinishRun()
    {
        AddLog("Script execution finished!");
        AnalysingDataMessage.IsVisible = false;
        RunningStudyMessage.Text = "Script execution finished!";
        ActivityIndicator.IsRunning = false;

        if(DebugFilePath != null)
        {
            // A bare name such as "debug.log" gives an empty directory, so nothing is written for
            // it.
            string fileDir = Path.GetDirectoryName(DebugFilePath) ?? string.Empty;
            
            if (fileDir != string.Empty)
            {
                if(!Directory.Exists(fileDir))
                {
                    Directory.CreateDirectory(fileDir);
                }

                if(!File.Exists(DebugFilePath))
                {
                    // The stream from File.Create is closed at once so its open handle does not
                    // block the append below.
                    File.Create(DebugFilePath).Close();
                }

                // The whole log text is appended each time, so a second FinishRun on the same file
                // writes the log again.
                File.AppendAllText(DebugFilePath, LogsEditor.Text);
            }            
        }
    }

    public void EnableCloseButton()
    {
        ClosePopupButton.IsEnabled = true;
    }

    public async Task GoToNextStep()
    {
        _tcs.TrySetResult(true);
        // Removes this popup in particular rather than whatever popup is on top of the stack.
        await MopupService.Instance.RemovePageAsync(this);
    }

    private async void OnCloseClicked(object sender, EventArgs e)
    {
        await GoToNextStep();
    }

    private void LogsEditor_HandlerChanged(object? sender, EventArgs e)
    {
        if (_logsEditorInit)
        {
            return;
        }
        // The flag is set before the type checks, so the setup is tried only on the first handler
        // change, even if no TextBox was there yet.
        _logsEditorInit = true;

        if (sender is Editor editor)
        {
            if (editor.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.TextBox textBox)
            {
                Microsoft.UI.Xaml.Controls.ScrollViewer.SetVerticalScrollBarVisibility(
                    textBox,
                    Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Auto);

                Microsoft.UI.Xaml.Controls.ScrollViewer.SetVerticalScrollMode(
                    textBox,
                    Microsoft.UI.Xaml.Controls.ScrollMode.Enabled);

                textBox.TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap;
            }
        }        
    }
}
