/*
 * Provides a thin bar that resizes one column of a ResizableGrid by dragging. The constructor
 * styles the bar, places it on a column edge and subscribes to handler changes so native Windows
 * pointer events can drive the drag; if hooking those events throws, a MAUI pan gesture is used
 * instead. Both paths record the column's width when the drag starts. While moving, they pass that
 * width plus the horizontal travel to UpdateColumnWidth, and they call NotifyColumnWidthChanged
 * when the drag ends. _isDragging is the shared flag that gates move and release handling, and
 * every catch block that resets state clears it.
 */
using Microsoft.Maui.Controls;
using norbeLix.UI.Platforms.Windows;
using System;
using System.Linq;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
namespace norbeLix.UI.Controls
{
    public class GridSplitter : BoxView
    {
        /// <summary>
        /// Index into the parent grid's _columnWidths list, naming the column this splitter
        /// resizes.
        /// </summary>
        private readonly int _columnIndex;
        private readonly ResizableGrid _parentGrid;
        private bool _isDragging;
        /// <summary>
        /// Pointer X in window coordinates at press time, used as the origin for every move delta.
        /// </summary>
        private double _resizeStartX;
        /// <summary>
        /// Column width when the drag began; every move adds the total travel to this value, not to
        /// the previous width.
        /// </summary>
        private double _originalWidth;

        /// <summary>
        /// Picks a theme-dependent gray from app resources (Gray600 for dark, Gray750 for light),
        /// falls back to Colors.Gray, and fixes alpha at 120/255 (about 47%) for the idle look.
        /// </summary>
        private static Color GetTransparentGray()
        {
            var isDarkTheme = Application.Current?.RequestedTheme == AppTheme.Dark;
            var grayColor = isDarkTheme
                ? Application.Current?.Resources.TryGetValue("Gray600", out var darkGray) == true ? (Color)darkGray : Colors.Gray
                : Application.Current?.Resources.TryGetValue("Gray750", out var lightGray) == true ? (Color)lightGray : Colors.Gray;

            return Color.FromRgba(grayColor.Red, grayColor.Green, grayColor.Blue, 120f / 255f);
        }

        /// <summary>
        /// Builds the drag highlight the same way: a blue resource per theme or SteelBlue, at alpha
        /// 180/255 (about 71%).
        /// </summary>
        private static Color GetDragColor()
        {
            var isDarkTheme = Application.Current?.RequestedTheme == AppTheme.Dark;
            var buttonColor = isDarkTheme
                ? Application.Current?.Resources.TryGetValue("DarkButtonBlue", out var darkBlue) == true ? (Color)darkBlue : Colors.SteelBlue
                : Application.Current?.Resources.TryGetValue("ButtonBlue", out var lightBlue) == true ? (Color)lightBlue : Colors.SteelBlue;

            return Color.FromRgba(buttonColor.Red, buttonColor.Green, buttonColor.Blue, 180f / 255f);
        }

        public GridSplitter(int columnIndex, ResizableGrid parentGrid)
        {
            _columnIndex = columnIndex;
            _parentGrid = parentGrid;

            // Style the splitter with transparent gray
            BackgroundColor = GetTransparentGray();
            WidthRequest = 1;

            // Set alignment - always position ON BORDER
            // Get current column count to determine if this is the last column
            var columnCount = parentGrid._columnWidths.Count;

            // Columns other than the last align the bar to the Start edge, shifted 1 unit left.
            // The last column aligns it to End, shifted 1 unit right. With 3 columns, indexes 0
            // and 1 take the first branch and index 2 takes the second.
            if (columnIndex < columnCount - 1) // Not the last column
            {
                HorizontalOptions = LayoutOptions.Start;
                Margin = new Thickness(-1, 0, 0, 0); // Move left 1px to center on border
            }
            else // Last column
            {
                HorizontalOptions = LayoutOptions.End;
                Margin = new Thickness(0, 0, -1, 0); // Move right 1px to center on border
            }

            VerticalOptions = LayoutOptions.Fill;
            ZIndex = 1000; // High z-index to be on top

            SetupGestureHandling();

            InputTransparent = false;

            TrySetCursor();
        }

        private void TrySetCursor()
        {
            try
            {
                // A failure to set the size cursor is swallowed, so it never stops construction.
                CursorBehavior.SetCursor(this, ECursorIcon.SizeAll);
            }
            catch (System.Exception)
            {
                // Fail silently
            }
        }

        private void SetupGestureHandling()
        {
            // This call only subscribes to HandlerChanged. The native events are hooked later in
            // OnHandlerChanged, which has its own pan fallback.
            try
            {
                // Use platform-specific pointer handling for Windows
                SetupNativeWindowsHandling();
            }
            catch (System.Exception)
            {
                // Fallback to basic touch tracking
                SetupPanGestureHandling();
            }
        }

        private void SetupPanGestureHandling()
        {
            // Fallback pan gesture handling
            var panGesture = new PanGestureRecognizer();
            panGesture.PanUpdated += OnPanUpdated;
            GestureRecognizers.Add(panGesture);
        }

        private void SetupNativeWindowsHandling()
        {
            // Subscribe to handler changed to set up native pointer events
            HandlerChanged += OnHandlerChanged;
        }

        private void OnHandlerChanged(object sender, EventArgs e)
        {
            try
            {
                // The platform view exists only after a handler is attached. If it is not a XAML
                // FrameworkElement, the cast yields null and nothing is hooked.
                var platformView = Handler?.PlatformView as Microsoft.UI.Xaml.FrameworkElement;
                if (platformView != null)
                {
                    platformView.PointerPressed += OnNativePointerPressed;
                    platformView.PointerMoved += OnNativePointerMoved;
                    platformView.PointerReleased += OnNativePointerReleased;
                    // Losing capture is handled like a release, so a drag interrupted by the
                    // system still ends and notifies the grid.
                    platformView.PointerCaptureLost += OnNativePointerReleased;
                }
            }
            catch (System.Exception)
            {
                // Fallback to pan gesture if native setup fails
                SetupPanGestureHandling();
            }
        }

        private void OnNativePointerPressed(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            try
            {
                _isDragging = true;

                var platformView = sender as Microsoft.UI.Xaml.UIElement;
                if (platformView != null)
                {
                    var point = e.GetCurrentPoint(platformView);
                    // Window coordinates keep the origin fixed while the splitter itself moves as
                    // its column resizes; a position relative to the splitter would shift under
                    // the pointer.
                    var transform = platformView.TransformToVisual(null);
                    var windowPoint = transform.TransformPoint(point.Position);
                    _resizeStartX = windowPoint.X;
                }

                _originalWidth = _parentGrid._columnWidths[_columnIndex];

                // Provide visual feedback
                BackgroundColor = GetDragColor();

                // Capture the pointer for this element
                var splitterElement = sender as Microsoft.UI.Xaml.FrameworkElement;
                if (splitterElement != null)
                {
                    // Capture keeps move and release events coming here even after the pointer
                    // leaves the 1-unit-wide bar.
                    splitterElement.CapturePointer(e.Pointer);
                    e.Handled = true;
                }
            }
            catch (System.Exception)
            {
                _isDragging = false;
            }
        }

        private void OnNativePointerMoved(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            if (!_isDragging) return;

            try
            {
                var platformView = sender as Microsoft.UI.Xaml.UIElement;
                if (platformView != null)
                {
                    var point = e.GetCurrentPoint(platformView);
                    var transform = platformView.TransformToVisual(null);
                    var windowPoint = transform.TransformPoint(point.Position);
                    // For example, a press at window X 300 with original width 200 and a pointer
                    // now at 340 give a delta of 40 and a new width of 240.
                    var deltaX = windowPoint.X - _resizeStartX;
                    var newWidth = _originalWidth + deltaX;

                    // Widths below MinColumnWidth are ignored rather than clamped, so the column
                    // stays at the last accepted width.
                    if (newWidth >= _parentGrid.MinColumnWidth)
                    {
                        _parentGrid.UpdateColumnWidth(_columnIndex, newWidth);
                    }
                }

                e.Handled = true;
            }
            catch (System.Exception)
            {
                // Fail silently for pointer moved events to avoid spam
            }
        }

        private void OnNativePointerReleased(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            if (!_isDragging) return;

            try
            {
                // The flag is cleared before capture is released. If a capture-lost event follows,
                // the guard above returns early and the grid is notified only once.
                _isDragging = false;
                BackgroundColor = GetTransparentGray();

                // Release pointer capture
                var splitterElement = sender as Microsoft.UI.Xaml.FrameworkElement;
                if (splitterElement != null)
                {
                    splitterElement.ReleasePointerCapture(e.Pointer);
                }

                // UpdateColumnWidth applies live changes during the move; this single call marks
                // the end of the drag.
                _parentGrid.NotifyColumnWidthChanged();
                e.Handled = true;
            }
            catch (System.Exception)
            {
                _isDragging = false;
                BackgroundColor = GetTransparentGray();
            }
        }

        private void OnPanUpdated(object sender, PanUpdatedEventArgs e)
        {
            try
            {
                switch (e.StatusType)
                {
                    case GestureStatus.Started:
                        _isDragging = true;
                        _originalWidth = _parentGrid._columnWidths[_columnIndex];
                        BackgroundColor = GetDragColor(); // Visual feedback during drag
                        break;

                    case GestureStatus.Running:
                        if (_isDragging)
                        {
                            // TotalX accumulates from the start of the gesture, so it plays the
                            // role of the native delta from _resizeStartX.
                            var newWidth = _originalWidth + e.TotalX;
                            if (newWidth >= _parentGrid.MinColumnWidth)
                            {
                                _parentGrid.UpdateColumnWidth(_columnIndex, newWidth);
                            }
                        }
                        break;

                    case GestureStatus.Completed:
                    // Canceled ends the drag exactly like Completed, including the change
                    // notification.
                    case GestureStatus.Canceled:
                        _isDragging = false;
                        BackgroundColor = GetTransparentGray();
                        _parentGrid.NotifyColumnWidthChanged();
                        break;
                }
            }
            catch (System.Exception)
            {
                _isDragging = false;
                BackgroundColor = GetTransparentGray();
            }
        }
    }
}
