/*
 * Start page: today's appointments, the document summary of a day, week or month with its arrows,
 * the licence badge and quick links to other sections. All data comes from DashboardViewModel,
 * which the page takes from the service container; the quick links call the main window's
 * NavigateCommand.
 */
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using Valneren.App.ViewModels;

namespace Valneren.App.Views;

public partial class DashboardPage : UserControl
{
    public DashboardPage()
    {
        InitializeComponent();
        var vm = App.Host.Services.GetRequiredService<DashboardViewModel>();
        DataContext = vm;
        // The main window keeps the page, so each visit rereads the data.
        Loaded += (_, _) => vm.RefreshCommand.Execute(null);
    }
}
