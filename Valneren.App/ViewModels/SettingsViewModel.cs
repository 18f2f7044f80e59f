/*
 * Loads the notary's name forms, licence texts, paths and language from the settings store, and
 * the town and justice-office texts from the region store, into bindable properties, with the two
 * window choices: start with Windows (AutoStart) and close to the tray (a region-store key). The
 * Save command writes the edits back to both stores and to AutoStart. The CommunityToolkit
 * generators turn each underscored field into a notifying property and each [RelayCommand] method
 * into a command.
 * Loading happens in the constructor and again each time a view showing it (NotaryView,
 * RegionPage) is loaded, so Save writes back the stored values as they were shown.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valneren.App.Shell;
using Valneren.App.Views;
using Valneren.Core.Region;
using Valneren.Core.Settings;
using Microsoft.Win32;

namespace Valneren.App.ViewModels;

/// <summary>ViewModel окна «Настройки».</summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Keys under which the region store keeps the town and justice-office texts; Load and Save
    /// must use the same keys for a value to round-trip.
    /// </summary>
    private const string LocationRuKey = "location_ru";
    private const string LocationKzKey = "location_kz";
    public const string JusticeRuKey = "justice_ru";
    public const string JusticeKzKey = "justice_kz";
    [ObservableProperty] private string _fullName = string.Empty;
    [ObservableProperty] private string _region = string.Empty;

    /// <summary>
    /// Each grammatical case is its own stored field: instrumental and dative for Russian, plus the
    /// base, instrumental and dative forms for Kazakh.
    /// </summary>
    [ObservableProperty] private string _fullNameInstrumental = string.Empty;
    [ObservableProperty] private string _fullNameDative = string.Empty;
    [ObservableProperty] private string _fullNameKz = string.Empty;
    [ObservableProperty] private string _fullNameKzInstrumental = string.Empty;
    [ObservableProperty] private string _fullNameKzDative = string.Empty;

    /// <summary>Город/населённый пункт (RU).</summary>
    [ObservableProperty] private string _locationRu = string.Empty;
    [ObservableProperty] private string _locationKz = string.Empty;

    /// <summary>Управление юстиции: «нотариус, расположенный в &lt;здесь&gt; ...» (RU/KZ).</summary>
    [ObservableProperty] private string _justiceRu = string.Empty;
    [ObservableProperty] private string _justiceKz = string.Empty;

    [ObservableProperty] private string _blockT1 = string.Empty;
    [ObservableProperty] private string _blockYa1 = string.Empty;
    [ObservableProperty] private string _blockS1 = string.Empty;
    [ObservableProperty] private string _blockT1Kz = string.Empty;
    [ObservableProperty] private string _blockYa1Kz = string.Empty;
    [ObservableProperty] private string _blockS1Kz = string.Empty;
    [ObservableProperty] private string _licenseTextRu = string.Empty;
    [ObservableProperty] private string _licenseTextKz = string.Empty;
    [ObservableProperty] private string _templatesPath = string.Empty;

    /// <summary>Путь к файлу лицензии.</summary>
    [ObservableProperty] private string _licensePath = string.Empty;

    /// <summary>
    /// Starts as "ru", but Load replaces it with the stored value during construction.
    /// </summary>
    [ObservableProperty] private string _language = "ru";
    [ObservableProperty] private string _backupPath = string.Empty;
    /// <summary>Запуск вместе с Windows (в трей) и сворачивание в трей при закрытии окна.</summary>
    [ObservableProperty] private bool _startWithWindows;
    [ObservableProperty] private bool _closeToTray;
    /// <summary>
    /// Only Save sets this message, after all of its writes have returned.
    /// </summary>
    [ObservableProperty] private string _status = string.Empty;

    private readonly ISettingsRepository _settings;
    private readonly IRegionSettingsRepository _regionRepo;

    public SettingsViewModel(ISettingsRepository settings, IRegionSettingsRepository region)
    {
        _settings = settings;
        _regionRepo = region;
        // Load runs in the constructor, so bound controls show stored values as soon as the view
        // model exists.
        Load();
    }

    public void Load()
    {
        var s = _settings.Get();
        FullName = s.FullName;
        Region = s.Region;
        FullNameInstrumental = s.FullNameInstrumental;
        FullNameDative = s.FullNameDative;
        FullNameKz = s.FullNameKz;
        FullNameKzInstrumental = s.FullNameKzInstrumental;
        FullNameKzDative = s.FullNameKzDative;
        LicenseTextRu = s.LicenseTextRu;
        LicenseTextKz = s.LicenseTextKz;
        TemplatesPath = s.TemplatesPath;
        LicensePath = s.LicensePath;
        Language = s.Language;
        BackupPath = s.BackupPath;
        // The region store may return null for a missing key; ?? turns that into an empty string,
        // so the bindings never receive null.
        LocationRu = _regionRepo.Get(LocationRuKey) ?? string.Empty;
        LocationKz = _regionRepo.Get(LocationKzKey) ?? string.Empty;
        JusticeRu = _regionRepo.Get(JusticeRuKey) ?? string.Empty;
        JusticeKz = _regionRepo.Get(JusticeKzKey) ?? string.Empty;
        StartWithWindows = AutoStart.IsEnabled;
        CloseToTray = App.CloseToTray();
    }

    [RelayCommand]
    private void Save()
    {
        // Rereads the stored record and saves a copy built with the with expression, so any record
        // field not assigned below keeps its stored value.
        var s = _settings.Get();
        _settings.Save(s with
        {
            FullName = FullName,
            Region = Region,
            FullNameInstrumental = FullNameInstrumental,
            FullNameDative = FullNameDative,
            FullNameKz = FullNameKz,
            FullNameKzInstrumental = FullNameKzInstrumental,
            FullNameKzDative = FullNameKzDative,
            LicenseTextRu = LicenseTextRu,
            LicenseTextKz = LicenseTextKz,
            TemplatesPath = TemplatesPath,
            LicensePath = LicensePath,
            Language = Language,
            BackupPath = BackupPath,
        });
        // Each text is written to the region store under its key with the scope "local", and only
        // after the settings record has been saved.
        _regionRepo.Set(LocationRuKey, LocationRu, "local");
        _regionRepo.Set(LocationKzKey, LocationKz, "local");
        _regionRepo.Set(JusticeRuKey, JusticeRu, "local");
        _regionRepo.Set(JusticeKzKey, JusticeKz, "local");
        _regionRepo.Set(App.CloseToTrayKey, CloseToTray ? "1" : "0", "local");
        AutoStart.Set(StartWithWindows);
        Status = "Данные нотариуса сохранены.";
    }

    [RelayCommand]
    private void BrowseTemplatesFolder()
    {
        // The picker opens at the current path; a null result leaves TemplatesPath as it was.
        var picked = AppFolderPicker.Pick("Папка с RTF-шаблонами", TemplatesPath);
        if (picked is not null) TemplatesPath = picked;
    }
}
