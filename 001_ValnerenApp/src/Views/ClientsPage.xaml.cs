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
        DataContext = App.Host.Services.GetRequiredService<ClientsViewModel>();
    }
}
