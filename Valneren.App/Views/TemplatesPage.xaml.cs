/*
 * Handles events for the template library page: it gets the page's view model from the app's
 * service container, sets it as the binding context and passes tree, toolbar and editor events to
 * it. Opening a template reads its bytes through the view model, parses them as RTF into the
 * editor panel, then marks the template open and shows the editor card. Saving goes the other way:
 * the panel's document is written back to RTF and handed to the view model along with an overwrite
 * confirmation and a relocation answer. When the view model says a save would land outside the
 * library folder, the save pauses on the inline prompt and resumes in FinishRelocate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Valneren.App.Rtf;
using Valneren.App.Templates;
using Valneren.App.ViewModels;
using Valneren.Core.Templates;
using Valneren.Editor.Model;
using Valneren.Editor.Rtf;

namespace Valneren.App.Views;

public partial class TemplatesPage : UserControl
{
    /// <summary>
    /// This one instance is also the DataContext, so XAML bindings and these handlers read and
    /// change the same state.
    /// </summary>
    private readonly TemplatesViewModel _vm;
    /// <summary>
    /// Created on the first pop-out and reused after that; ShowEditor(false) closes it whenever the
    /// editor card hides.
    /// </summary>
    private EditorPopout? _popout;
    /// <summary>
    /// Static, so all pages share at most one assistant window; the Closed handler clears it so the
    /// next click builds a new one.
    /// </summary>
    private static AiTemplateWindow? _aiWindow;

    public TemplatesPage()
    {
        InitializeComponent();
        // App.Host must already be built when the page is created; GetRequiredService throws if
        // the view model is not registered.
        _vm = App.Host.Services.GetRequiredService<TemplatesViewModel>();
        DataContext = _vm;
        // The folder is one setting with the «Нотариус» tab, so it is reread each time the tab is shown.
        Loaded += (_, _) => _vm.ReloadFolderPath();
    }

    private void LibraryTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object?> e)
    {
        // Folder nodes carry no Template, so selecting a folder keeps the previously selected
        // template in the view model.
        if (e.NewValue is TemplateNode { Template: { } template })
        {
            _vm.Selected = template;
        }
    }

    // TreeView during a virtualized arrange uses RequestBringIntoView to keep the selected item visible, which
    // re-entrantly arranges the same item (the empty "lost/invisible" row the user saw). We don't need selection
    // visibility there — the tree is its own scroll region — so swallow the request.
    private void TreeViewItem_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
    {
        e.Handled = true;
    }

    private void LibraryTree_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A folder row or an empty selection returns without marking the event handled.
        if (LibraryTree.SelectedItem is not TemplateNode { Template: not null })
        {
            return;
        }
        e.Handled = true;
        // A null result is treated as a missing file, and the user is told to rescan the folder.
        var bytes = _vm.ReadSelectedTemplateBytes();
        if (bytes is null)
        {
            _vm.Status = "Файл шаблона не найден. Нажмите «Сканировать».";
            return;
        }
        try
        {
            // The document is parsed before OpenSelected runs, so a read error leaves the view
            // model unchanged and the editor hidden; only the exception message reaches Status.
            TemplateEditorPanel.Document = RtfReader.Read(bytes);
            _vm.OpenSelected();
            ShowEditor(true);
        }
        catch (Exception ex)
        {
            _vm.Status = "Не удалось прочитать шаблон: " + ex.Message;
        }
    }

    /// <summary>
    /// Walks the node and every descendant depth-first; a folder holding two templates and a
    /// subfolder with one more yields three.
    /// </summary>
    private static void CollectTemplates(TemplateNode node, List<Template> into)
    {
        if (node.Template is { } template)
        {
            into.Add(template);
        }
        foreach (var child in node.Children)
        {
            CollectTemplates(child, into);
        }
    }

    private void DeleteTemplates_Click(object sender, RoutedEventArgs e)
    {
        if (LibraryTree.SelectedItem is not TemplateNode node)
        {
            _vm.Status = "Выберите в списке шаблон или папку, которые нужно удалить.";
            return;
        }
        var templates = new List<Template>();
        CollectTemplates(node, templates);
        // Built-in templates are silently dropped; for a folder of three templates, one of them
        // built-in, the prompt asks about two.
        var toDelete = templates.Where(t => !BuiltinTemplates.IsBuiltin(t.FullPath)).ToList();
        if (toDelete.Count == 0)
        {
            _vm.Status = "Базовые шаблоны программы удалить нельзя.";
            return;
        }
        // A single file is named without its extension, so "Dogovor.rtf" appears as «Dogovor»;
        // otherwise only the count is shown.
        var what = toDelete.Count == 1
            ? "шаблон «" + Path.GetFileNameWithoutExtension(toDelete[0].FileName) + "»"
            : "шаблонов: " + toDelete.Count;
        // No is the default button, and any answer other than Yes cancels, so closing the dialog
        // deletes nothing.
        if (AppDialog.Show("Удалить " + what + "?\nФайлы будут удалены с диска, вернуть их нельзя. Выданные документы не пострадают.",
                "Удаление шаблонов", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }
        // The editor is hidden only when DeleteTemplates returns true.
        if (_vm.DeleteTemplates(toDelete))
        {
            ShowEditor(false);
        }
    }

    private void NewTemplate_Click(object sender, RoutedEventArgs e)
    {
        // The panel gets an empty document and BeginNew switches the view model into new-template
        // mode before the card appears.
        TemplateEditorPanel.Document = new DocumentModel();
        _vm.BeginNew();
        ShowEditor(true);
    }

    private void SaveTemplate_Click(object sender, RoutedEventArgs e)
    {
        var document = TemplateEditorPanel.Document;
        if (document is null)
        {
            return;
        }
        // If we're about to save outside the current leading folder, pick how to handle it.
        if (_vm.WillRelocate())
        {
            // The save stops here; the prompt covers the editor, and FinishRelocate resumes the
            // save with the button the user picks.
            RelocatePrompt.Visibility = Visibility.Visible;
            return;
        }
        // The relocation callback answers Cancel, so any relocation question SaveTemplate raises
        // on this path is declined.
        _vm.SaveTemplate(RtfWriter.Write(document), ConfirmOverwrite, () => TemplatesViewModel.RelocateChoice.Cancel);
    }

    private void FolderBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Marking the click handled keeps the read-only box from processing it; it only opens the
        // picker.
        e.Handled = true;
        ChooseFolder();
    }

    // Opens the styled folder picker — the picker value is where the template is saved.
    private void ChooseFolder()
    {
        // The picker is rooted in the library folder, so without an existing one there is nothing
        // to choose from.
        if (string.IsNullOrWhiteSpace(_vm.FolderPath) || !Directory.Exists(_vm.FolderPath))
        {
            _vm.EditorStatus = "Не задана папка шаблонов — щёлкните по полю с папкой вверху и выберите её.";
            return;
        }
        // The picker starts at the current EditFolder; a null result (cancelled) leaves EditFolder
        // as it was.
        var pick = TemplateFolderPicker.Pick(Window.GetWindow(this), _vm.FolderPath, _vm.EditFolder);
        if (pick is not null)
        {
            _vm.EditFolder = pick;
        }
    }

    // The save point is outside the current leading folder: act on the user's choice in the inline prompt.
    private void RelocateMove_Click(object sender, RoutedEventArgs e) => FinishRelocate(TemplatesViewModel.RelocateChoice.Move);
    private void RelocateCopy_Click(object sender, RoutedEventArgs e) => FinishRelocate(TemplatesViewModel.RelocateChoice.Copy);
    private void RelocateCancel_Click(object sender, RoutedEventArgs e) => FinishRelocate(TemplatesViewModel.RelocateChoice.Cancel);

    private void FinishRelocate(TemplatesViewModel.RelocateChoice choice)
    {
        // The prompt is hidden first for all three choices, including Cancel and a null document.
        RelocatePrompt.Visibility = Visibility.Collapsed;
        if (choice == TemplatesViewModel.RelocateChoice.Cancel)
        {
            _vm.EditorStatus = "Не сохранено.";
            return;
        }
        // The document is read again at click time, so edits made while the prompt was showing are
        // saved too.
        var document = TemplateEditorPanel.Document;
        if (document is not null)
        {
            // The callback returns the captured Move or Copy choice as the answer to the view
            // model's relocation question.
            _vm.SaveTemplate(RtfWriter.Write(document), ConfirmOverwrite, () => choice);
        }
    }

    private void InsertPlaceholder_Click(object sender, RoutedEventArgs e)
    {
        // Each button's Tag is bound to its placeholder's token string.
        if (sender is not FrameworkElement fe || fe.Tag is not string token)
        {
            return;
        }
        if (EditorCard.Visibility != Visibility.Visible)
        {
            // No template open: say so instead of inserting into a hidden editor.
            _vm.Status = "Сначала откройте шаблон (двойной щелчок) или нажмите «Новый».";
            return;
        }
        TemplateEditorPanel.Inner.InsertText(token);
    }

    private void TemplatesFolder_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // FolderPath is set before the scan runs, so the scan reads the newly picked folder.
        e.Handled = true;
        var picked = AppFolderPicker.Pick("Папка с шаблонами", _vm.FolderPath);
        if (picked is null)
        {
            return;
        }
        _vm.FolderPath = picked;
        _vm.ScanCommand.Execute(null);
    }

    private void PopoutEditor_Click(object sender, RoutedEventArgs e)
    {
        // Gets the panel, its host, a title, the name of the status property and
        // SaveTemplate_Click, so saving from the pop-out follows the same relocation path.
        _popout ??= new EditorPopout(TemplateEditorPanel, TemplateEditorHost, "Редактор шаблона", "EditorStatus",
            SaveTemplate_Click);
        _popout.Open();
    }

    private void AiAssistant_Click(object sender, RoutedEventArgs e)
    {
        // IsLoaded means the window is still open; a minimized window is restored before Activate
        // so it actually comes forward.
        if (_aiWindow is { IsLoaded: true })
        {
            if (_aiWindow.WindowState == WindowState.Minimized)
            {
                _aiWindow.WindowState = WindowState.Normal;
            }
            _aiWindow.Activate();
            return;
        }
        _aiWindow = new AiTemplateWindow();
        // WPF will not show a window again after it has been closed, so the reference is cleared
        // and the next click creates a new one.
        _aiWindow.Closed += (_, _) => _aiWindow = null;
        _aiWindow.Show();
    }

    private void ImportLegacy_Click(object sender, RoutedEventArgs e)
    {
        var source = AppFolderPicker.Pick("Папка с шаблонами старой программы", null);
        if (source is null)
        {
            return;
        }
        // The import target is always LocalApplicationData\Valneren\Templates, whatever library
        // folder is currently open.
        var target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valneren", "Templates");
        // Full paths with trailing separators removed make "C:\Data\Templates\" and
        // "c:\data\templates" compare equal under the case-insensitive comparison.
        var normSource = Path.TrimEndingDirectorySeparator(Path.GetFullPath(source));
        var normTarget = Path.TrimEndingDirectorySeparator(Path.GetFullPath(target));
        if (string.Equals(normSource, normTarget, StringComparison.OrdinalIgnoreCase))
        {
            _vm.Status = "Это уже папка шаблонов программы. Выберите папку со старыми шаблонами.";
            return;
        }
        // Does nothing if the folder already exists.
        Directory.CreateDirectory(target);
        var result = LegacyTemplateImporter.Import(source, target);

        // The imported templates live in the program folder — switch to it and rescan.
        _vm.FolderPath = target;
        // After an import the page switches away from the folder that was open before.
        _vm.ScanCommand.Execute(null);

        var message = $"Импортировано шаблонов: {result.Imported}, замен плейсхолдеров: {result.Replaced}.\n" +
            $"Шаблоны сохранены в папке программы:\n{target}";
        if (result.Skipped > 0)
        {
            message += $"\nПропущено (уже есть в папке программы): {result.Skipped}.";
        }
        if (result.Failed > 0)
        {
            message += $"\nНе удалось прочитать: {result.Failed}.";
        }
        if (result.WordBinary > 0)
        {
            message += $"\nСтарые Word-файлы .doc не читаются, пропущено: {result.WordBinary}. Пересохраните их в RTF и импортируйте снова.";
        }
        if (result.Unknown.Count > 0)
        {
            message += "\nНеизвестные старые плейсхолдеры (остались как есть, проверьте): "
                + string.Join(", ", result.Unknown.Take(15)) + (result.Unknown.Count > 15 ? " …" : string.Empty);
        }
        AppDialog.Show(message, "Импорт шаблонов", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None);
    }

    private void CloseEditor_Click(object sender, RoutedEventArgs e) => ShowEditor(false);

    // Saving over an existing file asks first — confirm before replacing a template.
    private static bool ConfirmOverwrite(string fileName) =>
        AppDialog.Show("Шаблон «" + fileName + "» уже есть в этой папке. Заменить его?",
            "Сохранение шаблона", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes;

    /// <summary>
    /// Hiding also closes the pop-out, so no editor window stays open while the card is collapsed;
    /// showing puts keyboard focus in the inner editor.
    /// </summary>
    private void ShowEditor(bool show)
    {
        if (!show)
        {
            _popout?.Close();
        }
        EditorCard.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (show)
        {
            TemplateEditorPanel.Inner.Focus();
        }
    }
}
