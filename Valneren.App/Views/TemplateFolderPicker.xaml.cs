/*
 * A small modal window for choosing where a template is saved inside the templates library. It
 * lists every subfolder of the library root by its path relative to the root; picking one puts it
 * in the text box, where a new folder name can also be typed (SaveTemplate creates it). Pick
 * returns the box's text relative to the root ("" for the root itself), or null on cancel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Valneren.App.Views;

/// <summary>Выбор папки шаблона внутри библиотеки шаблонов.</summary>
public partial class TemplateFolderPicker : Window
{
    private TemplateFolderPicker()
    {
        InitializeComponent();
    }

    public static string? Pick(Window? owner, string root, string? currentRelative)
    {
        var picker = new TemplateFolderPicker { Owner = owner };
        picker.FolderList.ItemsSource = Directory
            .EnumerateDirectories(root, "*", new EnumerationOptions { RecurseSubdirectories = true })
            .Select(folder => Path.GetRelativePath(root, folder))
            .Order(StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        picker.FolderBox.Text = currentRelative ?? string.Empty;
        picker.FolderList.SelectedItem = currentRelative;
        return picker.ShowDialog() == true ? picker.FolderBox.Text.Trim() : null;
    }

    private void FolderList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (FolderList.SelectedItem is string folder)
        {
            FolderBox.Text = folder;
        }
    }

    private void FolderList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (FolderList.SelectedItem is string)
        {
            DialogResult = true;
        }
    }

    private void Choose_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
