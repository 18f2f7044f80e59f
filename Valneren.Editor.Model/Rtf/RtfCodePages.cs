/*
 * Maps an RTF charset number to a Windows code page through a fixed table, and turns a code page
 * into an Encoding. It registers the code-pages provider once, before the first lookup, so that
 * non-Unicode pages resolve on .NET. Code page zero or below, which the table returns for unknown
 * charsets, comes out as 1252, and so does any page the runtime rejects.
 */
using System.Text;

namespace Valneren.Editor.Rtf;

/// <summary>Соответствие charset RTF → кодовая страница Windows + регистрация недостающих в рантайме провайдеров кодировок.</summary>
public static class RtfCodePages
{
    /// <summary>
    /// Lock object that guards the one-time provider registration.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Set only inside the lock, after RegisterProvider returns, and read without the lock as a
    /// fast path.
    /// </summary>
    private static bool _registered;

    /// <summary>Кодировка по умолчанию для текста RTF без ссылки на шрифт/charset (ANSI 1252).</summary>
    public static Encoding Default => FromCodePage(1252);

    /// <summary>Переводит значение charset RTF в кодовую страницу Windows. Возвращает 0, если оно неизвестно.</summary>
    public static int CharsetToCodePage(int charset) => charset switch
    {
        0 => 1252,   // ANSI
        2 => 1252,   // symbol (non-BMP); ANSI as the byte fallback
        77 => 10000, // Mac Roman
        128 => 932,  // Shift-JIS
        129 => 949,  // Hangul
        130 => 1361, // Johab
        134 => 936,  // GB2312
        136 => 950,  // Big5
        161 => 1253, // Greek
        162 => 1254, // Turkish
        163 => 1258, // Vietnamese
        177 => 1255, // Hebrew
        178 => 1256, // Arabic
        186 => 1257, // Baltic
        204 => 1251, // Cyrillic
        222 => 874,  // Thai
        238 => 1250, // Central European
        254 => 437,  // PC-437
        255 => 850,  // OEM
        _ => 0,      // Unknown
    };

    /// <summary>Возвращает кодировку для кодовой страницы, при сбое — надёжный откат на 1252.</summary>
    public static Encoding FromCodePage(int codePage)
    {
        EnsureRegistered();
        // An unknown charset gives 0 from CharsetToCodePage, so charset 99 becomes 0 and then 1252
        // here.
        if (codePage <= 0)
            codePage = 1252;

        try
        {
            return Encoding.GetEncoding(codePage);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
        {
            return Encoding.GetEncoding(1252);
        }
    }

    private static void EnsureRegistered()
    {
        if (_registered)
            return;

        lock (Gate)
        {
            // The second check stops a thread that waited on the lock from registering the
            // provider again.
            if (_registered)
                return;
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            _registered = true;
        }
    }
}
