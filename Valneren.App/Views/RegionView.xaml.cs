/*
 * The region, town and justice-office fields of SettingsViewModel, bound to whatever DataContext
 * the host gives: the «Нотариус» settings tab and the «Регион» page both show it.
 */
using System.Windows.Controls;

namespace Valneren.App.Views;

public partial class RegionView : UserControl
{
    public RegionView() => InitializeComponent();
}
