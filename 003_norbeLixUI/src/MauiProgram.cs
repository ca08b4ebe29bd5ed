/*
 * Builds the MAUI app by registering the community toolkit, Mopups popups, two fonts and the
 * Blazor WebView, changing how native scroll viewers behave, then registering the main page and
 * services as singletons before building.
 */
using CommunityToolkit.Maui;
using Microsoft.Extensions.Logging;
using Mopups.Hosting;

using norbeLix.UI.Services;
using norbeLix.UI.Services.Impl;

namespace norbeLix.UI;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        MauiAppBuilder builder = MauiApp.CreateBuilder();

        _ = builder
            .UseMauiApp<App>()
            .UseMauiCommunityToolkit()
            .ConfigureMopups()
            .ConfigureFonts(fonts =>
            {
                // The second argument is the alias that styles use in place of the file name.
                _ = fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                _ = fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
            });

        _ = builder.Services.AddMauiBlazorWebView();

        // Runs for every ScrollView handler, but changes something only where the native view is a
        // WinUI ScrollViewer: it forces both scrollbars visible and turns zoom off.
        Microsoft.Maui.Handlers.ScrollViewHandler.Mapper.AppendToMapping("ScrollBarVisibility", (handler, view) =>
        {
            if (handler.PlatformView is Microsoft.UI.Xaml.Controls.ScrollViewer sv)
            {
                sv.VerticalScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Visible;
                sv.HorizontalScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Visible;
                sv.ZoomMode = Microsoft.UI.Xaml.Controls.ZoomMode.Disabled;
            }
        });

        // Singletons give each of these types one shared instance for the app's lifetime.
        builder.Services.AddSingleton<MainPage>();

        builder.Services.AddSingleton<Updater.IUpdateService, Updater.UpdateService>();
        builder.Services.AddSingleton<BL.Services.IRExecutor, BL.Services.Impl.RScriptExecutor>();
        builder.Services.AddSingleton<BL.Services.IPipeline, BL.Services.Impl.DefaultPipeline>();
        builder.Services.AddSingleton<IRccDataService, RccDataService>();
        builder.Services.AddSingleton<IAnnotationDataService, AnnotationDataService>();

        return builder.Build();
    }
}
