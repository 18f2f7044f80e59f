/*
 * Immutable records holding character, paragraph, table-cell and table-row formatting, each with a
 * shared Default instance built only from its property initialisers. Callers derive variants with
 * `with` expressions instead of mutating, and the records compare by value. Cell edges use the
 * Border value type, where a border shows only when it has both a style and a positive width.
 */
using System.Collections.Generic;

namespace Valneren.Editor.Model;

/// <summary>
/// Character (run) formatting. Properties serve as both "this character has property X" and
/// the value (font family, color, etc.). A no-property-set example: Default = Times New Roman 12, black.
/// </summary>
public sealed record CharFormat
{
    public string  FontFamily    { get; init; } = "Times New Roman";
    public double  SizePt        { get; init; } = 12.0;
    public bool    Bold          { get; init; }
    public bool    Italic        { get; init; }
    public bool    Underline     { get; init; }
    public bool    Strikethrough { get; init; }
    public bool    AllCaps       { get; init; }
    public bool    SmallCaps     { get; init; }
    public uint    Color         { get; init; } = 0xFF000000; // argb
    public uint?   Highlight     { get; init; } // null = no highlight

    /// <summary>
    /// Shared by every caller; since all properties are init-only, a `with` copy leaves this
    /// instance unchanged.
    /// </summary>
    public static readonly CharFormat Default = new();
}

/// <summary>
/// Paragraph formatting. Twips are used for all distances (1440 twips = 1 inch = 25.4mm).
/// </summary>
public sealed record ParagraphFormat
{
    /// <summary>
    /// Left at the enum's zero member unless set explicitly.
    /// </summary>
    public ParagraphAlignment       Alignment          { get; init; }
    public int                      IndentLeftTwips    { get; init; }
    public int                      IndentRightTwips   { get; init; }
    public int                      IndentFirstLineTwips { get; init; } // positive = indented, negative = hanging, 0 = normal
    public int                      SpaceBeforeTwips   { get; init; }
    public int                      SpaceAfterTwips    { get; init; }
    public int                      LineSpacingTwips   { get; init; } = 0; // 0 = single; per `LineSpacingMultiple` flag = factor in 240ths; else fixed twips
    public bool                     LineSpacingMultiple { get; init; }
    public bool                     LineSpacingAtLeast  => LineSpacingTwips > 0;
    public bool                     KeepWithNext       { get; init; }
    public bool                     KeepTogether       { get; init; }
    /// <summary>
    /// The only bool here that starts true, so a new format keeps widow control on unless it is
    /// turned off.
    /// </summary>
    public bool                     WidowControl       { get; init; } = true;
    /// <summary>
    /// An empty array rather than null, so a format built without tab stops can be enumerated
    /// without a null check.
    /// </summary>
    public IReadOnlyList<TabStop>   TabStops           { get; init; } = System.Array.Empty<TabStop>();

    public static readonly ParagraphFormat Default = new();
}

public readonly record struct Border(BorderStyle Style = BorderStyle.None,
                                     int          WidthTwips = 0,
                                     uint         Color = 0xFF000000)
{
    /// <summary>
    /// Both conditions must hold: a styled border with WidthTwips 0 is hidden, and so is a
    /// style-None border of any width.
    /// </summary>
    public bool IsVisible => Style != BorderStyle.None && WidthTwips > 0;
    /// <summary>
    /// Keeps the constructor defaults of width 0 and black colour.
    /// </summary>
    public static readonly Border None = new(BorderStyle.None);
}

public sealed record CellFormat
{
    public int       RightEdgeTwips   { get; init; }
    public Border    BorderTop        { get; init; } = Border.None;
    public Border    BorderLeft       { get; init; } = Border.None;
    public Border    BorderBottom     { get; init; } = Border.None;
    public Border    BorderRight      { get; init; } = Border.None;
    public CellVerticalAlignment VerticalAlignment { get; init; }
    public uint?     Shading          { get; init; } // null = no shading
    public static readonly CellFormat Default = new();
}

public sealed record RowFormat
{
    /// <summary>
    /// All three row values start at 0 in Default.
    /// </summary>
    public int  LeftTwips        { get; init; }
    public int  CellPaddingTwips { get; init; }
    public int  HeightTwips      { get; init; }
    public static readonly RowFormat Default = new();
}
