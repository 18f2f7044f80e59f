/*
 * Opens the template AI helper window. Its view model comes from the app host's service provider,
 * and the privacy warning text is filled in from code.
 */
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Valneren.App.ViewModels;

namespace Valneren.App.Views;

/// <summary>ИИ-помощник для корректировки/создания шаблонов. Область — только Шаблоны.</summary>
public partial class AiTemplateWindow : Window
{
    public AiTemplateWindow()
    {
        InitializeComponent();
        DataContext = App.Host.Services.GetRequiredService<AiTemplateViewModel>();
        PrivacyText.Text = AiTemplateViewModel.PrivacyNotice;
    }
}
