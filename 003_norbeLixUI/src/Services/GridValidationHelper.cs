using Microsoft.Maui.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using norbeLix.UI.Controls;

namespace norbeLix.UI.Services
{
    /// <summary>
    /// Helper class for standardizing grid validation logic across the application
    /// </summary>
    public static class GridValidationHelper
    {
        /// <summary>
        /// Updates cell data and grid with validated value
        /// </summary>
        private static void UpdateCellDataAndGrid<T>(string newValue, Action<string> setCurrentValue, T control, ResizableGrid? grid, 
            Func<T, CellPosition?>? findPosition) where T : View
        {
            // The stored value is updated even if the cell position cannot be found, so the value
            // and the grid can differ.
            setCurrentValue(newValue);
            if (grid != null && findPosition != null)
            {
                var position = findPosition(control);
                if (position != null)
                {
                    // Grid is only touched when both grid and finder are given and the finder
                    // locates the control.
                    grid.UpdateCellData(position, newValue);
                }
            }
        }
        #region Specialized Validators
        
        /// <summary>
        /// Creates a handler for "IsReference" field that only allows "1" or empty
        /// </summary>
        public static EventHandler<TextChangedEventArgs> CreateIsReferenceValidator(
            Func<string> getCurrentValue,
            Action<string> setCurrentValue)
        {
            // Setting entry.Text on revert raises TextChanged again; that re-entry passes because
            // the stored value was already valid.
            return (sender, e) =>
            {
                if (sender is not Entry entry) return;
                
                // The trimmed value is stored, but the entry keeps the untrimmed text, so " 1" is
                // accepted and saved as "1".
                string newValue = e.NewTextValue?.Trim() ?? "";
                
                // Allow empty or "1" only
                if (newValue == "" || newValue == "1")
                {
                    setCurrentValue(newValue);
                }
                else
                {
                    // Revert to previous valid value
                    entry.Text = getCurrentValue();
                }
            };
        }

        #endregion

        #region Generic Validators
        
        /// <summary>
        /// Creates a handler that validates numeric input
        /// </summary>
        public static EventHandler<TextChangedEventArgs> CreateNumericValidator(
            Func<string> getCurrentValue,
            Action<string> setCurrentValue,
            bool allowDecimals = true,
            bool allowNegative = false)
        {
            return (sender, e) =>
            {
                if (sender is not Entry entry) return;
                
                // Input is trimmed before checks, so surrounding spaces are accepted and dropped
                // from the stored value.
                string newValue = e.NewTextValue?.Trim() ?? "";
                
                // Allow empty values
                if (string.IsNullOrEmpty(newValue))
                {
                    setCurrentValue(newValue);
                    return;
                }
                
                // Validate numeric input; a lone minus sign starts a negative number
                if (IsValidNumeric(newValue, allowDecimals, allowNegative) || (allowNegative && newValue == "-"))
                {
                    setCurrentValue(newValue);
                }
                else
                {
                    // Revert to previous valid value
                    entry.Text = getCurrentValue();
                }
            };
        }

        /// <summary>
        /// Creates a handler that validates against a list of allowed values
        /// </summary>
        public static EventHandler<TextChangedEventArgs> CreateAllowedValuesValidator(
            IList<string> allowedValues,
            Func<string> getCurrentValue,
            Action<string> setCurrentValue,
            bool allowEmpty = true)
        {
            return (sender, e) =>
            {
                if (sender is not Entry entry) return;
                
                // Matching ignores case, but the user's casing is stored, so "YES" is kept as
                // typed when "yes" is allowed. The start of an allowed value is kept while it is
                // typed, so "ye" passes on the way to "yes".
                string newValue = e.NewTextValue?.Trim() ?? "";
                
                // Allow empty values if specified
                if (string.IsNullOrEmpty(newValue) && allowEmpty)
                {
                    setCurrentValue(newValue);
                    return;
                }
                
                // Check if value is in allowed list (case-insensitive)
                bool isAllowed = newValue.Length > 0 && allowedValues.Any(allowed => 
                    allowed.StartsWith(newValue, StringComparison.OrdinalIgnoreCase));
                
                if (isAllowed)
                {
                    setCurrentValue(newValue);
                }
                else
                {
                    // Revert to previous valid value
                    entry.Text = getCurrentValue();
                }
            };
        }

        /// <summary>
        /// Creates a handler that validates maximum length
        /// </summary>
        public static EventHandler<TextChangedEventArgs> CreateLengthValidator(
            int maxLength,
            Func<string> getCurrentValue,
            Action<string> setCurrentValue)
        {
            return (sender, e) =>
            {
                if (sender is not Entry entry) return;
                
                // No trimming here, so spaces count toward maxLength; for maxLength 5, "ab   c" (6
                // chars) is reverted.
                string newValue = e.NewTextValue ?? "";
                
                if (newValue.Length <= maxLength)
                {
                    setCurrentValue(newValue);
                }
                else
                {
                    // Revert to previous valid value
                    entry.Text = getCurrentValue();
                }
            };
        }

        /// <summary>
        /// Creates a simple validator that updates the current value without validation
        /// </summary>
        public static EventHandler<TextChangedEventArgs> CreateSimpleValidator(
            Action<string> setCurrentValue, 
            ResizableGrid? grid = null, 
            Func<View, CellPosition?>? findPosition = null)
        {
            return (sender, e) =>
            {
                if (sender is not View control) return;
                UpdateCellDataAndGrid(e.NewTextValue ?? "", setCurrentValue, control, grid, findPosition);
            };
        }

        /// <summary>
        /// Creates a simple validator for dropdown/picker controls
        /// </summary>
        public static EventHandler CreateDropdownValidator(
            Action<string> setCurrentValue,
            ResizableGrid? grid = null,
            Func<View, CellPosition?>? findPosition = null)
        {
            return (sender, e) =>
            {
                // Clearing the selection leaves the stored value unchanged because a null
                // SelectedItem is skipped.
                if (sender is Picker picker && picker.SelectedItem != null)
                {
                    UpdateCellDataAndGrid<View>(picker.SelectedItem.ToString() ?? "", setCurrentValue, picker, grid, findPosition);
                }
            };
        }
        
        /// <summary>
        /// Creates a handler that validates decimal numbers within a specified range
        /// </summary>
        /// <param name="getCurrentValue">Function to get current value for reverting invalid input</param>
        /// <param name="setCurrentValue">Action to set validated value</param>
        /// <param name="minValue">Minimum allowed value (inclusive)</param>
        /// <param name="maxValue">Maximum allowed value (inclusive)</param>
        /// <param name="allowEmpty">Whether empty values are allowed</param>
        /// <param name="grid">Optional grid for immediate UI updates</param>
        /// <param name="findPosition">Optional position finder for grid updates</param>
        public static EventHandler<TextChangedEventArgs> CreateRangedNumericValidator(
            Func<string> getCurrentValue,
            Action<string> setCurrentValue,
            double minValue,
            double maxValue,
            bool allowEmpty = true,
            ResizableGrid? grid = null,
            Func<View, CellPosition?>? findPosition = null)
        {
            return (sender, e) =>
            {
                if (sender is not Entry entry) return;
                
                // An empty value with allowEmpty false reverts to the stored value, so a cell can
                // never be cleared.
                string newValue = (e.NewTextValue ?? string.Empty).Trim();
                
                // Allow empty values if specified
                if (string.IsNullOrEmpty(newValue))
                {
                    if (allowEmpty)
                    {
                        UpdateCellDataAndGrid<View>(newValue, setCurrentValue, entry, grid, findPosition);
                    }
                    else
                    {
                        entry.Text = getCurrentValue();
                    }
                    return;
                }
                
                // Allow partial input that could form a valid number
                if (IsPartialNumericInput(newValue, minValue, maxValue))
                {
                    // Set the value immediately for grid updates
                    UpdateCellDataAndGrid<View>(newValue, setCurrentValue, entry, grid, findPosition);
                    return;
                }
                
                // For complete numbers, validate the full range
                if (IsValidRangedNumeric(newValue, minValue, maxValue))
                {
                    UpdateCellDataAndGrid<View>(newValue, setCurrentValue, entry, grid, findPosition);
                }
                else
                {
                    // Revert to previous valid value for complete invalid input
                    entry.Text = getCurrentValue();
                }
            };
        }

        /// <summary>
        /// Creates a handler that validates MultiSelectDropdown selections with immediate UI updates
        /// </summary>
        /// <param name="setCurrentValue">Action to set validated value</param>
        /// <param name="grid">Optional grid for immediate UI updates</param>
        /// <param name="findPositionFunc">Optional position finder for grid updates</param>
        /// <returns>Event handler for SelectedItemsChanged events</returns>
        public static EventHandler<SelectedItemsChangedEventArgs> CreateMultiSelectValidator(
            Action<string> setCurrentValue,
            ResizableGrid? grid = null,
            Func<MultiSelectDropdown, CellPosition?>? findPositionFunc = null)
        {
            return (sender, e) =>
            {
                // Convert the selected items to a delimited string format "::"
                string newValue = e.SelectedItems != null && e.SelectedItems.Count > 0 
                    ? string.Join("::", e.SelectedItems)
                    : "";
                
                if (sender is MultiSelectDropdown multiSelect)
                {
                    UpdateCellDataAndGrid(newValue, setCurrentValue, multiSelect, grid, findPositionFunc);
                }
            };
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Checks if the input text is a partial numeric input that could become valid
        /// </summary>
        /// <param name="text">The input text</param>
        /// <param name="minValue">The minimum allowed value</param>
        /// <param name="maxValue">The maximum allowed value</param>
        /// <returns>True if the input could form a valid number</returns>
        private static bool IsPartialNumericInput(string text, double minValue, double maxValue)
        {
            // Allow "-" as a starting character if negative numbers are allowed
            if (text == "-" && minValue < 0)
            {
                return true;
            }
            
            // Allow "+" as a starting character (even though we might not want to show it)
            if (text == "+")
            {
                return true;
            }
            
            // Allow a leading zero
            if (text == "0")
            {
                return true;
            }
            
            // Allow "-0" for negative numbers
            if (text == "-0" && minValue < 0)
            {
                return true;
            }
            
            // Allow trailing decimal separator temporarily
            var decimalSeparator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            // Text ending in the culture separator passes while its digits can still reach the
            // range, e.g. "0." with min 0.1, but not "999." with max 10.
            if (text.EndsWith(decimalSeparator, StringComparison.Ordinal))
            {
                return !double.TryParse(text[..^decimalSeparator.Length], System.Globalization.NumberStyles.Float,
                           System.Globalization.CultureInfo.CurrentCulture, out var whole)
                       || (whole <= maxValue && whole + 1 > minValue);
            }
            
            return false;
        }

        /// <summary>
        /// Validates if a string is a valid numeric value
        /// </summary>
        private static bool IsValidNumeric(string value, bool allowDecimals, bool allowNegative)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;
                
            // NumberStyles.None rejects whitespace, thousands separators and exponents, so "1e3"
            // and "1,000" fail.
            var styles = System.Globalization.NumberStyles.None;
            
            if (allowNegative)
                styles |= System.Globalization.NumberStyles.AllowLeadingSign;
                
            if (allowDecimals)
            {
                styles |= System.Globalization.NumberStyles.AllowDecimalPoint;
                return double.TryParse(value, styles, System.Globalization.CultureInfo.CurrentCulture, out _);
            }
            else
            {
                // Without decimals the value must fit in an int; "3000000000" fails although it is
                // a whole number.
                return int.TryParse(value, styles, System.Globalization.CultureInfo.CurrentCulture, out _);
            }
        }

        /// <summary>
        /// Validates if a string is a valid numeric value within a specified range
        /// </summary>
        /// <param name="value">The string value to validate</param>
        /// <param name="minValue">The minimum allowed value (inclusive)</param>
        /// <param name="maxValue">The maximum allowed value (inclusive)</param>
        /// <returns>True if the value is valid and within the specified range</returns>
        private static bool IsValidRangedNumeric(string value, double minValue, double maxValue)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;
            
            // First check if it's a valid number
            if (!double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out double parsedValue))
                return false;
                
            // Then check if it's within the specified range
            return parsedValue >= minValue && parsedValue <= maxValue;
        }
        
        #endregion
    }
}
