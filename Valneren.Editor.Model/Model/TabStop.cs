/*
 * One tab stop of a paragraph: its position from the left margin in twips, how text aligns on
 * it, and the leader that fills the gap before it.
 */
namespace Valneren.Editor.Model;

/// <summary>Позиция табуляции.</summary>
public readonly record struct TabStop(int PositionTwips, TabAlignment Alignment, TabLeader Leader);
