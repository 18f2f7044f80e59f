namespace Valneren.App.Scanning;

/// <summary>
/// Цветность при сканировании. Значения — коды WIA, так что перевод делается ровно один раз, здесь.
/// </summary>
public enum ScanColor
{
    /// <summary>Полноцвет — печати, фото на удостоверении.</summary>
    Color = 1,

    /// <summary>Оттенки серого — документ с полутонами.</summary>
    Gray = 2,

    /// <summary>Чистая чёрно-белая — договор, накладная: только текст, минимум килобайт.</summary>
    BlackWhite = 4
}
