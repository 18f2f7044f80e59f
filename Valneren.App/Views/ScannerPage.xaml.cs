/*
 * Scanner page. The «Сканирование» tab is bound to ScannerViewModel, taken from the service
 * container; only the folder browse lives here, because the view model has no command for it. The
 * «Сжатие PDF» tab has no view model: its handlers pick a PDF, read the size limit in megabytes,
 * run PdfCompressor.CompressAsync with progress shown in the status line and a cancel button, show
 * the result's message, and record every result in PdfHistory, whose entries are listed below; a
 * double click on an entry opens the compressed copy.
 */
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using Valneren.App.PdfTools;
using Valneren.App.ViewModels;

namespace Valneren.App.Views;

public partial class ScannerPage : UserControl
{
    private readonly ScannerViewModel _vm;

    /// <summary>Отмена идущего сжатия; null, когда сжатие не идёт.</summary>
    private CancellationTokenSource? _compressCancel;

    public ScannerPage()
    {
        InitializeComponent();

        _vm = App.Host.Services.GetRequiredService<ScannerViewModel>();
        DataContext = _vm;

        PdfHistoryList.ItemsSource = PdfHistory.Load();
    }

    /// <summary>«Обзор…»: выбор папки сохранения сканов.</summary>
    private void BrowseFolder_Click(object sender, RoutedEventArgs e)
    {
        var picked = AppFolderPicker.Pick("Папка для сохранения сканов", _vm.Folder);
        if (picked is not null)
        {
            _vm.Folder = picked;
        }
    }

    // ----------------------------------------------------------- сжатие PDF --

    private void ChoosePdf_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "PDF для сжатия",
            Filter = "Документы PDF (*.pdf)|*.pdf",
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
        {
            PdfPathBox.Text = dialog.FileName;
        }
    }

    private async void Compress_Click(object sender, RoutedEventArgs e)
    {
        var path = PdfPathBox.Text.Trim();
        if (!File.Exists(path))
        {
            CompressStatus.Text = "Выберите существующий PDF-файл.";
            return;
        }
        // The limit is typed in megabytes; both «2,5» and «2.5» are accepted.
        if (!double.TryParse(TargetBox.Text.Trim().Replace(',', '.'), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var megabytes) || megabytes <= 0)
        {
            CompressStatus.Text = "Укажите размер в мегабайтах, например 5 или 2,5.";
            return;
        }

        var targetBytes = (long)(megabytes * 1024 * 1024);
        _compressCancel = new CancellationTokenSource();
        CompressButton.IsEnabled = false;
        CancelCompressButton.IsEnabled = true;
        CompressProgress.Visibility = Visibility.Visible;
        CompressStatus.Text = "Сжатие…";
        // Progress<T> made on the UI thread posts each report back to it.
        var progress = new Progress<string>(text => CompressStatus.Text = text);
        try
        {
            var result = await PdfCompressor.CompressAsync(path, targetBytes, GrayBox.IsChecked == true,
                progress, _compressCancel.Token);
            var sizes = result.OutputPath is null
                ? ScannerViewModel.FormatSize(result.OriginalBytes)
                : $"{ScannerViewModel.FormatSize(result.OriginalBytes)} → {ScannerViewModel.FormatSize(result.ResultBytes)}";
            CompressStatus.Text = result.OutputPath is null
                ? result.Message
                : $"{result.Message} {sizes}. Файл: {result.OutputPath}";
            PdfHistory.Add(new PdfHistoryEntry(DateTime.Now, Path.GetFileName(path), result.Message, sizes, result.OutputPath));
            PdfHistoryList.ItemsSource = PdfHistory.Load();
        }
        catch (OperationCanceledException)
        {
            CompressStatus.Text = "Сжатие отменено. Файл не изменён.";
        }
        catch (Exception ex)
        {
            CompressStatus.Text = "Не удалось сжать PDF: " + ex.Message;
        }
        finally
        {
            _compressCancel.Dispose();
            _compressCancel = null;
            CompressButton.IsEnabled = true;
            CancelCompressButton.IsEnabled = false;
            CompressProgress.Visibility = Visibility.Collapsed;
        }
    }

    private void CancelCompress_Click(object sender, RoutedEventArgs e) => _compressCancel?.Cancel();

    private void ClearPdfHistory_Click(object sender, RoutedEventArgs e)
    {
        PdfHistory.Clear();
        PdfHistoryList.ItemsSource = PdfHistory.Load();
    }

    /// <summary>Двойной щелчок по строке журнала открывает сжатую копию программой по умолчанию.</summary>
    private void PdfHistoryList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (PdfHistoryList.SelectedItem is not PdfHistoryEntry entry)
        {
            return;
        }
        if (entry.OutputPath is null || !File.Exists(entry.OutputPath))
        {
            CompressStatus.Text = entry.OutputPath is null
                ? "Для этой записи сжатый файл не создавался."
                : "Файл не найден (удалён или перемещён): " + entry.OutputPath;
            return;
        }
        try
        {
            Process.Start(new ProcessStartInfo(entry.OutputPath) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            CompressStatus.Text = "Не удалось открыть файл: " + ex.Message;
        }
    }
}
