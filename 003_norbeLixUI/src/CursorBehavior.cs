namespace norbeLix.UI;

using Microsoft.Maui.Controls;
using norbeLix.UI.Platforms.Windows;

public class CursorBehavior
{
  /// <summary>
  /// Attached so any element can declare its hover cursor. Setting Arrow while still at its default
  /// raises no change.
  /// </summary>
  public static readonly BindableProperty CursorProperty = BindableProperty.CreateAttached(
      propertyName: "Cursor",
      returnType: typeof(ECursorIcon),
      declaringType: typeof(CursorBehavior),
      defaultValue: ECursorIcon.Arrow,
      propertyChanged: CursorChanged);

  static void CursorChanged(BindableObject bindable, object oldvalue, object newvalue)
  {
    if (bindable is VisualElement visualElement)
    {
      // Only visual elements get a cursor. The platform context always comes from the first open
      // window, and it is null before there is a window or before that window has a handler.
      visualElement.SetCustomCursor((ECursorIcon)newvalue, Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault()?.Handler?.MauiContext);
    }
  }

  public static ECursorIcon GetCursor(BindableObject view) => (ECursorIcon)view.GetValue(CursorProperty);

  public static void SetCursor(BindableObject view, ECursorIcon value) => view.SetValue(CursorProperty, value);
}
