/*
 * Key/value region settings; Set records a source, which defaults to "local".
 */
namespace Valneren.Core.Region;

public interface IRegionSettingsRepository
{
    IReadOnlyList<RegionSetting> GetAll();
    string? Get(string key);
    void Set(string key, string value, string source = "local");
    void Delete(string key);
}
