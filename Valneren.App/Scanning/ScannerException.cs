/*
 * A scanning failure whose message is ready to show to the user; a COM failure travels along as the
 * inner exception, where the busy-device retry reads its HRESULT.
 */
namespace Valneren.App.Scanning;

public sealed class ScannerException : Exception
{
    public ScannerException(string message) : base(message)
    {
    }

    public ScannerException(string message, Exception inner) : base(message, inner)
    {
    }
}
