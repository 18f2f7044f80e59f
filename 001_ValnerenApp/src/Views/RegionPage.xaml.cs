/*
 * The «Регион» page: the region, town and justice-office fields of SettingsViewModel with its Save,
 * so edits made here are stored. The view model comes from the service container.
 */
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using Valneren.App.ViewModels;

namespace Valneren.App.Views;

public partial class RegionPage : UserControl
{
    public RegionPage()
    {
        InitializeComponent();
        DataContext = App.Host.Services.GetRequiredService<SettingsViewModel>();
    }
}
