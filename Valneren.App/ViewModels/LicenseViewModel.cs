/*
 * Drives the license screen: it turns the license state into status text, colour and details,
 * activates a typed key, and runs a bank QR purchase through PurchaseService. A purchase moves
 * from choosing a plan to waiting for payment to paid. BuyAsync, or a pending order found at
 * startup, starts the wait; OnPaid, a failed or missing order, or CancelPurchase ends it, with
 * BackToChoosing doing the reset. While waiting, two dispatcher timers run: one polls the order
 * every 5 seconds and the other redraws the countdown every second from _expires. ShowOrder is the
 * one place that copies an order into the QR, amount, renew and message properties.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valneren.App.Payments;
using Valneren.Core.Licensing;
using Serilog;

namespace Valneren.App.ViewModels;

/// <summary>
/// Лицензии и покупка.
///
/// Состояния покупки: выбор срока → ожидание оплаты (QR, таймер, отмена) →
/// оплачено.
/// </summary>
public sealed partial class LicenseViewModel : ObservableObject
{
    private readonly LicenseManager _license;
    private readonly PurchaseService _purchase;
    /// <summary>
    /// Created by StartTimers and cleared by StopTimers, so a null timer means no wait is in
    /// progress.
    /// </summary>
    private DispatcherTimer? _pollTimer;
    private DispatcherTimer? _tickTimer;
    /// <summary>
    /// Expiry of the current QR or invoice, read by the one-second tick; null outside the waiting
    /// state, which blanks the countdown.
    /// </summary>
    private DateTimeOffset? _expires;
    /// <summary>
    /// URL of the QR image now on screen, so that polls returning the same URL don't rebuild the
    /// image.
    /// </summary>
    private string? _shownQr;
    /// <summary>
    /// Set while a poll request is in flight; a timer tick that arrives meanwhile returns at once
    /// instead of starting a second request.
    /// </summary>
    private bool _polling;

    [ObservableProperty] private string _statusText = "—";
    [ObservableProperty] private string _statusColor = "#6B7280";
    [ObservableProperty] private string _hwId = string.Empty;
    [ObservableProperty] private string _detailsText = string.Empty;
    [ObservableProperty] private string _message = string.Empty;
    [ObservableProperty] private string _licenseKeyText = string.Empty;
    [ObservableProperty] private bool _isBusy;

    public ObservableCollection<PlanItem> Plans { get; } = [];
    [ObservableProperty] private PlanItem? _selectedPlan;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowPurchase))]
    private bool _isWaiting;

    [ObservableProperty] private bool _isChoosing = true;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowPurchase))]
    private bool _isPaid;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowPurchase))]
    private bool _isPurchaseOpen;

    /// <summary>Блок «Купить лицензию» виден после раскрытия, пока идёт оплата или после неё.</summary>
    public bool ShowPurchase => IsPurchaseOpen || IsWaiting || IsPaid;

    /// <summary>
    /// Changing this also raises PurchaseTitle, which is built from it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PurchaseTitle))]
    private string _buyButtonText = "Купить";
    [ObservableProperty] private bool _hasReceipt;
    [ObservableProperty] private bool _showQr;
    [ObservableProperty] private bool _canRenew;
    [ObservableProperty] private string _waitTitle = string.Empty;
    [ObservableProperty] private string _waitAmount = string.Empty;
    [ObservableProperty] private ImageSource? _qrImage;
    [ObservableProperty] private string _countdownText = string.Empty;
    [ObservableProperty] private string _purchaseMessage = string.Empty;

    /// <summary>«Купить» для новых покупателей, «Продлить» для действующих и истёкших.</summary>
    public string PurchaseTitle => BuyButtonText + " лицензию";

    /// <summary>Заказ, показанный на экране ожидания оплаты.</summary>
    private OrderDto? _currentOrder;

    private static string AppVersion =>
        typeof(LicenseViewModel).Assembly.GetName().Version?.ToString(3) ?? "0";

    public LicenseViewModel(LicenseManager license, PurchaseService purchase)
    {
        _license = license;
        _purchase = purchase;
        // The receipt button depends only on a stored paid order id, so it can show before any
        // network call.
        HasReceipt = _purchase.LastPaidOrderId != null;
        Refresh();
        // Fire-and-forget: InitPurchaseAsync catches its own exceptions and reports them in
        // PurchaseMessage, so nothing escapes to the caller.
        _ = InitPurchaseAsync();
    }

    /// <summary>
    /// Обновляет статус из текущего состояния и пробует проверить сервер. Кнопка
    /// нужна, когда лицензия истекла из-за долгого отсутствия связи с сервером.
    /// </summary>
    [RelayCommand]
    private async Task RefreshAsync()
    {
        try
        {
            // Any failure, including no network, is swallowed; the status below is then rebuilt
            // from local state only.
            await _license.TryRefreshAsync("Valneren", AppVersion);
        }
        catch
        {
            // Нет сети — покажем то, что есть.
        }
        Refresh();
        // Plans load here only if the earlier attempt left the list empty, so this button also
        // retries loading prices.
        if (Plans.Count == 0)
        {
            await LoadPlansAsync();
        }
    }

    private void Refresh()
    {
        // Every status, colour and details text is derived from this one evaluation, which also
        // supplies the hardware id.
        var state = _license.EvaluateOnStartup();
        HwId = state.HwId;
        // «Продлить» для тех, кто уже платил, даже если лицензия сейчас без срока.
        BuyButtonText = state.Status is LicenseStatus.Active or LicenseStatus.Expired
            ? "Продлить" : "Купить";

        switch (state.Status)
        {
            case LicenseStatus.Active:
                StatusText = "Активна";
                StatusColor = "#16A34A";
                DetailsText = state.ExpiresAt is { } a
                    ? $"Действует до {a.ToLocalTime():dd.MM.yyyy}." : string.Empty;
                break;

            case LicenseStatus.Trial:
            {
                StatusText = "Пробный период";
                StatusColor = "#F59E0B";
                // Whole days are truncated and the result is floored at zero: a trial started 3.6
                // days ago gives 15 − 3 = 12, and one started 20 days ago gives 0. With no start
                // time the full 15 is shown.
                int days = state.GraceStartedAt is { } g
                    ? Math.Max(0, (15 - (int)(DateTime.UtcNow - g).TotalDays))
                    : 15;
                DetailsText = $"Осталось дней: {days} из {15}.";
                break;
            }

            case LicenseStatus.Locked:
                StatusText = "Заблокирована";
                StatusColor = "#DC2626";
                DetailsText = "Создание и редактирование документов недоступно. " +
                              "Купите лицензию ниже на этой странице или введите ключ, если он у вас есть.";
                break;

            case LicenseStatus.Expired:
                StatusText = "Истекла";
                StatusColor = "#DC2626";
                DetailsText = "Срок лицензии закончился или давно не было связи с сервером. " +
                              "Подключитесь к интернету и нажмите «Обновить статус».";
                break;
        }
    }

    [RelayCommand]
    private async Task ActivateAsync()
    {
        // The busy flag blocks a second activation while one is running; finally always clears it
        // and refreshes the status, whether the activation succeeded or failed.
        if (IsBusy) return;
        IsBusy = true;
        Message = "Обращение к серверу лицензий…";
        try
        {
            var result = await _license.RequestActivationAsync(LicenseKeyText, "Valneren", AppVersion);
            Message = result.Success ? "Лицензия активирована." : result.Error ?? "Не удалось активировать лицензию.";
            // The key box is cleared only on success, so a rejected key stays in place for
            // correction.
            if (result.Success) LicenseKeyText = string.Empty;
        }
        finally
        {
            IsBusy = false;
            Refresh();
        }
    }

    // ---- Покупка ------------------------------------------------------

    /// <summary>Тарифы при открытии. Если покупка ещё идёт — сразу экран ожидания.</summary>
    private async Task InitPurchaseAsync()
    {
        try
        {
            await LoadPlansAsync();
            if (_purchase.PendingOrderId != null)
            {
                // Покупка не была завершена: сразу показываем экран ожидания и
                // сразу проверяем заказ на сервере.
                IsChoosing = false;
                IsWaiting = true;
                PurchaseMessage = "Проверяем оплату…";
                // Checks the pending order once right away; timers start only if that check left
                // the screen still waiting, not paid or reset.
                await PollOnceAsync();
                if (IsWaiting) StartTimers();
            }
        }
        catch (Exception ex)
        {
            PurchaseMessage = "Покупка временно недоступна.";
            Log.Warning(ex, "Не удалось инициализировать покупку лицензии");
        }
    }

    private async Task LoadPlansAsync()
    {
        var plans = await _purchase.GetPlansAsync();
        // On a null or empty reply the current plan list is kept and only the message changes.
        if (plans == null || plans.Count == 0)
        {
            PurchaseMessage = "Не удалось получить цены: нет связи с сервером. Нажмите «Обновить статус».";
            return;
        }

        // The 1-month price is the basis for discounts; with no such plan it is 0 and no plan
        // shows a discount.
        var monthlyPrice = plans.FirstOrDefault(p => p.Months == 1)?.Price ?? 0;
        Plans.Clear();
        foreach (var p in plans.OrderBy(p => p.Months))
        {
            // Discount is the saving against paying monthly: monthly 500 and 12 months for 5000
            // gives 5000·100/6000 ≈ 83, so "выгода 17%".
            var discount = monthlyPrice > 0 && p.Months > 1
                ? 100 - (int)Math.Round(p.Price * 100.0 / (monthlyPrice * p.Months))
                : 0;
            Plans.Add(new PlanItem(
                p.Months,
                PurchaseFormat.Term(p.Months),
                PurchaseFormat.Money(p.Price),
                discount > 0 ? $"выгода {discount}%" : string.Empty));
        }
        // Keeps an existing selection and otherwise picks the shortest term, since the list is
        // sorted by months.
        SelectedPlan ??= Plans.FirstOrDefault();
        // Only clears the message outside waiting and paid, so payment messages survive a plan
        // reload.
        if (!IsWaiting && !IsPaid) PurchaseMessage = string.Empty;
    }

    /// <summary>Кнопка «Купить лицензию» раскрывает или сворачивает блок; при раскрытии без тарифов загружает их.</summary>
    [RelayCommand]
    private void TogglePurchase()
    {
        if (IsWaiting) return; // оплату отменяют явной кнопкой
        // Collapsing also clears IsPaid, because ShowPurchase stays true while either flag is set.
        if (ShowPurchase)
        {
            // Сворачиваем: оплаченная квитанция остаётся доступной через кнопку в «Уже купили».
            IsPaid = false;
            IsPurchaseOpen = false;
            PurchaseMessage = string.Empty;
        }
        else
        {
            IsPurchaseOpen = IsChoosing = true;
            if (Plans.Count == 0) _ = LoadPlansAsync();
        }
    }

    /// <summary>Оформляет заказ на выбранный срок и переходит к оплате по QR.</summary>
    [RelayCommand]
    private async Task BuyAsync()
    {
        // Without a selected plan nothing happens; the busy flag also keeps a double click from
        // creating two orders.
        if (IsBusy || SelectedPlan == null) return;
        IsBusy = true;
        PurchaseMessage = "Создаём заказ…";
        try
        {
            var step = await _purchase.StartAsync(SelectedPlan.Months, "qr");
            // A null order means the service refused or failed; the screen stays in plan choice
            // with the described error.
            if (step.Order == null)
            {
                PurchaseMessage = PurchaseService.Describe(step.Error, step.Message);
                return;
            }
            PurchaseMessage = string.Empty;
            IsChoosing = false;
            IsPaid = false;
            IsWaiting = true;
            ShowOrder(step.Order);
            // Timers start after ShowOrder so that _expires is already set when the first
            // countdown tick reads it.
            StartTimers();
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Отменяет ожидание и возвращает к выбору.</summary>
    [RelayCommand]
    private void CancelPurchase()
    {
        // Timers stop before the service cancels, so no new poll or countdown tick runs against a
        // cancelled order.
        StopTimers();
        _purchase.Cancel();
        BackToChoosing();
    }

    /// <summary>Создаёт новый QR для того же заказа, когда время старого истекло.</summary>
    [RelayCommand]
    private async Task RenewQrAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            var step = await _purchase.RenewAsync();
            if (step.Order == null)
            {
                PurchaseMessage = PurchaseService.Describe(step.Error, step.Message);
                return;
            }
            PurchaseMessage = string.Empty;
            // The same order comes back with a new QR URL and expiry; the screen stays in the
            // waiting state and the existing timers keep running.
            ShowOrder(step.Order);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Возвращает к выбору тарифа и новой покупке.</summary>
    [RelayCommand]
    private void NewPurchase()
    {
        IsPurchaseOpen = true;
        IsPaid = false;
        PurchaseMessage = string.Empty;
        BackToChoosing();
    }

    /// <summary>Сохраняет квитанцию о последней оплате в PDF.</summary>
    [RelayCommand]
    private async Task DownloadReceiptAsync()
    {
        // Fetched again at click time instead of taken from _currentOrder, so a receipt works in a
        // later session.
        var order = await _purchase.GetLastPaidAsync();
        if (order == null)
        {
            PurchaseMessage = "Не удалось получить данные оплаты. Проверьте интернет и повторите.";
            return;
        }
        // The shown order number is the first 8 characters of the id in upper case; shorter ids
        // are used as they are.
        var number = order.OrderId.Length >= 8
            ? order.OrderId[..8].ToUpperInvariant()
            : order.OrderId;
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = "Квитанция " + number + ".pdf",
            Filter = "PDF (*.pdf)|*.pdf",
        };
        // A cancelled dialog exits before the PDF is built.
        if (dialog.ShowDialog() != true) return;
        try
        {
            var pdf = ReceiptPdf.Build(order);
            await File.WriteAllBytesAsync(dialog.FileName, pdf);
            PurchaseMessage = "Квитанция сохранена: " + dialog.FileName;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            PurchaseMessage = "Не удалось сохранить файл. Выберите другую папку.";
        }
    }

    /// <summary>Сбрасывает ожидание оплаты и возвращает к выбору тарифа.</summary>
    private void BackToChoosing()
    {
        // Clears all order state, including _shownQr, so the next order's QR is always built
        // fresh.
        IsWaiting = false;
        IsChoosing = true;
        ShowQr = false;
        QrImage = null;
        _shownQr = null;
        _currentOrder = null;
        _expires = null;
        CountdownText = string.Empty;
    }

    /// <summary>Показывает сумму, QR-код и оставшееся время заказа.</summary>
    private void ShowOrder(OrderDto order)
    {
        _currentOrder = order;
        _expires = order.ExpiresAtValue;
        WaitAmount = "К оплате: " + PurchaseFormat.Money(order.Amount) + " — " + PurchaseFormat.Term(order.Months);

        bool qr = order.Method == "qr" && !string.IsNullOrEmpty(order.QrUrl);
        ShowQr = qr;
        // The image is rebuilt only when the URL changes, since each 5-second poll calls this with
        // the same order.
        if (qr && _shownQr != order.QrUrl)
        {
            QrImage = QrImageFactory.Create(order.QrUrl!);
            _shownQr = order.QrUrl;
        }
        WaitTitle = "Отсканируйте QR в приложении банка";

        // An order counts as expired when the server says so or when the local clock has passed
        // its expiry time.
        bool expired = order.Status == "expired"
                       || (_expires is { } e && e <= DateTimeOffset.Now);
        // Renewal is offered only for QR orders that are pending or expired and whose time is up.
        CanRenew = order.Method == "qr"
                   && order.Status is "pending" or "expired" && expired;
        if (order.Status == "mismatch")
        {
            PurchaseMessage = "Сумма платежа не совпала с заказом. Обратитесь к поставщику, номер заказа "
                              + order.OrderId[..Math.Min(8, order.OrderId.Length)].ToUpperInvariant() + ".";
        }
        else if (expired)
        {
            // Only QR orders can be renewed; other methods are told to cancel and start over.
            PurchaseMessage = order.Method == "qr"
                ? "Время QR вышло. Нажмите «Обновить QR»."
                : "Время счёта вышло. Нажмите «Отмена» и оформите покупку заново.";
        }

        UpdateCountdown();
    }

    private void UpdateCountdown()
    {
        // Outside the waiting state, or with no expiry known, the countdown stays blank.
        if (_expires is not { } e || !IsWaiting)
        {
            CountdownText = string.Empty;
            return;
        }
        var left = e - DateTimeOffset.Now;
        if (left <= TimeSpan.Zero)
        {
            CountdownText = string.Empty;
            // The !CanRenew check makes the renew prompt appear once when time runs out, not on
            // every later one-second tick.
            if (_currentOrder is { Method: "qr" } && !CanRenew)
            {
                CanRenew = true;
                PurchaseMessage = "Время QR вышло. Нажмите «Обновить QR».";
            }
            return;
        }
        // Minutes are the whole total, not the minutes part: 2 min 5.7 s left shows "Осталось
        // 2:05", and 75 minutes shows "75:00".
        CountdownText = $"Осталось {(int)left.TotalMinutes}:{left.Seconds:00}";
    }

    /// <summary>Один запрос статуса. Гонка таймера не нужна: флаг _polling.</summary>
    private async Task PollOnceAsync()
    {
        if (_polling) return;
        _polling = true;
        try
        {
            var step = await _purchase.PollAsync();
            // Success requires both the activated flag and a returned order; either one alone
            // falls through to the checks below.
            if (step.Activated && step.Order is { } paid)
            {
                OnPaid(paid);
                return;
            }
            if (step.Order is { } order)
            {
                // A failed or cancelled order ends the wait for good; the message is set after
                // BackToChoosing so the reset does not touch it.
                if (order.Status is "failed" or "cancelled")
                {
                    StopTimers();
                    BackToChoosing();
                    PurchaseMessage = "Платёж не прошёл или отменён. Оформите покупку заново.";
                    return;
                }
                ShowOrder(order);
                if (step.Error == "activation_failed")
                {
                    PurchaseMessage = PurchaseService.Describe(step.Error, step.Message);
                }
            }
            else if (step.Error is "not_found" or "no_order")
            {
                StopTimers();
                BackToChoosing();
            }
        }
        finally
        {
            _polling = false;
        }
    }

    private void OnPaid(OrderDto order)
    {
        StopTimers();
        IsWaiting = false;
        IsChoosing = false;
        IsPaid = true;
        HasReceipt = true;
        _currentOrder = order;
        // Refresh runs before the message is built, so DetailsText already holds the new expiry
        // date.
        Refresh();
        PurchaseMessage = "Оплата получена, лицензия активирована. " + DetailsText;
    }

    private void StartTimers()
    {
        // Stopping first keeps a repeated start from leaving two sets of timers running.
        StopTimers();
        _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        // Ticks fire every 5 seconds whether or not the previous request has returned; overlap is
        // prevented by _polling inside PollOnceAsync.
        _pollTimer.Tick += async (_, _) => await PollOnceAsync();
        _pollTimer.Start();
        _tickTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _tickTimer.Tick += (_, _) => UpdateCountdown();
        _tickTimer.Start();
    }

    private void StopTimers()
    {
        _pollTimer?.Stop();
        _pollTimer = null;
        _tickTimer?.Stop();
        _tickTimer = null;
    }
}
