/*
 * Gives a MAUI element on Windows a chosen pointer cursor while the pointer is over it, and the
 * arrow once the pointer leaves. SetCustomCursor turns the element into its WinUI view with the
 * given context and attaches enter and exit handlers. Each handler maps an icon to a
 * CoreCursorType through GetCursor, wraps it in an InputCursor and passes it to ChangeCursor,
 * which writes the view's cursor by reflection.
 */
using Microsoft.Maui.Platform;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using System;
using System.Reflection;
using Windows.UI.Core;


#nullable disable
namespace norbeLix.UI.Platforms.Windows
{
    public static class CursorExtensions
    {

        public static void SetCustomCursor(this Microsoft.Maui.Controls.VisualElement visualElement, ECursorIcon cursor, Microsoft.Maui.IMauiContext mauiContext)
        {
            // ToPlatform needs the context to create or find the native view, so a missing context
            // fails here and not later inside a pointer event.
            ArgumentNullException.ThrowIfNull(mauiContext, nameof(mauiContext));
            var view = visualElement.ToPlatform(mauiContext);
            view.PointerEntered += (sender, e) =>
            {
                try
                {
                    // A new cursor is built on every entry, and any exception is swallowed, so a
                    // failure leaves whatever cursor was already showing.
                    ChangeCursor(view, InputCursor.CreateFromCoreCursor(new CoreCursor(GetCursor(cursor), 1)));
                }
                catch (Exception)
                {
                    // Error setting cursor
                }
            };

            view.PointerExited += (sender, e) =>
            {
                try
                {
                    // Leaving always restores the arrow, not the cursor that was showing before
                    // the pointer entered.
                    ChangeCursor(view, InputCursor.CreateFromCoreCursor(new CoreCursor(GetCursor(ECursorIcon.Arrow), 1)));
                }
                catch (Exception)
                {
                    // Error setting cursor
                }
            };
        }

        /// <summary>
        /// ProtectedCursor is a protected member of UIElement, so it can only be set from outside
        /// through InvokeMember, with NonPublic and SetProperty in the flags, the element as target
        /// and the cursor as the only argument.
        /// </summary>
        private static void ChangeCursor(UIElement uiElement, InputCursor cursor)
        {
            typeof(UIElement).InvokeMember("ProtectedCursor",
                                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.SetProperty,
                                    null,
                                    uiElement,
                                    [cursor]);
        }

        private static CoreCursorType GetCursor(ECursorIcon cursor)
        {
            // Any icon value not listed here falls through to the arrow.
            return cursor switch
            {
                ECursorIcon.Hand => CoreCursorType.Hand,
                ECursorIcon.IBeam => CoreCursorType.IBeam,
                ECursorIcon.Cross => CoreCursorType.Cross,
                ECursorIcon.Arrow => CoreCursorType.Arrow,
                ECursorIcon.SizeAll => CoreCursorType.SizeAll,
                ECursorIcon.Wait => CoreCursorType.Wait,
                _ => CoreCursorType.Arrow,
            };
        }
    }
}
