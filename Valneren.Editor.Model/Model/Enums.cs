/*
 * Formatting choices for paragraphs, tab stops, borders and the vertical placement of cell
 * content.
 */
namespace Valneren.Editor.Model;

public enum ParagraphAlignment { Left, Center, Right, Justify }

public enum TabAlignment { Left, Center, Right, Decimal }

public enum TabLeader { None, Dots, Underline }

public enum BorderStyle { None, Single }

public enum CellVerticalAlignment { Top, Center, Bottom }
