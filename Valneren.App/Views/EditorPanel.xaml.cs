/*
 * Toolbar and margin panel around a DocumentEditor. Buttons and combo boxes become format
 * transforms passed to the editor, and the editor's SelectionChanged event refills the controls
 * from the format at the caret. Margins are shown and typed in centimetres, but the section stores
 * them in twips. Editor edits and margin changes are both re-raised as this panel's
 * DocumentEdited.
 */
using System.Windows;
using System.Windows.Controls;
using Valneren.Editor.Controls;
using Valneren.Editor.Model;
using Valneren.Editor.Printing;

namespace Valneren.App.Views;

public partial class EditorPanel : UserControl
{
	private static readonly string[] FontFamilies = ["Times New Roman", "Arial", "Calibri", "Courier New", "Tahoma", "Verdana"];
	private static readonly double[] FontSizes = [8, 9, 10, 11, 12, 14, 16, 18, 20, 24, 28, 36, 48];

	/// <summary>
	/// True while code writes into the controls, so Font_Changed and Margin_Changed ignore those
	/// writes; without it, filling one margin box would apply the three boxes not yet refilled and
	/// raise DocumentEdited with no user edit.
	/// </summary>
	private bool _toolbarUpdating;

	public event EventHandler? DocumentEdited;
	// Доступ к ядру (DocumentEditor) для полного функционала.
	public DocumentEditor Inner => Editor;
	public EditorPanel()
	{
		InitializeComponent();
		FontFamilyCombo.ItemsSource = FontFamilies;
		FontSizeCombo.ItemsSource = FontSizes;

		Editor.SelectionChanged += (_, _) => UpdateToolbar();
		Editor.DocumentEdited += (_, _) => DocumentEdited?.Invoke(this, EventArgs.Empty);
		Editor.Document = new DocumentModel();
		ShowPageMargins();
	}
	// Привязка контролов к модели документа
	public DocumentModel? Document
	{
		get => Editor.Document;
		set
		{
			Editor.Document = value;
			ShowPageMargins();
			UpdateToolbar();
		}
	}
	private void Print_Click(object sender, RoutedEventArgs e)
	{
		// A null paginator or a cancelled print dialog ends here, before anything is sent to
		// print.
		var paginator = Editor.CreatePrintPaginator();
		if (paginator is null) { return; }

		var dialog = new PrintDialog();
		if (dialog.ShowDialog() != true) { return; }

		PrintHelper.Print(dialog, paginator, "Нотариальный документ");
	}
	// Синхронизация панели инструментов с форматированием в позиции ввода.
	private void UpdateToolbar()
	{
		ShowPageMargins();
		UndoButton.IsEnabled = Editor.CanUndo;
		RedoButton.IsEnabled = Editor.CanRedo;

		_toolbarUpdating = true;
		try
		{
			var cf = Editor.CurrentCharFormat;
			BoldButton.IsChecked = cf.Bold;
			ItalicButton.IsChecked = cf.Italic;
			UnderlineButton.IsChecked = cf.Underline;
			// A font or size outside the fixed lists leaves the combo empty instead of showing a
			// wrong entry: 13 pt is not in FontSizes, so SelectedItem becomes null, and the exact
			// double comparison clears it for 11.5 too.
			FontFamilyCombo.SelectedItem = FontFamilies.Contains(cf.FontFamily) ? cf.FontFamily : null;
			FontSizeCombo.SelectedItem = FontSizes.Contains(cf.SizePt) ? cf.SizePt : null;

			var alignment = Editor.CurrentParagraphFormat.Alignment;
			AlignLeftButton.IsChecked = alignment == ParagraphAlignment.Left;
			AlignCenterButton.IsChecked = alignment == ParagraphAlignment.Center;
			AlignRightButton.IsChecked = alignment == ParagraphAlignment.Right;
			AlignJustifyButton.IsChecked = alignment == ParagraphAlignment.Justify;
		}
		finally { _toolbarUpdating = false; }
	}
	private void ShowPageMargins()
	{
		_toolbarUpdating = true;
		try
		{
			var section = Editor.Section;
			ShowMargin(MarginLeft,   section.MarginLeftTwips);
			ShowMargin(MarginRight,  section.MarginRightTwips);
			ShowMargin(MarginTop,    section.MarginTopTwips);
			ShowMargin(MarginBottom, section.MarginBottomTwips);
		}
		finally { _toolbarUpdating = false; }
	}
	// A box that already holds this margin keeps its text, so a refresh while typing "2," leaves it be.
	private static void ShowMargin(TextBox box, int twips) { if (Twips.FromCm(CmValue(box.Text)) != twips) { box.Text = CmText(twips); } }
	/// <summary>
	/// Each transform copies the format it receives with one flag inverted; 'with' keeps every
	/// other field.
	/// </summary>
	private void Bold_Click(object sender, RoutedEventArgs e) => Editor.ApplyCharFormat(f => f with { Bold = !f.Bold });
	private void Italic_Click(object sender, RoutedEventArgs e) => Editor.ApplyCharFormat(f => f with { Italic = !f.Italic });
	private void Underline_Click(object sender, RoutedEventArgs e) => Editor.ApplyCharFormat(f => f with { Underline = !f.Underline });
	private void Font_Changed(object sender, SelectionChangedEventArgs e)
	{
		if (_toolbarUpdating) { return; }
		if (sender == FontFamilyCombo && FontFamilyCombo.SelectedItem is string family)
		{
			Editor.ApplyCharFormat(f => f with { FontFamily = family });
		}
		else if (sender == FontSizeCombo && FontSizeCombo.SelectedItem is double size)
		{
			Editor.ApplyCharFormat(f => f with { SizePt = size });
		}
	}
	private void Align_Click(object sender, RoutedEventArgs e)
	{
		// The Tag must name a ParagraphAlignment member, such as "Center"; a missing or unknown
		// tag does nothing.
		if (sender is not FrameworkElement { Tag: string tag }) { return; }
		if (!Enum.TryParse<ParagraphAlignment>(tag, out var alignment)) { return; }

		Editor.ApplyParagraphFormat(f => f with { Alignment = alignment });
		// Refreshing at once keeps exactly one alignment button checked, even if the click toggled
		// the current one off.
		UpdateToolbar();
	}
	private void Undo_Click(object sender, RoutedEventArgs e) => Editor.Undo();
	private void Redo_Click(object sender, RoutedEventArgs e) => Editor.Redo();
	private void TwoColumns_Click(object sender, RoutedEventArgs e)
	{
		if (!Editor.InsertTwoColumns())
		{
			AppDialog.Show("Два столбца вставляются в основной текст, но не внутрь таблицы.",
				"Smart Notary", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None);
		}
	}
	private void MarginStep_Click(object sender, RoutedEventArgs e)
	{
		// Tag format is "BoxName:delta", such as "MarginLeft:0.5"; an unrecognised name falls
		// through to MarginBottom, and a tag without a numeric second part throws.
		if (sender is not FrameworkElement { Tag: string tag }) { return; }

		var parts = tag.Split(':');
		var box = parts[0] switch
		{
			"MarginLeft"   => MarginLeft,
			"MarginRight"  => MarginRight,
			"MarginTop"    => MarginTop,
			_              => MarginBottom,
		};
		var delta = double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture);
		// The result is rounded to two decimals and clamped at zero: 2.5 with +0.25 gives 2.75,
		// and 0.1 with -0.5 gives 0. Writing Text raises Margin_Changed, which applies the new
		// margin.
		var value = Math.Max(0, Math.Round(CmValue(box.Text) + delta, 2));
		box.Text = value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
	}
	private void Margin_Changed(object sender, TextChangedEventArgs e)
	{
		// All four boxes are re-read on every change, so the margins are always written together,
		// and a half-typed or invalid entry counts as 0 cm.
		if (_toolbarUpdating || Editor.Document is null) { return; }
		DocumentEdited?.Invoke(this, EventArgs.Empty);
		Editor.ApplySectionFormat(s => s with
		{
			MarginLeftTwips   = Twips.FromCm(CmValue(MarginLeft.Text)),
			MarginRightTwips  = Twips.FromCm(CmValue(MarginRight.Text)),
			MarginTopTwips    = Twips.FromCm(CmValue(MarginTop.Text)),
			MarginBottomTwips = Twips.FromCm(CmValue(MarginBottom.Text)),
		});
	}
	// Фокус на поле выделяет всё его содержимое, чтобы ввод
	// заменял значение, а не дописывался к нему.
	private void MarginBox_GotKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
	{
		if (sender is TextBox box) { box.SelectAll(); }
	}
	private static string CmText(int twips) => Twips.ToCm(twips).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
	/// <summary>
	/// A comma is turned into a dot, so "2,5" parses as 2.5; empty, unparsable or negative text
	/// yields 0.
	/// </summary>
	private static double CmValue(string text)
		=> double.TryParse((text ?? string.Empty).Trim().Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var v) && v >= 0 ? v : 0;
}
