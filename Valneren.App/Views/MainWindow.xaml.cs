/*
 * The program's main window: a side menu of every PageKind and «Справка», a header with today's
 * date and the licence status and term, an update banner, and the page of the current PageKind.
 * The view model comes from the service container; whenever its CurrentPage changes (it follows
 * NavigationStore), the host shows that section's page, made by CreatePage on the first visit and
 * kept; the dashboard, clients and calendar pages reread their data each time they are shown.
 * Closing only hides the window to the tray, unless the program is exiting or closing to the tray
 * is turned off.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Valneren.App.Shell;
using Valneren.App.Updates;
using Valneren.App.ViewModels;

namespace Valneren.App.Views;

public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;
    private UpdateInfo? _update;

    public MainWindow()
    {
        InitializeComponent();

        _vm = App.Host.Services.GetRequiredService<MainViewModel>();
        DataContext = _vm;

        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.CurrentPage)) ShowPage();
        };
        ShowPage();

        Closing += OnClosing;
    }

    /// <summary>Страница каждого раздела; раздел без страницы оставляет область пустой.</summary>
    private static object? CreatePage(PageKind kind) => kind switch
    {
        PageKind.Dashboard => new DashboardPage(),
        PageKind.Documents => new DocumentsPage(),
        PageKind.Settings => new SettingsPage(),
        PageKind.Tariffs => new TariffsView { DataContext = App.Host.Services.GetRequiredService<TariffsViewModel>() },
        PageKind.License => new LicenseView { DataContext = App.Host.Services.GetRequiredService<LicenseViewModel>() },
        PageKind.Region => new RegionPage(),
        PageKind.Scanner => new ScannerPage(),
        PageKind.Clients => new ClientsPage(),
        PageKind.Calendar => new CalendarPage(),
        _ => null,
    };

    /// <summary>
    /// One page per section for the whole run, so its view model and database connections are
    /// made once; pages reread their data when they are shown again.
    /// </summary>
    private readonly Dictionary<PageKind, object?> _pages = new();

    private void ShowPage()
    {
        if (!_pages.TryGetValue(_vm.CurrentPage, out var page))
            _pages[_vm.CurrentPage] = page = CreatePage(_vm.CurrentPage);
        PageHost.Content = page;
    }

    /// <summary>Открывает календарь (щелчок по напоминанию в трее).</summary>
    public void OpenCalendar() => _vm.Navigate(PageKind.Calendar);

    /// <summary>Показывает полосу о новой версии: номер, что нового и ссылка на загрузку.</summary>
    public void ShowUpdate(UpdateInfo info)
    {
        _update = info;
        UpdateTitle.Text = $"Доступна новая версия {info.Version}";
        UpdateNotes.Text = info.Notes;
        UpdateBanner.Visibility = Visibility.Visible;
    }

    private void UpdateLink_Click(object sender, RoutedEventArgs e)
    {
        if (_update is null) return;
        Process.Start(new ProcessStartInfo(_update.Url) { UseShellExecute = true });
    }

    private void HideUpdate_Click(object sender, RoutedEventArgs e) => UpdateBanner.Visibility = Visibility.Collapsed;

    /// <summary>Окно «Справка»: версия, ID компьютера, лицензия и отправка сообщения об ошибке.</summary>
    private void Help_Click(object sender, RoutedEventArgs e) => new HelpWindow { Owner = this }.ShowDialog();

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (!App.IsExiting && App.CloseToTray())
        {
            e.Cancel = true;
            Hide();
        }
    }
}
