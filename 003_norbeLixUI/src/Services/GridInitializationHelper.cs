using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.ApplicationModel;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using norbeLix.UI.Controls;

namespace norbeLix.UI.Services
{
    /// <summary>
    /// Helper class for standardizing grid initialization across the application
    /// </summary>
    public static class GridInitializationHelper
    {
        /// <summary>
        /// Initializes a grid with standard resizable column settings
        /// </summary>
        /// <param name="grid">The grid to initialize</param>
        /// <param name="columnWidths">Column widths</param>
        /// <param name="readOnlyColumns">Read-only column flags</param>
        /// <param name="resizableColumns">Resizable column flags</param>
        /// <param name="initializationCompleteCallback">Optional callback when initialization is complete</param>
        public static void InitializeGrid(
            ResizableGrid grid, 
            List<double> columnWidths, 
            List<bool> readOnlyColumns,
            List<bool> resizableColumns,
            Action? initializationCompleteCallback = null,
            int initializationDelayMs = 500)
        {
            // Initialize the grid with resizable columns
            grid.InitializeResizableColumns(columnWidths, readOnlyColumns, resizableColumns);
            
            // Allow time for grid layout to stabilize before invoking the callback
            Task.Run(async () =>
            {
                // The wait runs on a pool thread, so the caller is never blocked; the callback is
                // then marshalled back because it usually touches UI elements.
                await Task.Delay(initializationDelayMs);
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    // Runs even when no callback was given only in the sense that the delay still
                    // elapses; with a null callback nothing happens after the wait.
                    initializationCompleteCallback?.Invoke();
                });
            });
        }
        
        /// <summary>
        /// Creates a standard entry field with consistent styling
        /// </summary>
        public static Entry CreateStandardEntry(
            string text, 
            Color textColor, 
            bool isReadOnly = false, 
            string placeholder = "",
            double fontSize = 12,
            bool isInitializing = false,
            EventHandler<TextChangedEventArgs>? onTextChanged = null)
        {
            // Editable entries start disabled while isInitializing is true and stay so until
            // EnableEditableCells turns them back on.
            var entry = new Entry
            {
                Text = text,
                TextColor = textColor,
                FontSize = fontSize,
                BackgroundColor = Colors.Transparent,
                VerticalOptions = LayoutOptions.Center,
                IsReadOnly = isReadOnly,
                // For readonly fields, no placeholder to keep them empty looking
                Placeholder = isReadOnly ? "" : placeholder,
                // During initialization, temporarily disable interaction for editable entries
                // but keep readonly entries unaffected
                IsEnabled = !isInitializing || isReadOnly
            };

            // Read-only entries never get the handler, so a validator passed for them is ignored.
            if (!isReadOnly && onTextChanged != null)
            {
                entry.TextChanged += onTextChanged;
            }

            return entry;
        }

        /// <summary>
        /// Creates a standard dropdown field (Picker or Entry for readonly)
        /// </summary>
        public static View CreateDropdown(
            List<string> options, 
            Color textColor, 
            string defaultValue = "", 
            bool isReadOnly = false,
            double fontSize = 12,
            bool isInitializing = false,
            EventHandler? onValueChanged = null)
        {
            // Read-only dropdowns become a plain Entry showing defaultValue, so
            // EnableEditableCells never re-enables them because the Entry is read-only.
            if (isReadOnly)
            {
                // Show as readonly text field, not dropdown
                var entry = new Entry
                {
                    Text = defaultValue,
                    TextColor = textColor,
                    FontSize = fontSize,
                    BackgroundColor = Colors.Transparent,
                    VerticalOptions = LayoutOptions.Center,
                    IsReadOnly = isReadOnly,
                    // For readonly fields, no placeholder to keep them empty looking
                    Placeholder = isReadOnly ? "" : defaultValue,
                    IsEnabled = !isInitializing || isReadOnly
                };
                return entry;
            }
            else
            {
                // Unlike entries, a picker has no read-only form here, so IsEnabled alone blocks
                // interaction during initialization.
                var picker = new Picker
                {
                    FontSize = fontSize,
                    TextColor = textColor,
                    BackgroundColor = Colors.Transparent,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Fill,
                    IsEnabled = !isInitializing
                };

                foreach (var option in options)
                {
                    picker.Items.Add(option);
                }

                // A default not found in options is ignored and the picker stays unselected rather
                // than showing a value it cannot hold.
                if (!string.IsNullOrEmpty(defaultValue) && picker.Items.Contains(defaultValue))
                {
                    picker.SelectedItem = defaultValue;
                }

                // The handler is attached after SelectedItem is set, so setting the default does
                // not raise it.
                if (onValueChanged != null)
                {
                    picker.SelectedIndexChanged += onValueChanged;
                }

                return picker;
            }
        }

        /// <summary>
        /// Creates a standard multi-select dropdown field
        /// </summary>
        public static View CreateMultiSelectDropdown(
            List<string> options, 
            Color textColor, 
            string selectedValues = "", 
            bool isReadOnly = false,
            string placeholder = "Select items...",
            double fontSize = 12,
            bool isInitializing = false,
            EventHandler<SelectedItemsChangedEventArgs>? onSelectionChanged = null)
        {
            // Ensure options is never null
            options ??= new List<string>();
            
            // Read-only multi-select cells show the raw selectedValues string, including any "::"
            // delimiters, with "None" as placeholder when empty.
            if (isReadOnly)
            {
                // Show as readonly text field, not multiselect control
                var entry = new Entry
                {
                    Text = string.IsNullOrEmpty(selectedValues) ? "" : selectedValues,
                    TextColor = textColor,
                    FontSize = fontSize,
                    BackgroundColor = Colors.Transparent,
                    VerticalOptions = LayoutOptions.Center,
                    IsReadOnly = isReadOnly || true,
                    // For readonly fields, no placeholder to keep them empty looking
                    Placeholder = string.IsNullOrEmpty(selectedValues)? "None" : "",
                    IsEnabled = true
                };
                return entry;
            }
            else
            {
                // Starts disabled during initialization; keyboard double-click support is only
                // added later, when EnableEditableCells enables it.
                var multiSelect = new MultiSelectDropdown
                {
                    ItemsSource = options,
                    TextColor = textColor,
                    FontSize = fontSize,
                    Placeholder = placeholder,
                    IsReadOnly = isReadOnly,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Fill,
                    IsEnabled = !isInitializing
                };

                // Selection is applied before the handler is attached, so restoring saved values
                // does not fire SelectedItemsChanged.
                if (!string.IsNullOrEmpty(selectedValues))
                {
                    multiSelect.SetSelectedItemsFromString(selectedValues);
                }

                // Add event handler for selection changes
                if (onSelectionChanged != null)
                {
                    multiSelect.SelectedItemsChanged += onSelectionChanged;
                }

                return multiSelect;
            }
        }

        /// <summary>
        /// Creates a standard border container for grid cells
        /// </summary>
        public static Border CreateStandardCellBorder(Color borderColor, bool isReadOnly, AppTheme currentTheme)
        {
            // Get theme-aware background colors for ALL cells
            var backgroundColor = Colors.Transparent;
            
            // Only read-only cells get a background; the theme resource is used if present,
            // otherwise a fixed gray fallback.
            if (isReadOnly)
            {
                // Set readonly cell background based on current theme
                if (currentTheme == AppTheme.Dark)
                {
                    // The cast assumes the resource is a Color; a resource of another type under
                    // this key would throw.
                    backgroundColor = Application.Current?.Resources.TryGetValue("DarkDropdownGray", out var darkCellBg) == true ? (Color)darkCellBg : Colors.Gray;
                }
                else
                {
                    backgroundColor = Application.Current?.Resources.TryGetValue("BackgroundGray", out var lightCellBg) == true ? (Color)lightCellBg : Colors.LightGray;
                }
            }
            // Editable cells keep a transparent background

            var border = new Border
            {
                Stroke = borderColor,
                StrokeThickness = 0.5,
                Padding = new Thickness(10, 5),
                BackgroundColor = backgroundColor,
                IsEnabled = true
            };

            return border;
        }

        /// <summary>
        /// Re-enables interaction on all editable cells in a grid data container after initialization
        /// </summary>
        public static void EnableEditableCells(StackLayout dataContainer)
        {
            // Only direct Grid children of the container are scanned, and within them only Border
            // cells; controls nested deeper are not reached.
            if (dataContainer == null) return;
            
            foreach (var child in dataContainer.Children)
            {
                if (child is Grid grid)
                {
                    foreach (var gridChild in grid.Children)
                    {
                        if (gridChild is Border border)
                        {
                            switch (border.Content)
                            {
                                // Enable editable entries (non-readonly)
                                case Entry { IsReadOnly: false } entry:
                                    entry.IsEnabled = true;
                                    break;
                                // Enable pickers
                                case Picker picker:
                                    picker.IsEnabled = true;
                                    break;
                                // Enable multiselect dropdowns (non-readonly)
                                case MultiSelectDropdown { IsReadOnly: false } multiSelect:
                                    multiSelect.IsEnabled = true;
                                    AddMultiSelectKeyboardSupport(multiSelect);
                                    break;
                                case NormalizationOptionsControl normalizationControl:
                                    normalizationControl.IsEnabled = true;
                                    break;
                            }
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Adds keyboard support to a MultiSelectDropdown - only responds to double click
        /// </summary>
        private static void AddMultiSelectKeyboardSupport(MultiSelectDropdown multiSelect)
        {
            // Two taps are required so that a single tap does not open the selection popup.
            var doubleClickGesture = new TapGestureRecognizer { NumberOfTapsRequired = 2 };
            doubleClickGesture.Tapped += async (sender, e) =>
            {
                if (multiSelect != null && !multiSelect.IsReadOnly)
                {
                    await multiSelect.OpenSelectionPopupAsync();
                }
            };
            multiSelect.GestureRecognizers.Add(doubleClickGesture);
        }

        /// <summary>
        /// Creates a standard header border for grid columns with optional click support for sorting
        /// </summary>
        public static Border CreateStandardHeaderBorder(
            string headerText, 
            Color textColor, 
            Color borderColor, 
            bool isReadOnly, 
            AppTheme currentTheme,
            Action? onHeaderClick = null)
        {
            // Get theme-aware header background colors
            var headerBackgroundColor = Colors.Transparent;
            // Headers are always filled, unlike cells, and dark theme shares the DarkDropdownGray
            // resource with read-only cells.
            if (currentTheme == AppTheme.Dark)
            {
                // Header background should be regular DarkDropdownGray (not faded)
                headerBackgroundColor = Application.Current?.Resources.TryGetValue("DarkDropdownGray", out var darkHeaderBg) == true ? (Color)darkHeaderBg : Colors.Gray;
            }
            else
            {
                headerBackgroundColor = Application.Current?.Resources.TryGetValue("HeaderBackground", out var lightHeaderBg) == true ? (Color)lightHeaderBg : Colors.LightGray;
            }

            var border = new Border
            {
                Stroke = borderColor,
                StrokeThickness = 0.5,
                Padding = new Thickness(10, 8),
                BackgroundColor = headerBackgroundColor
            };

            var headerLabel = new Label
            {
                Text = headerText,
                FontAttributes = Microsoft.Maui.Controls.FontAttributes.Bold,
                FontSize = 12,
                TextColor = textColor,
                VerticalOptions = LayoutOptions.Center
            };

            // Add click handling if provided
            if (onHeaderClick != null)
            {
                // The recognizer sits on the border, so taps on the padding around the label also
                // trigger the click.
                var tapGesture = new TapGestureRecognizer();
                tapGesture.Tapped += (sender, e) => onHeaderClick();
                border.GestureRecognizers.Add(tapGesture);
            }

            border.Content = headerLabel;

            return border;
        }

        /// <summary>
        /// Updates column widths for a data container grid (less common, usually used for header grids)
        /// </summary>
        public static void UpdateDataRowColumnWidths(StackLayout dataContainer, List<double> columnWidths)
        {
            if (dataContainer == null) return;
            
            foreach (var child in dataContainer.Children)
            {
                if (child is Grid grid)
                {
                    // Update existing column widths instead of recreating definitions
                    for (int i = 0; i < columnWidths.Count && i < grid.ColumnDefinitions.Count; i++)
                    {
                        // Widths are absolute device-independent units, replacing any star or auto
                        // sizing on these columns.
                        grid.ColumnDefinitions[i].Width = new GridLength(columnWidths[i]);
                    }
                }
            }
        }
    }
}
