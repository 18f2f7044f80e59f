/*
 * A connected scanner as WIA lists it: the device ID used to connect and the name shown to the user.
 */
namespace Valneren.App.Scanning;

public sealed record ScannerInfo(string Id, string Name);
