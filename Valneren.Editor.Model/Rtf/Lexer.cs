/*
 * Splits a raw RTF byte buffer into tokens, one per Read call, with a single cursor shared by all
 * the helpers. Each call skips CR, LF and NUL, then returns a brace, a control token or a run of
 * plain bytes. A text token carries only a start and length into the buffer, so the caller decodes
 * those bytes from the same array. Hex escapes come out as one byte value, and control words as a
 * name with an optional signed parameter.
 */
using System.Text;

namespace Valneren.Editor.Rtf;

/// <summary>Атомарный токен RTF, выдаваемый <see cref="RtfLexer"/>.</summary>
internal readonly struct RtfToken
{
    /// <summary>Тип токена.</summary>
    public RtfTokenType Type { get; init; }
    /// <summary>Имя управляющего слова (только <see cref="RtfTokenType.ControlWord"/>).</summary>
    public string? Word { get; init; }
    /// <summary>
    /// Holds 0 when the control word has no digits, so read it together with HasParam.
    /// </summary>
    public int Param { get; init; }
    public bool HasParam { get; init; }
    /// <summary>Значение байта для <see cref="RtfTokenType.HexByte"/> или сам символ для <see cref="RtfTokenType.ControlSymbol"/>.</summary>
    public byte Value { get; init; }
    /// <summary>Начало текста в байтах (только <see cref="RtfTokenType.Text"/>).</summary>
    public int Start { get; init; }
    /// <summary>Длина текста в байтах (только <see cref="RtfTokenType.Text"/>).</summary>
    public int Length { get; init; }
}

/// <summary>Лексер RTF по буферу байт за байтом (не по строке UTF-16).</summary>
internal sealed class RtfLexer
{
    private readonly byte[] _data;
    private int _pos;

    /// <summary>
    /// The array is kept, not copied, and the Start offsets of text tokens index into it.
    /// </summary>
    public RtfLexer(byte[] data) => _data = data;

    /// <summary>Возвращает следующий токен или <c>false</c> в конце буфера.</summary>
    public bool Read(out RtfToken token)
    {
        // Skips stray \r, \n and \0 outside the text (keeps fidelity).
        while (_pos < _data.Length && (_data[_pos] == (byte)'\r' || _data[_pos] == (byte)'\n' || _data[_pos] == 0))
            _pos++;

        if (_pos >= _data.Length)
        {
            token = default;
            return false;
        }

        byte b = _data[_pos];
        switch (b)
        {
            case (byte)'{':
                _pos++;
                token = new RtfToken { Type = RtfTokenType.GroupStart };
                return true;
            case (byte)'}':
                _pos++;
                token = new RtfToken { Type = RtfTokenType.GroupEnd };
                return true;
            case (byte)'\\':
                token = ReadControl();
                return true;
            default:
                token = ReadText();
                return true;
        }
    }

    private RtfToken ReadControl()
    {
        _pos++; // consumes '\'
        // A backslash at the very end yields an empty Text token, so this call still returns true
        // and the next Read returns false.
        if (_pos >= _data.Length)
            return new RtfToken { Type = RtfTokenType.Text, Start = _pos, Length = 0 };

        byte b = _data[_pos];

        // \'xx hex byte
        if (b == (byte)'\'')
        {
            _pos++;
            // Peek gives '0' past the end and HexDigit turns any non-hex byte into 0, so a
            // truncated or malformed escape still yields a byte: \'4 at the end gives hi 4, lo 0,
            // which is 0x40.
            byte hi = HexDigit(Peek(0)), lo = HexDigit(Peek(1));
            byte v = (byte)((hi << 4) | lo);
            // Clamped so that a truncated escape cannot move the cursor past the end of the
            // buffer.
            _pos = Math.Min(_pos + 2, _data.Length);
            return new RtfToken { Type = RtfTokenType.HexByte, Value = v };
        }

        // Control symbol (not a letter and not '): \{ \} \\ \-
        if (!IsAsciiLetter(b))
        {
            _pos++;
            return new RtfToken { Type = RtfTokenType.ControlSymbol, Value = b };
        }

        // Control word: letters + signed numeric parameter + optional delimiting space.
        int nameStart = _pos;
        while (_pos < _data.Length && IsAsciiLetter(_data[_pos]))
            _pos++;
        string word = Encoding.ASCII.GetString(_data, nameStart, _pos - nameStart);

        bool hasParam = false, neg = false;
        int value = 0;
        // The minus sign is consumed even if no digits follow, and then the token has HasParam
        // false and Param 0.
        if (_pos < _data.Length && _data[_pos] == (byte)'-') { neg = true; _pos++; }
        while (_pos < _data.Length && _data[_pos] >= (byte)'0' && _data[_pos] <= (byte)'9')
        {
            hasParam = true;
            // Once value reaches int.MaxValue / 10, later digits are still consumed but dropped,
            // which keeps the multiplication from overflowing.
            if (value < int.MaxValue / 10)
                value = value * 10 + (_data[_pos] - (byte)'0');
            _pos++;
        }
        if (neg) value = -value;

        // Consumes 1 delimiting space.
        if (_pos < _data.Length && _data[_pos] == (byte)' ')
            _pos++;

        // \binN: skips N raw bytes.
        if (word == "bin" && hasParam && value > 0)
        {
            // Skips the raw payload so its bytes never turn into tokens. The comparison avoids
            // overflow in _pos + value and clamps the cursor to the end. The bin word is still
            // returned with its length.
            _pos = value > _data.Length - _pos ? _data.Length : _pos + value;
        }

        return new RtfToken { Type = RtfTokenType.ControlWord, Word = word, Param = value, HasParam = hasParam };
    }

    private RtfToken ReadText()
    {
        int start = _pos;
        while (_pos < _data.Length)
        {
            byte b = _data[_pos];
            // Stops at every byte that Read treats specially, so a text run never holds braces,
            // backslashes or line breaks.
            if (b == (byte)'{' || b == (byte)'}' || b == (byte)'\\' || b == (byte)'\r' || b == (byte)'\n' || b == 0)
                break;
            _pos++;
        }
        return new RtfToken { Type = RtfTokenType.Text, Start = start, Length = _pos - start };
    }

    /// <summary>
    /// Past the end this returns '0', which HexDigit maps to 0.
    /// </summary>
    private byte Peek(int ahead) => (_pos + ahead < _data.Length) ? _data[_pos + ahead] : (byte)'0';

    private static bool IsAsciiLetter(byte b) => (b >= (byte)'a' && b <= (byte)'z') || (b >= (byte)'A' && b <= (byte)'Z');

    private static byte HexDigit(byte b) => b switch
    {
        >= (byte)'0' and <= (byte)'9' => (byte)(b - '0'),
        >= (byte)'a' and <= (byte)'f' => (byte)(b - 'a' + 10),
        >= (byte)'A' and <= (byte)'F' => (byte)(b - 'A' + 10),
        _ => 0,
    };
}
