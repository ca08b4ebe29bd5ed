using norbeLix.UI.Popups;
using System.Collections.Generic;

namespace norbeLix.UI.Controls;

/// <summary>
/// Custom control for normalization options that integrates properly with spreadsheet cells
/// </summary>
public class NormalizationOptionsControl : ContentView
{
    /// <summary>
    /// Two-way with an empty default. Every change is pushed into the read-only entry by
    /// OnCurrentValueChanged.
    /// </summary>
    public static readonly BindableProperty CurrentValueProperty =
        BindableProperty.Create(nameof(CurrentValue), typeof(string), typeof(NormalizationOptionsControl), "",
            BindingMode.TwoWay, propertyChanged: OnCurrentValueChanged);

    public static readonly BindableProperty AnalyteTypesProperty =
        BindableProperty.Create(nameof(AnalyteTypes), typeof(HashSet<string>), typeof(NormalizationOptionsControl), null,
            BindingMode.TwoWay);

    public static readonly BindableProperty TextColorProperty =
        BindableProperty.Create(nameof(TextColor), typeof(Microsoft.Maui.Graphics.Color), typeof(NormalizationOptionsControl), Microsoft.Maui.Graphics.Colors.Black,
            BindingMode.TwoWay, propertyChanged: OnTextColorChanged);

    public static readonly BindableProperty FontSizeProperty =
        BindableProperty.Create(nameof(FontSize), typeof(double), typeof(NormalizationOptionsControl), 12.0,
            BindingMode.TwoWay, propertyChanged: OnFontSizeChanged);

    public string CurrentValue
    {
        get => (string)GetValue(CurrentValueProperty);
        set => SetValue(CurrentValueProperty, value);
    }

    public HashSet<string> AnalyteTypes
    {
        // Handed to the popup as the same set, not a copy.
        get => (HashSet<string>)GetValue(AnalyteTypesProperty);
        set => SetValue(AnalyteTypesProperty, value);
    }

    public Microsoft.Maui.Graphics.Color TextColor
    {
        get => (Microsoft.Maui.Graphics.Color)GetValue(TextColorProperty);
        set => SetValue(TextColorProperty, value);
    }

    public double FontSize
    {
        get => (double)GetValue(FontSizeProperty);
        set => SetValue(FontSizeProperty, value);
    }

    private readonly Entry _displayEntry;
    private readonly Button _configButton;
    private readonly Grid _container;

    /// <summary>
    /// Raised only after the popup is applied, carrying the module-specific string. Setting
    /// CurrentValue through a binding does not raise it.
    /// </summary>
    public event EventHandler<string> ValueChanged;
    public event EventHandler CellTapped;

    /// <summary>
    /// The entry is created with the defaults of CurrentValue, FontSize and TextColor. Later
    /// changes reach it only through the propertyChanged callbacks.
    /// </summary>
    public NormalizationOptionsControl()
    {
        // Create container
        _container = new Grid()
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = 30 }
            }
        };

        // Create display entry
        _displayEntry = new Entry()
        {
            Text = CurrentValue,
            IsReadOnly = true,
            FontSize = FontSize,
            TextColor = TextColor,
            BackgroundColor = Colors.Transparent,
            Margin = new Thickness(5, 0),
            Placeholder = "Click the gear to configure normalization options",
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Fill
        };

        // Create config button
        _configButton = new Button()
        {
            Text = "⚙",
            FontSize = 14,
            WidthRequest = 28,
            HeightRequest = 28,
            CornerRadius = 14,
            Padding = new Thickness(0),
            Margin = new Thickness(2),
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center
        };

        // Set theme-aware colors for the button (MAUI-native approach)
        UpdateButtonColors();

        // Add event handlers
        _configButton.Clicked += OnConfigButtonClicked;

        // Add tap gesture to display entry - handle click immediately when focused
        _displayEntry.Focused += (sender, e) => {
            // When clicked, immediately trigger cell selection
            CellTapped?.Invoke(this, EventArgs.Empty);
        };

        // Focusing the entry also fires its Focused handler, so one tap here can raise CellTapped
        // more than once; handlers should tolerate repeats.
        var entryTapGesture = new TapGestureRecognizer() { NumberOfTapsRequired = 1 };
        entryTapGesture.Tapped += (s, e) => {
            _displayEntry.Focus();
            // Trigger the cell tapped event to update cell selection
            CellTapped?.Invoke(this, e);
        };
        _displayEntry.GestureRecognizers.Add(entryTapGesture);

        // Add tap gesture to container for cell selection
        var tapGesture = new TapGestureRecognizer() { NumberOfTapsRequired = 1 };
        tapGesture.Tapped += (s, e) => {
            _displayEntry.Focus();
            CellTapped?.Invoke(this, e);
        };
        _container.GestureRecognizers.Add(tapGesture);

        // Set up grid
        Grid.SetColumn(_displayEntry, 0);
        // Column 1 is fixed at 30 wide to hold the 28-wide round gear button.
        Grid.SetColumn(_configButton, 1);

        _container.Children.Add(_displayEntry);
        _container.Children.Add(_configButton);

        Content = _container;
        
        // Subscribe to theme changes to update button colors
        Application.Current.RequestedThemeChanged += OnThemeChanged;
    }
    
    // Helper method to update button colors based on current theme
    private void UpdateButtonColors()
    {
        // Use MAUI's declarative theme-aware colors - gray theme aligned
        // Background: Gray200 for light mode, Gray600 for dark mode  
        _configButton.SetAppThemeColor(Button.BackgroundColorProperty, 
            (Microsoft.Maui.Graphics.Color)Application.Current.Resources["Gray200"],    // Light mode
            (Microsoft.Maui.Graphics.Color)Application.Current.Resources["Gray600"]);    // Dark mode
        
        // Text: Gray700 for light mode, Gray200 for dark mode
        _configButton.SetAppThemeColor(Button.TextColorProperty, 
            (Microsoft.Maui.Graphics.Color)Application.Current.Resources["Gray700"],     // Light mode  
            (Microsoft.Maui.Graphics.Color)Application.Current.Resources["Gray200"]);    // Dark mode
    }
    
    // Theme change handler
    private void OnThemeChanged(object sender, AppThemeChangedEventArgs e)
    {
        UpdateButtonColors();
    }

    private static void OnCurrentValueChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is NormalizationOptionsControl control)
        {
            // Null becomes empty text, so the placeholder shows.
            control._displayEntry.Text = newValue?.ToString() ?? "";
        }
    }

    private static void OnTextColorChanged(BindableObject bindable, object oldValue, object newValue)
    {
        // Values that are not a Color are ignored and the entry keeps its last color.
        if (bindable is NormalizationOptionsControl control && newValue is Microsoft.Maui.Graphics.Color color)
        {
            control._displayEntry.TextColor = color;
        }
    }

    private static void OnFontSizeChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is NormalizationOptionsControl control && newValue is double fontSize)
        {
            control._displayEntry.FontSize = fontSize;
        }
    }

    private async void OnConfigButtonClicked(object sender, EventArgs e)
    {
        await OpenNormalizationOptions();
    }

    /// <summary>
    /// Opens nothing when AnalyteTypes is null or empty. The completion task is taken before the
    /// push so that a result finishing during the push is not missed. Any exception, including one
    /// thrown by a ValueChanged handler, ends here, so the async void caller never rethrows.
    /// </summary>
    private async Task OpenNormalizationOptions()
    {
        try
        {
            // Check if AnalyteTypes are available
            if (AnalyteTypes == null || AnalyteTypes.Count == 0)
            {
                return;
            }

            // Create popup with current analyte types and current value
            var popup = new NormalizationOptionsPopup(AnalyteTypes, CurrentValue);
            
            // Get the completion task before showing the popup
            var completionTask = popup.WaitForCompletionAsync();
            
            // Launch popup
            await Mopups.Services.MopupService.Instance.PushAsync(popup);
            
            // Wait for popup to complete
            var wasApplied = await completionTask;
            
            // A cancelled or dismissed popup leaves CurrentValue alone and raises no ValueChanged.
            if (wasApplied && popup.WasApplied)
            {
                // Use the module-specific result for correlation analyzer  
                var moduleResult = popup.ResultModuleSpecific;
                
                // Update the display immediately
                CurrentValue = moduleResult;
                // The property callback runs only when the value differs; this sets the text in
                // either case.
                _displayEntry.Text = moduleResult;
                
                // Trigger value changed event with module-specific format
                ValueChanged?.Invoke(this, moduleResult);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Get the inner entry control for external focus handling
    /// </summary>
    public Entry GetInnerEntry()
    {
        // Lets the host attach its own focus handling to the entry that actually receives focus.
        return _displayEntry;
    }

    /// <summary>
    /// Set focus to this control
    /// </summary>
    public new void Focus()
    {
        // Declared with new, so calls made through a VisualElement or View reference reach the
        // base Focus, not the inner entry. The same holds for Unfocus and IsFocused.
        _displayEntry.Focus();
    }

    /// <summary>
    /// Remove focus from this control  
    /// </summary>
    public new void Unfocus()
    {
        _displayEntry.Unfocus();
    }

    /// <summary>
    /// Check if this control has focus
    /// </summary>
    public new bool IsFocused => _displayEntry.IsFocused;
    
    /// <summary>
    /// Unsubscribe from events when control is being removed
    /// </summary>
    protected override void OnHandlerChanged()
    {
        base.OnHandlerChanged();
        
        // Unsubscribe from theme changes to prevent memory leaks
        if (Handler == null && Application.Current != null)
        {
            // A null Handler means the control was detached from its platform view; the theme
            // subscription taken in the constructor is dropped only then.
            Application.Current.RequestedThemeChanged -= OnThemeChanged;
        }
    }
}
