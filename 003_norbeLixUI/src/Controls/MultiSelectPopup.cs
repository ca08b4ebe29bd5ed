/*
 * Shows a list of items as checkbox rows in a popup placed near an optional anchor point and kept
 * inside the screen. Each row writes its choice straight to the item's IsSelected flag. The "All"
 * and "None" buttons set every flag and then rebuild the whole layout so the checkboxes match.
 * "Done" raises SelectionChanged with all items and closes the popup.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Mopups.Pages;
using Mopups.Services;
using System.Collections.ObjectModel;

namespace norbeLix.UI.Controls;

/// <summary>
/// A popup page with checkboxes for multi-selection and subtle backdrop
/// </summary>
public partial class MultiSelectPopup : PopupPage
{
    private readonly ObservableCollection<MultiSelectItem> _items;
    private readonly string _title;
    /// <summary>
    /// The anchor is used only when both coordinates are set; otherwise the popup sits at (50, 50).
    /// </summary>
    private readonly double? _anchorX;
    private readonly double? _anchorY;
    public event EventHandler<List<MultiSelectItem>> SelectionChanged;

    public MultiSelectPopup(List<MultiSelectItem> items, string title = "Select Items", double? anchorX = null, double? anchorY = null)
    {
        _items = new ObservableCollection<MultiSelectItem>(items);
        _title = title;
        _anchorX = anchorX;
        _anchorY = anchorY;
        InitializeComponent();
        
        // Enable background click to close
        CloseWhenBackgroundIsClicked = true;
    }

    /// <summary>
    /// Example: 4 items gives a list height of min(128, 180) = 128 and a container of 248. The
    /// title "Select Items" gives 12*7+80 = 164, which is raised to the 220 minimum width.
    /// </summary>
    private void InitializeComponent()
    {
        // Semi-transparent background
        BackgroundColor = Colors.Black.WithAlpha(0.5f);

        // Calculate compact dimensions
        var popupHeight = Math.Min(_items.Count * 32, 180); // 32px per item, 180px max
        var popupContainerHeight = Math.Min(popupHeight + 120, 350); // 120px overhead for title and buttons
        var popupWidth = Math.Max(220, Math.Min(300, _title.Length * 7 + 80));
        
        // Position the popup context menu style
        double popupX = 50; // Default position
        double popupY = 50; // Default position
        
        if (_anchorX.HasValue && _anchorY.HasValue)
        {
            // Try to position near the anchor point
            // Check if there's enough space below/right, otherwise position above/left
            try
            {
                var screenInfo = Microsoft.Maui.Devices.DeviceDisplay.Current.MainDisplayInfo;
                var screenWidth = screenInfo.Width / screenInfo.Density;
                var screenHeight = screenInfo.Height / screenInfo.Density;
                
                // Position horizontally - prefer right of the click
                popupX = _anchorX.Value + 15; // small offset
                if (popupX + popupWidth > screenWidth - 50)
                {
                    popupX = Math.Max(20, _anchorX.Value - popupWidth - 15); // Position left of click
                }
                
                // Position vertically - prefer below the click
                popupY = _anchorY.Value + 15; // small offset
                if (popupY + popupContainerHeight > screenHeight - 50)
                {
                    popupY = Math.Max(20, _anchorY.Value - popupContainerHeight - 15); // Position above click
                }
                
                // Ensure popup stays within screen bounds
                popupX = Math.Max(20, Math.Min(popupX, screenWidth - popupWidth - 20));
                popupY = Math.Max(20, Math.Min(popupY, screenHeight - popupContainerHeight - 20));
            }
            catch
            {
                // Fallback to the default position if screen info unavailable
                popupX = 50;
                popupY = 50;
            }
        }

        // Main container - positioned, properly styled, and sized
        var container = new Border
        {
            BackgroundColor = GetBackgroundColor(),
            Stroke = GetBorderColor(),
            StrokeThickness = 1,
            Padding = new Thickness(15),
            Margin = new Thickness(popupX, popupY, 0, 0),
            VerticalOptions = LayoutOptions.Start,
            HorizontalOptions = LayoutOptions.Start,
            WidthRequest = popupWidth,
            HeightRequest = popupContainerHeight
        };

        var stackLayout = new StackLayout
        {
            Spacing = 10
        };

        // Title
        var titleLabel = new Label
        {
            Text = _title,
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            TextColor = GetTextColor(),
            HorizontalOptions = LayoutOptions.Center,
            Margin = new Thickness(0, 0, 0, 5)
        };
        stackLayout.Children.Add(titleLabel);

        // Scrollable items container - fixed height for proper scrolling
        var scrollView = new ScrollView
        {
            VerticalOptions = LayoutOptions.FillAndExpand,
            HeightRequest = popupHeight
        };

        var itemsLayout = new StackLayout
        {
            Spacing = 3
        };

        foreach (var item in _items)
        {
            var itemContainer = CreateItemContainer(item);
            itemsLayout.Children.Add(itemContainer);
        }

        scrollView.Content = itemsLayout;
        stackLayout.Children.Add(scrollView);

        // Control buttons (horizontal layout) - more compact
        var buttonLayout = new StackLayout
        {
            Orientation = StackOrientation.Horizontal,
            HorizontalOptions = LayoutOptions.Center,
            Spacing = 8,
            Margin = new Thickness(0, 5, 0, 0)
        };

        var selectAllButton = new Button
        {
            Text = "All",
            BackgroundColor = GetDefaultButtonColor(),
            TextColor = Colors.White,
            FontSize = 10,
            Padding = new Thickness(8, 4),
            CornerRadius = 3,
            WidthRequest = 45,
            HeightRequest = 28
        };
        selectAllButton.Clicked += OnSelectAllClicked;

        var clearAllButton = new Button
        {
            Text = "None",
            BackgroundColor = GetWhiteButtonBackgroundColor(),
            TextColor = GetWhiteButtonTextColor(),
            FontSize = 10,
            Padding = new Thickness(8, 4),
            CornerRadius = 3,
            BorderColor = GetWhiteButtonBorderColor(),
            BorderWidth = 1,
            WidthRequest = 45,
            HeightRequest = 28
        };
        clearAllButton.Clicked += OnClearAllClicked;

        var doneButton = new Button
        {
            Text = "Done",
            BackgroundColor = GetDefaultButtonColor(),
            TextColor = Colors.White,
            FontSize = 10,
            Padding = new Thickness(10, 4),
            CornerRadius = 3,
            WidthRequest = 50,
            HeightRequest = 28
        };
        doneButton.Clicked += OnDoneClicked;

        buttonLayout.Children.Add(selectAllButton);
        buttonLayout.Children.Add(clearAllButton);
        buttonLayout.Children.Add(doneButton);

        stackLayout.Children.Add(buttonLayout);

        container.Content = stackLayout;
        Content = container;
    }

    /// <summary>
    /// A row reads IsSelected only when it is built, so later changes made elsewhere need a rebuild
    /// to show.
    /// </summary>
    private static StackLayout CreateItemContainer(MultiSelectItem item)
    {
        // Container for checkbox and label
        var container = new StackLayout
        {
            Orientation = StackOrientation.Horizontal,
            Spacing = 8,
            Padding = new Thickness(3, 2),
            BackgroundColor = Colors.Transparent,
            HeightRequest = 28 // Fixed height for better scrolling behavior
        };

        // Checkbox - compact
        var checkBox = new CheckBox
        {
            IsChecked = item.IsSelected,
            Color = GetDefaultButtonColor(),
            VerticalOptions = LayoutOptions.Center,
            Scale = 0.8, // Makes checkbox smaller
            WidthRequest = 20,
            HeightRequest = 20
        };

        // Label - compact
        var label = new Label
        {
            Text = item.Text,
            TextColor = GetTextColor(),
            FontSize = 12,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            LineBreakMode = LineBreakMode.TailTruncation // Truncate long names with ...
        };

        // Tap gestures to toggle selection
        var tapGesture = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
        tapGesture.Tapped += (sender, e) =>
        {
            // Setting IsChecked next raises CheckedChanged, which stores the same value again, so
            // the tap and the checkbox stay in step.
            item.IsSelected = !item.IsSelected;
            checkBox.IsChecked = item.IsSelected;
        };

        checkBox.CheckedChanged += (sender, e) =>
        {
            item.IsSelected = e.Value;
        };

        container.GestureRecognizers.Add(tapGesture);
        container.Children.Add(checkBox);
        container.Children.Add(label);

        return container;
    }

    private async void OnSelectAllClicked(object sender, EventArgs e)
    {
        foreach (var item in _items)
        {
            item.IsSelected = true;
        }
        // This rebuild replaces Content with new rows that read the updated flags.
        await RefreshItems();
    }

    private async void OnClearAllClicked(object sender, EventArgs e)
    {
        foreach (var item in _items)
        {
            item.IsSelected = false;
        }
        await RefreshItems();
    }

    private async void OnDoneClicked(object sender, EventArgs e)
    {
        // The list holds every item, selected or not, so listeners must filter on IsSelected.
        SelectionChanged?.Invoke(this, _items.ToList());
        // Closing by a background tap skips this handler, so SelectionChanged is not raised.
        await MopupService.Instance.PopAsync();
    }

    // Helper method to refresh the items display
    private async Task RefreshItems()
    {
        // Simple refresh - just rebuild the display
        InitializeComponent();
    }
}
