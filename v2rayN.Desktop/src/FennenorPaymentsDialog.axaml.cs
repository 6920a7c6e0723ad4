/*
 * Code-behind for a modal sheet with three areas: the auto-renewal switch and its charge timeline,
 * a horizontal lane of saved payment methods, and the latest payments. Show seeds the view from
 * the account state it is given and renders it at once. It then starts background loads of methods
 * and history, whose results come back through Post and re-render only their own areas. A tap on a
 * card makes that method primary optimistically, and a hold or right click opens an unlink popup
 * on the overlay canvas. Each successful change reloads the methods, then refreshes the account
 * state and passes it to the host through the callback from Init, which must run before Show.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ServiceLib.Fennenor.Account;
using ServiceLib.Fennenor.Account.Models;
using ServiceLib.Common;

namespace v2rayN.Desktop.Views;

/// <summary>
/// FennenorPaymentsDialog — модалка «Оплата»: автопродление, способы оплаты, история платежей.
/// Тап по карточке способа назначает его основным; удержание дольше 400 мс или правый клик открывает
/// окно «Отвязать».
/// </summary>
public partial class FennenorPaymentsDialog : UserControl
{
    /// <summary>Порог срабатывания удержания, мс.</summary>
    private const int HoldMs = 400;
    /// <summary>От порога движение отменяет захват — палец начал прокрутку.</summary>
    private const double MoveSlop = 8d;

    /// <summary>
    /// Set by Init; the history load, the /me refresh and the toggle return early while it is null.
    /// </summary>
    private FennenorAccountService? _service;
    private System.Action<AccountState?>? _onStateRefreshed;
    private System.Action? _onAllPayments;
    /// <summary>
    /// Methods shown in the pocket and the lane: Show seeds this with the single /me method, and
    /// each successful load replaces it.
    /// </summary>
    private IReadOnlyList<FennenorPaymentMethod> _methods = System.Array.Empty<FennenorPaymentMethod>();
    private FennenorPaymentMethodsService? _methodsService;
    private AccountState? _state;
    /// <summary>Идёт запрос переключения автопродления.</summary>
    private bool _busy;
    /// <summary>Основной способ, выбранный оптимистично до ответа сервера; снимается после перезагрузки, когда сервер его подтвердил.</summary>
    private int? _optimisticPrimary;
    /// <summary>Способы уже загружались: пустой список после этого означает «способов нет», а не «ещё не загрузили».</summary>
    private bool _methodsKnown;
    /// <summary>
    /// Null means the history has not arrived yet or its load failed; in both cases the count text
    /// stays empty.
    /// </summary>
    private System.Collections.Generic.List<PaymentRecord>? _payments;

    /// <summary>
    /// Clock for the timeline; RenderPocket reads it on every render, and it can be replaced from
    /// inside the assembly.
    /// </summary>
    internal static System.Func<System.DateTimeOffset> Now { get; set; } = () => System.DateTimeOffset.UtcNow;

    public FennenorPaymentsDialog()
    {
        InitializeComponent();

        txtTitle.Text = "Оплата";
        txtSubtitle.Text = "Автопродление, способы и платежи";
        txtAutoRenewTitle.Text = "Автопродление";
        txtMethodsCaption.Text = "СПОСОБЫ ОПЛАТЫ";
        txtPaymentsCaption.Text = "ПЛАТЕЖИ";

        btnCloseDialog.Click += (_, _) => Hide();
        // A press on the scrim behind the sheet closes the whole dialog, not just the popup.
        dlgScrim.PointerPressed += (_, _) => Hide();
        overlay.PointerPressed += (_, e) =>
        {
            // Only a press on the bare overlay closes the popup; a press inside the popup content
            // has another source and does nothing here.
            if (ReferenceEquals(e.Source, overlay))
            {
                ClosePopup();
            }
        };
        // Esc закрывает сначала окно «Отвязать», а если его нет — саму модалку.
        KeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape)
            {
                return;
            }
            if (overlay.IsVisible)
            {
                ClosePopup();
            }
            else
            {
                Hide();
            }
            // Marking the key handled stops the same Escape from also reaching parent controls.
            e.Handled = true;
        };
        tglAutoRenew.Click += async (_, _) => await OnToggleClickedAsync();
        btnAllPayments.Click += (_, _) => _onAllPayments?.Invoke();
    }

    /// <param name="onStateRefreshed">
    /// Вызывается, когда фоновый запрос принёс новое состояние аккаунта.
    /// </param>
    public void Init(FennenorAccountService service, System.Action<AccountState?> onStateRefreshed, System.Action? onAllPayments = null)
    {
        _service = service;
        _onStateRefreshed = onStateRefreshed;
        _onAllPayments = onAllPayments;
        // Each Init builds a new methods service over the account service's Api.
        _methodsService = new FennenorPaymentMethodsService(service.Api);
    }

    /// <summary>Показывает sheet по состоянию из /me. Данные способов подгружаются отдельно.</summary>
    public void Show(AccountState? state)
    {
        _state = state;
        // Any optimistic primary left from an earlier opening is dropped, and clearing the known
        // flag keeps the lane hidden until the new load answers.
        _optimisticPrimary = null;
        _methodsKnown = false;
        // Пока способы не загружены, в основе лежит активный способ из /me.
        _methods = state?.Me?.PaymentMethod is { } active ? [FennenorPaymentsSection.MethodOf(active)] : [];
        // An empty order makes the next successful methods load compute a fresh opening order.
        _order = System.Array.Empty<int>();
        _payments = null;
        txtToggleError.IsVisible = false;
        txtMethodsError.IsVisible = false;
        ClosePopup();
        RenderAll();
        IsVisible = true;
        // The control takes focus so that its KeyDown handler receives Escape.
        Focusable = true;
        Focus();
        // Способы и история перерисовываются по приходу ответа.
        LoadMethodsAsync(initial: true);
        LoadPaymentsAsync();
    }

    public void Hide()
    {
        ClosePopup();
        IsVisible = false;
    }

    private int? MeMethodId => _state?.Me?.PaymentMethod?.Id;
    /// <summary>
    /// Combines the loaded methods, the /me method id and the optimistic candidate into the id of
    /// the method treated as primary.
    /// </summary>
    private int? PrimaryId => FennenorPaymentsSection.PrimaryIdOf(_methods, MeMethodId, _optimisticPrimary);
    /// <summary>Порядок ленты: запомненный порядок открытия, новые способы в конец.</summary>
    private IReadOnlyList<int> _order = System.Array.Empty<int>();

    /// <summary>Лента для показа: сначала способы в запомненном порядке, затем остальные.</summary>
    private IReadOnlyList<FennenorPaymentMethod> LaneOrder()
    {
        // Ids that are no longer among the methods are dropped by OfType; methods missing from the
        // order follow in list order. Example: order [5,2] with methods 2,7,5 gives 5,2,7.
        var ordered = _order.Select(id => _methods.FirstOrDefault(m => m.Id == id)).OfType<FennenorPaymentMethod>().ToList();
        ordered.AddRange(_methods.Where(m => !_order.Contains(m.Id)));
        return ordered;
    }

    // ---------------- Рендер ----------------

    private void RenderAll()
    {
        RenderPocket();
        RenderLane();
        RenderPayments();
    }

    private void RenderPocket()
    {
        var me = _state?.Me;
        // With no primary match, the pocket shows the empty card face.
        var primary = _methods.FirstOrDefault(m => m.Id == PrimaryId);
        pocketCard.Content = primary is not null ? FennenorMethodFaces.Card(primary, primary: true, own: false, MonoFont()) : FennenorMethodFaces.EmptyCard();

        // The /me method counts too, so the switch stays usable before the methods list has
        // loaded.
        var hasMethods = _methods.Count > 0 || me?.PaymentMethod != null;
        // The switch shows on only if the server says on and a method exists; AutoRenew true with
        // no method renders it off and disabled.
        var autoRenew = (me?.AutoRenew ?? false) && hasMethods;
        var timelineModel = FennenorPaymentsSection.TimelineOf(me?.Subscription?.ExpiresAt, me?.AutoRenew ?? false, hasMethods, me?.RenewalPlan, Now(), System.TimeZoneInfo.Local);
        timeline.Children.Clear();
        timeline.Children.Add(TimelineRow("Сегодня", timelineModel.Today, dot: false, warn: false, strong: false));
        // When the model has no charge word, the timeline has just two rows: today and the end
        // date.
        if (timelineModel.ChargeWord != null) timeline.Children.Add(TimelineRow(timelineModel.ChargeWord, timelineModel.ChargeDate ?? string.Empty, dot: timelineModel.Charging, warn: false, strong: timelineModel.Charging));
        timeline.Children.Add(TimelineRow("Подписка до", timelineModel.EndDate ?? "—", dot: false, warn: timelineModel.EndWarn, strong: false));

        txtAutoRenewStatus.Text = FennenorPaymentsSection.AutoRenewLine(autoRenew, hasMethods, me?.RenewalPrice, me?.RenewalPlan);
        tglAutoRenew.IsChecked = autoRenew;
        // While a toggle request is running (_busy), the switch is disabled so no second request
        // can start.
        tglAutoRenew.IsEnabled = hasMethods && !_busy;
    }

    /// <summary>Строка линии событий: кружок, подпись и дата.</summary>
    private Grid TimelineRow(string word, string date, bool dot, bool warn, bool strong)
    {
        var marker = new Ellipse
        {
            Width = 9,
            Height = 9,
            Fill = dot ? Brush("#00FFA3") : Brushes.Transparent,
            Stroke = Brush(dot ? "#00FFA3" : "#52525B"),
            StrokeThickness = 1.5,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var label = new TextBlock { Text = word, FontSize = 12, FontWeight = strong ? FontWeight.SemiBold : FontWeight.Normal, Foreground = Brush(strong ? "#FFFFFF" : "#A1A1AA"), VerticalAlignment = VerticalAlignment.Center };
        var value = new TextBlock { Text = date, FontFamily = MonoFont(), FontSize = 12, Foreground = Brush(warn ? "#FFB800" : "#E4E4E7"), VerticalAlignment = VerticalAlignment.Center };
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 8 };
        Grid.SetColumn(marker, 0); Grid.SetColumn(label, 1); Grid.SetColumn(value, 2);
        row.Children.Add(marker); row.Children.Add(label); row.Children.Add(value);
        return row;
    }

    private void RenderLane()
    {
        lane.Children.Clear();
        // Until a load succeeds, the lane stays empty and the count and hint texts stay blank,
        // even if the pocket already shows the /me method.
        var methods = _methodsKnown ? LaneOrder() : System.Array.Empty<FennenorPaymentMethod>();
        txtMethodsCount.Text = _methodsKnown ? FennenorPaymentsSection.MethodsCountText(methods.Count) : string.Empty;
        txtLaneHint.Text = _methodsKnown ? FennenorPaymentsSection.LaneHint(methods.Count) ?? string.Empty : string.Empty;
        txtLaneHint.IsVisible = !string.IsNullOrEmpty(txtLaneHint.Text);
        // Полоска появляется, только если есть хоть одна карточка.
        laneScroll.IsVisible = methods.Count > 0;
        var currentPrimary = PrimaryId;
        foreach (var method in methods)
        {
            // Lane cards are drawn as non-pocket faces; own marks the card that matches the
            // current primary.
            var card = FennenorMethodFaces.Card(method, primary: false, own: method.Id == currentPrimary, MonoFont());
            card.Cursor = new Cursor(StandardCursorType.Hand);
            if (method.Id == currentPrimary)
            {
                card.BorderBrush = Brush("#00FFA3");
                card.BorderThickness = new Thickness(2);
            }
            // Each closure captures its own method and card, so the press, move and release
            // handlers act on the card that raised them.
            card.PointerPressed += (_, e) => OnCardPressed(method, card, e);
            card.PointerMoved += (_, e) => OnCardMoved(e);
            card.PointerReleased += (_, e) => OnCardReleased(method, e);
            AutomationProperties.SetAutomationId(card, "card.primary:" + method.Id.ToString(CultureInfo.InvariantCulture));
            lane.Children.Add(card);
        }
    }

    private void RenderPayments()
    {
        paymentsList.Children.Clear();
        // Example: with 5 records, 3 rows are drawn, and the button labelled "Все платежи · 5"
        // appears if the host passed a callback.
        var payments = _payments ?? new System.Collections.Generic.List<PaymentRecord>();
        txtPaymentsCount.Text = _payments == null ? string.Empty : FennenorPaymentsSection.HistoryCountText(payments.Count);
        foreach (var record in payments.Take(3))
        {
            paymentsList.Children.Add(PaymentRow(record, divider: paymentsList.Children.Count > 0));
        }
        btnAllPayments.IsVisible = payments.Count > 3 && _onAllPayments != null;
        txtAllPayments.Text = "Все платежи · " + payments.Count.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Ячейка истории — строка + под-строка состояния + подпись способа + под-заметка; иконка состояния 32 pt.</summary>
    private Grid PaymentRow(PaymentRecord record, bool divider)
    {
        var state = FennenorPaymentsSection.PayStateOf(record.Status);
        // Each pay state has its own colours for icon outline, note and amount; any other state
        // falls back to the default tuple.
        var (iconOutline, noteColor, amountColor) = state switch
        {
            FennenorPayState.Pending => ("#A1A1AA", "#A1A1AA", "#FFFFFF"),
            FennenorPayState.Queued => ("#FFB800", "#FFD27A", "#FFFFFF"),
            FennenorPayState.Failed => ("#FF8A8A", "#FFA8A8", "#A1A1AA"),
            FennenorPayState.Provisional => ("#8CC2FF", "#B7D7FF", "#A1A1AA"),
            _ => ("#A1A1AA", "#A1A1AA", "#A1A1AA"),
        };

        var titleRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8 };
        var title = new TextBlock { Text = FennenorPaymentsSection.PayTitle(record), FontSize = 13, LineHeight = 17, FontWeight = FontWeight.SemiBold, Foreground = Brush("#FFFFFF"), TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        // Rounding is away from zero, so 148.5 shows as 149, not as the banker's 148.
        var amount = new TextBlock { Text = $"{System.Math.Round(record.AmountRub, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture)} ₽", FontFamily = MonoFont(), FontSize = 14, FontWeight = FontWeight.Bold, Foreground = Brush(amountColor) };
        Grid.SetColumn(title, 0); Grid.SetColumn(amount, 1);
        titleRow.Children.Add(title); titleRow.Children.Add(amount);

        var dateRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8 };
        dateRow.Margin = new Thickness(0, 3, 0, 0);
        var date = new TextBlock { Text = FennenorPaymentsSection.WhenText(record.CreatedAt, System.TimeZoneInfo.Local), FontSize = 11, LineHeight = 16, Foreground = Brush("#A1A1AA") };
        Grid.SetColumn(date, 0);
        dateRow.Children.Add(date);
        var word = FennenorPaymentsSection.PayStateWord(state);
        // An empty state word adds no label, so the date fills the row alone.
        if (word.Length > 0)
        {
            var stateText = new TextBlock { Text = word, FontSize = 10, FontWeight = FontWeight.SemiBold, Foreground = Brush(iconOutline), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(stateText, 1);
            dateRow.Children.Add(stateText);
        }

        var text = new StackPanel();
        text.Children.Add(titleRow);
        text.Children.Add(dateRow);

        var method = record.PaidWith;
        if (method is not null)
        {
            var prefix = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 4, 0, 0) };
            prefix.Children.Add(FennenorMethodFaces.Thumb(method));
            prefix.Children.Add(new TextBlock { Text = FennenorPaymentsSection.LabelOf(method), FontSize = 11, Foreground = Brush("#A1A1AA"), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
            text.Children.Add(prefix);
        }
        var note = FennenorPaymentsSection.PayNote(state);
        if (note is not null)
        {
            text.Children.Add(new TextBlock { Text = note, FontSize = 11, LineHeight = 15, Foreground = Brush(noteColor), Margin = new Thickness(0, 4, 0, 0) });
        }

        var icon = new KassaStateIcon(state) { Width = 32, Height = 32, VerticalAlignment = VerticalAlignment.Top };
        var contentRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 12 };
        Grid.SetColumn(icon, 0); Grid.SetColumn(text, 1);
        contentRow.Children.Add(icon); contentRow.Children.Add(text);

        // Разделитель — 1 pt, rgba(255,255,255,0.05).
        var cell = new Grid();
        cell.Children.Add(contentRow);
        var frame = new Grid { Margin = new Thickness(0) };
        // The first row gets no top border; each later row gets a one-pixel top border, because
        // divider is true once the list holds a row.
        frame.Children.Add(new Border { BorderBrush = Brush(divider ? "#0DFFFFFF" : "#00FFFFFF"), BorderThickness = new Thickness(0, divider ? 1 : 0, 0, 0), Padding = new Thickness(0, 10), Child = cell });
        return frame;
    }

    // ---------------- Карточка: хват / выносной «Отвязать» ----------------

    private DispatcherTimer? _holdTimer;
    private Avalonia.Point _pressAt;
    private bool _holdFired;
    private FennenorPaymentMethod? _pressed;
    private Border? _pressedCard;

    private void OnCardPressed(FennenorPaymentMethod method, Border card, PointerPressedEventArgs e)
    {
        // The pressed method, card and start point stay in fields so the move, release and timer
        // handlers can test them later.
        var point = e.GetCurrentPoint(card);
        _pressed = method;
        _pressedCard = card;
        // The start point is taken relative to the dialog, as in OnCardMoved, so the slop check
        // compares points in the same coordinates.
        _pressAt = e.GetPosition(this);
        _holdFired = false;
        // A right click opens the unlink popup at once; setting _holdFired also keeps the release
        // from counting as a tap.
        if (point.Properties.IsRightButtonPressed)
        {
            _holdFired = true;
            OpenUnlinkPopup(method, card);
            e.Handled = true;
            return;
        }
        // Any timer left from an earlier press is stopped before a new one replaces it, so only
        // the latest press can fire.
        _holdTimer?.Stop();
        _holdTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(HoldMs) };
        _holdTimer.Tick += (_, _) =>
        {
            _holdTimer?.Stop();
            // If movement has cleared _pressed within the 400 ms, the tick does nothing and no
            // popup opens.
            if (_pressed is { } held && _pressedCard is { } heldCard)
            {
                _holdFired = true;
                OpenUnlinkPopup(held, heldCard);
            }
        };
        _holdTimer.Start();
    }

    private void OnCardMoved(PointerEventArgs e)
    {
        if (_pressed is null)
        {
            return;
        }
        var at = e.GetPosition(this);
        // Movement past 8 units on either axis cancels both the hold and the tap. Example: a press
        // at (100,50) moved to (109,50) cancels; a move to (105,55) does not.
        if (System.Math.Abs(at.X - _pressAt.X) > MoveSlop || System.Math.Abs(at.Y - _pressAt.Y) > MoveSlop)
        {
            _holdTimer?.Stop();
            _pressed = null;
        }
    }

    private void OnCardReleased(FennenorPaymentMethod method, PointerReleasedEventArgs e)
    {
        _holdTimer?.Stop();
        // A tap needs the release on the same method that was pressed, no move past the slop, and
        // no hold or right click that already opened the popup.
        var tap = _pressed?.Id == method.Id && !_holdFired;
        _pressed = null;
        // Only a left-button tap changes the primary method.
        if (tap && e.InitialPressMouseButton == MouseButton.Left)
        {
            // The task is discarded; MakePrimaryAsync reports its failures itself in the methods
            // error line.
            _ = MakePrimaryAsync(method);
        }
    }

    /// <summary>«Назначить основным» оптимистично активует карточку; после ответа сервера актив перезаливается, и при ошибке бэкенда откат.</summary>
    private async Task MakePrimaryAsync(FennenorPaymentMethod method)
    {
        // A tap on the method that is already primary sends no request.
        if (_methodsService is null || method.Id == PrimaryId)
        {
            return;
        }
        // The earlier candidate is kept so a refused request can put it back.
        var previous = _optimisticPrimary;
        _optimisticPrimary = method.Id;
        txtMethodsError.IsVisible = false;
        // The pocket and lane re-render before the request, so the new primary shows at once.
        RenderPocket();
        RenderLane();
        var result = await Task.Run(() => _methodsService.SetPrimaryAsync(method.Id));
        if (!result.Ok)
        {
            _optimisticPrimary = previous;
            ShowMethodsError(result.Words);
            RenderPocket();
            RenderLane();
            return;
        }
        // On success, the methods reload without initial, which keeps the current lane order, and
        // the /me refresh then updates the pocket and the host.
        await LoadMethodsAsync(initial: false);
        await RefreshMeAsync();
    }

    /// <summary>Вынесенная подсказка «Отвязать» открывается по правому клику или удержанию и не меняет раскладку карточки.</summary>
    private void OpenUnlinkPopup(FennenorPaymentMethod method, Border card)
    {
        var button = new Button
        {
            Padding = new Thickness(16, 10),
            CornerRadius = new CornerRadius(12),
            Background = Brush("#1F0E0E"),
            BorderBrush = Brush("#66EF4444"),
            BorderThickness = new Thickness(1),
            Content = new TextBlock { Text = "Отвязать", FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Brush("#FCA5A5") },
        };
        // Pressing the unlink button replaces it with the confirmation panel, placed over the same
        // card.
        button.Click += (_, _) => ShowPopup(BuildConfirm(method), card);
        AutomationProperties.SetAutomationId(button, "card.delete:" + method.Id.ToString(CultureInfo.InvariantCulture));
        ShowPopup(button, card);
    }

    /// <summary>Подтверждение отвязки: вопрос, пояснение, «Отмена» и «Отвязать».</summary>
    private Control BuildConfirm(FennenorPaymentMethod method)
    {
        // The confirmation wording depends on whether auto-renew is on and methods exist, and on
        // this method's place among the methods relative to the primary.
        var words = FennenorPaymentsSection.UnlinkWordsOf(_methods, method, PrimaryId, _state?.Me?.AutoRenew == true && _methods.Count > 0);
        var question = new TextBlock { Text = words.Question, FontSize = 14, FontWeight = FontWeight.Bold, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Foreground = Brush("#FFFFFF") };
        var attention = new TextBlock { FontSize = 13, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Foreground = Brush("#D4D4D8") };
        // Inlines is created if the TextBlock has none, so the runs below can be added.
        attention.Inlines ??= new InlineCollection();
        attention.Inlines.Add(new Run(words.Lead));
        if (words.Accent is not null)
        {
            attention.Inlines.Add(new Run(words.Accent) { Foreground = Brush("#FFB800") });
        }
        if (!string.IsNullOrEmpty(words.Tail))
        {
            attention.Inlines.Add(new Run(words.Tail));
        }
        var cancel = new Button
        {
            Height = 44, HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
            CornerRadius = new CornerRadius(14),
            Background = Brush("#1C1C1E"), BorderBrush = Brush("#2A2A2D"), BorderThickness = new Thickness(1),
            Content = new TextBlock { Text = "Отмена", FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Brush("#D4D4D8") },
        };
        cancel.Click += (_, _) => ClosePopup();
        var unlink = new Button
        {
            Height = 44, HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
            CornerRadius = new CornerRadius(14),
            Background = Brush("#EF4444"), BorderThickness = new Thickness(0),
            Content = new TextBlock { Text = "ОТВЯЗАТЬ", FontSize = 13, FontWeight = FontWeight.ExtraBold, LetterSpacing = 0.6, Foreground = Brush("#1A0505") },
        };
        // The confirm button sends the unlink request; the cancel button only closes the popup.
        unlink.Click += async (_, _) => await UnlinkAsync(method);
        AutomationProperties.SetAutomationId(unlink, "card.delete:" + method.Id.ToString(CultureInfo.InvariantCulture));
        var buttons = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 10 };
        Grid.SetColumn(cancel, 0); Grid.SetColumn(unlink, 1);
        buttons.Children.Add(cancel); buttons.Children.Add(unlink);
        var column = new StackPanel { Spacing = 10, Width = 300 };
        column.Children.Add(question);
        column.Children.Add(attention);
        column.Children.Add(buttons);
        return column;
    }

    /// <summary>
    /// Ставит подсказку над карточкой, по её центру и в пределах оверлея.
    /// </summary>
    private void ShowPopup(Control content, Border card)
    {
        // The overlay holds one popup at a time; new content replaces the old.
        overlay.Children.Clear();
        var menu = new Border { CornerRadius = new CornerRadius(18), Background = Brush("#1A1414"), BorderBrush = Brush("#4DEF4444"), BorderThickness = new Thickness(1), Padding = new Thickness(14), Child = content };
        overlay.Children.Add(menu);
        overlay.IsVisible = true;
        // The popup is measured with unlimited space first, because it is not laid out yet and its
        // size is needed to place it.
        menu.Measure(Avalonia.Size.Infinity);
        var size = menu.DesiredSize;
        var relativeTo = overlay.Parent as Avalonia.Visual ?? this;
        var origin = card.TranslatePoint(new Avalonia.Point(0, 0), relativeTo) ?? new Avalonia.Point(0, 0);
        var width = relativeTo.Bounds.Width;
        // Example: overlay parent width 400, popup 300×100, card at x=50 and y=200, width 120.
        // Centre 110 gives left −40, clamped to 8 (max 92), and top max(8, 200−100−10) is 90.
        var maxX = System.Math.Max(8, width - size.Width - 8);
        var left = System.Math.Clamp(origin.X + card.Bounds.Width / 2 - size.Width / 2, 8, maxX);
        // If the card is too close to the top, the popup is held 8 units below the top edge
        // instead of rising above it.
        var top = System.Math.Max(8, origin.Y - size.Height - 10);
        Canvas.SetLeft(menu, left);
        Canvas.SetTop(menu, top);
    }

    private void ClosePopup()
    {
        overlay.Children.Clear();
        overlay.IsVisible = false;
    }

    // ---------------- Сеть: отвязка и перезагрузка после мутаций ----------------

    private async Task UnlinkAsync(FennenorPaymentMethod method)
    {
        if (_methodsService is null)
        {
            return;
        }
        // The popup closes before the request, so the confirm button cannot be pressed twice while
        // the request runs.
        ClosePopup();
        var result = await Task.Run(() => _methodsService.DeleteAsync(method.Id));
        if (!result.Ok)
        {
            ShowMethodsError(result.Words);
            return;
        }
        // An optimistic choice that points at the removed method is dropped so the primary is not
        // computed from a deleted id.
        if (_optimisticPrimary == method.Id) _optimisticPrimary = null;
        await LoadMethodsAsync(initial: false);
        await RefreshMeAsync();
    }

    private void ShowMethodsError(string? words)
    {
        // A null message from the service falls back to a generic refusal text.
        txtMethodsError.Text = words ?? "Сервер отказал";
        txtMethodsError.IsVisible = true;
    }

    private async Task LoadMethodsAsync(bool initial)
    {
        if (_methodsService is null)
        {
            return;
        }
        // The load runs on the thread pool; Post then applies the result on the UI thread.
        var loaded = await Task.Run(() => _methodsService.LoadAsync());
        Post(() =>
        {
            // A null result means the load failed: the error shows only if no list has ever
            // loaded, and the lane already shown stays.
            if (loaded is null)
            {
                // Ошибку показываем, только если способы ещё ни разу не загружались: уже показанная лента остаётся.
                if (!_methodsKnown) ShowMethodsError("Не удалось загрузить способы оплаты");
                return;
            }
            _methods = loaded;
            _methodsKnown = true;
            // Оптимистичный кандидат снимаем, только когда сервер подтвердил primary — пока этого нет,
            // лента уже показывает назначенное, а перезагрузка не должна выдернуть его обратно.
            if (_optimisticPrimary is { } optimistic && loaded.FirstOrDefault(m => m.Id == optimistic)?.IsPrimary == true)
            {
                _optimisticPrimary = null;
            }
            // The opening order is computed on the first load after Show, or whenever none is
            // stored; later reloads keep the user's lane order and add new methods at the end.
            if (initial || _order.Count == 0)
            {
                _order = FennenorPaymentsSection.OpeningOrder(loaded, PrimaryId).Select(m => m.Id).ToList();
            }
            RenderPocket();
            RenderLane();
        });
    }

    private async Task LoadPaymentsAsync()
    {
        if (_service is null)
        {
            return;
        }
        var loaded = await Task.Run(() => _service.LoadPaymentsHistoryAsync());
        Post(() =>
        {
            // A failed load sets null, which leaves the count empty; a success with no list
            // becomes an empty list, so a count is shown for zero.
            _payments = loaded.Ok ? loaded.Payments ?? new System.Collections.Generic.List<PaymentRecord>() : null;
            RenderPayments();
        });
    }

    /// <summary>Фоновое обновление /me перезаливает кармашек после мутаций способов.</summary>
    private async Task RefreshMeAsync()
    {
        if (_service is null)
        {
            return;
        }
        try
        {
            var state = await Task.Run(() => _service.RefreshMeAsync());
            Post(() =>
            {
                // A state whose Phase is the default enum value is ignored, so the pocket and host
                // keep the last state.
                if (state.Phase != default(AccountPhase))
                {
                    _state = state;
                    RenderPocket();
                    _onStateRefreshed?.Invoke(state);
                }
            });
        }
        catch (System.Exception ex)
        {
            Logging.SaveLog("FennenorPaymentsDialog refresh /me", ex);
        }
    }

    private async Task OnToggleClickedAsync()
    {
        // The service is read into a local so the background lambda does not depend on the field
        // later.
        var service = _service;
        var me = _state?.Me;
        // Без способов оплаты переключатель не двигается и запрос не отправляется.
        // hasMethods считается по тем же данным карточки и способов, что в RenderPocket.
        var hasMethods = _methods.Count > 0 || me?.PaymentMethod != null;
        // When the request is refused or blocked, re-rendering sets IsChecked back from the
        // account state, so the switch shows the stored value and not the click.
        if (_busy || service is null || me is null || !hasMethods)
        {
            RenderPocket();
            return;
        }
        // The target value is the opposite of the last known server state, not of the switch's
        // visual state.
        var desired = !me.AutoRenew;
        // _busy is set before the request and cleared in each outcome: success, failure or
        // exception.
        _busy = true;
        RenderPocket();
        txtToggleError.IsVisible = false;
        try
        {
            var result = await Task.Run(() => service.ToggleAutoRenewAsync(desired));
            Post(() =>
            {
                _busy = false;
                if (result.Ok && result.State is not null)
                {
                    _state = result.State;
                    RenderPocket();
                    _onStateRefreshed?.Invoke(result.State);
                }
                else
                {
                    RenderPocket();
                    // A failed result with no error text falls back to a generic network message.
                    txtToggleError.Text = result.ErrorText ?? "Ошибка сети. Попробуйте позже";
                    txtToggleError.IsVisible = true;
                }
            });
        }
        catch (System.Exception ex)
        {
            Logging.SaveLog("FennenorPaymentsDialog toggle", ex);
            _busy = false;
            RenderPocket();
        }
    }

    private static void Post(System.Action action)
    {
        // Runs the action inline when already on the UI thread; otherwise it queues the action
        // there. Either way, the renders touch controls only from the UI thread.
        if (Dispatcher.UIThread.CheckAccess())
        {
            action();
        }
        else
        {
            Dispatcher.UIThread.Post(action);
        }
    }

    /// <summary>
    /// Parses an ARGB or RGB hex string into a new brush on each call.
    /// </summary>
    private static SolidColorBrush Brush(string hex) => new(Color.Parse(hex));

    /// <summary>Mono из ресурса темы; null, если ресурса нет.</summary>
    private FontFamily? MonoFont() => this.TryFindResource("Fennenor.Font.Mono", out var resource) && resource is FontFamily font ? font : null;
}
