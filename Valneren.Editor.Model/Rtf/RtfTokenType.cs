/*
 * Kinds of token that an RTF reader splits its input into.
 */
namespace Valneren.Editor.Rtf;

internal enum RtfTokenType
{
    GroupStart,
    GroupEnd,
    ControlWord,
    ControlSymbol,
    HexByte,
    Text
}
