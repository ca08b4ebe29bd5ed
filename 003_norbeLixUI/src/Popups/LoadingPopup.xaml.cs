/*
 * Declares a popup page whose only member is a fixed private title-bar height of 32.
 */
using Mopups.Pages;

namespace norbeLix.UI.Popups;

public class LoadingPopup : PopupPage
{
    private double SystemTitleBarHeight => 32;
}
