/*
 * Builds the app's Shell and sets its title from the executing assembly's version, falling back to
 * a fixed title when the version can't be read.
 */
using System;
using System.Reflection;
using Microsoft.Maui.Controls;
using norbeLix.UI.Popups;

namespace norbeLix.UI
{
    public partial class AppShell : Shell
    {
        public AppShell()
        {
            InitializeComponent();

            // Runs after InitializeComponent so the computed title replaces any Title the markup
            // sets.
            SetVersionedTitle();
            

        }

        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        private void SetVersionedTitle()
        {
            try
            {
                // Get the version from the executing assembly
                var version = Assembly.GetExecutingAssembly().GetName().Version;

                if (version != null)
                {
                    // Format version (e.g., 1.0.0)
                    var formattedVersion = $"{version.Major}.{version.Minor}.{version.Build}";

                    // Set the Shell title
                    Title = $"nCounter Data Analysis Pipeline v{formattedVersion}";
                   
                }
                else
                {
                    // Caught just below, so a missing version ends in the same fallback title as
                    // any other failure.
                    throw new Exception("Version information not found.");
                }
            }
            catch
            {
                // Fallback title
                Title = $"nCounter Data Analysis Pipeline v1";
            }
        }

    }
}
