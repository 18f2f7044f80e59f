/*
 * One stored key/value region setting, with where the value came from ("local" for what the user
 * typed, "server" for synced values) and when it was last written.
 */
namespace Valneren.Core.Region;

public sealed record RegionSetting(string Key, string Value, string Source, DateTime UpdatedAt);
