/*
 * Walks every table in a document, including tables nested inside cells, and moves each cell's
 * right edge so that its distance from the row's left edge scales by the ratio of the new text
 * width to the old one.
 */
namespace Valneren.Editor.Model;

/// <summary>Пересчёт сетки таблиц при изменении полей страницы.</summary>
/// <remarks>
/// Ширина каждой ячейки меняется пропорционально отношению новой ширины текста к старой;
/// левый край строки сохраняется, вложенные таблицы пересчитываются так же.
/// </remarks>
public static class TableFitting
{
	public static void Rescale(
		DocumentModel document, int oldContentWidthTwips, int newContentWidthTwips)
	{
		// A zero or negative width would make the ratio zero, negative or infinite, and equal
		// widths would change nothing, so all of these cases return early.
		if (oldContentWidthTwips <= 0 || newContentWidthTwips <= 0
			|| oldContentWidthTwips == newContentWidthTwips) return;

		Rescale(document.Blocks, (double)newContentWidthTwips / oldContentWidthTwips);
	}

	private static void Rescale(IEnumerable<Block> blocks, double ratio)
	{
		foreach (Block block in blocks)
		{
			if (block is not Table table) continue;

			foreach (TableRow row in table.Rows)
			{
				int left = row.Format.LeftTwips;
				foreach (TableCell cell in row.Cells)
				{
					// This is the distance from the row's left edge to the cell's right edge, not
					// the cell's own width, so each edge is rounded on its own and rounding errors
					// don't add up: with left 0, edges 3000 and 6000, and ratio 0.9, the new edges
					// are 2700 and 5400.
					int width = cell.Format.RightEdgeTwips - left;
					cell.Format = cell.Format with
					{
						RightEdgeTwips = left + (int)Math.Round(width * ratio)
					};
					// A nested table gets the same ratio as the outer document, not a ratio based
					// on its cell's new width.
					Rescale(cell.Blocks, ratio);
				}
			}
		}
	}
}
