/*
 * Owns the tray icon and its menu, and turns user actions into ShowRequested and ExitRequested
 * events for the host. The bool carried by ShowRequested says whether to open the calendar. It is
 * true only when the user clicks a balloon and the latest balloon was a reminder. That flag is
 * shared between the two Notify methods and the click handler, so each new balloon overwrites it.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Forms;

namespace Valneren.App.Shell;

/// <summary>
/// Иконка приложения в системной панели уведомлений Windows (трее) и её контекстное меню.
/// Левый клик и пункт меню открывают окно, клик по напоминанию о приёме — календарь.
/// </summary>
public sealed class TrayService : IDisposable
{
    private readonly NotifyIcon _icon;
    /// <summary>
    /// Set by whichever Notify method ran last.
    /// </summary>
    private bool _balloonOpensCalendar;

    public event Action<bool>? ShowRequested;
    public event Action? ExitRequested;

    public TrayService()
    {
        var menu = new ContextMenuStrip();
        // The menu item and a left click always pass false, so they open the plain window.
        menu.Items.Add("Открыть Valneren", null, (_, _) => ShowRequested?.Invoke(false));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Выход", null, (_, _) => ExitRequested?.Invoke());

        // Visible is set at construction, so the icon appears as soon as the service exists.
        _icon = new NotifyIcon
        {
            Icon = LoadIcon(),
            Text = "Smart Notary",
            ContextMenuStrip = menu,
            Visible = true
        };
        _icon.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
            {
                ShowRequested?.Invoke(false);
            }
        };
        _icon.BalloonTipClicked += (_, _) => ShowRequested?.Invoke(_balloonOpensCalendar);
    }

    /// <summary>Показывает тост о приёме; клик по нему открывает календарь.</summary>
    public void NotifyReminder(string title, string text)
    {
        _balloonOpensCalendar = true;
        // Reminder balloons ask for 15 seconds, while info balloons ask for 8.
        _icon.ShowBalloonTip(15000, title, text, ToolTipIcon.Info);
    }

    /// <summary>Информационный тост (например, о ежедневном резервном копировании).</summary>
    public void NotifyInfo(string title, string text)
    {
        _balloonOpensCalendar = false;
        _icon.ShowBalloonTip(8000, title, text, ToolTipIcon.Info);
    }

    /// <summary>
    /// Tries three sources in turn: the icon bundled in the application resources, then the icon
    /// tied to the executable, then the system default. Errors in the first two are swallowed, so
    /// building the tray never fails because of the icon.
    /// </summary>
    private static Icon LoadIcon()
    {
        try
        {
            System.Windows.Resources.StreamResourceInfo? info = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Resources/app.ico"));
            if (info is not null)
            {
                return new Icon(info.Stream);
            }
        }
        catch
        {
        }

        try
        {
            string? exe = Environment.ProcessPath;
            if (exe is not null && Icon.ExtractAssociatedIcon(exe) is { } fromExe)
            {
                return fromExe;
            }
        }
        catch
        {
        }

        return SystemIcons.Application;
    }

    public void Dispose()
    {
        // Hiding the icon before disposing it removes it from the tray at once.
        _icon.Visible = false;
        _icon.Dispose();
    }
}
