/*
 * Shows a modal, frameless message dialog that takes MessageBox.Show-style parameters and returns
 * the chosen result. Setup picks the icon and creates the buttons. AddButton decides which button
 * is the default and wires each click to store its result and close. Escape closes with a result
 * that depends on the button set, and dragging the card moves the window.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Valneren.App.Views;

/// <summary>Фирменный диалог Valneren вместо системного MessageBox.</summary>
public partial class AppDialog : Window
{
    /// <summary>
    /// Stays MessageBoxResult.None unless a button or Escape sets it, so closing the window any
    /// other way returns None.
    /// </summary>
    private MessageBoxResult _result;
    private MessageBoxResult _escapeResult;

    /// <summary>
    /// The constructor is private, so the dialog is created only through Show.
    /// </summary>
    private AppDialog()
    {
        InitializeComponent();
    }

    /// <summary>Обёртка с тем же порядком параметров, что у <see cref="MessageBox.Show(string, string, MessageBoxButton, MessageBoxImage, MessageBoxResult)"/>.</summary>
    public static MessageBoxResult Show(
        string message,
        string title,
        MessageBoxButton buttons = MessageBoxButton.OK,
        MessageBoxImage image = MessageBoxImage.Information,
        MessageBoxResult defaultResult = MessageBoxResult.None)
    {
        var dialog = new AppDialog();
        dialog.Setup(message, title, buttons, image, defaultResult);

        // The owner is the active window, falling back to the main window. A hidden owner, such as
        // a main window sitting in the tray, is not used, and the dialog centres on the screen
        // instead.
        var owner = System.Windows.Application.Current?.Windows.OfType<Window>()
                        .FirstOrDefault(w => w.IsActive)
                    ?? System.Windows.Application.Current?.MainWindow;
        if (owner is not null && owner.IsVisible && !ReferenceEquals(owner, dialog))
        {
            dialog.Owner = owner;
        }
        else
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        dialog.ShowDialog();
        return dialog._result;
    }

    private void Setup(string message, string title, MessageBoxButton buttons,
        MessageBoxImage image, MessageBoxResult defaultResult)
    {
        Title = title;
        TitleText.Text = title;
        MessageText.Text = message;

        // FindResource throws if a brush key does not resolve from this window, and any image not
        // listed gets the info glyph.
        var (glyph, brushKey) = image switch
        {
            MessageBoxImage.Error => ("×", "Brush.Danger"),
            MessageBoxImage.Question => ("?", "Brush.Primary"),
            MessageBoxImage.Warning => ("!", "Brush.LicTrial"),
            _ => ("i", "Brush.Primary")
        };
        IconGlyph.Text = glyph;
        IconCircle.Background = (Brush)FindResource(brushKey);

        switch (buttons)
        {
            case MessageBoxButton.YesNo:
                AddButton("Да", MessageBoxResult.Yes, image == MessageBoxImage.Warning ? "Button.Danger" : "Button.Primary", defaultResult);
                AddButton("Нет", MessageBoxResult.No, null, defaultResult);
                _escapeResult = MessageBoxResult.No;
                break;

            case MessageBoxButton.OKCancel:
                AddButton("ОК", MessageBoxResult.OK, "Button.Primary", defaultResult);
                AddButton("Отмена", MessageBoxResult.Cancel, null, defaultResult);
                _escapeResult = MessageBoxResult.Cancel;
                break;

            case MessageBoxButton.YesNoCancel:
                AddButton("Да", MessageBoxResult.Yes, "Button.Primary", defaultResult);
                AddButton("Нет", MessageBoxResult.No, null, defaultResult);
                AddButton("Отмена", MessageBoxResult.Cancel, null, defaultResult);
                _escapeResult = MessageBoxResult.Cancel;
                break;

            default:
                AddButton("ОК", MessageBoxResult.OK, "Button.Primary", defaultResult);
                _escapeResult = MessageBoxResult.OK;
                break;
        }
    }

    private void AddButton(string text, MessageBoxResult result, string? styleKey, MessageBoxResult defaultResult)
    {
        var button = new Button
        {
            Content = text,
            MinWidth = 88,
            Margin = new Thickness(8, 0, 0, 0)
        };

        if (styleKey is not null)
        {
            button.Style = (Style)FindResource(styleKey);
        }

        // When defaultResult is None, the first button added becomes the default, so for YesNo
        // that is Yes. A defaultResult that matches no button, such as Cancel with YesNo, leaves
        // no default button.
        button.IsDefault = result == defaultResult
            || (defaultResult == MessageBoxResult.None && ButtonsPanel.Children.Count == 0);

        button.Click += (_, _) =>
        {
            _result = result;
            Close();
        };

        ButtonsPanel.Children.Add(button);

        if (button.IsDefault)
        {
            // Focus waits for Loaded so that it is set once the window is shown.
            Loaded += (_, _) => button.Focus();
        }
    }

    /// <summary>
    /// Escape maps to the cancelling choice: No for YesNo, Cancel where there is one, and OK for a
    /// lone OK.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            _result = _escapeResult;
            Close();
        }
    }

    /// <summary>
    /// A press on a Button, or on a TextBlock whose Parent is a Button, is left to the button. A
    /// press anywhere else starts a window drag, because the frameless window has no title bar.
    /// </summary>
    private void Card_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not Button && e.OriginalSource is not TextBlock { Parent: Button })
        {
            DragMove();
        }
    }
}
