/*
 * Polls the appointment repository on a dispatcher timer and shows due reminders as tray balloons.
 * Each check opens a fresh service scope, asks for the appointments due at the current local time
 * and looks up their client names. It then sends one balloon per appointment through TrayService
 * and records the reminder with that same timestamp. Start must be called to begin polling, and
 * any failure during a check is swallowed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;

using Microsoft.Extensions.DependencyInjection;

using Valneren.Core.Calendar;
using Valneren.Core.Clients;

namespace Valneren.App.Shell;

/// <summary>
/// Раз в 30 секунд проверяет приёмы, о которых пора напомнить, и показывает напоминание в трее.
/// </summary>
public sealed class ReminderService : IDisposable
{
    private readonly AppHost _host;
    private readonly TrayService _tray;
    /// <summary>
    /// A DispatcherTimer raises Tick on the dispatcher of the thread that created it, so checks and
    /// tray calls run on that thread.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(30) };

    public ReminderService(AppHost host, TrayService tray)
    {
        _host = host;
        _tray = tray;
        _timer.Tick += (_, _) => Check();
    }

    public void Start()
    {
        _timer.Start();
        // Checks at once, so reminders that are already due show without waiting for the first
        // tick.
        Check();
    }

    private void Check()
    {
        try
        {
            // A new scope per check, so the services resolved here are disposed when the check
            // ends.
            using var scope = _host.Services.CreateScope();
            var appointments = scope.ServiceProvider.GetRequiredService<IAppointmentRepository>();
            DateTime now = DateTime.Now;
            IReadOnlyList<Appointment> due = appointments.GetDueReminders(now);
            if (due.Count == 0)
            {
                return;
            }

            // Clients are loaded once per check, and only when something is due.
            IReadOnlyList<Client> clients = scope.ServiceProvider.GetRequiredService<IClientRepository>().GetAll();
            foreach (Appointment appointment in due)
            {
                string client = clients.FirstOrDefault(c => c.Id == appointment.ClientId)?.DisplayName ?? string.Empty;
                // Title and client name are joined with " · ", and blank parts are dropped; with
                // no client, "Консультация" stays as it is, and with both parts empty it falls
                // back to "Приём".
                string heading = string.Join(" · ", new[] { appointment.Title, client }.Where(s => !string.IsNullOrWhiteSpace(s)));
                if (heading.Length == 0)
                {
                    heading = "Приём";
                }

                string text = $"{appointment.StartAt:HH:mm} — {heading}";
                if (!string.IsNullOrWhiteSpace(appointment.Notes))
                {
                    text += "\n" + Shorten(appointment.Notes, 80);
                }

                // The balloon title is the time left until the appointment starts.
                _tray.NotifyReminder(Until(appointment.StartAt - now), text);
                // Recorded after the balloon is shown, with the same time that was used for the
                // query.
                appointments.MarkReminded(appointment.Id, now);
            }
        }
        catch
        {
            // Напоминание — удобство: сбой не должен ронять приложение.
        }
    }

    /// <summary>
    /// Rounds up to whole minutes: 90.2 minutes left gives 91, which reads "Через 1 ч 31 мин", and
    /// exactly 120 reads "Через 2 ч". Under one minute, including a start time already passed,
    /// reads as starting now, and 1440 minutes or more reads as tomorrow.
    /// </summary>
    private static string Until(TimeSpan left)
    {
        if (left.TotalMinutes < 1)
        {
            return "Событие начинается сейчас";
        }

        var minutes = (int)Math.Ceiling(left.TotalMinutes);
        if (minutes < 60)
        {
            return $"Через {minutes} мин";
        }

        if (minutes < 1440)
        {
            return minutes % 60 == 0 ? $"Через {minutes / 60} ч" : $"Через {minutes / 60} ч {minutes % 60} мин";
        }

        return "Событие завтра";
    }

    private static string Shorten(string text, int max)
    {
        // Line breaks become spaces; anything longer than max is cut to max characters plus "…",
        // so 100 characters become 80 and the ellipsis.
        string single = text.Replace("\r", " ").Replace("\n", " ").Trim();
        return single.Length <= max ? single : single[..max] + "…";
    }

    public void Dispose()
    {
        // Only stops the timer; the Tick handler stays attached.
        _timer.Stop();
    }
}
