/*
 * Immutable snapshot of the single settings row; SettingsRepository reads every field but writes
 * back neither CreatedAt nor UpdatedAt from it.
 */
namespace Valneren.Core.Settings;

public sealed record AppSettings(
    string FullName,
    string Region,
    string FullNameDative,
    string FullNameInstrumental,
    string FullNameKz,
    string FullNameKzInstrumental,
    string FullNameKzDative,
    string LicenseTextRu,
    string LicenseTextKz,
    string TemplatesPath,
    string LicensePath,
    string HwId,
    string Language,
    string BackupPath,
    DateTime CreatedAt,
    DateTime UpdatedAt);
