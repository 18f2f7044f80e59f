/*
 * Holds the WordprocessingML namespace, the name of the xml:space attribute, and the conversion
 * from ARGB to hex that both OOXML readers and writers use.
 */
using System.Globalization;
using System.Xml.Linq;

namespace Valneren.Editor.Docx;

/// <summary>Константы и мелкие помощники, общие для чтения и записи OOXML.</summary>
internal static class DocxCommon
{
	/// <summary>WordprocessingML, основное пространство текста документа.</summary>
	internal static readonly XNamespace W =
		XNamespace.Get("http://schemas.openxmlformats.org/wordprocessingml/2006/main");

	internal static readonly XName XmlSpace =
		XNamespace.Get("http://www.w3.org/XML/1998/namespace") + "space";

	/// <summary>
	/// Drops the alpha byte and writes six uppercase hex digits, so 0xFF1F3A5C becomes "1F3A5C";
	/// ReadColor performs the reverse step.
	/// </summary>
	internal static string ToHex(uint argb) =>
		(argb & 0xFFFFFF).ToString("X6", CultureInfo.InvariantCulture);
}
