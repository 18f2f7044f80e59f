/*
 * The tariffs list and card (code, region, name, amount) with New, Save, Delete and Refresh. It
 * binds to the TariffsViewModel it is given: the «Тарифы» settings tab and the «Тарифы» page both
 * show it.
 */
using System.Windows.Controls;

namespace Valneren.App.Views;

public partial class TariffsView : UserControl
{
    public TariffsView() => InitializeComponent();
}
