/*
 * Appointment calendar page: day navigation, the selected day's appointments and the card of the
 * selected (or a new) appointment with New, Save and Delete. All data and rules live in
 * CalendarViewModel, which the page takes from the service container.
 */
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using Valneren.App.ViewModels;

namespace Valneren.App.Views;

public partial class CalendarPage : UserControl
{
    public CalendarPage()
    {
        InitializeComponent();
        var vm = App.Host.Services.GetRequiredService<CalendarViewModel>();
        DataContext = vm;
        // The main window keeps the page, so each visit rereads the data.
        Loaded += (_, _) => vm.RefreshCommand.Execute(null);
    }
}
