/*
 * The «Нотариус» settings tab: the notary's name forms, region, town and justice office, licence
 * texts, folders, document language and the two window choices (start with Windows, close to the
 * tray), with Save and the templates folder browse. It binds to the SettingsViewModel it is given,
 * which loads the stored values again each time the tab is shown.
 */
using System.Windows.Controls;
using Valneren.App.ViewModels;

namespace Valneren.App.Views;

public partial class NotaryView : UserControl
{
    public NotaryView()
    {
        InitializeComponent();
        Loaded += (_, _) => (DataContext as SettingsViewModel)?.Load();
    }
}
