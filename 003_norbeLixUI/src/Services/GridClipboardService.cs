using Microsoft.Maui.ApplicationModel.DataTransfer;
using norbeLix.UI.Controls;
using System.Runtime.InteropServices;
using System.Timers;

namespace norbeLix.UI.Services;

/// <summary>
/// Simple clipboard service for Grid with keyboard monitoring
/// </summary>
public class GridClipboardService : IDisposable
{
    private readonly ResizableGrid _grid;
    private bool _lastCtrlState;
    private bool _lastCState;
    private bool _lastVState;
    private bool _isApplicationInFocus;

    private System.Timers.Timer? _keyboardTimer;
    private readonly Lock _disposeLock = new();
    private bool _disposed;

    [DllImport("user32.dll")]
    [System.Runtime.Versioning.SupportedOSPlatform("windows10.0.10240.0")]
    private static extern short GetKeyState(int nVirtKey);

    [DllImport("user32.dll")]
    [System.Runtime.Versioning.SupportedOSPlatform("windows10.0.10240.0")]
    private static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll")]
    [System.Runtime.Versioning.SupportedOSPlatform("windows10.0.10240.0")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

    public GridClipboardService(ResizableGrid grid)
    {
        _grid = grid ?? throw new ArgumentNullException(nameof(grid));
        _isApplicationInFocus = true;
    }

    /// <summary>
    /// Start keyboard monitoring for Ctrl+C / Ctrl+V
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows10.0.10240.0")]
    public void StartKeyboardMonitoring()
    {
        // Shares the lock with Dispose so monitoring cannot start after disposal. Calling this
        // twice disposes the earlier timer before the new one replaces it.
        lock (_disposeLock)
        {
            // Check if disposed
            if (_disposed) return;

            _keyboardTimer?.Dispose();

            // 100ms bounds the shortcut latency; a press and release both shorter than one
            // interval can be missed entirely.
            _keyboardTimer = new System.Timers.Timer(100); // Check every 100ms
            _keyboardTimer.Elapsed += CheckForKeyboardShortcuts;
            _keyboardTimer.Start();
        }
    }

    /// <summary>
    /// Stop keyboard monitoring
    /// </summary>
    public void StopKeyboardMonitoring()
    {
        lock (_disposeLock)
        {
            // Exceptions from Stop or Dispose are swallowed so Dispose always completes and marks
            // the service disposed.
            try
            {
                if (_keyboardTimer is not null)
                {
                    _keyboardTimer.Stop();
                    _keyboardTimer.Dispose();
                    _keyboardTimer = null;
                }
            }
            catch (Exception)
            {
                // Ignore all exceptions - we're just cleaning up
            }
        }
    }

    /// <summary>
    /// Copy selected cells to clipboard
    /// </summary>
    public async Task<bool> CopySelectedCellsAsync()
    {
        try
        {
            var selection = _grid.GetSelectedCells();

            // Returns false without touching the clipboard when nothing is selected.
            if (selection.Count == 0) return false;

            var result = await _grid.CopySelectedCellsToClipboard();

            return result;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Paste from clipboard into grid
    /// </summary>
    public async Task<bool> PasteFromClipboardAsync(string source = "unknown")
    {
        try
        {
            // Both guards return false instead of throwing, so a keyboard paste with nothing to
            // paste is a no-op.
            if (!_grid.CanPaste()) return false;
            
            var hasContent = await CheckClipboardHasContent();
            if (!hasContent) return false;
            
            var result = await _grid.PasteFromClipboard();
            
            return result;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Paste from clipboard into grid (button click - no parameter)
    /// </summary>
    public async Task<bool> PasteFromClipboardAsync()
    {
        // Button callers share the keyboard path; only the source label differs, and it is not
        // read in the paste logic.
        return await PasteFromClipboardAsync("button");
    }

    /// <summary>
    /// Check if clipboard has content
    /// </summary>
    private async Task<bool> CheckClipboardHasContent()
    {
        try
        {
            var clipboardText = await Clipboard.GetTextAsync();

            // An empty clipboard string is treated the same as no text, so pasting "" never
            // reaches the grid.
            return !string.IsNullOrEmpty(clipboardText);
        }
        catch (Exception)
        {
            return false;
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows10.0.10240.0")]
    private async void CheckForKeyboardShortcuts(object? sender, ElapsedEventArgs e)
    {
        try
        {
            // Check if we're on the main thread
            if (!MainThread.IsMainThread)
            {
                // Timer ticks arrive on a thread-pool thread, so the state check is marshalled to
                // the UI thread; the _last*State fields are then only read and written from that
                // thread.
                MainThread.BeginInvokeOnMainThread(async () => await CheckKeyboardState());
                return;
            }

            await CheckKeyboardState();
        }
        catch (Exception)
        {
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows10.0.10240.0")]
    private Task CheckKeyboardState()
    {
        try
        {
            // Check if application has focus
            var currentFocus = IsApplicationInFocus();
            
            // Update focus state tracking
            if (_isApplicationInFocus != currentFocus)
            {
                _isApplicationInFocus = currentFocus;
            }

            // Only process keyboard shortcuts if app has focus
            if (!currentFocus)
            {
                // Reset key states when losing focus
                _lastCState = false;
                _lastVState = false;
                _lastCtrlState = false;
                return Task.CompletedTask;
            }

            // Check Ctrl, C and V keys
            var ctrlPressed = IsKeyPressed(Windows.System.VirtualKey.Control);
            var cPressed = IsKeyPressed(Windows.System.VirtualKey.C);
            var vPressed = IsKeyPressed(Windows.System.VirtualKey.V);

            // Ctrl+C - only trigger on key-down (false -> true transition) and only once
            if (ctrlPressed && cPressed && !_lastCState)
            {
                _lastCState = true;

                // Runs off the UI thread so the tick returns at once; ExecuteKeyboardCopy then
                // hops back to the main thread, because the grid and clipboard are accessed there.
                _ = Task.Run(async () => await ExecuteKeyboardCopy());
            }
            else if (!cPressed)
            {
                // Reset state when key is released
                _lastCState = false;
            }

            // Ctrl+V - only trigger on key-down (false -> true transition) and only once
            if (ctrlPressed && vPressed && !_lastVState)
            {
                _lastVState = true;

                _ = Task.Run(async () => await ExecuteKeyboardPaste());
            }
            else if (!vPressed)
            {
                // Reset state when key is released
                _lastVState = false;
            }

            // Update last states
            _lastCtrlState = ctrlPressed;
        }
        catch (Exception)
        {
        }
        
        return Task.CompletedTask;
    }

    /// <summary>
    /// Check if our application has focus by comparing process IDs
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows10.0.10240.0")]
    private static bool IsApplicationInFocus()
    {
        try
        {
            // Get the handle of the foreground window
            var foregroundWindow = GetForegroundWindow();
            if (foregroundWindow == IntPtr.Zero)
                return false;
            
            // Get the process ID of the foreground window
            GetWindowThreadProcessId(foregroundWindow, out uint foregroundProcessId);
            
            // Compare with our current process ID
            var currentProcessId = (uint)Environment.ProcessId;
            
            return foregroundProcessId == currentProcessId;
        }
        catch (Exception)
        {
            // If we can't determine focus, assume we have it to be safe
            return true;
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows10.0.10240.0")]
    private static bool IsKeyPressed(Windows.System.VirtualKey key)
    {
        try
        {
            var keyState = GetKeyState((int)key);
            // GetKeyState returns a short whose high bit (0x8000) is set while the key is
            // physically down; the low bit only tracks toggle state, so it must not be tested
            // here.
            var isPressed = (keyState & 0x8000) != 0;

            return isPressed;
        }
        catch (Exception)
        {
            return false;
        }
    }


    private async Task ExecuteKeyboardCopy()
    {
        try
        {
            // Execute copy functionality directly instead of simulating button click
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                await CopySelectedCellsAsync();
            });
        }
        catch (Exception)
        {
        }
    }

    private async Task ExecuteKeyboardPaste()
    {
        try
        {
            // Execute paste functionality directly instead of simulating button click
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                await PasteFromClipboardAsync("keyboard-CtrlV");
            });
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Dispose
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // With disposing false nothing is released; the only caller passes true. The check is
        // repeated inside the lock so two concurrent Dispose calls stop the timer once.
        if (!_disposed && disposing)
        {
            lock (_disposeLock)
            {
                if (!_disposed)
                {
                    // Re-entering _disposeLock here is fine because Lock is re-entrant on the same
                    // thread.
                    StopKeyboardMonitoring();
                    _disposed = true;
                }
            }
        }
    }
}
