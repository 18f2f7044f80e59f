/*
 * Builds TextRunProperties from a character format: typeface, size in DIP, frozen brushes and
 * decorations. One instance is cached per format in a static dictionary keyed by CharFormat
 * equality, so every run with an equal format shares a single object. Get is the only way to
 * obtain an instance.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using Valneren.Editor.Model;

namespace Valneren.Editor.Layout;

/// <summary>
/// Свойства фрагмента текста для <see cref="TextFormatter"/>: гарнитура, размер, цвета
/// и оформление. Экземпляры кэшируются по формату знака.
/// </summary>
internal sealed class EditorTextRunProperties : TextRunProperties
{
    private static readonly Dictionary<CharFormat, EditorTextRunProperties> Cache = [];

    private readonly Typeface _typeface;
    private readonly double _size;
    private readonly Brush _foreground;
    private readonly Brush? _background;
    private readonly TextDecorationCollection? _decorations;

    private EditorTextRunProperties(CharFormat format)
    {
        _typeface = new Typeface(new FontFamily(format.FontFamily),
            format.Italic ? FontStyles.Italic : FontStyles.Normal,
            format.Bold ? FontWeights.Bold : FontWeights.Normal,
            FontStretches.Normal);
        // For example, 12 pt becomes 16 DIP.
        _size = LayoutUnits.PointsToDip(format.SizePt);
        // Frozen brushes cannot change afterwards, so the cached instance can be handed out
        // repeatedly.
        _foreground = Frozen(new SolidColorBrush(FromArgb(format.Color)));
        // Without a highlight the background stays null.
        _background = format.Highlight is { } highlight
            ? Frozen(new SolidColorBrush(FromArgb(highlight)))
            : null;

        if (format.Underline || format.Strikethrough)
        {
            var decorations = new TextDecorationCollection();
            if (format.Underline)
                decorations.Add(System.Windows.TextDecorations.Underline[0]);
            if (format.Strikethrough)
                decorations.Add(System.Windows.TextDecorations.Strikethrough[0]);
            // Frozen like the brushes, so the shared instance cannot be modified.
            decorations.Freeze();
            _decorations = decorations;
        }
    }

    /// <summary>Свойства для формата знака; для одинаковых форматов возвращается один экземпляр.</summary>
    public static EditorTextRunProperties Get(CharFormat format)
    {
        // Equal formats return the same object; the first request creates and stores it.
        if (Cache.TryGetValue(format, out EditorTextRunProperties? properties))
            return properties;

        var created = new EditorTextRunProperties(format);
        Cache[format] = created;
        return created;
    }

    /// <summary>
    /// The top byte is alpha, then red, green and blue; 0xFF0000FF is opaque blue.
    /// </summary>
    private static Color FromArgb(uint argb) => Color.FromArgb(
        (byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);

    private static Brush Frozen(SolidColorBrush brush)
    {
        brush.Freeze();
        return brush;
    }

    public override Typeface Typeface => _typeface;

    public override double FontRenderingEmSize => _size;

    /// <summary>
    /// Hinting uses the same size as rendering.
    /// </summary>
    public override double FontHintingEmSize => _size;

    public override TextDecorationCollection? TextDecorations => _decorations;

    public override Brush ForegroundBrush => _foreground;

    public override Brush? BackgroundBrush => _background;

    /// <summary>
    /// The same culture as the one that supplies the decimal tab separator.
    /// </summary>
    public override CultureInfo CultureInfo => CultureInfo.CurrentUICulture;

    public override TextEffectCollection? TextEffects => null;
}
