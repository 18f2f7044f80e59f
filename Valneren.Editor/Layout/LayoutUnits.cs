namespace Valneren.Editor.Layout;

/// <summary>Перевод единиц документа в DIP, с которыми работает <see cref="System.Windows.Media.TextFormatting.TextFormatter"/>: 1 DIP = 1/96 дюйма.</summary>
public static class LayoutUnits
{
    /// <summary>Твипов в одном DIP (1440 твипов на дюйм).</summary>
    private const double TwipsPerDip = 15.0;

    /// <summary>Шаг табуляции по умолчанию: 720 твипов (полдюйма).</summary>
    public static readonly double DefaultTabDip = ToDip(720);

    /// <summary>Твипы в DIP.</summary>
    public static double ToDip(int twips) => twips / TwipsPerDip;

    /// <summary>DIP в твипы с округлением до ближайшего.</summary>
    public static int ToTwips(double dip) => (int)Math.Round(dip * TwipsPerDip);

    /// <summary>Пункты в DIP.</summary>
    public static double PointsToDip(double points) => points * 96.0 / 72.0;
}
