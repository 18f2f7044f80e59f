/*
 * Help window that takes its data context from the service container and copies both version texts
 * from static properties.
 */
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Valneren.App.ViewModels;

namespace Valneren.App.Views;

public partial class HelpWindow : Window
{
	public HelpWindow()
	{
		InitializeComponent();
		DataContext = App.Host.Services.GetRequiredService<HelpViewModel>();
		VersionText.Text = HelpViewModel.Version;
		WindowsText.Text = HelpViewModel.WindowsVersion;
	}
}
