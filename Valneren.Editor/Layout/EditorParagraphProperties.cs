/*
 * Adapts a paragraph format to TextParagraphProperties for the TextFormatter. The layout engine
 * creates one instance per formatted line, because the first-line flag switches the indent. Tab
 * stops are converted once in the constructor, and the default run properties come from the shared
 * cache of EditorTextRunProperties.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media.TextFormatting;
using Valneren.Editor.Model;

namespace Valneren.Editor.Layout;

/// <summary>
/// Свойства абзаца для <see cref="TextFormatter"/>: выравнивание, отступ первой строки
/// и позиции табуляции. Значения переводятся в DIP.
/// </summary>
internal sealed class EditorParagraphProperties : TextParagraphProperties
{
    private readonly ParagraphFormat _format;
    private readonly TextRunProperties _defaultRun;
    private readonly bool _firstLine;
    private readonly IList<TextTabProperties>? _tabs;

    public EditorParagraphProperties(ParagraphFormat format, CharFormat defaultChar, bool firstLine)
    {
        _format = format;
        // This is the cached instance shared by all runs with the same character format.
        _defaultRun = EditorTextRunProperties.Get(defaultChar);
        _firstLine = firstLine;
        _tabs = BuildTabs(format);
    }

    private static IList<TextTabProperties>? BuildTabs(ParagraphFormat format)
    {
        // With no stops the formatter uses only DefaultIncrementalTab.
        if (format.TabStops.Count == 0)
            return null;

        // Десятичная табуляция выравнивает по разделителю текущей культуры интерфейса,
        // по умолчанию по запятой.
        string separator = CultureInfo.CurrentUICulture.NumberFormat.NumberDecimalSeparator;
        // A separator of several characters is reduced to its first character.
        char decimalSeparator = separator.Length > 0 ? separator[0] : ',';

        var tabs = new List<TextTabProperties>(format.TabStops.Count);
        foreach (TabStop tab in format.TabStops)
        {
            // Decimal stops become character alignment on decimalPoint.
            TextTabAlignment alignment = tab.Alignment switch
            {
                TabAlignment.Center => TextTabAlignment.Center,
                TabAlignment.Right => TextTabAlignment.Right,
                TabAlignment.Decimal => TextTabAlignment.Character,
                _ => TextTabAlignment.Left,
            };

            // Leaders other than dots and underscore pass the default char.
            char leader = tab.Leader switch
            {
                TabLeader.Dots => '.',
                TabLeader.Underline => '_',
                _ => default,
            };

            // Only decimal stops carry an alignment character.
            char decimalPoint = tab.Alignment == TabAlignment.Decimal ? decimalSeparator : default;

            tabs.Add(new TextTabProperties(alignment, LayoutUnits.ToDip(tab.PositionTwips),
                leader, decimalPoint));
        }

        return tabs;
    }

    public override FlowDirection FlowDirection => FlowDirection.LeftToRight;

    public override TextAlignment TextAlignment => _format.Alignment switch
    {
        ParagraphAlignment.Center => TextAlignment.Center,
        ParagraphAlignment.Right => TextAlignment.Right,
        ParagraphAlignment.Justify => TextAlignment.Justify,
        _ => TextAlignment.Left,
    };

    /// <summary>
    /// No line height is forced here; the engine applies spacing afterwards through LineAdvance.
    /// </summary>
    public override double LineHeight => 0;

    public override bool FirstLineInParagraph => _firstLine;

    public override TextRunProperties DefaultTextRunProperties => _defaultRun;

    public override TextWrapping TextWrapping => TextWrapping.Wrap;

    public override TextMarkerProperties? TextMarkerProperties => null;

    /// <summary>
    /// The first-line indent applies only on the first line, for example 360 twips becomes 24 DIP.
    /// </summary>
    public override double Indent => _firstLine ? LayoutUnits.ToDip(_format.IndentFirstLineTwips) : 0;

    public override IList<TextTabProperties>? Tabs => _tabs;

    /// <summary>
    /// 720 twips, which is 48 DIP.
    /// </summary>
    public override double DefaultIncrementalTab => LayoutUnits.DefaultTabDip;
}
