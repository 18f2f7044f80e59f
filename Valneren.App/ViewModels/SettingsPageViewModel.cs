/*
 * Groups the notary, tariff and licence view models that the settings page binds to; each is
 * passed to the constructor and exposed as a read-only property.
 */
namespace Valneren.App.ViewModels;

/// <summary>
/// Корень страницы «Настройки» — собирает под-вью-модели вкладок.
/// </summary>
public sealed class SettingsPageViewModel
{
    public SettingsViewModel Notary { get; }
    public TariffsViewModel Tariffs { get; }
    public LicenseViewModel License { get; }

    public SettingsPageViewModel(SettingsViewModel notary, TariffsViewModel tariffs, LicenseViewModel license)
    {
        Notary = notary;
        Tariffs = tariffs;
        License = license;
    }
}
