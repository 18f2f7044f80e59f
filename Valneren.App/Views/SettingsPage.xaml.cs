/*
 * The «Настройки» page: tabs «Нотариус», «Тарифы» and «Лицензия», each showing its part of
 * SettingsPageViewModel, which the page takes from the service container, and «Шаблоны» with the
 * templates library page.
 */
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using Valneren.App.ViewModels;

namespace Valneren.App.Views;

public partial class SettingsPage : UserControl
{
    public SettingsPage()
    {
        InitializeComponent();
        DataContext = App.Host.Services.GetRequiredService<SettingsPageViewModel>();
    }
}
