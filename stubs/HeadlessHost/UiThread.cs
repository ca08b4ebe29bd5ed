// Part of the headless host, standing in for the WinUI UI thread: one thread that runs queued work
// in order, with a SynchronizationContext (so awaits come back to it) and a MAUI dispatcher.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace norbeLix.HeadlessHost;

public sealed class UiThread : SynchronizationContext, IDispatcherProvider
{
    private readonly BlockingCollection<Action> _queue = new();
    private readonly Thread _thread;

    public UiThread()
    {
        Dispatcher = new UiDispatcher(this);
        DispatcherProvider.SetCurrent(this);
        _thread = new Thread(Loop) { IsBackground = true, Name = "UI" };
        _thread.Start();
    }

    public IDispatcher Dispatcher { get; }

    public bool IsCurrent => Thread.CurrentThread == _thread;

    public IDispatcher? GetForCurrentThread() => IsCurrent ? Dispatcher : null;

    private void Loop()
    {
        SetSynchronizationContext(this);
        foreach (var action in _queue.GetConsumingEnumerable())
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                // An exception from async void code on the UI thread would end the program on
                // WinUI too; here it is printed so a run can go on.
                Console.Error.WriteLine($"Unhandled exception on the UI thread: {ex}");
            }
        }
    }

    public override void Post(SendOrPostCallback d, object? state) => _queue.Add(() => d(state));

    public override void Send(SendOrPostCallback d, object? state)
    {
        if (IsCurrent)
            d(state);
        else
            Invoke(() => d(state));
    }

    /// <summary>
    /// Runs the work on the UI thread and waits for it, awaits included.
    /// </summary>
    public T Invoke<T>(Func<Task<T>> work)
    {
        var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(async _ =>
        {
            try
            {
                result.SetResult(await work());
            }
            catch (Exception ex)
            {
                result.SetException(ex);
            }
        }, null);
        return result.Task.GetAwaiter().GetResult();
    }

    public void Invoke(Func<Task> work) => Invoke(async () => { await work(); return true; });

    public void Invoke(Action work) => Invoke(() => { work(); return Task.CompletedTask; });

    private sealed class UiDispatcher(UiThread thread) : IDispatcher
    {
        public bool IsDispatchRequired => !thread.IsCurrent;

        public bool Dispatch(Action action)
        {
            thread.Post(_ => action(), null);
            return true;
        }

        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            Task.Delay(delay).ContinueWith(_ => Dispatch(action));
            return true;
        }

        public IDispatcherTimer CreateTimer() => new UiTimer(this);
    }

    private sealed class UiTimer(IDispatcher dispatcher) : IDispatcherTimer
    {
        private Timer? _timer;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer != null;

        public event EventHandler? Tick;

        public void Start()
        {
            _timer ??= new Timer(_ => dispatcher.Dispatch(() =>
            {
                if (!IsRepeating)
                    Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}
