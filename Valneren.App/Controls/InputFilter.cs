/*
 * Restricts a UIElement to the characters listed in AllowedChars. A non-empty value attaches
 * typing handlers (text and the space key) and a paste handler, and null or empty detaches them.
 * Typed text with any unlisted character is rejected whole, while pasted text is cut down to its
 * allowed characters.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Valneren.App.Controls;

/// <summary>
/// Белый список символов для текстового поля: лишние не попадают в строку.
/// </summary>
public static class InputFilter
{
    /// <summary>Какие символы поле принимает. Пустая строка или отсутствие — без фильтра.</summary>
    public static readonly DependencyProperty AllowedCharsProperty = DependencyProperty.RegisterAttached(
        "AllowedChars", typeof(string), typeof(InputFilter), new PropertyMetadata(null, OnAllowedCharsChanged));

    public static string GetAllowedChars(DependencyObject element) => (string)element.GetValue(AllowedCharsProperty);

    public static void SetAllowedChars(DependencyObject element, string value) => element.SetValue(AllowedCharsProperty, value);

    private static void OnAllowedCharsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not UIElement element)
        {
            return;
        }

        element.PreviewTextInput -= OnPreviewTextInput;
        element.PreviewKeyDown -= OnPreviewKeyDown;
        DataObject.RemovePastingHandler(element, OnPasting);

        // An empty string counts as no filter, so the handlers stay detached.
        if (e.NewValue is string allowed && allowed.Length > 0)
        {
            element.PreviewTextInput += OnPreviewTextInput;
            element.PreviewKeyDown += OnPreviewKeyDown;
            DataObject.AddPastingHandler(element, OnPasting);
        }
    }

    private static bool Allowed(DependencyObject element, string text)
    {
        var allowed = GetAllowedChars(element) ?? string.Empty;
        // Every character of the composed text must appear in the allowed string. Empty text
        // passes because All is true for an empty sequence.
        return text.All(c => allowed.Contains(c));
    }

    private static void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (sender is DependencyObject element && !Allowed(element, e.Text))
        {
            e.Handled = true;
        }
    }

    // A TextBox raises no PreviewTextInput for the space key, so a space is checked on the key.
    private static void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Space && sender is DependencyObject element && !Allowed(element, " "))
        {
            e.Handled = true;
        }
    }

    private static void OnPasting(object sender, DataObjectPastingEventArgs e)
    {
        if (sender is not DependencyObject element)
        {
            return;
        }

        // A paste without Unicode text, such as an image, is cancelled outright.
        if (e.DataObject.GetData(DataFormats.UnicodeText) is not string text)
        {
            e.CancelCommand();
            return;
        }

        var allowed = GetAllowedChars(element) ?? string.Empty;
        var filtered = new string(text.Where(c => allowed.Contains(c)).ToArray());
        if (filtered == text)
        {
            return;
        }

        // The original paste is cancelled and only the filtered text is inserted over the
        // selection. With allowed "0123456789", pasting "12a3" inserts "123", and pasting "abc"
        // inserts nothing.
        e.CancelCommand();
        if (filtered.Length > 0 && e.Source is TextBox box)
        {
            box.SelectedText = filtered;
        }
    }
}
