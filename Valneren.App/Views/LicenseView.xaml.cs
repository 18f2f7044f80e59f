/*
 * The licence screen: status badge, details and hardware id with Refresh, key activation, the
 * receipt of the last payment, and the bank QR purchase (term, QR, amount, countdown, renew,
 * cancel, new purchase). It binds to the LicenseViewModel it is given: the «Лицензия» settings tab
 * and the «Лицензия» page both show it.
 */
using System.Windows.Controls;

namespace Valneren.App.Views;

public partial class LicenseView : UserControl
{
    public LicenseView() => InitializeComponent();
}
