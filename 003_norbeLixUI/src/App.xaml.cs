namespace norbeLix.UI;

using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

/// <summary>
/// Provides an entry point for startup. Enables management of the lifetime of your application.
/// </summary>
public partial class App : Application
{
  public App()
  {
    this.InitializeComponent();
  }

  protected override Window CreateWindow(IActivationState? activationState)
  {
    // Each window opened through this method hosts its own navigation shell, with the dark theme
    // and merged resources applied.
    return new Microsoft.Maui.Controls.Window(new AppShell());
  }
}
