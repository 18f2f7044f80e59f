/*
 * A spin field for a plain number or an HH:MM time. Up/Down buttons, the arrow keys,
 * PageUp/PageDown and the mouse wheel (when focused) all go through Spin, which sets Text. The
 * inner box is bound to Text, so it shows the new value. While typing a time, TextChanged inserts
 * the colon, and losing focus normalises the value into range. _previousLength records the last
 * text length so typing can be told apart from deleting.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Valneren.App.Controls;

/// <summary>
/// Kind selects the branch taken by Spin, Box_TextChanged and Box_LostKeyboardFocus.
/// </summary>
public enum SpinKind
{
    /// <summary>Простое число в диапазоне Min..Max.</summary>
    Number,

    /// <summary>Время ЧЧ:ММ; шаг Step — в минутах.</summary>
    Time
}

/// <summary>
/// Поле с кнопками вверх/вниз и колесом для числа или времени (ЧЧ:ММ).
/// </summary>
public partial class SpinBox
{
    /// <summary>
    /// The inner box's text length after the last change, used to tell typing from deleting.
    /// </summary>
    private int _previousLength;

    /// <summary>Текст в принятом формате: число или ЧЧ:ММ.</summary>
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
        nameof(Text), typeof(string), typeof(SpinBox),
        new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        nameof(Kind), typeof(SpinKind), typeof(SpinBox), new PropertyMetadata(SpinKind.Number));

    public static readonly DependencyProperty StepProperty = DependencyProperty.Register(
        nameof(Step), typeof(int), typeof(SpinBox), new PropertyMetadata(1));

    public static readonly DependencyProperty MinProperty = DependencyProperty.Register(
        nameof(Min), typeof(int), typeof(SpinBox), new PropertyMetadata(0));

    public static readonly DependencyProperty MaxProperty = DependencyProperty.Register(
        nameof(Max), typeof(int), typeof(SpinBox), new PropertyMetadata(int.MaxValue));

    public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }

    public SpinKind Kind { get => (SpinKind)GetValue(KindProperty); set => SetValue(KindProperty, value); }

    public int Step { get => (int)GetValue(StepProperty); set => SetValue(StepProperty, value); }

    public int Min { get => (int)GetValue(MinProperty); set => SetValue(MinProperty, value); }

    public int Max { get => (int)GetValue(MaxProperty); set => SetValue(MaxProperty, value); }

    public SpinBox() => InitializeComponent();

    // Кнопки меняют значение на один шаг; фокус после этого возвращается в поле.
    private void Up_Click(object sender, RoutedEventArgs e) => Spin(1, big: false);

    private void Down_Click(object sender, RoutedEventArgs e) => Spin(-1, big: false);

    private void Box_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        var (direction, big) = e.Key switch
        {
            Key.Up => (1, false),
            Key.Down => (-1, false),
            Key.PageUp => (1, true),
            Key.PageDown => (-1, true),
            _ => (0, false)
        };

        if (direction == 0)
        {
            return;
        }

        Spin(direction, big);
        e.Handled = true;
    }

    private void Box_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // The wheel spins only while the box has focus, so scrolling past an unfocused field
        // leaves its value unchanged.
        if (!Box.IsKeyboardFocusWithin || e.Delta == 0)
        {
            return;
        }

        Spin(e.Delta > 0 ? 1 : -1, big: false);
        e.Handled = true;
    }

    private void Spin(int direction, bool big)
    {
        if (Kind == SpinKind.Time)
        {
            // Text that isn't a valid HH:MM starts the spin from 540 minutes, shown as 09:00. A
            // big step is always 60 minutes, whatever Step is.
            int total = ParseMinutes(Text) ?? 9 * 60;
            total += direction * (big ? 60 : Math.Max(1, Step));
            // The total wraps around the day: 23:50 plus a 15-minute step gives 1445, which
            // becomes 5, shown as 00:05. 00:10 minus 15 gives -5, and (-5 % 1440 + 1440) % 1440 =
            // 1435, shown as 23:55.
            total = ((total % 1440) + 1440) % 1440; // колесо за полночью заходит с другого конца
            Text = FormatTime(total);
        }
        else
        {
            int current = int.TryParse(Text, out var n) ? n : Min;
            // Unparseable text starts from Min. A Step below 1 counts as 1, and a big step is five
            // steps. The result is clamped to Min..Max.
            current += direction * Math.Max(1, Step) * (big ? 5 : 1);
            Text = Math.Clamp(current, Min, Max).ToString();
        }

        // The buttons can't take focus, so focus is returned to the box and its text is selected,
        // ready to be overwritten.
        Box.CaretIndex = Box.Text.Length;
        Box.Focus();
        Box.SelectAll();
    }

    // Вход с клавиатуры — выделяем всё, чтобы новое значение заменило старое.
    private void Box_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Отложенно: выделение внутри GotKeyboardFocus сбрасывает сама обработка ввода.
        Box.Dispatcher.BeginInvoke(Box.SelectAll, System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>Время набирается как есть: после 2 цифр появляется «:».</summary>
    private void Box_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The length is recorded before the early return, so the next comparison is correct even
        // for Number fields or edits in the middle of the text.
        bool growing = Box.Text.Length > _previousLength;
        _previousLength = Box.Text.Length;

        // Форматируем только в конце строки: при правке в середине курсор и без того на месте.
        if (Kind != SpinKind.Time || Box.CaretIndex != Box.Text.Length)
        {
            return;
        }

        string digits = new(Box.Text.Where(char.IsDigit).Take(4).ToArray());
        // Only four digits are kept: "093" becomes "09:3". Exactly two typed digits get a trailing
        // colon ("09:"), but when the colon is deleted, "09" is left as it is.
        string formatted = digits.Length > 2 ? $"{digits[..2]}:{digits[2..]}" : digits + (growing && digits.Length == 2 ? ":" : string.Empty);

        if (formatted == Box.Text)
        {
            return;
        }

        Box.Text = formatted;
        _previousLength = formatted.Length;
        Box.CaretIndex = formatted.Length;
    }

    /// <summary>Ввод завершён — нормализуем: 09:3 → 09:30, 8 → 08:00, пусто не трогаем.</summary>
    private void Box_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (Kind == SpinKind.Time)
        {
            string digits = new(Box.Text.Where(char.IsDigit).Take(4).ToArray());
            if (digits.Length == 0)
            {
                return;
            }

            // One or two digits are hours only ("8" becomes 08:00). Otherwise the first two digits
            // are hours and the rest, padded right with zeros, are minutes ("093" becomes 09:30).
            // Hours above 23 and minutes above 59 are capped, so "2599" becomes 23:59.
            int hours = digits.Length <= 2 ? int.Parse(digits) : int.Parse(digits[..2]);
            int minutes = digits.Length > 2 ? int.Parse(digits[2..].PadRight(2, '0')) : 0;
            Text = FormatTime(Math.Min(hours, 23) * 60 + Math.Min(minutes, 59));
        }
        else if (int.TryParse(Text, out var n))
        {
            // Unparseable number text is left as typed, and only a parsed value is clamped.
            Text = Math.Clamp(n, Min, Max).ToString();
        }
    }

    private static int? ParseMinutes(string text)
    {
        var parts = text.Split(':');
        // The text must have exactly one colon with an integer on each side, each part clamped to
        // its range. "9:5" gives 545, while "930" and "" give null.
        return parts.Length == 2 && int.TryParse(parts[0], out int h) && int.TryParse(parts[1], out int m)
            ? Math.Clamp(h, 0, 23) * 60 + Math.Clamp(m, 0, 59)
            : null;
    }

    /// <summary>
    /// Expects 0..1439 minutes and pads both parts to two digits, so 545 prints as "09:05".
    /// </summary>
    private static string FormatTime(int minutes) => $"{minutes / 60:00}:{minutes % 60:00}";
}
