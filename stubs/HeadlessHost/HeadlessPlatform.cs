// Part of the headless host, standing in for WinUI itself: it does the platform's part for the app
// and no more. It sets the MAUI dispatcher and main thread on one UI thread, gives the app the
// services a Windows platform would (app info, device info, browser, clipboard, pickers, alerts),
// builds the app with MauiProgram.CreateMauiApp(), creates its window through App, gives the window,
// pages and shown popups handlers with a MauiContext, and raises the page's Loaded. Questions the app
// asks (alerts, action sheets, prompts, pickers) go to the Console it is given.
using System.Reflection;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Storage;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Handlers;
using Mopups.Pages;
using Mopups.Services;
using FrameworkElement = Microsoft.UI.Xaml.FrameworkElement;

namespace norbeLix.HeadlessHost;

/// <summary>
/// Plays WinUI's part for the app without a screen. On construction it points MAUI's main thread,
/// app info, device info, browser, clipboard and pickers at host versions on the UI thread. Start
/// then builds the app, creates its window, gives the window and current page handlers and raises
/// Loaded. The handlers map no properties, so property changes reach no native view.
/// </summary>
public sealed class HeadlessPlatform
{
    private static readonly Assembly _controls = typeof(Microsoft.Maui.Controls.Application).Assembly;
    private static readonly Assembly _essentials = typeof(Microsoft.Maui.ApplicationModel.AppInfo).Assembly;

    public UiThread Ui { get; }
    public HostConsole Console { get; }
    public MauiApp MauiApp { get; private set; } = null!;
    public Microsoft.Maui.Controls.Application App { get; private set; } = null!;
    public Microsoft.Maui.Controls.Window Window { get; private set; } = null!;
    public IMauiContext MauiContext { get; private set; } = null!;
    public HostClipboard Clipboard { get; } = new();
    public List<string> OpenedUris { get; } = [];
    public bool QuitRequested { get; private set; }

    public HeadlessPlatform(HostConsole console, UiThread? ui = null)
    {
        Console = console;
        Ui = ui ?? new UiThread();
        Ui.Invoke(SetPlatformServices);
    }

    /// <summary>
    /// The page a person sees: the topmost popup, else the window's current page.
    /// </summary>
    public Microsoft.Maui.Controls.Page TopPage =>
        MopupService.Instance.PopupStack.LastOrDefault() ?? CurrentPage;

    public Microsoft.Maui.Controls.Page CurrentPage =>
        (Window.Page as Microsoft.Maui.Controls.Shell)?.CurrentPage ?? Window.Page!;

    private void SetPlatformServices()
    {
        var mainThread = _essentials.GetType("Microsoft.Maui.ApplicationModel.MainThread")!;
        mainThread.GetMethod("SetCustomImplementation", BindingFlags.Static | BindingFlags.NonPublic)!
            .Invoke(null, [new Func<bool>(() => Ui.IsCurrent), new Action<Action>(action => Ui.Post(_ => action(), null))]);
        SetDefault(typeof(Microsoft.Maui.ApplicationModel.AppInfo), "SetCurrent", new HostAppInfo());
        SetDefault(typeof(Microsoft.Maui.Devices.DeviceInfo), "SetCurrent", new HostDeviceInfo());
        SetDefault(typeof(Microsoft.Maui.ApplicationModel.Browser), "SetDefault", new HostBrowser(this));
        SetDefault(typeof(Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard), "SetDefault", Clipboard);
        FolderPicker.SetDefault(new HostFolderPicker(Console));
        Windows.Storage.Pickers.FileOpenPicker.Host = async (picker, multiple) =>
        {
            var answer = await Console.Ask($"[{(multiple ? "files" : "file")} picker] filters: {string.Join(" ", picker.FileTypeFilter)} - enter path(s), separated by ';', or nothing to cancel");
            return answer.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        };
        MopupService.Instance.Pushed += (_, popup) => GiveHandler(popup);
    }

    private static void SetDefault(Type type, string method, object implementation) =>
        type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(null, [implementation]);

    /// <summary>
    /// Builds the app as the program does and opens its window, with the page loaded.
    /// </summary>
    public void Start(Func<MauiApp> createMauiApp) => Ui.Invoke(() =>
    {
        MauiApp = createMauiApp();
        MauiContext = new MauiContext(new HostServiceProvider(MauiApp.Services, AlertSubscription.Create(Console)));
        App = MauiApp.Services.GetRequiredService<IApplication>() as Microsoft.Maui.Controls.Application
              ?? throw new InvalidOperationException("The app is not a MAUI Controls application.");
        var appHandler = new HostApplicationHandler(this);
        appHandler.SetMauiContext(MauiContext);
        App.Handler = appHandler;

        Window = (Microsoft.Maui.Controls.Window)((IApplication)App).CreateWindow(new ActivationState(MauiContext));
        // The size a desktop window opens with.
        Window.Width = 1280;
        Window.Height = 800;
        var windowHandler = new HostWindowHandler();
        windowHandler.SetMauiContext(MauiContext);
        Window.Handler = windowHandler;
        GiveHandler(Window.Page!);
        // The Shell shows its current content page, made from its template with the app's services.
        if (Window.Page is Microsoft.Maui.Controls.Shell shell)
            ((IShellContentController)shell.CurrentItem.CurrentItem.CurrentItem).GetOrCreateContent();
        GiveHandler(CurrentPage);
        SendLoaded(CurrentPage);
    });

    public void GiveHandler(Microsoft.Maui.Controls.VisualElement element)
    {
        if (element.Handler != null)
            return;
        var handler = new HostViewHandler();
        handler.SetMauiContext(MauiContext);
        element.Handler = handler;
    }

    public static void SendLoaded(Microsoft.Maui.Controls.VisualElement element) =>
        typeof(Microsoft.Maui.Controls.VisualElement).GetMethod("SendLoaded", BindingFlags.Instance | BindingFlags.NonPublic, [])!
            .Invoke(element, null);

    internal void RequestQuit() => QuitRequested = true;

    private sealed class HostServiceProvider(IServiceProvider services, object alertSubscription) : IServiceProvider
    {
        private readonly Type _subscriptionType = _controls.GetType("Microsoft.Maui.Controls.Platform.IAlertManagerSubscription")!;

        public object? GetService(Type serviceType) =>
            serviceType == _subscriptionType ? alertSubscription : services.GetService(serviceType);
    }

    /// <summary>
    /// Opening another window does nothing, and Terminate only sets QuitRequested for the console
    /// loop to read; nothing ends the process here.
    /// </summary>
    private sealed class HostApplicationHandler(HeadlessPlatform platform) : ElementHandler<IApplication, object>(
        new PropertyMapper<IApplication, HostApplicationHandler>(),
        new CommandMapper<IApplication, HostApplicationHandler>
        {
            [nameof(IApplication.OpenWindow)] = (_, _, _) => { },
            ["Terminate"] = (handler, _, _) => handler.Platform.RequestQuit()
        })
    {
        private HeadlessPlatform Platform { get; } = platform;

        protected override object CreatePlatformElement() => new();
    }

    private sealed class HostWindowHandler() : ElementHandler<IWindow, MauiWinUIWindow>(
        new PropertyMapper<IWindow, HostWindowHandler>(), new CommandMapper<IWindow, HostWindowHandler>())
    {
        protected override MauiWinUIWindow CreatePlatformElement() => new();
    }

    /// <summary>
    /// A page's or popup's handler: a plain WinUI element, no drawing.
    /// </summary>
    private sealed class HostViewHandler() : ViewHandler<IView, FrameworkElement>(new PropertyMapper<IView, HostViewHandler>())
    {
        protected override FrameworkElement CreatePlatformView() => new();
    }

    private sealed class HostAppInfo : IAppInfo
    {
        private readonly Version _version = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0);

        public string PackageName => "norbeLix";
        public string Name => "norbeLix";
        public string VersionString => _version.ToString(3);
        public Version Version => _version;
        public string BuildString => _version.Build.ToString();
        public void ShowSettingsUI() { }
        /// <summary>
        /// Always dark, unlike the platform's AppInfo, which follows the system theme;
        /// ShowSettingsUI does nothing.
        /// </summary>
        public AppTheme RequestedTheme => AppTheme.Dark;
        public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;
        public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
    }

    private sealed class HostDeviceInfo : IDeviceInfo
    {
        public string Model => "Headless";
        public string Manufacturer => "norbeLix";
        public string Name => Environment.MachineName;
        public string VersionString => Environment.OSVersion.VersionString;
        public Version Version => Environment.OSVersion.Version;
        public DevicePlatform Platform => DevicePlatform.WinUI;
        public DeviceIdiom Idiom => DeviceIdiom.Desktop;
        public DeviceType DeviceType => DeviceType.Physical;
    }

    private sealed class HostBrowser(HeadlessPlatform platform) : IBrowser
    {
        /// <summary>
        /// Records and prints the address and reports success without opening any browser.
        /// </summary>
        public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options)
        {
            platform.OpenedUris.Add(uri.ToString());
            platform.Console.Say($"[browser] opened {uri}");
            return Task.FromResult(true);
        }
    }

    private sealed class HostFolderPicker(HostConsole console) : IFolderPicker
    {
        public async Task<FolderPickerResult> PickAsync(CancellationToken cancellationToken = default)
        {
            var path = await console.Ask("[folder picker] enter a folder path, or nothing to cancel");
            // A blank answer gives an unsuccessful result carrying OperationCanceledException;
            // other text is taken as the path unchecked, with its last segment as the name.
            return string.IsNullOrWhiteSpace(path)
                ? new FolderPickerResult(null, new OperationCanceledException("No folder chosen."))
                : new FolderPickerResult(new Folder(path, Path.GetFileName(path)), null);
        }
    }
}

/// <summary>
/// The clipboard: holds what the app copies.
/// </summary>
public sealed class HostClipboard : IClipboard
{
    /// <summary>
    /// Holds only text, in memory; nothing reaches the system clipboard, and HasText is false for
    /// an empty string.
    /// </summary>
    private string? _text;

    public bool HasText => !string.IsNullOrEmpty(_text);
    public event EventHandler<EventArgs>? ClipboardContentChanged;

    public Task SetTextAsync(string? text)
    {
        _text = text;
        ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    public Task<string?> GetTextAsync() => Task.FromResult(_text);
}
