/*
 * Holds the main screen's bindable state and passes page switches to a shared NavigationStore. The
 * toolkit generates change-notifying properties from the marked fields and a NavigateCommand from
 * Navigate. CurrentPage follows the store, and every page switch re-reads the header: today's date
 * and the licence status, colour and term from LicenseManager, labelled as on the dashboard.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valneren.App.Shell;
using Valneren.Core.Licensing;
using Status = Valneren.Core.Licensing.LicenseStatus;

namespace Valneren.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    private readonly NavigationStore _nav;

    [ObservableProperty] private PageKind _currentPage;
    [ObservableProperty] private string _licenseStatus = "—";
    [ObservableProperty] private string _licenseStatusColor = "#6B7280";
    [ObservableProperty] private string _tariffStatus = "—";
    [ObservableProperty] private string _currentDateText = "";

    private readonly LicenseManager _license;

    public MainViewModel(NavigationStore nav, LicenseManager license)
    {
        _nav = nav;
        _license = license;
        CurrentPage = nav.Current;
        _nav.Changed += (_, page) =>
        {
            CurrentPage = page;
            RefreshHeader();
        };
        RefreshHeader();
    }

    /// <summary>Дата и статус лицензии в шапке окна.</summary>
    public void RefreshHeader()
    {
        var ru = CultureInfo.GetCultureInfo("ru-RU");
        CurrentDateText = DateTime.Today.ToString("dddd, d MMMM yyyy", ru);
        var state = _license.EvaluateOnStartup();
        (LicenseStatus, LicenseStatusColor) = DashboardViewModel.LicenseBadge(state.Status);
        // The term: the expiry date of a key, or the trial days left counted as on the licence page.
        var trialDays = state.GraceStartedAt is { } g
            ? Math.Max(0, LicenseManager.GraceDays - (int)(DateTime.UtcNow - g).TotalDays)
            : LicenseManager.GraceDays;
        TariffStatus = state.Status switch
        {
            Status.Active when state.ExpiresAt is { } e => $"до {e.ToLocalTime():dd.MM.yyyy}",
            Status.Trial => $"осталось дней: {trialDays} из {LicenseManager.GraceDays}",
            _ => "—",
        };
    }

    /// <summary>
    /// Bound controls pass the target PageKind as the command parameter.
    /// </summary>
    [RelayCommand]
    public void Navigate(PageKind page) => _nav.NavigateTo(page);
}
