// Stand-in for the Mopups popup library (not served by any registry here): the popup page, the
// popup stack that a host shows, the builder hook and the scale animation the XAML sets. Only
// what the projects call.
using Mopups.Animations;
using Mopups.Pages;

namespace Mopups.Pages
{
    public class PopupPage : ContentPage
    {
        public bool CloseWhenBackgroundIsClicked { get; set; } = true;
        public bool HasKeyboardOffset { get; set; } = true;
        public ScaleAnimation? Animation { get; set; }
    }
}

namespace Mopups.Animations
{
    public enum MoveAnimationOptions
    {
        Center,
        Left,
        Right,
        Top,
        Bottom
    }

    /// <summary>
    /// How a popup scales in and out. A host without a screen shows popups at once, so this only
    /// holds the settings.
    /// </summary>
    public class ScaleAnimation
    {
        public uint DurationIn { get; set; } = 200;
        public uint DurationOut { get; set; } = 200;
        public Easing EasingIn { get; set; } = Easing.Linear;
        public Easing EasingOut { get; set; } = Easing.Linear;
        public bool HasBackgroundAnimation { get; set; } = true;
        public MoveAnimationOptions PositionIn { get; set; }
        public MoveAnimationOptions PositionOut { get; set; }
        public double ScaleIn { get; set; } = 0.8;
        public double ScaleOut { get; set; } = 0.8;
    }
}

namespace Mopups.Services
{
    /// <summary>
    /// The stack of shown popups, topmost last. Pushed tells the host what to show.
    /// </summary>
    public class PopupNavigation
    {
        private readonly List<PopupPage> _popupStack = [];

        public IReadOnlyList<PopupPage> PopupStack => _popupStack;

        public event EventHandler<PopupPage>? Pushed;

        public Task PushAsync(PopupPage page, bool animate = true)
        {
            // A popup lives over the window's page, so alerts and the window resolve through it.
            page.Parent ??= Application.Current?.Windows.FirstOrDefault()?.Page;
            _popupStack.Add(page);
            page.SendAppearing();
            Pushed?.Invoke(this, page);
            return Task.CompletedTask;
        }

        public Task PopAsync(bool animate = true)
        {
            if (_popupStack.Count == 0)
                throw new InvalidOperationException("No page in the popup stack.");
            return RemovePageAsync(_popupStack[^1], animate);
        }

        public Task RemovePageAsync(PopupPage page, bool animate = true)
        {
            if (!_popupStack.Remove(page))
                throw new InvalidOperationException("The page is not in the popup stack.");
            page.SendDisappearing();
            // A removed popup leaves the window.
            page.Parent = null;
            return Task.CompletedTask;
        }
    }

    public static class MopupService
    {
        public static PopupNavigation Instance { get; } = new();
    }
}

namespace Mopups.Hosting
{
    public static class AppHostBuilderExtensions
    {
        public static MauiAppBuilder ConfigureMopups(this MauiAppBuilder builder) => builder;
    }
}
