// Stand-in for Microsoft.AspNetCore.Components.WebView.Maui (not served here): the BlazorWebView view
// with its host page and root components, and the service registration the app calls.
namespace Microsoft.AspNetCore.Components.WebView.Maui
{
    public class RootComponent
    {
        public string? Selector { get; set; }
        public Type? ComponentType { get; set; }
    }

    public class BlazorWebView : View
    {
        public string? HostPage { get; set; }
        public IList<RootComponent> RootComponents { get; } = new List<RootComponent>();
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class BlazorWebViewServiceCollectionExtensions
    {
        public static IServiceCollection AddMauiBlazorWebView(this IServiceCollection services) => services;
    }
}
