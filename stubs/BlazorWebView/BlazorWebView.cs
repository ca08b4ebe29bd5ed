// Stand-in for Microsoft.AspNetCore.Components.WebView.Maui (not served here): the BlazorWebView view
// with its host page and root components, and the service registration the app calls. While the
// view is in a window it hosts its root components with the served WebViewManager in Debian's
// Chromium, headless, driven by Playwright, with the app's services; it stops when it leaves the
// window.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebView;
using Microsoft.Extensions.FileProviders;
using Microsoft.Playwright;
using IBrowser = Microsoft.Playwright.IBrowser;

namespace Microsoft.AspNetCore.Components.WebView.Maui
{
    /// <summary>
    /// This stub's RootComponent lacks the Parameters dictionary of the MAUI class, so every root
    /// component here is added with ParameterView.Empty.
    /// </summary>
    public class RootComponent
    {
        public string? Selector { get; set; }
        public Type? ComponentType { get; set; }
    }

    public class BlazorWebView : View
    {
        private const string ChromiumPath = "/usr/bin/chromium";
        private static readonly Uri AppBaseUri = new("https://norbelix.localhost/");
        private static readonly SemaphoreSlim BrowserLock = new(1, 1);
        private static IPlaywright? _playwright;
        private static IBrowser? _browser;

        private ChromiumWebViewManager? _manager;
        private TaskCompletionSource<IPage> _started = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public string? HostPage { get; set; }
        public IList<RootComponent> RootComponents { get; } = new List<RootComponent>();

        /// <summary>
        /// The page in Chromium once the view is shown and its components are added.
        /// </summary>
        public Task<IPage> Started => _started.Task;

        public BlazorWebView()
        {
            PropertyChanged += (_, e) =>
            {
                if (e.PropertyName != nameof(Window))
                    return;
                // Chromium is driven off the UI thread.
                if (Window != null)
                    _ = Task.Run(StartAsync);
                else
                    _ = Task.Run(StopAsync);
            };
        }

        private async Task StartAsync()
        {
            try
            {
                var services = Application.Current?.Handler?.MauiContext?.Services
                    ?? throw new InvalidOperationException("The app has no services.");
                var hostPage = Path.Combine(AppContext.BaseDirectory, HostPage ?? "wwwroot/index.html");
                var contentRoot = Path.GetDirectoryName(hostPage)!;
                var page = await (await Browser()).NewPageAsync();

                _manager = new ChromiumWebViewManager(page, services, new UiThreadDispatcher(Dispatcher), AppBaseUri,
                    new PhysicalFileProvider(contentRoot), Path.GetRelativePath(contentRoot, hostPage));
                await _manager.AttachAsync();
                foreach (var component in RootComponents)
                    await _manager.Dispatcher.InvokeAsync(() => _manager.AddRootComponentAsync(component.ComponentType!, component.Selector!, ParameterView.Empty));
                _manager.Navigate("/");
                _started.TrySetResult(page);
            }
            catch (Exception ex)
            {
                _started.TrySetException(ex);
            }
        }

        private async Task StopAsync()
        {
            var manager = _manager;
            _manager = null;
            _started = new(TaskCreationOptions.RunContinuationsAsynchronously);
            if (manager != null)
                await manager.DisposeAsync();
        }

        private static async Task<IBrowser> Browser()
        {
            await BrowserLock.WaitAsync();
            try
            {
                _playwright ??= await Microsoft.Playwright.Playwright.CreateAsync();
                return _browser ??= await _playwright.Chromium.LaunchAsync(new()
                {
                    ExecutablePath = ChromiumPath,
                    Headless = true,
                    Args = ["--no-sandbox", "--disable-gpu", "--disable-quic", "--no-first-run", "--disable-background-networking",
                            "--disable-component-update", "--disable-sync"]
                });
            }
            finally
            {
                BrowserLock.Release();
            }
        }
    }

    /// <summary>
    /// A WebViewManager whose web view is a Chromium page: requests under the app's base address are
    /// answered from the app's content, and messages pass through window.external as in a web view.
    /// </summary>
    internal sealed class ChromiumWebViewManager(IPage page, IServiceProvider services, Dispatcher dispatcher, Uri appBaseUri,
        IFileProvider fileProvider, string hostPage)
        : WebViewManager(services, dispatcher, appBaseUri, fileProvider, new JSComponentConfigurationStore(), hostPage)
    {
        private readonly SemaphoreSlim _sendLock = new(1, 1);

        public new Dispatcher Dispatcher => base.Dispatcher;

        public async Task AttachAsync()
        {
            await page.ExposeFunctionAsync("__norbelixSend", (string message) => MessageReceived(appBaseUri, message));
            await page.AddInitScriptAsync("""
                window.external = {
                    sendMessage: message => window.__norbelixSend(message),
                    receiveMessage: callback => { window.__norbelixReceive = callback; }
                };
                window.addEventListener("DOMContentLoaded", () => Blazor.start());
                """);
            await page.RouteAsync(appBaseUri + "**", async route =>
            {
                if (TryGetResponseContent(route.Request.Url, route.Request.IsNavigationRequest, out var status, out _, out var content, out var headers))
                {
                    using var body = new MemoryStream();
                    await content.CopyToAsync(body);
                    await route.FulfillAsync(new() { Status = status, Headers = headers, BodyBytes = body.ToArray() });
                }
                else
                    await route.FulfillAsync(new() { Status = 404 });
            });
        }

        protected override void NavigateCore(Uri absoluteUri) => _ = page.GotoAsync(absoluteUri.ToString());

        protected override async void SendMessage(string message)
        {
            await _sendLock.WaitAsync();
            try
            {
                await page.EvaluateAsync("message => window.__norbelixReceive(message)", message);
            }
            catch (PlaywrightException)
            {
                // The page is closing.
            }
            finally
            {
                _sendLock.Release();
            }
        }

        protected override async ValueTask DisposeAsyncCore()
        {
            await base.DisposeAsyncCore();
            await page.CloseAsync();
        }
    }
}

namespace Microsoft.AspNetCore.Components.WebView.Maui
{
    /// <summary>
    /// The components render on the app's UI thread, as in a web view.
    /// </summary>
    internal sealed class UiThreadDispatcher(IDispatcher dispatcher) : Microsoft.AspNetCore.Components.Dispatcher
    {
        public override bool CheckAccess() => !dispatcher.IsDispatchRequired;

        public override Task InvokeAsync(Action workItem) =>
            CheckAccess() ? Run(workItem) : dispatcher.DispatchAsync(workItem);

        public override Task InvokeAsync(Func<Task> workItem) =>
            CheckAccess() ? workItem() : dispatcher.DispatchAsync(workItem);

        public override Task<TResult> InvokeAsync<TResult>(Func<TResult> workItem) =>
            CheckAccess() ? Task.FromResult(workItem()) : dispatcher.DispatchAsync(workItem);

        public override Task<TResult> InvokeAsync<TResult>(Func<Task<TResult>> workItem) =>
            CheckAccess() ? workItem() : dispatcher.DispatchAsync(workItem);

        private static Task Run(Action workItem)
        {
            workItem();
            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class BlazorWebViewServiceCollectionExtensions
    {
        /// <summary>
        /// This stub only calls AddBlazorWebView and returns the collection; the MAUI method also
        /// registers the BlazorWebView handler and returns an IMauiBlazorWebViewBuilder.
        /// </summary>
        public static IServiceCollection AddMauiBlazorWebView(this IServiceCollection services) => services.AddBlazorWebView();
    }
}
