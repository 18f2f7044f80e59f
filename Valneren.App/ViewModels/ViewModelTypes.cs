/*
 * Small immutable carriers for views: a value paired with its display label, scan-history rows
 * with their text already formatted, and a scanned page that keeps its original bytes beside its
 * thumbnail.
 */
using System.Windows.Media.Imaging;
using Valneren.App.Scanning;

namespace Valneren.App.ViewModels;

public sealed record Option<T>(T Value, string Label);

public sealed record ScanHistoryRow(
    string Path,
    string FileName,
    string Folder,
    string SizeText,
    string TimeText);

public sealed class ScannedPage
{
    /// <summary>
    /// Arguments are stored as given, with no checks or copying.
    /// </summary>
    public ScannedPage(byte[] original, BitmapSource thumbnail, int dpi, ScanColor color)
    {
        Original = original;
        Thumbnail = thumbnail;
        Dpi = dpi;
        Color = color;
    }

    public byte[] Original { get; }
    public BitmapSource Thumbnail { get; }
    public int Dpi { get; }
    public ScanColor Color { get; }
}
