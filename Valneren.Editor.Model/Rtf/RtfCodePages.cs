/*
 * Maps an RTF charset number to a Windows code page through a fixed table, and turns a code page
 * into an Encoding. It registers the code-pages provider once, before the first lookup, so that
 * non-Unicode pages resolve on .NET. Code page zero or below, which the table returns for unknown
 * charsets, comes out as 1252, and so does any page the runtime rejects.
 */
using System.Text;

namespace Valneren.Editor.Rtf;

/// <summary>Mapeamento RTF charset → codepage Windows + registro de gerenciadores de codificação ausentes no runtime.</summary>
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

    /// <summary>Codificação de fallback para texto RTF sem referência de fonte/charset (ANSI 1252).</summary>
    public static Encoding Default => FromCodePage(1252);

    /// <summary>Converte um valor de charset RTF em codepage Windows. Retorna 0 se desconhecido.</summary>
    public static int CharsetToCodePage(int charset) => charset switch
    {
        0 => 1252,   // ANSI
        2 => 1252,   // símbolo (não-BMP); usar ANSI como fallback de byte
        77 => 10000, // Mac Roman
        128 => 932,  // Shift-JIS
        129 => 949,  // Hangul
        130 => 1361, // Johab
        134 => 936,  // GB2312
        136 => 950,  // Big5
        161 => 1253, // Grego
        162 => 1254, // Turco
        163 => 1258, // Vietnamita
        177 => 1255, // Hebraico
        178 => 1256, // Árabe
        186 => 1257, // Báltico
        204 => 1251, // Cirílico
        222 => 874,  // Tailandês
        238 => 1250, // Europa Central
        254 => 437,  // PC-437
        255 => 850,  // OEM
        _ => 0,      // Desconhecido
    };

    /// <summary>Retorna codificação para codepage com fallback seguro para 1252 em caso de falha.</summary>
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
