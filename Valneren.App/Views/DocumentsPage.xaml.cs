/*
 * Runs a notary document screen: the view model supplies templates, placeholder values, tariffs
 * and the registry, and this page moves document models between the editor, the registry preview
 * and the RTF/DOCX readers and writers. A template load starts a draft, Fill substitutes values in
 * place, and Save lets the view model issue a number and call back twice for DOCX and RTF bytes
 * built from a numbered copy. Selecting a registry row renders a read-only preview; opening copies
 * the stored payload into the editor and switches to the creation tab. The _applyingTariff flag
 * stops the amount box from reacting to text it wrote itself.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using Valneren.App.Rtf;
using Valneren.App.ViewModels;
using Valneren.Core.Documents;
using Valneren.Core.Tariffs;
using Valneren.Editor.Controls;
using Valneren.Editor.Docx;
using Valneren.Editor.Model;
using Valneren.Editor.Placeholders;
using Valneren.Editor.Printing;
using Valneren.Editor.Rtf;

namespace Valneren.App.Views;

/// <summary>
/// «Новый документ» + «Реестр документов». Вкладка «Новый документ» выбирает
/// шаблон деревом и подставляет в него данные. Реестр — список созданных
/// документов с возможностью открыть, распечатать или удалить любой из них.
/// </summary>
public partial class DocumentsPage : UserControl
{
    /// <summary>
    /// Resolved once from the service container and also set as DataContext, so bindings and
    /// handlers act on the same instance.
    /// </summary>
    private readonly DocumentsViewModel _vm;
    /// <summary>
    /// Tracks which layout ToggleEditor_Click last applied; false means the editor column is shown.
    /// </summary>
    private bool _editorHidden;
    /// <summary>
    /// Created on first use and reused by later pop-out clicks.
    /// </summary>
    private EditorPopout? _popout;

    public DocumentsPage()
    {
        InitializeComponent();

        // GetRequiredService throws when DocumentsViewModel is not registered, so the page cannot
        // be built without a view model.
        _vm = App.Host.Services.GetRequiredService<DocumentsViewModel>();
        DataContext = _vm;

        Loaded += (_, _) => _vm.Refresh(); // каждый вход — свежий список шаблонов и актуальные карточки
    }

    // Редактор документа, размещённый внутри EditorPanel.
    private DocumentEditor Editor => DocEditor.Inner;

    // ----------------------------------------------------------- шаблоны --

    /// <summary>
    /// Загружает выбранный шаблон в редактор: плейсхолдеры, заголовки и таблицы
    /// впечатаны как есть и доступны для редактирования.
    /// «Заполнить» подменяет значения без ломки вёрстки.
    /// </summary>
    private void LoadTemplate()
    {
        // Null means no readable template is selected; the editor keeps its current document.
        var bytes = _vm.ReadSelectedTemplateBytes();
        if (bytes is null)
        {
            _vm.Status = "Выберите существующий шаблон.";
            return;
        }

        try
        {
            // The template is parsed before the view model switches to a new draft, so a parse
            // failure, reported by the catch below, leaves the open document and its record as
            // they were.
            var document = RtfReader.Read(bytes);
            _vm.BeginNewDocument();
            DocEditor.Document = document;
            _vm.Status = $"Шаблон загружен, страниц: {Editor.PageCount}. " +
                         "Заполните параметры и нажмите «Заполнить».";
        }
        catch (Exception ex)
        {
            _vm.Status = "Не удалось прочитать шаблон: " + ex.Message;
        }
    }

    /// <summary>
    /// Заполнить: подстановка значений в плейсхолдеры текущего документа без
    /// перестроения вёрстки. Работает и с новым черновиком, и с документом,
    /// открытым из реестра. Подставляются только плейсхолдеры с заполненными
    /// данными; пустые сохраняются для дозаполнения в редакторе.
    /// </summary>
    private void Fill_Click(object sender, RoutedEventArgs e)
    {
        // Without a loaded document Fill does nothing and leaves the status unchanged.
        if (Editor.Document is null) return;

        var values = _vm.BuildValues();
        var filled = 0;
        // The fill runs through Editor.Edit, and the lambda captures the count that
        // ModelFiller.Fill returns.
        Editor.Edit(document => filled = ModelFiller.Fill(document, values));
        // The document is marked dirty even when nothing was substituted.
        _vm.MarkDirty();

        _vm.Status = filled == 0
            ? "Подставлять нечего: в документе нет плейсхолдеров с заполненными данными."
            : $"Подставлено значений: {filled}. Проверьте текст и сохраните.";
    }

    // ------------------------------------------------------ редактирование --

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var document = Editor.Document;
        if (document is null) return;

        // Read before SaveNew, which can change IsIssued; only the first number issue swaps the
        // editor document.
        var wasIssued = _vm.IsIssued;
        // Номер выдаётся при сохранении, в документе редактора его ещё нет:
        // файлы пишутся из копии с номером, а после первой выдачи номера
        // редактор переключается на такую копию, чтобы дальнейшая
        // печать/редактирование работали по ней.
        var result = _vm.SaveNew(
            number => DocxWriter.Write(InsertNumber(number)),
            number => RtfWriter.Write(InsertNumber(number)));
        // For a new draft wasIssued is false, so after a successful save the editor receives a
        // copy with [[РЕЕСТР]] replaced by _vm.Number; on later saves wasIssued is true and the
        // editor model stays.
        if (result.HasValue && !wasIssued)
            Editor.Document = InsertNumber(_vm.Number);

        // Clones the document captured at the start of Save_Click, so each writer and the editor
        // get separate copies and the editor's own model is never stamped in place.
        DocumentModel InsertNumber(string number)
        {
            // «[[РЕЕСТР]]» — номер документа в реестре.
            var copy = document.Clone();
            ModelFiller.Fill(copy, new Dictionary<string, string> { ["[[РЕЕСТР]]"] = number });
            return copy;
        }
    }

    /// <summary>
    /// Any edit in the editor marks the view model dirty.
    /// </summary>
    private void Editor_DocumentEdited(object? sender, EventArgs e) => _vm.MarkDirty();

    private void PopoutEditor_Click(object sender, RoutedEventArgs e)
    {
        // The popout gets the editor and its host, the status property name, Save_Click as its
        // save action and the IsDirty property name.
        _popout ??= new EditorPopout(DocEditor, DocEditorHost, "Редактор документа", nameof(_vm.Status),
            Save_Click, nameof(DocumentsViewModel.IsDirty));
        _popout.Open();
    }

    // --------------------------------------------- тариф из доступных --

    private bool _applyingTariff;

    /// <summary>Ввод суммы — каждое изменение выполняет поиск по тарифному
    /// справочнику. Совпадения показываются всплывающим списком под полем,
    /// выбранный тариф применяется к документу.</summary>
    private void Amount_TextChanged(object sender, TextChangedEventArgs e)
    {
        // ApplyTariff допишет результат в AmountBox.Text — это событие будет
        // ещё раз вызвано; не ищем по собственному ответу.
        if (_applyingTariff || !AmountBox.IsKeyboardFocusWithin) return;
        // Reached only for typing while the box has keyboard focus.
        _vm.SearchTariffs(AmountBox.Text);
        // The popup shows only when there are matches; resetting the selection means Enter applies
        // nothing until an arrow key highlights a row.
        TariffPopup.IsOpen = _vm.TariffMatches.Count > 0;
        TariffList.SelectedIndex = -1;
    }

    private void Amount_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (!TariffPopup.IsOpen) return;
        switch (e.Key)
        {
            case Key.Down:
                // From -1 this selects the first row; at the end it stays put, e.g. with 3 rows
                // index 2 remains 2.
                TariffList.SelectedIndex = Math.Min(TariffList.SelectedIndex + 1, TariffList.Items.Count - 1);
                TariffList.ScrollIntoView(TariffList.SelectedItem);
                e.Handled = true;
                break;
            case Key.Up:
                // Clamped at 0, so Up with nothing highlighted (-1) also selects the first row.
                TariffList.SelectedIndex = Math.Max(TariffList.SelectedIndex - 1, 0);
                TariffList.ScrollIntoView(TariffList.SelectedItem);
                e.Handled = true;
                break;
            // Enter is consumed even with no highlighted row, so it never reaches the text box.
            case Key.Enter:
                if (TariffList.SelectedItem is Tariff highlighted) ApplyTariff(highlighted);
                e.Handled = true;
                break;
            case Key.Escape:
                TariffPopup.IsOpen = false;
                e.Handled = true;
                break;
        }
    }

    private void TariffList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Сообщение приходит не на ListBoxItem, а на его содержимое (TextBlock):
        // тариф берётся из DataContext элемента, по которому кликнули.
        var clicked = (e.OriginalSource as FrameworkElement)?.DataContext
            ?? (e.OriginalSource as FrameworkContentElement)?.DataContext;
        // Clicks on anything whose DataContext is not a Tariff are ignored.
        if (clicked is Tariff tariff) ApplyTariff(tariff);
    }

    private void ApplyTariff(Tariff tariff)
    {
        // The flag covers the view model's update of the amount text, so the TextChanged it raises
        // returns early; finally clears it even if ApplyTariff throws.
        _applyingTariff = true;
        try { _vm.ApplyTariff(tariff); }
        finally { _applyingTariff = false; }
        TariffPopup.IsOpen = false;
        // Moves the caret after the newly written amount so typing continues at the end.
        AmountBox.CaretIndex = AmountBox.Text.Length;
    }

    /// <summary>Уход с поля ввода: схлопываем всплывающее окно и приводим
    /// введённую сумму к нормальному виду.</summary>
    private void Amount_LostFocus(object sender, RoutedEventArgs e)
    {
        TariffPopup.IsOpen = false;
        // Runs on every focus loss, including after a tariff was applied.
        _vm.NormalizeAmount();
    }

    private void InsertField_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag string is inserted into the editor; buttons with an empty or non-string
        // Tag do nothing.
        if (sender is FrameworkElement { Tag: string field } && !string.IsNullOrEmpty(field))
            Editor.InsertText(field);
    }

    private void DocsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Реестр — только просмотр выбранного документа.
        var document = _vm.SelectedDocument?.Source;
        // The preview prefers the DOCX payload and falls back to RTF; with neither the viewer is
        // cleared.
        RegistryViewer.Document = (document?.DocxPayload is { Length: > 0 } docx ? DocxReader.Read(docx)
                                  : document?.RtfPayload is { Length: > 0 } rtf ? RtfReader.Read(rtf)
                                  : null);
    }

    /// <summary>
    /// Двойной клик по строке реестра: ждём, пока отработает обычное выделение
    /// строки и обновление просмотра, и только потом открываем документ для
    /// редактирования.
    /// </summary>
    private void DocsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Marked handled so the double click goes no further; the open is queued at Input priority
        // so it runs after the selection change and preview update.
        e.Handled = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Input,
            new Action(OpenSelectedDocument));
    }

    private void OpenDocument_Click(object sender, RoutedEventArgs e) => OpenSelectedDocument();

    private void PrintDocument_Click(object sender, RoutedEventArgs e)
    {
        var row = _vm.SelectedDocument;
        // The paginator comes from the registry viewer, so printing reproduces the preview; it
        // stays null when no row is selected.
        DocumentPaginator? paginator = row is null ? null : RegistryViewer.CreatePrintPaginator();
        if (paginator is null)
        {
            AppDialog.Show("Выберите документ в реестре.", "Печать");
            return;
        }

        var dialog = new PrintDialog();
        if (dialog.ShowDialog() != true) return;
        // row is not null here, because paginator is null whenever row is.
        PrintHelper.Print(dialog, paginator, "Документ № " + row!.Number);
    }

    private void DeleteDocument_Click(object sender, RoutedEventArgs e)
    {
        var row = _vm.SelectedDocument;
        if (row is null)
        {
            AppDialog.Show("Выберите документ в реестре.", "Удаление");
            return;
        }

        // No is the default button, and any answer other than Yes cancels the deletion.
        if (AppDialog.Show($"Удалить документ № {row.Number} от {row.DocDate}?\n" +
                "Это действие нельзя отменить.",
                "Удаление документа", MessageBoxButton.YesNo, MessageBoxImage.Warning,
                MessageBoxResult.No) != MessageBoxResult.Yes) return;

        // Снять документ с просмотра до удаления, иначе вью держит ссылку на старый payload.
        RegistryViewer.Document = null;
        // DeleteSelected returns the message that is shown to the user.
        AppDialog.Show(_vm.DeleteSelected(), "Удаление документа");
    }

    private void OpenSelectedDocument()
    {
        var document = _vm.SelectedDocument?.Source;
        if (document is null) { _vm.Status = "Выберите документ в реестре."; return; }

        try
        {
            // Editing prefers the RTF payload and falls back to DOCX, the opposite order to the
            // registry preview.
            var model = document.RtfPayload is { Length: > 0 } rtf ? RtfReader.Read(rtf)
                      : document.DocxPayload is { Length: > 0 } docx ? DocxReader.Read(docx)
                      : null;
            if (model is null) { _vm.Status = "У документа нет сохранённого текста."; return; }

            // The editor gets the model before the view model is told which registry document is
            // open; a read failure above leaves both unchanged.
            DocEditor.Document = model;
            _vm.OpenForEdit(document);
            Tabs.SelectedItem = CreateTab;
            Editor.Focus();
        }
        catch (Exception ex)
        {
            _vm.Status = "Не удалось открыть документ: " + ex.Message;
        }
    }

    // ---------------------------------------------------------- вёрстка --

    /// <summary>
    /// Убирает/возвращает правую колонку редактора, чтобы в области шаблонов
    /// было больше места — при работе с выбором шаблона редактор не нужен.
    /// </summary>
    private void ToggleEditor_Click(object sender, RoutedEventArgs e)
    {
        // Hiding collapses the card and zeroes the splitter and editor columns; showing restores a
        // fixed 460 px left column and 6 px splitter, so a width set by dragging is not kept.
        _editorHidden = !_editorHidden;
        if (_editorHidden)
        {
            EditorCard.Visibility = Visibility.Collapsed;
            SplitCol.Width = new GridLength(0);
            EditorCol.Width = new GridLength(0);
            LeftCol.Width = new GridLength(1, GridUnitType.Star);
            ToggleEditorButton.Content = "Показать редактор";
        }
        else
        {
            LeftCol.Width = new GridLength(460);
            SplitCol.Width = new GridLength(6);
            EditorCol.Width = new GridLength(1, GridUnitType.Star);
            EditorCard.Visibility = Visibility.Visible;
            ToggleEditorButton.Content = "Скрыть редактор";
        }
    }

    /// <summary>Дерево шаблонов: выбор шаблона (листья) и раскрытие папок.</summary>
    private void TemplateTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Folder nodes have no Template, so clicking them keeps the previously selected template.
        if (e.NewValue is TemplateNode { Template: { } template })
            _vm.SelectedTemplate = template;
    }

    /// <summary>Двойной щелчок по шаблону — сразу загрузить его в редактор.</summary>
    private void TemplateTree_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-clicking a folder only expands or collapses it and loads nothing.
        if (TemplateTree.SelectedItem is TemplateNode { Template: not null })
            LoadTemplate();
    }

    /// <summary>Папки дерева раскрываются/сворачиваются без прокрутки к заголовку папки.</summary>
    private void TreeViewItem_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e) => e.Handled = true;
}
