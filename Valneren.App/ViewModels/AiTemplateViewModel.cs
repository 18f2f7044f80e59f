/*
 * Drives the AI assistant window: pasted contract text is checked for length and license, then
 * sent with the license key and hardware id to the injected client. A successful reply is split
 * into template text and a report, and placeholders the program does not recognise are listed
 * separately; a failure becomes a status message built from the error code and usage counts.
 * IsBusy stays set for the whole request and disables the convert command, so only one request
 * runs at a time.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valneren.App.Shell;
using Valneren.Core.Licensing;
using Valneren.Core.Templates;

namespace Valneren.App.ViewModels;

public sealed partial class AiTemplateViewModel : ObservableObject
{
    // Shown upfront: client personal data must not be put into the text sent for conversion.
    public const string PrivacyNotice =
        "Не вставляйте персональные данные клиентов (ФИО, ИИН, адреса). " +
        "Ответственность за передачу персональных данных лежит на пользователе.";

    private readonly LicenseManager _license;
    private readonly IAiTemplateClient _client;

    /// <summary>
    /// CharsText and IinWarning are computed from this text, so a change here also raises
    /// notifications for them.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CharsText), nameof(IinWarning))]
    private string _inputText = string.Empty;

    [ObservableProperty]
    private string _resultText = string.Empty;

    [ObservableProperty]
    private string _reportText = string.Empty;

    [ObservableProperty]
    private string _unknownText = string.Empty;

    [ObservableProperty]
    private string _status = string.Empty;

    /// <summary>
    /// Changing IsBusy makes the UI re-query CanConvert, which disables the convert button while a
    /// request runs.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConvertCommand))]
    private bool _isBusy;

    public AiTemplateViewModel(LicenseManager license, IAiTemplateClient client)
    {
        _license = license;
        _client = client;
    }

    /// <summary>
    /// Counts the raw text, while ConvertAsync checks the trimmed text against the same 30000
    /// limit.
    /// </summary>
    public string CharsText => $"{InputText.Length} из {AiTemplateAssistant.MaxChars} символов";

    public string IinWarning =>
        AiTemplateAssistant.LooksLikeIin(InputText) ? "Похоже на ИИН, удалите персональные данные." : string.Empty;

    [RelayCommand(CanExecute = nameof(CanConvert))]
    private async Task ConvertAsync()
    {
        // Trimming makes whitespace-only input count as empty. The limits are inclusive: 79
        // characters is too short, 80 and 30000 pass, 30001 is too long.
        var input = InputText.Trim();
        if (input.Length == 0)
        {
            Status = "Вставьте текст шаблона.";
            return;
        }
        if (input.Length < AiTemplateAssistant.MinChars)
        {
            Status = AiTemplateAssistant.Describe("too_short", 0, 0);
            return;
        }
        if (input.Length > AiTemplateAssistant.MaxChars)
        {
            Status = AiTemplateAssistant.Describe("too_long", 0, 0);
            return;
        }
        if (LicenseGuard.IsBlocked(_license))
        {
            Status = LicenseGuard.Message("ИИ-помощник");
            return;
        }
        // Runs only after the blocked-license check; an empty key counts as no license, and the
        // key and HwId are sent with the request.
        var license = _license.EvaluateOnStartup();
        if (license.LicenseKey.Length == 0)
        {
            Status = "ИИ-помощник доступен по действующей лицензии. Купите или активируйте её: Настройки → Лицензия.";
            return;
        }

        IsBusy = true;
        Status = "Преобразование… это может занять до минуты.";
        // Earlier output is cleared before the call, so a failed request leaves empty fields
        // rather than stale results.
        ResultText = ReportText = UnknownText = string.Empty;
        try
        {
            // The finally block resets IsBusy whether the call returns, fails or throws.
            var result = await _client.ConvertAsync(license.LicenseKey, license.HwId, input);
            if (!result.Ok)
            {
                // The detail is added in parentheses only when it is not empty.
                Status = AiTemplateAssistant.Describe(result.Error, result.Used, result.Limit) +
                         (result.Detail.Length > 0 ? " (" + result.Detail + ")" : string.Empty);
                return;
            }

            var (template, report) = AiTemplateAssistant.SplitReport(result.Text);
            ResultText = template;
            ReportText = report;
            var unknown = AiTemplateAssistant.UnknownPlaceholders(template);
            UnknownText = unknown.Count == 0
                ? string.Empty
                : "Неизвестные плейсхолдеры (их нет в программе, проверьте): " + string.Join(", ", unknown);
            // A limit of zero or less is treated as no quota; with Used 3 and Limit 50 the status
            // reads "3 of 50".
            Status = result.Limit > 0
                ? $"Готово. Использовано в этом месяце: {result.Used} из {result.Limit}. Проверьте результат перед созданием шаблона."
                : "Готово. Проверьте результат перед созданием шаблона.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanConvert() => !IsBusy;

    [RelayCommand]
    private void Copy()
    {
        if (ResultText.Length == 0)
        {
            Status = "Копировать пока нечего.";
            return;
        }
        try
        {
            // The clipboard can be locked by another process, so a failure is shown in Status
            // instead of being thrown.
            Clipboard.SetText(ResultText);
            Status = "Скопировано. Вставьте текст в новый шаблон: Настройки → Шаблоны → Новый.";
        }
        catch (Exception ex)
        {
            Status = "Не удалось скопировать: " + ex.Message;
        }
    }
}
