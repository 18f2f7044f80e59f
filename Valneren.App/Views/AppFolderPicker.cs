/*
 * Asks the user for a folder with the system folder dialog (WPF's OpenFolderDialog). The dialog
 * opens at the given folder when there is one and returns the chosen full path, or null when the
 * user cancels. Used for the templates library, the legacy import source, the scan folder and the
 * templates folder in settings.
 */
using Microsoft.Win32;

namespace Valneren.App.Views;

/// <summary>Системный диалог выбора папки.</summary>
public static class AppFolderPicker
{
    public static string? Pick(string title, string? initialFolder)
    {
        var dialog = new OpenFolderDialog { Title = title, InitialDirectory = initialFolder ?? string.Empty };
        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }
}
