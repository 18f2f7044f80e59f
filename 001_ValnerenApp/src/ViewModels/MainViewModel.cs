/*
 * Holds the main screen's bindable state and passes page switches to a shared NavigationStore. The
 * toolkit generates change-notifying properties from the marked fields and a NavigateCommand from
 * Navigate.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valneren.App.Shell;

namespace Valneren.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    private readonly NavigationStore _nav;

    [ObservableProperty] private PageKind _currentPage;
    [ObservableProperty] private string _licenseStatus = "—";
    [ObservableProperty] private string _licenseStatusColor = "#6B7280";
    [ObservableProperty] private string _tariffStatus = "—";
    [ObservableProperty] private string _currentDateText = "";

    public MainViewModel(NavigationStore nav)
    {
        _nav = nav;
    }

    /// <summary>
    /// Bound controls pass the target PageKind as the command parameter.
    /// </summary>
    [RelayCommand]
    public void Navigate(PageKind page) => _nav.NavigateTo(page);
}
