/*
 * Attached properties that turn a DatePicker into a field for typed dates. Setting Enabled hooks
 * Loaded and CalendarOpened. On Loaded, the template's text box gets TextChanged and
 * GotKeyboardFocus handlers, and its Tag holds the last known text length so each change can be
 * classed as typing or deleting. Format rebuilds the text from its digits with dots, and
 * CalendarOpened switches the popup calendar to StartView.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace Valneren.App.Controls;

/// <summary>
/// Приклеивает к DatePicker ввод с клавиатуры и открытие календаря на нужном экране.
/// </summary>
public static class DateInput
{
    /// <summary>Включить на DatePicker: сам добавляет точки, выделяет поле при входе, открывает календарь на экране StartView.</summary>
    public static readonly DependencyProperty EnabledProperty = DependencyProperty.RegisterAttached(
        "Enabled", typeof(bool), typeof(DateInput), new PropertyMetadata(false, OnEnabledChanged));

    /// <summary>На каком экране календарь открывается первым (Year — сразу выбрать, в каком году).</summary>
    public static readonly DependencyProperty StartViewProperty = DependencyProperty.RegisterAttached(
        "StartView", typeof(CalendarMode), typeof(DateInput), new PropertyMetadata(CalendarMode.Month));

    public static bool GetEnabled(DependencyObject d) => (bool)d.GetValue(EnabledProperty);

    public static void SetEnabled(DependencyObject d, bool value) => d.SetValue(EnabledProperty, value);

    public static CalendarMode GetStartView(DependencyObject d) => (CalendarMode)d.GetValue(StartViewProperty);

    public static void SetStartView(DependencyObject d, CalendarMode value) => d.SetValue(StartViewProperty, value);

    private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not DatePicker picker)
        {
            return;
        }

        // Handlers are always removed first, so toggling Enabled on and off never leaves duplicate
        // subscriptions.
        picker.Loaded -= OnLoaded;
        picker.CalendarOpened -= OnCalendarOpened;

        if (e.NewValue is true)
        {
            picker.Loaded += OnLoaded;
            picker.CalendarOpened += OnCalendarOpened;
        }
    }

    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        var picker = (DatePicker)sender;

        // Визуальное дерево поля ввода создаётся шаблоном — без этого FindName не найдёт часть по имени.
        picker.ApplyTemplate();
        // Without a text part in the template there is nothing to format, so the picker keeps its
        // default behaviour.
        if (picker.Template.FindName("PART_TextBox", picker) is not TextBox box)
        {
            return;
        }

        // Loaded can fire more than once, for example after the picker is removed and added again,
        // so removing before adding keeps exactly one handler.
        box.TextChanged -= OnTextChanged;
        box.GotKeyboardFocus -= OnGotKeyboardFocus;
        box.TextChanged += OnTextChanged;
        box.GotKeyboardFocus += OnGotKeyboardFocus;

        // Длина до первой правки: к ней же сверяется, удалял человек символ или дописывал.
        box.Tag = box.Text.Length;
    }

    // Вход в поле с клавиатуры: всё выделяется, и новый ввод заменяет прежнюю дату.
    private static void OnGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Отложенно: выделение внутри GotKeyboardFocus сбрасывает сама обработка ввода.
        var box = (TextBox)sender;
        box.Dispatcher.BeginInvoke(box.SelectAll, DispatcherPriority.Input);
    }

    /// <summary>Точки появляются сами, вводить их не нужно.</summary>
    private static void OnTextChanged(object sender, TextChangedEventArgs e)
    {
        var box = (TextBox)sender;
        // The previous length is read and replaced before any early return, so the next change
        // always compares against the current text.
        int previous = box.Tag is int length ? length : 0;
        box.Tag = box.Text.Length;

        // Форматируем только при вводе в конце строки: середину поля не трогаем.
        if (box.CaretIndex != box.Text.Length)
        {
            return;
        }

        // Growth in length means typing and shrinkage means deleting, and Format uses this to
        // decide whether to add a trailing dot.
        bool growing = box.Text.Length > previous;
        string formatted = Format(box.Text, growing);
        if (formatted == box.Text)
        {
            return;
        }

        box.Text = formatted;
        // Assigning Text re-enters this handler, so the stored length is set again afterwards to
        // match the final formatted text.
        box.Tag = formatted.Length;
        box.CaretIndex = formatted.Length;
    }

    /// <summary>
    /// Дата как есть: только цифры, не больше восьми.
    /// Точки ставятся перед 3-й и 5-й цифрой.
    /// </summary>
    internal static string Format(string text, bool growing)
    {
        // Non-digits are dropped and only eight digits are kept. Typing "1203" gives "12.03", and
        // because the text grew, a trailing dot makes it "12.03.". Deleting that dot gives "12.03"
        // with growing false, which Format returns unchanged.
        string digits = new(text.Where(char.IsDigit).Take(8).ToArray());
        if (digits.Length == 0)
        {
            // Empty text stays empty, and text with no digits, such as ".", is cleared.
            return text.Length == 0 ? text : string.Empty;
        }

        var sb = new StringBuilder();
        for (int i = 0; i < digits.Length; i++)
        {
            if (i == 2 || i == 4)
            {
                sb.Append('.');
            }

            sb.Append(digits[i]);
        }

        // Ввели ДД или ДД.ММ — следом сразу ставится точка.
        // На удалении этого нет, иначе точку потом не стереть.
        if (growing && digits.Length is 2 or 4)
        {
            sb.Append('.');
        }

        return sb.ToString();
    }

    /// <summary>Календарь открывается на нужном экране: чаще всего в нём выбирают год рождения или даты назад.</summary>
    private static void OnCalendarOpened(object sender, RoutedEventArgs e)
    {
        var picker = (DatePicker)sender;
        var view = GetStartView(picker);
        if (view == CalendarMode.Month)
        {
            // Month — значение по умолчанию: контрол показывает обычный календарь.
            return;
        }

        // Календарь берётся из всплывающего окна шаблона, и режим ставится ему напрямую.
        if (picker.Template.FindName("PART_Popup", picker) is Popup popup &&
            popup.Child is Calendar calendar)
        {
            // Switching the mode directly on the popup's Calendar makes it open on the year or
            // decade screen instead of the month.
            calendar.DisplayMode = view;
        }
    }
}
