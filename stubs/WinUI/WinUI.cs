// Stand-in for the Windows App SDK and WinRT types the app touches (Microsoft.UI.Xaml, Microsoft.UI.Input,
// Windows.UI.Core, Windows.System, Windows.Foundation, Windows.Storage, WinRT.Interop, MauiWinUIWindow),
// only the members it calls. Platform views are plain UIElements the host keeps per element; file
// pickers are answered by the host through FileOpenPicker.Host; a drop's platform args carry the
// host's DragEventArgs.
using System.Runtime.CompilerServices;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using DataPackageView = Windows.ApplicationModel.DataTransfer.DataPackageView;
using Point = Windows.Foundation.Point;
using Windows.Storage;

namespace Microsoft.UI.Xaml
{
    public class DependencyObject
    {
    }

    public class UIElement : DependencyObject
    {
        public event PointerEventHandler? PointerEntered;
        public event PointerEventHandler? PointerExited;
        public event PointerEventHandler? PointerPressed;
        public event PointerEventHandler? PointerMoved;
        public event PointerEventHandler? PointerReleased;
        public event PointerEventHandler? PointerCaptureLost;

        protected InputCursor? ProtectedCursor { get; set; }

        /// <summary>
        /// Both the argument and the element are ignored: the transform returned leaves every point
        /// unchanged, while WinUI maps points between the two elements' coordinate spaces.
        /// </summary>
        public GeneralTransform TransformToVisual(UIElement? visual) => new();

        /// <summary>
        /// This always reports success, while WinUI can return false when capture is not granted.
        /// </summary>
        public bool CapturePointer(Pointer pointer) => true;

        public void ReleasePointerCapture(Pointer pointer) => PointerCaptureLost?.Invoke(this, new PointerRoutedEventArgs());
    }

    public class FrameworkElement : UIElement
    {
        /// <summary>
        /// These are settable here, whereas in WinUI they are read-only and come from layout.
        /// </summary>
        public double ActualWidth { get; set; }
        public double ActualHeight { get; set; }
    }

    public class GeneralTransform
    {
        public Point TransformPoint(Point point) => point;
    }

    public enum TextWrapping
    {
        NoWrap,
        Wrap,
        WrapWholeWords
    }

    public class DragEventArgs(DataPackageView dataView)
    {
        public DataPackageView DataView { get; } = dataView;
    }
}

namespace Microsoft.UI.Xaml.Input
{
    public delegate void PointerEventHandler(object sender, PointerRoutedEventArgs e);

    public class Pointer
    {
    }

    public class PointerPoint(Point position)
    {
        public Point Position { get; } = position;
    }

    public class PointerRoutedEventArgs
    {
        public Pointer Pointer { get; } = new();
        public bool Handled { get; set; }
        public Point Position { get; init; }

        /// <summary>
        /// The argument relativeTo is ignored, so the position is the one the args were created
        /// with rather than one relative to the element, as WinUI gives.
        /// </summary>
        public PointerPoint GetCurrentPoint(UIElement? relativeTo) => new(Position);
    }
}

namespace Microsoft.UI.Xaml.Controls
{
    public enum ScrollBarVisibility
    {
        Disabled,
        Auto,
        Hidden,
        Visible
    }

    public enum ScrollMode
    {
        Disabled,
        Enabled,
        Auto
    }

    public enum ZoomMode
    {
        Disabled,
        Enabled
    }

    public class ScrollViewer : FrameworkElement
    {
        public ScrollBarVisibility VerticalScrollBarVisibility { get; set; }
        public ScrollBarVisibility HorizontalScrollBarVisibility { get; set; }
        public ZoomMode ZoomMode { get; set; }

        /// <summary>
        /// Only a ScrollViewer passed in directly takes the value; WinUI stores this attached
        /// property on any DependencyObject.
        /// </summary>
        public static void SetVerticalScrollBarVisibility(DependencyObject element, ScrollBarVisibility value)
        {
            if (element is ScrollViewer viewer)
                viewer.VerticalScrollBarVisibility = value;
        }

        /// <summary>
        /// The body is empty, so the scroll mode is never stored, unlike WinUI's attached property.
        /// </summary>
        public static void SetVerticalScrollMode(DependencyObject element, ScrollMode value)
        {
        }
    }

    public class TextBox : FrameworkElement
    {
        public TextWrapping TextWrapping { get; set; }
    }
}

namespace Microsoft.UI.Input
{
    public class InputCursor
    {
        public Windows.UI.Core.CoreCursorType Type { get; private init; }

        public static InputCursor CreateFromCoreCursor(Windows.UI.Core.CoreCursor cursor) => new() { Type = cursor.Type };
    }
}

namespace Windows.UI.Core
{
    public enum CoreCursorType
    {
        Arrow,
        Cross,
        Custom,
        Hand,
        Help,
        IBeam,
        SizeAll,
        SizeNortheastSouthwest,
        SizeNorthSouth,
        SizeNorthwestSoutheast,
        SizeWestEast,
        UniversalNo,
        UpArrow,
        Wait,
        Pin,
        Person
    }

    public class CoreCursor(CoreCursorType type, uint id)
    {
        public CoreCursorType Type { get; } = type;
        public uint Id { get; } = id;
    }
}

namespace Windows.System
{
    public enum VirtualKey
    {
        Control = 17,
        C = 67,
        V = 86
    }
}

namespace Windows.Foundation
{
    public record struct Point(double X, double Y);
}

namespace Windows.Storage
{
    public interface IStorageItem
    {
        string Path { get; }
        string Name { get; }
    }

    public class StorageFile(string path) : IStorageItem
    {
        public string Path { get; } = path;
        public string Name => global::System.IO.Path.GetFileName(Path);
        public string FileType => global::System.IO.Path.GetExtension(Path);
    }

    public class StorageFolder(string path) : IStorageItem
    {
        public string Path { get; } = path;
        public string Name => global::System.IO.Path.GetFileName(Path);

        public Task<IReadOnlyList<StorageFile>> GetFilesAsync() =>
            Task.FromResult<IReadOnlyList<StorageFile>>(Directory.GetFiles(Path).Select(f => new StorageFile(f)).ToList());
    }
}

namespace Windows.Storage.Pickers
{
    public enum PickerViewMode
    {
        List,
        Thumbnail
    }

    public enum PickerLocationId
    {
        DocumentsLibrary,
        ComputerFolder,
        Desktop,
        Downloads
    }

    public class FileOpenPicker
    {
        /// <summary>
        /// Answers a pick: the picker and whether several files may be chosen, to the chosen paths.
        /// Without a host nothing is chosen.
        /// </summary>
        public static Func<FileOpenPicker, bool, Task<IReadOnlyList<string>>>? Host { get; set; }

        public PickerViewMode ViewMode { get; set; }
        public PickerLocationId SuggestedStartLocation { get; set; }
        public IList<string> FileTypeFilter { get; } = new List<string>();

        public async Task<IReadOnlyList<StorageFile>> PickMultipleFilesAsync() =>
            (await Pick(true)).Select(p => new StorageFile(p)).ToList();

        public async Task<StorageFile?> PickSingleFileAsync() =>
            (await Pick(false)).Select(p => new StorageFile(p)).FirstOrDefault();

        private Task<IReadOnlyList<string>> Pick(bool multiple) =>
            Host?.Invoke(this, multiple) ?? Task.FromResult<IReadOnlyList<string>>([]);
    }
}

namespace Windows.ApplicationModel.DataTransfer
{
    public class DataPackageView(IReadOnlyList<IStorageItem> storageItems)
    {
        public Task<IReadOnlyList<IStorageItem>> GetStorageItemsAsync() => Task.FromResult(storageItems);
    }
}

namespace WinRT.Interop
{
    public static class InitializeWithWindow
    {
        /// <summary>
        /// The body is empty, so nothing ties the target to a window, unlike WinRT, which
        /// associates a picker with the window handle it is given.
        /// </summary>
        public static void Initialize(object target, IntPtr hwnd)
        {
        }
    }
}

namespace Microsoft.Maui
{
    /// <summary>
    /// The window's platform view.
    /// </summary>
    public class MauiWinUIWindow
    {
        /// <summary>
        /// This is a fixed value, not the handle of a real window.
        /// </summary>
        public IntPtr WindowHandle { get; } = new(1);
    }
}

namespace Microsoft.Maui.Platform
{
    public static class WinUIElementExtensions
    {
        private static readonly ConditionalWeakTable<Microsoft.Maui.Controls.VisualElement, FrameworkElement> _platformViews = [];

        /// <summary>
        /// The element's WinUI view: its handler's platform view where that is one, else a
        /// FrameworkElement kept for the element.
        /// </summary>
        public static FrameworkElement ToPlatform(this Microsoft.Maui.Controls.VisualElement element, IMauiContext mauiContext) =>
            element.Handler?.PlatformView as FrameworkElement ?? _platformViews.GetValue(element, _ => new FrameworkElement());
    }
}

namespace Microsoft.Maui.Controls
{
    public static class PlatformDropEventArgsExtensions
    {
        private static readonly ConditionalWeakTable<PlatformDropEventArgs, Microsoft.UI.Xaml.DragEventArgs> _dragEventArgs = [];

        /// <summary>
        /// Attaches the WinUI drag args that a drop's platform args carry on Windows.
        /// </summary>
        public static PlatformDropEventArgs WithDragEventArgs(this PlatformDropEventArgs args, Microsoft.UI.Xaml.DragEventArgs dragEventArgs)
        {
            _dragEventArgs.AddOrUpdate(args, dragEventArgs);
            return args;
        }

        extension(PlatformDropEventArgs args)
        {
            public Microsoft.UI.Xaml.DragEventArgs DragEventArgs =>
                _dragEventArgs.TryGetValue(args, out var dragEventArgs) ? dragEventArgs : throw new InvalidOperationException("No drag data.");
        }
    }
}
