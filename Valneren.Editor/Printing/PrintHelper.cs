/*
 * Prints any paginator through a PrintDialog. For an EditorPaginator it first reads the origin of
 * the imageable area for the selected device and ticket, and stores it as the paginator's print
 * offset. If the driver cannot report its capabilities, or reports no imageable area, the offset
 * is zero and pages print exactly as laid out.
 */
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Valneren.Editor.Printing;

/// <summary>
/// Печать документа с учётом смещения печатаемой области устройства
/// (см. <see cref="EditorPaginator.PrintOffset"/>).
/// </summary>
public static class PrintHelper
{
    /// <summary>
    /// Печатает документ <paramref name="paginator"/> через <paramref name="dialog"/>.
    /// Для <see cref="EditorPaginator"/> учитывается смещение печатаемой области выбранного устройства.
    /// </summary>
    public static void Print(PrintDialog dialog, DocumentPaginator paginator, string description)
    {
        // The offset has to be assigned before PrintDocument, because PrintDocument is the call
        // that requests the pages. Other paginators are printed unchanged.
        if (paginator is EditorPaginator editorPaginator)
            editorPaginator.PrintOffset = ImageableOffset(dialog);

        dialog.PrintDocument(paginator, description);
    }

    /// <summary>
    /// Начало печатаемой области относительно края листа в dip. Берётся из
    /// <see cref="PrintCapabilities.PageImageableArea"/>. Если возможности устройства
    /// получить нельзя, возвращается нулевое смещение.
    /// </summary>
    private static Vector ImageableOffset(PrintDialog dialog)
    {
        try
        {
            // Capabilities are queried with the dialog's current ticket, so they match the paper
            // and device chosen in the dialog.
            var capabilities = dialog.PrintQueue.GetPrintCapabilities(dialog.PrintTicket);
            // PageImageableArea may be null; in that case control falls through to the zero
            // offset.
            if (capabilities.PageImageableArea is { } area)
                return new Vector(area.OriginWidth, area.OriginHeight);
        }
        catch (PrintQueueException)
        {
            // Драйвер не сообщил возможности, поэтому лист печатается без смещения.
        }

        return new Vector(0, 0);
    }
}
