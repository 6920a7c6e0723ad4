/*
 * Runs a multi-step purchase dialog: a renew step for choosing a tariff and device count, a
 * confirm step for choosing a payment method, a success step, and slot top-up steps. Init must
 * supply the account service and purchase callback before Show is called. Show resets all
 * per-display state from the account state, maps cached plans, builds the tariff cards, renders
 * them, then calls StartPlansRetry and LoadMethodsAsync. Every user action changes a shared field
 * such as _deviceCount or _selectedPlanId and then calls RenderRenew, which redraws from those
 * fields. Hide either cancels polling or, when payment watch is enabled, leaves it running.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using ServiceLib.Events;
using ServiceLib.Manager;
using ServiceLib.Fennenor.Account;
using ServiceLib.Fennenor.Journal;

namespace v2rayN.Desktop.Views;

public partial class FennenorPurchaseDialog : UserControl
{
    /// <summary>
    /// Tariff preselected by default and the only one drawn as the large full-width card in
    /// BuildTariffCards; it is also the initial slot plan.
    /// </summary>
    private const string DefaultPlanId = "year";
    private const string BrandHex = "#00FFA3";
    private const string CardBgHex = "#0D1210";
    /// <summary>
    /// Eight-digit hex is alpha-first ARGB in Avalonia, so this is the brand green at low opacity
    /// for a selected card's background.
    /// </summary>
    private const string CardSelBgHex = "#1400FFA3";
    private const string CardBorderHex = "#1AFFFFFF";
    private const string TextWhiteHex = "#FFFFFF";
    private const string TextMutedHex = "#A1A1AA";
    private const string BadgeBgHex = "#1A00FFA3";
    private const string BadgeBorderHex = "#3300FFA3";

    /// <summary>
    /// Assigned only by Init and declared with null!, so Init has to run before anything reads it.
    /// </summary>
    private FennenorAccountService _service = null!;
    private Action<AccountState>? _onPurchased;

    // данные тарифов с сервера; до их прихода показывается плейсхолдер
    private IReadOnlyList<FennenorPlanDisplay> _plans = Array.Empty<FennenorPlanDisplay>();

    /// <summary>
    /// Overwritten on every Show from the renew defaults; RenderRenew highlights the card whose
    /// PlanId equals it.
    /// </summary>
    private string _selectedPlanId = DefaultPlanId;

    // число устройств и пределы мест из тарифа
    private int _deviceCount = 1;

    /// <summary>
    /// Both start from the defaults for no subscription and an inactive account; Show recomputes
    /// them from real state so the range always matches the defaults it came from.
    /// </summary>
    private FennenorRenewDefaults _renewDefaults = FennenorPlansModel.RenewDefaultsOf(null, isActive: false);
    private FennenorSeatsRange _seatsRange = FennenorPlansModel.RangeOf(
        FennenorPlansModel.RenewDefaultsOf(null, isActive: false));
    private int _licenseStart, _licenseEnd, _privacyStart, _privacyEnd;

    private FennenorApiClient _api = null!;
    private FennenorAccountService _account = null!;
    private FennenorPurchaseService _purchase = null!;
    private FennenorPlansCache _plansCache = null!;
    private int _plansRetryGen;
    /// <summary>
    /// Drives the retry button's text, underline, opacity and enabled state in RenderRenew.
    /// </summary>
    private bool _plansLoading;

    // выбранный способ оплаты
    private FennenorPaymentType _selectedType = FennenorPaymentType.LocalCard;
    private int? _selectedMethodId;
    private List<ServiceLib.Fennenor.Account.Models.FennenorPaymentMethod> _savedMethods = new();

    private bool _useNewMethod = true;
    private readonly List<TariffView> _tariffViews = new();
    private readonly List<MethodView> _methodViews = new();

    /// <summary>
    /// Taken from the subscription on Show; stays null when there is no state or no subscription.
    /// </summary>
    private string? _currentExpiresAt;
    private string? _paymentId;
    private CancellationTokenSource? _pollCts;
    private bool _busy;
    private DispatcherTimer? _autoClose;

    private int _plannedDevices = 1;
    private FennenorPlanDisplay? _plannedPlan;

    // режим докупки слотов: true — показан экран докупки вместо карт
    private bool _slotMode;
    private FennenorSeatsView? _slotSeats;
    private int _slotTarget;
    // минимум к покупке
    private int _slotMinTarget;
    private FennenorSlotQuote? _slotQuote;
    private string? _slotLastQuoteError;
    private int _slotQuoteSeq;
    private string _slotPlan = DefaultPlanId;

    private FennenorSlotTopUpService _slots = null!;
    private FennenorSlotBill? _slotWaitingFor;
    private bool _slotPaying;
    private bool _slotOpened;
    private bool _slotSavedOff;
    private string? _slotPayError;
    private string? _slotNotice;
    private string? _slotChargeError;
    private string? _slotEndIso;
    // авто-закрытие после зачёта
    private DispatcherTimer? _slotDoneClose;
    private readonly List<IDisposable> _kassaLook = new();

    private const string ExtraSeatsLabel = "Ещё мест";

    /// <summary>
    /// Static, so every instance of the dialog shares it.
    /// </summary>
    private static FennenorChargeMarkerStore? _sharedChargeMarkers;

    private const string QuoteErrorTitle = "Не удалось узнать цену доплаты";
    private const string PayErrorTitle = "Не удалось перейти к оплате";
    private const string ChargeErrorTitle = "Оплата не прошла";

    private const string SavedNotShown = "Этого способа больше нет в списке. Выбрана оплата через СБП.";
    private const string PaymentOpenedLabel = "ОПЛАТА ОТКРЫТА";
    private const string AmberHex = "#FFB800";
    private const string ErrorHex = "#EF4444";

    /// <summary>
    /// Both close buttons, a press on the scrim and Escape all route to Hide, so every way out runs
    /// the same cancel-or-hint logic.
    /// </summary>
    public FennenorPurchaseDialog()
    {
        InitializeComponent();

        btnCloseRenew.Click += (_, _) => Hide();
        btnCloseConfirm.Click += (_, _) => Hide();
        dlgScrim.PointerPressed += (_, _) => Hide();

        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                Hide();
                // Marks Escape handled so it is not also processed by handlers further up the
                // tree.
                e.Handled = true;
            }
        };

        btnProceed.Click += (_, _) => GoToConfirm();
        btnPlansRetry.Click += (_, _) => RetryPlansNow();
        // In slot mode Back returns to the slot screen; otherwise it returns to the renew step.
        btnBack.Click += (_, _) => { if (_slotMode) BackToSlot(); else GoToRenew(); };
        btnDeviceMinus.Click += (_, _) => ChangeDevices(-1);
        btnDevicePlus.Click += (_, _) => ChangeDevices(+1);

        btnPay.Click += async (_, _) => await OnPayAsync();
        btnCheckPayment.Click += async (_, _) => await OnCheckPaymentAsync();

        // Each watch state is posted to the UI dispatcher, so ApplyWatchOutcome runs on the UI
        // thread whatever thread publishes the event.
        AppEvents.FennenorPaymentWatchChanged.AsObservable().Subscribe(state =>
            Avalonia.Threading.Dispatcher.UIThread.Post(() => ApplyWatchOutcome(state)));

        BuildDisclaimer();
    }

    public void Init(FennenorAccountService service, Action<AccountState>? onPurchased)
    {
        _service = service;
        _onPurchased = onPurchased;
    }

    /// <summary>
    /// Order matters: the range must be computed from the new defaults before the device count is
    /// clamped into it, and the cards must be built before RenderRenew iterates _tariffViews.
    /// </summary>
    public void Show(AccountState state)
    {
        // A null state yields a null expiry and defaults computed as if there were no subscription
        // and the account were inactive.
        _currentExpiresAt = state?.Subscription?.ExpiresAt;
        ResetSlotMode();
        _renewDefaults = FennenorPlansModel.RenewDefaultsOf(state?.Subscription, state?.IsActive == true);
        _seatsRange = FennenorPlansModel.RangeOf(_renewDefaults);
        // Cached plans are mapped against the current UTC time; if the cache yields none, no cards
        // are built and RenderRenew shows the prices-not-loaded state.
        _plans = FennenorPlansModel.MapPlans(PlansCache().Get(), DateTimeOffset.UtcNow);
        _selectedPlanId = _renewDefaults.PlanId;
        // число устройств — из купленных, в пределах мест
        _deviceCount = Math.Clamp(_renewDefaults.Devices, _seatsRange.Min,
            _seatsRange.ShownMax);

        // новый показ — способ оплаты заново
        _selectedType = FennenorPaymentType.LocalCard;
        _useNewMethod = true;
        _selectedMethodId = null;
        _savedMethods = new List<ServiceLib.Fennenor.Account.Models.FennenorPaymentMethod>();

        _busy = false;
        _paymentId = null;

        _plannedPlan = null;
        _plannedDevices = 1;
        // Reset so the "you can close the window" hint can appear once more for this display.
        _waitHintShown = false;

        BuildTariffCards();
        RenderRenew();
        ResetConfirmPayState();
        ShowStep(stepRenew);

        IsVisible = true;
        Focusable = true;
        Focus();
        PlayIntro();
        StartPlansRetry();
        LoadMethodsAsync();

        FennenorUiJournal.Ui("pay", "pay:opened");
    }

    public void Hide()
    {
        // Without payment watch, closing cancels polling. With it, polling keeps running and the
        // user may get a one-time hint.
        if (!(AppManager.Instance.Config?.UiItem?.FennenorUx?.UsePaymentWatch == true))
        {
            _pollCts?.Cancel();
        }
        else
        {
            NotifyWaitKeepsRunning();
        }
        // Stops the auto-close timer so it cannot fire against a hidden dialog.
        _autoClose?.Stop();
        StopPlansRetry();
        IsVisible = false;
    }

    // «Окно можно закрыть — приложение само дождётся ответа» — один раз за показ,
    // только если есть что ждать
    private bool _waitHintShown;

    private void NotifyWaitKeepsRunning()
    {
        // The hint needs three things: it has not been shown yet, the dialog is still visible
        // (Hide clears IsVisible only after this call), and a payment is pending.
        if (_waitHintShown
            || !IsVisible
            || FennenorPendingPaymentService.Instance.PendingPaymentId == null)
        {
            return;
        }

        _waitHintShown = true;
        FennenorToastHost.TryShow(
            "Окно можно закрыть — приложение само дождётся ответа.",
            FennenorToastKind.Info);
    }

    // ── navigation ────────────────────────────────────────────────────────────

    private void ShowStep(Control step)
    {
        // Exactly one step ends up visible; any other control passed in hides all five.
        stepRenew.IsVisible = step == stepRenew;
        stepConfirm.IsVisible = step == stepConfirm;
        stepSuccess.IsVisible = step == stepSuccess;
        stepSlot.IsVisible = step == stepSlot;
        stepSlotDone.IsVisible = step == stepSlotDone;

        // тестовый id кнопки закрытия — только у видимого шага
        AutomationProperties.SetAutomationId(btnCloseRenew, ReferenceEquals(step, stepRenew) ? "pay.close" : null);
        AutomationProperties.SetAutomationId(btnCloseConfirm, ReferenceEquals(step, stepConfirm) ? "pay.close" : null);
    }

    private void GoToConfirm()
    {
        // With no matching plan, for example before prices load, nothing happens; RenderRenew also
        // disables btnProceed in that case.
        if (SelectedPlan() == null) return;

        BuildMethodCards();
        RenderConfirm();
        ResetConfirmPayState();
        ShowStep(stepConfirm);
    }

    private void GoToRenew()
    {
        // Same rule as Hide: polling is cancelled only when payment watch is off.
        if (!(AppManager.Instance.Config?.UiItem?.FennenorUx?.UsePaymentWatch == true))
        {
            _pollCts?.Cancel();
        }
        RenderRenew();
        ShowStep(stepRenew);
    }

    private void ChangeDevices(int delta)
    {
        // StepDevices gets the current count, the requested count and the range, and decides the
        // new value; RenderRenew then refreshes the count and the +/- buttons.
        _deviceCount = FennenorPlansModel.StepDevices(_deviceCount, _deviceCount + delta, _seatsRange);
        RenderRenew();
    }

    private void SelectPlan(string planId)
    {
        _selectedPlanId = planId;
        RenderRenew();
    }

    // ── рендер экрана подписки ────────────────────────────────────────────────

    private void RenderRenew()
    {
        foreach (var view in _tariffViews)
        {
            var plan = PlanById(view.PlanId);
            // Cards whose plan is no longer in _plans are left untouched.
            if (plan == null) continue;
            // Invariant culture keeps the digits independent of the system locale.
            view.Price.Text = FennenorPlansModel.PriceOf(plan, _deviceCount)
                .ToString(CultureInfo.InvariantCulture);
            var selected = view.PlanId == _selectedPlanId;
            view.Card.BorderBrush = Brush(selected ? BrandHex : CardBorderHex);
            view.Card.BorderThickness = new Avalonia.Thickness(selected ? 2 : 1);
            view.Card.Background = Brush(selected ? CardSelBgHex : CardBgHex);
        }

        var selectedPlan = SelectedPlan();
        var price = selectedPlan == null
            ? (int?)null
            : FennenorPlansModel.PriceOf(selectedPlan, _deviceCount);

        // без цен итоговая строка — словесное состояние
        txtRenewPrice.Text = price is { } priceValue ? priceValue + " ₽" : string.Empty;
        txtRenewPrice.IsVisible = price != null;
        txtRenewCaption.Text = price is null ? "ЦЕНЫ НЕ ЗАГРУЗИЛИСЬ" : "К ОПЛАТЕ";
        btnPlansRetry.IsVisible = price is null;
        // During a load the retry button is disabled and shows "ЗАГРУЖАЕМ…" at half opacity
        // without an underline.
        btnPlansRetry.IsEnabled = !_plansLoading;
        txtPlansRetry.Text = _plansLoading ? "ЗАГРУЖАЕМ…" : "ПОВТОРИТЬ";
        txtPlansRetry.TextDecorations = _plansLoading
            ? null
            : Avalonia.Media.TextDecorations.Underline;
        txtPlansRetry.Opacity = _plansLoading ? 0.5 : 1;
        // Proceed stays disabled and dimmed until a price exists.
        btnProceed.IsEnabled = price != null;
        btnProceed.Opacity = price == null ? 0.4 : 1;

        var perMonth = selectedPlan == null
            ? (int?)null
            : FennenorPlansModel.PerMonth(selectedPlan.BasePrice, selectedPlan.Days, _deviceCount);
        txtRenewPerMonth.Text = perMonth is { } perMonthValue ? $"~{perMonthValue} ₽/мес" : string.Empty;
        txtRenewPerMonth.IsVisible = perMonth != null; // без «~— ₽» до прихода цен

        txtDeviceCount.Text = _deviceCount.ToString(CultureInfo.InvariantCulture);
        txtDeviceHint.Text = $"до {_seatsRange.ShownMax} устройств";
        // NaN restores automatic height in Avalonia; together with opacity 1 this keeps the device
        // section fully shown.
        deviceSection.Height = double.NaN;
        deviceSection.Opacity = 1;
        // Minus is enabled only above Min and plus only below ShownMax, so the buttons match the
        // range.
        btnDeviceMinus.IsEnabled = _deviceCount > _seatsRange.Min;
        btnDevicePlus.IsEnabled = _deviceCount < _seatsRange.ShownMax;
    }

    // карточки тарифов: годовая — большая карточка в полную ширину, под ней
    // компактные месяц / квартал / полгода в ряд
    private void BuildTariffCards()
    {
        // Clears both the visual children and _tariffViews so RenderRenew iterates only the
        // current set.
        tariffContainer.Children.Clear();
        _tariffViews.Clear();

        // The year card is drawn only when that plan exists.
        var hero = PlanById(DefaultPlanId);
        if (hero != null)
        {
            tariffContainer.Children.Add(BuildHeroCard(hero));
        }

        // Fixed order month, quarter, half-year; OfType drops plans that PlanById did not find.
        var micro = new[] { "month", "quarter", "halfyear" }
            .Select(PlanById)
            .OfType<FennenorPlanDisplay>()
            .ToList();

        // With none of the three present, no row is added.
        if (micro.Count == 0) return;

        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions(
                string.Join(",", micro.Select(_ => "*"))),
            ColumnSpacing = 8,
        };

        for (var i = 0; i < micro.Count; i++)
        {
            var card = BuildMicroCard(micro[i]);
            Grid.SetColumn(card, i);
            row.Children.Add(card);
        }

        tariffContainer.Children.Add(row);
    }
}
