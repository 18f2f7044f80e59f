/*
 * Client register page: a search box over every field of the card, the list of clients and the
 * card of the selected (or a new) client with New, Save and Delete. All data and rules live in
 * ClientsViewModel, which the page takes from the service container.
 */
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using Valneren.App.ViewModels;

namespace Valneren.App.Views;

public partial class ClientsPage : UserControl
{
    public ClientsPage()
    {
        InitializeComponent();
        var vm = App.Host.Services.GetRequiredService<ClientsViewModel>();
        DataContext = vm;
        // The main window keeps the page, so each visit rereads the data.
        Loaded += (_, _) => vm.RefreshCommand.Execute(null);
    }
}
