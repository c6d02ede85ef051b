using System.Windows;

namespace IxroVio.Services.Upgrade;

/// <summary>Said at start-up when the shop's file was written by a newer version than this one.</summary>
public static class RefuseWindow
{
    /// <summary>Tells the user this version will not open the file; the caller then shuts down.</summary>
    public static void Show(string incompatibleWith, string latestVersionText) =>
        MessageBox.Show(
            $"This shop's data was last written by {incompatibleWith}." + Environment.NewLine + Environment.NewLine +
            $"This is version {latestVersionText}, which will not open it. Install the newer version to carry on.",
            "Newer data", MessageBoxButton.OK, MessageBoxImage.Stop);
}
