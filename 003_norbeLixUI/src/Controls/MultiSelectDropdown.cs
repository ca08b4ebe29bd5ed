/*
 * Shows a one-line summary of chosen strings and opens a Mopups popup near the control for picking
 * several items, either on a double tap or through OpenSelectionPopupAsync. ItemsSource and
 * SelectedItems are mirrored into _selectableItems, a list of MultiSelectItem rows that each carry
 * a selected flag, and that list is what the popup receives. The popup's SelectionChanged result
 * is written back to SelectedItems and reported through SelectedItemsChanged. Property-changed
 * callbacks keep the label's text, color, size and enabled state in step with the bindable
 * properties. _isPopupOpen is the shared guard that stops the tap path and the explicit open
 * method from stacking two popups.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui;
using Microsoft.Maui.Devices;
using Microsoft.Maui.ApplicationModel;

namespace norbeLix.UI.Controls;

public class MultiSelectDropdown : ContentView
{
    /// <summary>
    /// Each bindable property here defaults to two-way binding, so values the control assigns
    /// itself, such as SelectedItems after the popup reports back, flow out to a bound source.
    /// Replacing the ItemsSource list rebuilds the rows, but edits inside the same list instance
    /// raise no callback and show up only at the next rebuild.
    /// </summary>
    public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(
        nameof(ItemsSource),
        typeof(IList<string>),
        typeof(MultiSelectDropdown),
        null,
        BindingMode.TwoWay,
        null,
        OnItemsSourceChanged);

    /// <summary>
    /// Selection is matched to ItemsSource by exact string. Assigning a new list reruns both the
    /// row rebuild and the label text.
    /// </summary>
    public static readonly BindableProperty SelectedItemsProperty = BindableProperty.Create(
        nameof(SelectedItems),
        typeof(IList<string>),
        typeof(MultiSelectDropdown),
        null,
        BindingMode.TwoWay,
        null,
        OnSelectedItemsChanged);

    /// <summary>
    /// Shown when nothing is selected; a null value falls back to this same literal in
    /// UpdateDisplayText and ShowSelectionPopup.
    /// </summary>
    public static readonly BindableProperty PlaceholderProperty = BindableProperty.Create(
        nameof(Placeholder),
        typeof(string),
        typeof(MultiSelectDropdown),
        "Select items...",
        BindingMode.TwoWay,
        null,
        OnPlaceholderChanged);

    /// <summary>
    /// Read-only disables the border, which also blocks its tap gesture, and dims the label without
    /// changing the layout.
    /// </summary>
    public static readonly BindableProperty IsReadOnlyProperty = BindableProperty.Create(
        nameof(IsReadOnly),
        typeof(bool),
        typeof(MultiSelectDropdown),
        false,
        BindingMode.TwoWay,
        null,
        OnIsReadOnlyChanged);

    /// <summary>
    /// Selected text uses this color as is, while the placeholder uses it at half alpha.
    /// </summary>
    public static readonly BindableProperty TextColorProperty = BindableProperty.Create(
        nameof(TextColor),
        typeof(Color),
        typeof(MultiSelectDropdown),
        Colors.Black,
        BindingMode.TwoWay,
        null,
        OnTextColorChanged);

    public static readonly BindableProperty FontSizeProperty = BindableProperty.Create(
        nameof(FontSize),
        typeof(double),
        typeof(MultiSelectDropdown),
        12.0,
        BindingMode.TwoWay,
        null,
        OnFontSizeChanged);

    private readonly Border _mainBorder;
    private readonly Label _displayLabel;
    private readonly ObservableCollection<MultiSelectItem> _selectableItems;
    /// <summary>
    /// Time of the last tap that got past the popup gate in OnTapped. Starting at MinValue means
    /// the first tap can never count as a double tap.
    /// </summary>
    private DateTime _lastTapTime = DateTime.MinValue;
    /// <summary>
    /// Held for the whole await of a popup push, so taps or calls that arrive meanwhile return
    /// early.
    /// </summary>
    private bool _isPopupOpen;
    /// <summary>
    /// Changed only by Focus and Unfocus below; it is not tied to platform keyboard focus.
    /// </summary>
    private bool _isFocused;
    private const int DoubleTapDelayMs = 250; // Fast double-tap detection for responsive UX

    public IList<string> ItemsSource
    {
        get => (IList<string>)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public IList<string> SelectedItems
    {
        get => (IList<string>)GetValue(SelectedItemsProperty);
        set => SetValue(SelectedItemsProperty, value);
    }

    public string Placeholder
    {
        get => (string)GetValue(PlaceholderProperty);
        set => SetValue(PlaceholderProperty, value);
    }

    public bool IsReadOnly
    {
        get => (bool)GetValue(IsReadOnlyProperty);
        set => SetValue(IsReadOnlyProperty, value);
    }

    public Color TextColor
    {
        get => (Color)GetValue(TextColorProperty);
        set => SetValue(TextColorProperty, value);
    }

    public double FontSize
    {
        get => (double)GetValue(FontSizeProperty);
        set => SetValue(FontSizeProperty, value);
    }

    public bool IsFocused => _isFocused;

    public event EventHandler<TappedEventArgs>? CellTapped;
    
    // Focus/Unfocus events
    public event EventHandler? Focused;
    public event EventHandler? Unfocused;

    // Event that's triggered when selected items change
    public event EventHandler<SelectedItemsChangedEventArgs>? SelectedItemsChanged;

    public MultiSelectDropdown()
    {
        _selectableItems = new ObservableCollection<MultiSelectItem>();
        // At this point _displayLabel and _mainBorder are still null, so the SelectedItems
        // callback runs and UpdateDisplayText returns early. The last two calls of the constructor
        // apply the text and appearance once the views exist.
        SelectedItems = new List<string>();

        // Create display label with zero margin for grid alignment
        _displayLabel = new Label
        {
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            Padding = new Thickness(2, 0), // Minimal padding to fill cell completely
            Margin = new Thickness(0), // No margin to ensure perfect fit
            LineBreakMode = LineBreakMode.TailTruncation
        };

        // Create dropdown arrow with zero margins for grid alignment
        var arrowLabel = new Label
        {
            Text = "▼",
            FontSize = 10,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.End,
            Padding = new Thickness(4, 0),
            Margin = new Thickness(0), // No margin to fit within cell bounds
            WidthRequest = 20
        };

        // Create container grid with zero-margin layout for perfect grid alignment
        var containerGrid = new Grid
        {
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill,
            Padding = new Thickness(0), // No internal padding
            Margin = new Thickness(0), // No margin to prevent cell size changes
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto }
            }
        };

        // The label takes the star column and truncates at the tail, while the arrow keeps its
        // auto-sized column at the right edge.
        containerGrid.Add(_displayLabel, 0, 0);
        containerGrid.Add(arrowLabel, 1, 0);

        // Create main border with zero padding for grid cell fill - no internal margins
        _mainBorder = new Border
        {
            Stroke = Colors.Transparent, // No visible border to prevent alignment issues
            StrokeThickness = 0, // Zero thickness to prevent grid alignment issues
            BackgroundColor = Colors.Transparent, // Explicit transparent background
            HorizontalOptions = LayoutOptions.Fill, // Fill entire cell width
            VerticalOptions = LayoutOptions.Fill, // Fill entire cell height
            Padding = new Thickness(0), // Zero padding to align with other editors/renderers
            Margin = new Thickness(0), // Zero margins to prevent grid offset misalignment
            Content = containerGrid
        };

        // Add tap gesture to main border
        var tapGesture = new TapGestureRecognizer();
        tapGesture.Tapped += OnTapped;
        // The gesture is attached to the border, so disabling the border in read-only mode also
        // stops taps.
        _mainBorder.GestureRecognizers.Add(tapGesture);

        // Set the content
        Content = _mainBorder;
        HorizontalOptions = LayoutOptions.Fill;
        VerticalOptions = LayoutOptions.Fill;
        
        Padding = new Thickness(0);
        Margin = new Thickness(0);
        UpdateDisplayText();
        UpdateAppearance();
    }

    /// <summary>
    /// Hides VisualElement.Focus with a version that only sets a flag. Focused fires only on the
    /// change from unfocused, and nothing in this class calls Unfocus, so the flag stays set until
    /// Unfocus is called from outside.
    /// </summary>
    public new void Focus()
    {
        if (!_isFocused)
        {
            _isFocused = true;
            Focused?.Invoke(this, EventArgs.Empty);
        }
    }

    public new void Unfocus()
    {
        if (_isFocused)
        {
            _isFocused = false;
            Unfocused?.Invoke(this, EventArgs.Empty);
        }
    }

    private static void OnItemsSourceChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is MultiSelectDropdown control)
        {
            control.UpdateSelectableItems();
        }
    }

    private static void OnSelectedItemsChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is MultiSelectDropdown control)
        {
            control.UpdateSelectableItems();
            control.UpdateDisplayText();
        }
    }

    private static void OnPlaceholderChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is MultiSelectDropdown control)
        {
            control.UpdateDisplayText();
        }
    }

    private static void OnIsReadOnlyChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is MultiSelectDropdown control)
        {
            control.UpdateAppearance();
        }
    }

    /// <summary>
    /// Color and font size are both applied inside UpdateDisplayText, so a change to either reruns
    /// the full text update.
    /// </summary>
    private static void OnTextColorChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is MultiSelectDropdown control)
        {
            control.UpdateDisplayText();
        }
    }

    private static void OnFontSizeChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is MultiSelectDropdown control)
        {
            control.UpdateDisplayText();
        }
    }

    /// <summary>
    /// Rebuilds the rows from scratch in ItemsSource order and marks a row selected when its text
    /// is in SelectedItems. A selected string that is missing from ItemsSource gets no row,
    /// duplicates in ItemsSource give duplicate rows, and a null ItemsSource leaves the list empty.
    /// </summary>
    private void UpdateSelectableItems()
    {
        _selectableItems.Clear();
        
        if (ItemsSource != null)
        {
            // The set gives constant-time membership checks; a null SelectedItems counts as no
            // selection.
            var selectedSet = new HashSet<string>();
            foreach (var item in SelectedItems ?? new List<string>())
            {
                selectedSet.Add(item);
            }

            foreach (var item in ItemsSource)
            {
                _selectableItems.Add(new MultiSelectItem
                {
                    Text = item,
                    IsSelected = selectedSet.Contains(item)
                });
            }
        }
    }

    private void UpdateDisplayText()
    {
        if (_displayLabel == null)
            return;

        // Example: SelectedItems ["Red", "Blue"] shows "Red, Blue" in full TextColor, while an
        // empty or null list shows the placeholder at half alpha.
        if (SelectedItems == null || SelectedItems.Count == 0)
        {
            _displayLabel.Text = Placeholder ?? "Select items...";
            // Keep text color consistent for both char and read-only modes
            _displayLabel.TextColor = TextColor.WithAlpha(0.5f);
        }
        else
        {
            _displayLabel.Text = string.Join(", ", SelectedItems);
            _displayLabel.TextColor = TextColor;
        }
        
        _displayLabel.FontSize = FontSize;
    }

    private void UpdateAppearance()
    {
        // Property callbacks can run before the constructor has built the border, so this guard is
        // needed.
        if (_mainBorder == null)
            return;

        // Disable input in read-only mode but do NOT change visuals so
        // layout and alignment between char and read-only modes are identical.
        _mainBorder.IsEnabled = !IsReadOnly;
        _mainBorder.BackgroundColor = Colors.Transparent;

        if (_displayLabel != null)
        {
            // Only opacity changes, so switching between modes never shifts the label's position.
            _displayLabel.Opacity = IsReadOnly ? 0.6 : 1.0;
        }
    }

    /// <summary>
    /// Every tap sets focus and raises CellTapped, even when the control is read-only or has no
    /// items. Only opening the popup is gated.
    /// </summary>
    private async void OnTapped(object? sender, TappedEventArgs e)
    {
        var tapTime = DateTime.Now;
        
        // Set focus and trigger focus event
        Focus();

        // Always invoke the base CellTapped event first
        CellTapped?.Invoke(this, e);

        // Handle dropdown popup logic
        if (IsReadOnly || _isPopupOpen || ItemsSource == null || ItemsSource.Count == 0)
            return;

        // Example: taps at 0 ms and 200 ms give 200 ≤ 250 and open the popup, while taps at 0 ms
        // and 300 ms only make the second tap the new reference. Taps stopped by the early return
        // above leave _lastTapTime unchanged.
        var timeSinceLastTap = (tapTime - _lastTapTime).TotalMilliseconds;
        _lastTapTime = tapTime;
        
        // Only open dropdown on immediate double-tap for faster response
        var isDoubleTap = timeSinceLastTap <= DoubleTapDelayMs;

        if (isDoubleTap)
        {
            // The flag is set before the await and cleared in finally once ShowSelectionPopup
            // returns.
            _isPopupOpen = true;
            try
            {
                await ShowSelectionPopup();
            }
            finally
            {
                _isPopupOpen = false;
            }
        }
    }

    // Expose an explicit open method so external containers (e.g., grid cells)
    // can request the popup to open reliably even when the platform renderer
    // consumes tap events before our internal gesture recognizers.
    public async Task OpenSelectionPopupAsync()
    {
        // Uses the same gate as the tap path but needs no double tap. The popup is shown through
        // MainThread so that callers on other threads can use this method.
        if (IsReadOnly || _isPopupOpen || ItemsSource == null || ItemsSource.Count == 0)
            return;

        _isPopupOpen = true;
        try
        {
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                await ShowSelectionPopup();
            });
        }
        finally
        {
            _isPopupOpen = false;
        }
    }

    private async Task ShowSelectionPopup()
    {
        try
        {
            // Screen size is converted from physical pixels to device-independent units, and a
            // density of zero or less is treated as 1.
            var displayInfo = DeviceDisplay.Current.MainDisplayInfo;
            double density = displayInfo.Density <= 0 ? 1.0 : displayInfo.Density;
            double screenW = displayInfo.Width / density;
            double screenH = displayInfo.Height / density;

            var rect = await GetScreenRectInDipsAsync(this);

            var size = EstimatePopupSize();
            double popupW = size.width;
            double popupH = size.height;

            // Example: a control at X 100 with width 120 and a 320-wide popup gives 100 + (120 -
            // 320) / 2 = 0. The clamp below raises this to the 6-unit margin.
            double targetX = rect.X + (rect.Width - popupW) / 2.0;

            // The popup goes 6 units above the control by default. It moves below only when its
            // top edge would fall within 6 units of the screen top.
            double topAboveY = rect.Y - popupH - 6.0;
            double topBelowY = rect.Y + rect.Height + 6.0;
            bool fitsAbove = topAboveY >= 6.0;
            double targetY = fitsAbove ? topAboveY : topBelowY;

            double clampedX = Math.Max(6.0, Math.Min(targetX, screenW - popupW - 6.0));
            // Example: a control at Y 150 with height 30, a popup 204 high and a screen 300 high.
            // The spot above is -60, so the popup goes below at 186, but 186 + 204 exceeds 294. Y
            // then becomes max(6, 300 - 204 - 6) = 90, which can overlap the control.
            if (!fitsAbove && (targetY + popupH > screenH - 6.0))
            {
                targetY = Math.Max(6.0, screenH - popupH - 6.0);
            }
            if (fitsAbove && targetY < 6.0)
            {
                targetY = 6.0;
            }

            // The popup gets a new list of the current rows along with the clamped position. The
            // chosen rows come back through SelectionChanged.
            var selectionPopup = new MultiSelectPopup(
                _selectableItems.ToList(),
                Placeholder ?? "Select items...",
                clampedX,
                targetY);

            selectionPopup.SelectionChanged += OnPopupSelectionChanged;

            await Mopups.Services.MopupService.Instance.PushAsync(selectionPopup);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Height is 22 of padding on each side plus 32 per row, kept between 180 and 420, and the
    /// width is fixed at 320. Example: 5 rows give 44 + 160 = 204, 2 rows give 108 and are raised
    /// to 180, and 20 rows give 684 and are capped at 420.
    /// </summary>
    private (double width, double height) EstimatePopupSize()
    {
        const double rowHeight = 32.0;
        const double padding = 22.0;
        const double maxHeight = 420.0;
        const double minHeight = 180.0;
        double popupWidth = 320.0;

        double desired = padding * 2 + (_selectableItems?.Count ?? 0) * rowHeight;
        double popupHeight = Math.Min(maxHeight, desired);
        popupHeight = Math.Max(minHeight, popupHeight);

        return (popupWidth, popupHeight);
    }

    /// <summary>
    /// Returns the element's bounds as WinUI reports them relative to the root visual. If the
    /// handler has no WinUI FrameworkElement or the lookup throws, it returns a rect at the origin
    /// with the element's MAUI size. The TaskCompletionSource carries the result out of the
    /// main-thread lambda.
    /// </summary>
    private static async Task<Rect> GetScreenRectInDipsAsync(VisualElement element)
    {
        var tcs = new TaskCompletionSource<Rect>();

        // Execute on UI thread to safely access platform element
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            try
            {
                var displayInfo = DeviceDisplay.Current.MainDisplayInfo;
                double density = displayInfo.Density <= 0 ? 1.0 : displayInfo.Density;

                var platformView = element?.Handler?.PlatformView as Microsoft.UI.Xaml.FrameworkElement;
                if (platformView != null)
                {
                    var transform = platformView.TransformToVisual(null);
                    var point = transform.TransformPoint(new Windows.Foundation.Point(0, 0));
                    
                    // For WinUI, the platform already gives us DIPs (not physical pixels)
                    // so we use the values directly without density conversion
                    double x = point.X;
                    double y = point.Y;
                    double width = platformView.ActualWidth;
                    double height = platformView.ActualHeight;
                    
                    tcs.SetResult(new Rect(x, y, width, height));
                    return;
                }

                var fallbackRect = new Rect(0, 0, element?.Width ?? 0, element?.Height ?? 0);
                tcs.SetResult(fallbackRect);
            }
            catch (Exception)
            {
                tcs.SetResult(new Rect(0, 0, element?.Width ?? 0, element?.Height ?? 0));
            }
        });

        return await tcs.Task;
    }

    /// <summary>
    /// Keeps only the checked rows, in the popup's row order, and assigns them as a new list, so
    /// the SelectedItems callback and the two-way binding see a fresh instance. The same list is
    /// then passed in SelectedItemsChanged.
    /// </summary>
    private void OnPopupSelectionChanged(object? sender, List<MultiSelectItem> items)
    {
        var selectedTexts = items
            .Where(item => item.IsSelected)
            .Select(item => item.Text)
            .ToList();

        SelectedItems = selectedTexts;
        UpdateSelectableItems();
        UpdateDisplayText();
        
        // Notify parent about selection changes
        SelectedItemsChanged?.Invoke(this, new SelectedItemsChangedEventArgs(selectedTexts));
    }

    // Helper method to set selected items programmatically
    public void SetSelectedItems(IList<string>? selectedItems)
    {
        // Copies the input, so later edits to the caller's list do not change the selection; null
        // becomes an empty list.
        SelectedItems = selectedItems?.ToList() ?? new List<string>();
    }

    // Helper method to get selected items
    public string GetSelectedItemsAsString()
    {
        // Joins with the same ", " as the label, so SetSelectedItemsFromString can read the output
        // back.
        return SelectedItems != null ? string.Join(", ", SelectedItems) : string.Empty;
    }

    // Helper method to set selected items from comma-separated string
    public void SetSelectedItemsFromString(string commaSeparatedValues)
    {
        // Null or whitespace-only input clears the selection with an empty list rather than null.
        if (string.IsNullOrWhiteSpace(commaSeparatedValues))
        {
            SelectedItems = new List<string>();
            return;
        }

        // Example: " Red, ,Blue " trims to "Red", "" and "Blue", and only ["Red", "Blue"] is kept.
        // An item whose own text contains a comma comes back as separate items.
        var items = commaSeparatedValues.Split(',')
            .Select(item => item.Trim())
            .Where(item => !string.IsNullOrEmpty(item))
            .ToList();

        SelectedItems = items;
    }
}
