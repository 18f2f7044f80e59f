/*
 * Holds one section's page size and margins in twips and derives the text area left between the
 * margins; because this is a record with init-only properties, changes are made by creating a new
 * instance.
 */
namespace Valneren.Editor.Model;

/// <summary>Параметры страницы секции: размер и поля. Основная единица - twip.</summary>
public sealed record SectionFormat
{
	/// <summary>Типовой формат: A4; поля по 20 мм со всех сторон.</summary>
	public static readonly SectionFormat Default = new();

	public int PageWidthTwips { get; init; } = 11906;
	public int PageHeightTwips { get; init; } = 16838;
	public int MarginLeftTwips { get; init; } = 1134;
	public int MarginRightTwips { get; init; } = 1134;
	public int MarginTopTwips { get; init; } = 1134;
	public int MarginBottomTwips { get; init; } = 1134;

	/// <summary>
	/// For the default page this is 11906 − 1134 − 1134 = 9638 twips, and margins wider than the
	/// page give a negative result.
	/// </summary>
	public int ContentWidthTwips => PageWidthTwips - MarginLeftTwips - MarginRightTwips;
	public int ContentHeightTwips => PageHeightTwips - MarginTopTwips - MarginBottomTwips;
}
