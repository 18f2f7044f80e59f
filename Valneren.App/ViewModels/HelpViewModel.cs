/*
 * Backs the help tab. The constructor evaluates the licence once and fixes the hardware ID and
 * status text, while version and OS text are read statically. The send command checks the
 * description, builds a report from those values plus the tail of the local crash log, and passes
 * it to the injected client. IsSending blocks overlapping sends and is reset in finally, even if
 * sending throws.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valneren.Core.Licensing;
using System.IO;
using System.Runtime.InteropServices;

namespace Valneren.App.ViewModels;

/// <summary>
/// Вкладка «Справка»: версия, Windows, ID ПК, статус лицензии, отправка
/// баг-репорта с хвостом crash-лога.
/// </summary>
public sealed partial class HelpViewModel : ObservableObject
{
    /// <summary>
    /// Upper bound on crash-log characters attached to a report; only the newest part is kept.
    /// </summary>
    private const int MaxLogChars = 60000;

    private readonly LicenseManager _license;
    private readonly IBugReportClient _bugs;

    public HelpViewModel(LicenseManager license, IBugReportClient bugs)
    {
        _license = license;
        _bugs = bugs;

        // Runs once per instance, so the status and ID shown never refresh while this view model
        // lives.
        var state = _license.EvaluateOnStartup();
        HwId = state.HwId;
        // An active licence with an expiry date shows that date in local time as dd.MM.yyyy. Any
        // status other than Active, Trial or Locked shows the expired text.
        LicenseText = state.Status switch
        {
            LicenseStatus.Active => $"Активна{(state.ExpiresAt is { } e ? $", действует до {e.ToLocalTime():dd.MM.yyyy}" : string.Empty)}",
            LicenseStatus.Trial => "Пробный период",
            LicenseStatus.Locked => "Заблокирована",
            _ => "Истекла",
        };
    }

    public static string Version => typeof(HelpViewModel).Assembly.GetName().Version?.ToString(3) ?? "0";

    public static string WindowsVersion => RuntimeInformation.OSDescription;

    public string HwId { get; }

    public string LicenseText { get; }

    [ObservableProperty]
    private bool _isSending;

    [ObservableProperty]
    private string _description = string.Empty;

    [ObservableProperty]
    private string _bugStatus = string.Empty;

    [RelayCommand]
    private async Task SendBugAsync()
    {
        if (IsSending) return;
        // The check runs on the trimmed text, so "  ab  " counts as two characters and is
        // rejected.
        if (Description.Trim().Length < 5)
        {
            BugStatus = "Опишите, что произошло: хотя бы пару слов.";
            return;
        }

        IsSending = true;
        BugStatus = "Отправляем…";
        try
        {
            var report = new BugReport(
                Description.Trim(),
                Version,
                WindowsVersion,
                HwId,
                LicenseText,
                ReadLogTail());
            var ok = await _bugs.SendAsync(report);
            if (ok)
            {
                // Cleared only on success, so after a failure the user can retry without retyping.
                Description = string.Empty;
                BugStatus = "Спасибо, сообщение отправлено.";
            }
            else
            {
                BugStatus = "Не удалось отправить: проверьте интернет и повторите.";
            }
        }
        finally
        {
            IsSending = false;
        }
    }

    /// <summary>Хвост crash-лога — контекст ошибки.</summary>
    private static string ReadLogTail()
    {
        // IO and access errors give an empty tail, so the report is still sent without the log.
        try
        {
            var path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Valneren", "crash.log");
            if (!File.Exists(path)) return string.Empty;
            var text = File.ReadAllText(path);
            // A 75,000-character log yields its last 60,000 characters.
            return text.Length > MaxLogChars ? text[^MaxLogChars..] : text;
        }
        catch (IOException)
        {
            return string.Empty;
        }
        catch (UnauthorizedAccessException)
        {
            return string.Empty;
        }
    }
}
