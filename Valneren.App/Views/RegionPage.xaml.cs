/*
 * The «Регион» page: the region, town and justice-office fields of SettingsViewModel with its Save,
 * so edits made here are stored. The view model comes from the service container and loads the
 * stored values again each time the page is shown.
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
        var vm = App.Host.Services.GetRequiredService<SettingsViewModel>();
        DataContext = vm;
        Loaded += (_, _) => vm.Load();
    }
}
