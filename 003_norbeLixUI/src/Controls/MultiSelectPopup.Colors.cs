/*
 * Resolves the popup's colours from application resources by the current theme, choosing a dark or
 * light key and falling back to a fixed colour.
 */
namespace norbeLix.UI.Controls;

public partial class MultiSelectPopup
{
    // Helper methods to get theme-appropriate colors
    private static Color GetThemeColor(string lightKey, string darkKey, Color fallback)
    {
        // Read at each call, so a colour fetched after a theme switch matches the new theme; with
        // no current application the light key is chosen and the fallback returned.
        var key = Application.Current?.RequestedTheme == AppTheme.Dark ? darkKey : lightKey;
        return Application.Current?.Resources.TryGetValue(key, out var value) == true
            ? (Color)value
            : fallback;
    }

    private static Color GetBackgroundColor() => GetThemeColor("BackgroundGray", "DarkBackgroundGray", Colors.White);
    private static Color GetBorderColor() => GetThemeColor("Border", "DarkBorder", Colors.Gray);
    /// <summary>
    /// Text uses the resource keys Black and White, so the light theme reads the Black entry.
    /// </summary>
    private static Color GetTextColor() => GetThemeColor("Black", "White", Colors.Black);
    private static Color GetDefaultButtonColor() => GetThemeColor("ButtonBlue", "DarkButtonBlue", Colors.DodgerBlue);
    private static Color GetWhiteButtonBackgroundColor() => GetThemeColor("White", "DarkBackgroundGray", Colors.White);
    private static Color GetWhiteButtonTextColor() => GetThemeColor("WhiteButtonText", "DarkWhiteButtonText", Colors.Black);
    private static Color GetWhiteButtonBorderColor() => GetThemeColor("WhiteButtonBorder", "DarkWhiteButtonBorder", Colors.Gray);
}
