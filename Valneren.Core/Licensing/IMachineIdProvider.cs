/*
 * Supplies the hardware id string that the licensing calls take.
 */
namespace Valneren.Core.Licensing;

public interface IMachineIdProvider
{
    string GetHwId();
}
