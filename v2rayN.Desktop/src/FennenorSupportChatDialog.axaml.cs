/*
 * Renders the support conversation as Avalonia controls, rebuilt on each session state change, and
 * turns user input (send button, Enter, quick-reply chips, scrolling near the top) into calls on
 * the session. Show must run first: it creates the session if none is set, builds the chips once,
 * renders the current state, starts a 4-second poll timer and marks messages read. Hide and
 * detaching stop the timer and release pictures. Picture attachments share state across render,
 * ranking and loading: each render registers spots, PictureTargets ranks up to MaxPictures ids,
 * LoadPictures starts bounded loads with growing waits, and results are cached as bitmaps this
 * control disposes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using ServiceLib.Fennenor.Account;
using ServiceLib.Fennenor.Account.Models;
using ServiceLib.Fennenor.Journal;
using ServiceLib.Common;

namespace v2rayN.Desktop.Views;

/// <summary>
/// Чат поддержки поверх оболочки: переписка, поле ввода, фото во вложениях и переход
/// в Telegram, когда чат недоступен.
/// </summary>
public partial class FennenorSupportChatDialog : UserControl
{
    // Бренд лендинга и оболочек — общий DynamicResource `Fennenor.Brush.Brand`.
    private const string BrandHex = "#00FFA3";
    private const string AppBgHex = "#020503";
    private const string LinkHex = "#4CAF93";

    // Подушка под полем ввода: последний пузырь не прячется под ним.
    private const double InputClearanceHeight = 64.0;

    /// <summary>
    /// Caps how many ids PictureTargets returns, so at most 16 bitmaps stay cached, and also caps
    /// the pressed-id list.
    /// </summary>
    public const int MaxPictures = 16;
    /// <summary>
    /// Counts starts per id, not retries: with 3, the first attempt plus two retries.
    /// </summary>
    public const int MaxPictureAttempts = 3;

    /// <summary>
    /// Drives both message polling and retries of picture loads; a retry that is due waits for the
    /// next tick, up to 4 seconds.
    /// </summary>
    private readonly DispatcherTimer _timer;
    private FennenorSupportChatSession? _session;
    /// <summary>
    /// False until the first render with messages after Show; that render always scrolls to the
    /// end.
    /// </summary>
    private bool _hasRenderedMessages;
    /// <summary>
    /// Set by a send or a quick reply and consumed by the next Render with messages, which then
    /// scrolls to the end even if the user had scrolled up.
    /// </summary>
    private bool _forceScrollToEnd;

    // Фото — в окне, кэш — по одному на id; лимит открытых и попытки — MaxPictures / MaxPictureAttempts.
    private readonly Dictionary<long, Bitmap> _pictures = new();
    /// <summary>
    /// Rebuilt on every RebuildMessages; its keys are the only ids PictureTargets can pick, so a
    /// picture is loaded only if its message is currently shown.
    /// </summary>
    private readonly Dictionary<long, (SupportMessage Msg, FennenorChatMediaView View)> _pictureSpots = new();
    /// <summary>
    /// Per-id load bookkeeping; kept across rebuilds so attempts and waits survive, and cleared
    /// only by ReleasePictures or a tap.
    /// </summary>
    private readonly Dictionary<long, PictureLoads> _pictureLoads = new();
    /// <summary>
    /// Ordered oldest to newest tap; a repeat tap moves the id to the end, and the oldest drops off
    /// past MaxPictures.
    /// </summary>
    private readonly List<long> _picturesPressed = new();
    /// <summary>
    /// Replaced by ReleasePictures, so loads started before a release see cancellation while later
    /// ones get a fresh token.
    /// </summary>
    private CancellationTokenSource _picturesOpen = new();

    /// <summary>Пауза между попытками одного фото; растёт вдвое с каждой неудачей.</summary>
    internal static TimeSpan PictureRetryGap { get; set; } = TimeSpan.FromMilliseconds(4000);

    /// <summary>
    /// Attempt state for one picture id; LoadPictures reads it to decide whether to start a load,
    /// and LoadPictureAsync updates it with the outcome.
    /// </summary>
    private sealed class PictureLoads
    {
        /// <summary>
        /// Incremented just before each load starts, so it already includes the load in flight.
        /// </summary>
        public int Attempts { get; set; }

        /// <summary>
        /// Blocks a second concurrent load for the same id; cleared when the load returns or
        /// throws.
        /// </summary>
        public bool InFlight { get; set; }

        /// <summary>Метка Stopwatch последней неудачной попытки.</summary>
        public long FailedAt { get; set; }

        /// <summary>
        /// Set when the session reports a refusal that MayRetry rejects; neither the timer nor a
        /// tap retries it.
        /// </summary>
        public bool Refused { get; set; }

        /// <summary>
        /// Set when retryable failures used up all attempts or the load threw; a tap clears it by
        /// dropping the whole entry.
        /// </summary>
        public bool Spent { get; set; }
    }

    /// <summary>Чат закрыт (кнопка «Назад», Esc).</summary>
    public event Action? Closed;

    /// <summary>
    /// Wires handlers only; no session exists until Show or UseSession, and every handler tolerates
    /// a null session.
    /// </summary>
    public FennenorSupportChatDialog()
    {
        InitializeComponent();

        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(4000) };
        _timer.Tick += (_, _) =>
        {
            // The poll is not awaited; its results arrive through StateChanged, and pictures are
            // re-checked on the same tick so waiting retries can start.
            _ = _session?.PollOnceAsync();
            LoadPictures();
        };

        btnBack.Click += (_, _) => Hide();
        btnHeaderTelegram.Click += (_, _) => OpenTelegram();
        btnFallbackTelegram.Click += (_, _) => OpenTelegram();
        btnSend.Click += (_, _) => SendCurrent();
        txtMessage.TextChanged += (_, _) => UpdateInputState();

        // Enter — отправить, Shift+Enter — перенос строки. Preview, потому что
        // TextBox съедает клавишу раньше, чем до неё дошёл бы обычный KeyDown.
        txtMessage.AddHandler(KeyDownEvent, OnMessagePreviewKeyDown, RoutingStrategies.Tunnel);

        // Esc закрывает чат.
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                Hide();
                e.Handled = true;
            }
        };

        // Прокрутка вверх — запрос истории
        scrMessages.ScrollChanged += OnMessagesScrollChanged;

        // Эффект доиграл — сообщаем сессии
        fxOverlay.Finished += id => _session?.EffectFinished(id);

        // Leaving the visual tree stops polling and frees cached bitmaps; attaching again only
        // retries pictures, and LoadPictures still needs IsVisible and a session.
        DetachedFromVisualTree += (_, _) => _timer.Stop();
        DetachedFromVisualTree += (_, _) => ReleasePictures();
        AttachedToVisualTree += (_, _) => LoadPictures();
    }

    /// <summary>
    /// Builds the default session from the config directory on the first Show; a session set
    /// earlier through UseSession is kept.
    /// </summary>
    private void EnsureSession()
    {
        if (_session != null)
        {
            return;
        }

        var configPath = Utils.GetConfigPath("");
        UseSession(FennenorSupportChatSession.CreateDefault(
            configPath, new FennenorFileShownEffects(configPath)));
    }

    /// <summary>The session the chat shows; the program's own is made on the first Show.</summary>
    internal void UseSession(FennenorSupportChatSession session)
    {
        // Every state change renders again, posted to the UI thread because the session may raise
        // the event from any thread.
        _session = session;

        // Состояние меняется в ядре — Render на UI-потоке.
        _session.StateChanged += state => Dispatcher.UIThread.Post(() => Render(state));
    }

    /// <summary>
    /// Order matters: the session must exist before Render reads its state, and the chips need it
    /// for their click handlers.
    /// </summary>
    public void Show()
    {
        EnsureSession();
        EnsureChips();

        IsVisible = true;
        Focusable = true;
        txtMessage.Text = string.Empty;

        // Resetting this makes the next render with messages scroll to the end, even though the
        // same session may already hold loaded messages.
        _hasRenderedMessages = false;
        Render(_session!.State);

        // Ввод сразу готов. Отложенно — на этот момент поле ещё не видно, и фокус не встаёт.
        Dispatcher.UIThread.Post(() => txtMessage.Focus());

        // The load and the read-marking run without being awaited; their state updates come back
        // through StateChanged.
        _ = LoadAndReportReadyAsync(_session!);
        _ = _session!.MarkReadAsync();
        _timer.Start();
    }

    // Чат загрузился и открылся — отмечаем это в журнале
    private static async Task LoadAndReportReadyAsync(FennenorSupportChatSession session)
    {
        // A failed load is logged and skips the ready entry; an error here never reaches the
        // caller because the task is discarded.
        try
        {
            await session.LoadMessagesAsync();
        }
        catch (Exception error)
        {
            Logging.SaveLog(nameof(FennenorSupportChatDialog) + " load", error);
            return;
        }

        // При фоллбеке чат не открылся
        if (!session.State.ShowTelegramFallback)
        {
            // Written only when the load succeeded and the chat did not fall back to Telegram.
            FennenorUiJournal.Ui("chat", "chat_ready");
        }
    }

    /// <summary>
    /// Cleanup runs even when already hidden, but Closed is raised only on a visible-to-hidden
    /// change, so a repeated Hide raises it once.
    /// </summary>
    public void Hide()
    {
        _timer.Stop();
        _session?.StopEffect();
        fxOverlay.Stop();
        ReleasePictures();

        if (!IsVisible)
        {
            return;
        }

        IsVisible = false;
        Closed?.Invoke();
    }

    private void OnMessagePreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // Only plain Enter sends; marking it handled keeps the TextBox from inserting a newline,
        // while Shift+Enter passes through.
        if (e.Key == Key.Enter && (e.KeyModifiers & KeyModifiers.Shift) == 0)
        {
            e.Handled = true;
            SendCurrent();
        }
    }

    private void SendCurrent()
    {
        var text = txtMessage.Text;
        // Whitespace-only input is ignored; otherwise the text is sent untrimmed.
        if (string.IsNullOrWhiteSpace(text) || _session == null)
        {
            return;
        }

        // The field is cleared before the send finishes, so a slow send does not leave the text in
        // place for a second send.
        txtMessage.Text = string.Empty;
        _forceScrollToEnd = true;  // свой отправленный — докручиваем, даже если были наверху
        _ = _session.SendAsync(text);
    }

    /// <summary>
    /// Opens the Telegram support link in the system handler; used by both the header button and
    /// the fallback panel.
    /// </summary>
    private static void OpenTelegram()
    {
        ProcUtils.ProcessStart("https://t.me/example_helpdesk", "");
    }

    // ---- Скролл ----

    private void OnMessagesScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        if (_session == null)
        {
            return;
        }

        var state = _session.State;

        // --- История вверх: у самого верха догружаем более ранние сообщения ---
        if (scrMessages.Offset.Y < 40 && state.HasMoreHistory && !state.IsLoadingHistory && state.Messages.Count > 0)
        {
            // Fires when the offset is within 40 pixels of the top; the IsLoadingHistory and
            // HasMoreHistory checks keep repeated scroll events from stacking requests.
            _ = _session.LoadHistoryAsync();
        }
    }

    // ---- Состояние поля ----

    private void UpdateInputState()
    {
        var isSending = _session?.State.IsSending ?? false;
        // Sending is blocked both for empty text and while a send is in flight, so Enter and the
        // button share the same rule through SendCurrent only for text.
        btnSend.IsEnabled = !string.IsNullOrWhiteSpace(txtMessage.Text) && !isSending;

        // Поле с текстом — подсвеченный бордер
        var hasText = !string.IsNullOrWhiteSpace(txtMessage.Text);
        bdInput.BorderBrush = new SolidColorBrush(Color.Parse(hasText ? "#6600FFA3" : "#0FFFFFFF"));
    }

    // ---- Рендер ----

    private void Render(FennenorSupportChatState state)
    {
        // Render can be called off the UI thread, so it re-posts itself rather than touching
        // controls.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => Render(state));
            return;
        }

        var messages = state.Messages;
        var hasMessages = messages.Count > 0;

        // The spinner shows only for a load with nothing on screen yet; once messages exist,
        // further loads keep the list visible.
        pbLoading.IsVisible = state.IsLoading && !hasMessages;
        scrEmpty.IsVisible = !hasMessages && !state.IsLoading;
        pnlFallback.IsVisible = state.ShowTelegramFallback;
        scrMessages.IsVisible = hasMessages;

        pbSending.IsVisible = state.IsSending;
        sendIcon.IsVisible = !state.IsSending;

        // Быстрые ответы — когда чат открылся; пока один отправляется, кнопки ждут
        scrQuickCompact.IsVisible = !state.IsLoading && !state.ShowTelegramFallback;
        // While one quick reply is sending, the chips are disabled so a second cannot be sent.
        pnlQuickCompact.IsEnabled = !state.IsSendingQuickReply;

        UpdateInputState();

        // The effect plays only while the chat is visible; passing null stops it otherwise.
        fxOverlay.Play(IsVisible ? state.Effect : null);

        if (hasMessages)
        {
            // Measured before the rebuild, because the rebuilt list has a new extent and the old
            // position would be lost.
            var wasNearBottom = IsNearBottom();
            var firstRender = !_hasRenderedMessages;
            var userSent = _forceScrollToEnd;
            _forceScrollToEnd = false;
            _hasRenderedMessages = true;

            RebuildMessages(messages);

            // Auto-scroll follows three cases: the first render after Show, the user's own
            // message, or a reader already at the bottom; a reader scrolled up stays put.
            if (firstRender || userSent || wasNearBottom)
            {
                ScrollMessagesToEnd();
            }
        }
    }

    private bool IsNearBottom()
    {
        // Distance from the visible bottom to the content end; for extent 1000, viewport 400 and
        // offset 570 it is 30, which counts as near.
        var distFromBottom = scrMessages.Extent.Height - scrMessages.Viewport.Height - scrMessages.Offset.Y;
        // Content shorter than the viewport also counts as near, because there is nothing to
        // scroll.
        return distFromBottom <= 40 || scrMessages.Extent.Height <= scrMessages.Viewport.Height;
    }

    private void ScrollMessagesToEnd()
    {
        // Forces layout first so ScrollToEnd sees the new extent rather than the one from before
        // the rebuild.
        scrMessages.UpdateLayout();
        scrMessages.ScrollToEnd();

        // Bubbles can grow after their first layout pass (markdown, images), so the
        // initial bottom position is recomputed once layout settles. A second pass
        // catches media bubbles whose height lands after the first one.
        Dispatcher.UIThread.Post(scrMessages.ScrollToEnd, DispatcherPriority.Render);
    }

    private void RebuildMessages(IReadOnlyList<SupportMessage> messages)
    {
        pnlMessages.Children.Clear();
        // Spots are rebuilt with new containers, while bitmaps in _pictures are kept and shown
        // again by BuildPictureSpot.
        _pictureSpots.Clear();  // фото пересобранного дерева — те же объекты, новые контейнеры

        // Одна плашка «Сегодня» сверху
        pnlMessages.Children.Add(BuildTodayPill());

        foreach (var msg in messages)
        {
            // Only "client" and "system" have their own look; any other sender type, including
            // unknown ones, renders as a bot bubble.
            Control bubble = msg.SenderType switch
            {
                "client" => BuildClientBubble(msg),
                "system" => BuildSystemRow(msg),
                _ => BuildBotBubble(msg),
            };
            pnlMessages.Children.Add(bubble);
        }

        // Clearance под полем ввода — последним
        pnlMessages.Children.Add(BuildInputClearance());

        // Фото, загрузившиеся раньше пересборки, — из кэша обратно в новые контейнеры;
        // новые — в порядок загрузки (PictureTargets)
        LoadPictures();
    }

    // ---- Фото во вложении ----

    /// <summary>Спот фото: кадр с его плейсхолдером — бейджем вложения.</summary>
    private Control BuildPictureSpot(SupportMessage msg, Control placeholder)
    {
        // The attachment badge becomes the placeholder; the media view shows it until a bitmap
        // arrives.
        var view = new FennenorChatMediaView(placeholder);
        // A later message with the same id replaces the earlier entry, so only the last spot for
        // an id gets the picture.
        _pictureSpots[msg.Id] = (msg, view);

        // Уже загруженное — в кадр сразу, без сетевого похода
        if (_pictures.TryGetValue(msg.Id, out var picture))
        {
            view.Show(picture, PictureId(msg));
        }

        // Нажатие на бейдж просит фото вне очереди
        placeholder.PointerPressed += (_, _) => AskForPicture(msg.Id);

        return view;
    }

    /// <summary>Автомат-id кадра фото.</summary>
    private static string PictureId(SupportMessage msg) => "chat.picture:" + msg.Id.ToString(CultureInfo.InvariantCulture);

    /// <summary>Фото, которые хотят загрузить: сначала просимые (последний нажатый — первым),
    /// затем самые новые; не больше MaxPictures.</summary>
    private List<long> PictureTargets() =>
        Enumerable.Reverse(_picturesPressed).Where(_pictureSpots.ContainsKey)
            .Concat(_pictureSpots.Keys.OrderByDescending(id => id))
            .Distinct().Take(MaxPictures).ToList();

    /// <summary>
    /// Called from the timer, on attach, after each rebuild and after a tap; each call first
    /// evicts, then starts loads for any targets still missing.
    /// </summary>
    private void LoadPictures()
    {
        // Не в окне — не грузим
        if (!IsVisible || _session == null)
        {
            return;
        }

        // Покинувшие лимит — ушли и из памяти (листание не копит экраны)
        var targets = PictureTargets();
        // Eviction example: with 20 picture spots and nothing pressed, targets are ids 20 down to
        // 5, so a cached id 3 is cleared from its view and disposed.
        foreach (var id in _pictures.Keys.Except(targets).ToList())
        {
            if (_pictureSpots.TryGetValue(id, out var spot))
            {
                spot.View.Clear();
            }

            if (_pictures.Remove(id, out var gone))
            {
                gone.Dispose();
            }
        }

        // Targets are walked in priority order, so pressed and newer pictures start first.
        foreach (var id in targets)
        {
            if (_pictures.ContainsKey(id))
            {
                continue;
            }

            if (!_pictureLoads.TryGetValue(id, out var loads))
            {
                loads = new PictureLoads();
                _pictureLoads[id] = loads;
            }

            // A load starts only if none is running, the id is not refused or spent, attempts
            // remain, and the wait has passed: PictureRetryGap times 2^(Attempts-1), so 4 s after
            // the first failure and 8 s after the second.
            if (loads.InFlight || loads.Refused || loads.Spent || loads.Attempts >= MaxPictureAttempts
                || (loads.Attempts > 0 && !(Stopwatch.GetElapsedTime(loads.FailedAt) >= PictureRetryGap * (1 << (loads.Attempts - 1)))))
            {
                continue;
            }

            // Marked before the load starts, so a timer tick during the load cannot start a
            // duplicate.
            loads.Attempts++;
            loads.InFlight = true;

            // The token is the one current now, so a ReleasePictures during the load cancels this
            // load.
            _ = LoadPictureAsync(_session, _pictureSpots[id].Msg, loads, _picturesOpen.Token);
        }
    }

    /// <summary>Тап по фото, которого нет: нужное тут же уходит в первые ряды.</summary>
    private void AskForPicture(long id)
    {
        // Cached, running or refused pictures ignore taps; spent or waiting ones go on.
        if (_pictures.ContainsKey(id) || (_pictureLoads.TryGetValue(id, out var loads) && (loads.InFlight || loads.Refused)))
        {
            return;
        }

        // Dropping the entry resets attempts and the wait, so a tap starts a fresh load at once
        // even after all attempts were spent.
        _pictureLoads.Remove(id);  // тап — это и повторная попытка
        _picturesPressed.Remove(id);
        _picturesPressed.Add(id);
        // Example: with 16 pressed ids, a new tap appends a 17th and the oldest is removed,
        // keeping the list at MaxPictures.
        if (_picturesPressed.Count > MaxPictures)
        {
            _picturesPressed.RemoveAt(0);
        }

        LoadPictures();
    }

    /// <summary>
    /// Runs on the UI thread's context; the result goes to the cache, the load state records a
    /// retry or final failure, or a cancelled bitmap is disposed.
    /// </summary>
    private async Task LoadPictureAsync(FennenorSupportChatSession session, SupportMessage msg, PictureLoads loads, CancellationToken open)
    {
        try
        {
            var result = await session.LoadPictureAsync<Bitmap>(msg, FennenorChatMediaView.Decoder, open);
            var picture = result.Picture;
            // Cleared first so every return path below leaves the id free to be tried again by its
            // own rules.
            loads.InFlight = false;

            if (open.IsCancellationRequested)
            {
                // Окно закрылось за время загрузки — декодированное больше некому отдать
                picture?.Dispose();
                return;
            }

            // A null picture means the session refused or failed, and result.Refusal says which.
            if (picture is not Bitmap bitmap)
            {
                // Сетевое (мост упал, таймаут) — попробуем ещё; HTTP-отказ и битый файл лечит
                // только новый URL из истории — ждать следующей попытки бессмысленно
                if (FennenorChatMediaRefusal.MayRetry(result.Refusal) && loads.Attempts < MaxPictureAttempts)
                {
                    loads.FailedAt = Stopwatch.GetTimestamp();
                    return;
                }

                // After a retryable failure uses the last attempt, Spent is set; a non-retryable
                // refusal sets Refused instead. Either way the failure is logged once.
                loads.Refused = !FennenorChatMediaRefusal.MayRetry(result.Refusal);
                loads.Spent = !loads.Refused;  // попытки кончились
                FennenorUiJournal.Ui("chat", "chat:media_failed");
                return;
            }

            // The priorities may have changed during the load; a picture no longer ranked is
            // dropped rather than cached past the limit.
            if (!PictureTargets().Contains(msg.Id))
            {
                bitmap.Dispose();  // уже не нужно — и в кэш не кладём
                return;
            }

            // Cached even when the spot is gone, so the next rebuild can show it without loading
            // again.
            _pictures[msg.Id] = bitmap;
            if (_pictureSpots.TryGetValue(msg.Id, out var spot))
            {
                // Картинка на экран — сейчас, с сохранением места прокрутки
                ShowKeepingThePlace(spot.View, bitmap, PictureId(msg));
            }

            FennenorUiJournal.Ui("chat", "chat:media_opened");
        }
        catch (Exception error)
        {
            loads.InFlight = false;
            loads.Spent = true;
            Logging.SaveLog($"{nameof(FennenorSupportChatDialog)} picture: {error.GetType().Name}");
        }
    }

    /// <summary>Фото меняет высоту кадра: если низ был в виду — докручиваем к концу; если кадр
    /// выше видимого — сдвигаем прокрутку на прирост, чтобы текст не уехал.</summary>
    private void ShowKeepingThePlace(FennenorChatMediaView view, Bitmap picture, string automationId)
    {
        // Position and height are read before Show because the new bitmap changes the spot's
        // height.
        var wasNearBottom = IsNearBottom();
        // Null when no transform to the scroll viewer is found; then neither branch below changes
        // the offset.
        var spotY = view.TranslatePoint(new Point(0, 0), scrMessages)?.Y;
        var heightBefore = view.Bounds.Height;

        view.Show(picture, automationId);

        if (wasNearBottom)
        {
            ScrollMessagesToEnd();
            return;
        }

        // Only a spot whose top is above the viewport pushes visible content down when it grows,
        // so only then is the offset moved by the growth.
        if (spotY is < 0)
        {
            scrMessages.UpdateLayout();
            var growth = view.Bounds.Height - heightBefore;
            if (growth > 0)
            {
                // Example: a spot that grows from 30 to 230 pixels moves the offset 200 further,
                // keeping the visible text still.
                scrMessages.Offset = scrMessages.Offset.WithY(scrMessages.Offset.Y + growth);
            }
        }
    }

    /// <summary>
    /// Frees the bitmaps and all load bookkeeping; spots stay registered so the next LoadPictures
    /// can load them again.
    /// </summary>
    private void ReleasePictures()
    {
        // Незавершённые загрузки отменяются; их результат освобождает LoadPictureAsync
        var open = _picturesOpen;
        // The new source is set before the old one is cancelled, so any load started after this
        // call is not cancelled by it.
        _picturesOpen = new CancellationTokenSource();
        open.Cancel();
        open.Dispose();

        // Views are cleared before the bitmaps they show are disposed.
        foreach (var (_, view) in _pictureSpots.Values)
        {
            view.Clear();
        }

        foreach (var bitmap in _pictures.Values)
        {
            bitmap.Dispose();
        }

        _pictures.Clear();
        _pictureLoads.Clear();
        _picturesPressed.Clear();
    }

    // ---- Построение контролов ----

    private static Control BuildInputClearance()
    {
        // Пролёт под полем ввода (Grid row 3): Height = InputClearanceHeight,
        // инертный — клики уходят к полю под ним
        return new Border
        {
            Height = InputClearanceHeight,
            IsHitTestVisible = false,
            Focusable = false,
        };
    }

    /// <summary>
    /// A fixed label added once at the top of each rebuild; it is not derived from message dates.
    /// </summary>
    private Control BuildTodayPill()
    {
        return new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 4, 0, 8),
            Padding = new Thickness(12, 4),
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(Color.Parse("#990B1813")),
            BorderBrush = new SolidColorBrush(Color.Parse("#0AFFFFFF")),
            BorderThickness = new Thickness(1),
            Child = new TextBlock
            {
                Text = "СЕГОДНЯ",
                FontSize = 10,
                FontWeight = FontWeight.Bold,
                LetterSpacing = 1,
                Foreground = new SolidColorBrush(Color.Parse("#5C7E6D")),
            },
        };
    }

    /// <summary>
    /// Right-aligned bubble for the user's own messages, with the body, the send time and two check
    /// marks.
    /// </summary>
    private Control BuildClientBubble(SupportMessage msg)
    {
        var content = new StackPanel { Spacing = 4 };
        content.Children.Add(BuildBody(msg, Color.Parse("#FFFFFF")));

        // Время + две галки; у прочитанного сообщения они подсвечены
        var timeRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            HorizontalAlignment = HorizontalAlignment.Right,
            Opacity = 0.6,
        };
        var timeText = FennenorSupportChatSession.FormatMessageTime(msg.CreatedAt);
        // The time text is left out when FormatMessageTime returns an empty string.
        if (timeText.Length > 0)
        {
            timeRow.Children.Add(new TextBlock
            {
                Text = timeText,
                FontSize = 9,
                FontFamily = ResolveFont("Fennenor.Font.Mono"),
                Foreground = new SolidColorBrush(Color.Parse(BrandHex)),
            });
        }

        // The check marks always appear; only a Status of exactly "read" uses the full brand
        // colour.
        timeRow.Children.Add(new TextBlock
        {
            Text = "✓✓",
            FontSize = 10,
            Foreground = new SolidColorBrush(Color.Parse(msg.Status == "read" ? BrandHex : "#6600FFA3")),
        });
        content.Children.Add(timeRow);

        // Максимальная ширина 280
        return new Border
        {
            MaxWidth = 280,
            Padding = new Thickness(14, 10),
            CornerRadius = new CornerRadius(20, 20, 6, 20),
            BorderBrush = new SolidColorBrush(Color.Parse("#3300FFA3")),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Right,
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.Parse("#1400FFA3"), 0),
                    new GradientStop(Color.Parse("#0500FFA3"), 1),
                },
            },
            Child = content,
        };
    }

    /// <summary>
    /// Left-aligned row with an avatar and the message body, used for every non-client, non-system
    /// sender.
    /// </summary>
    private Control BuildBotBubble(SupportMessage msg)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Left,
        };

        // Аватар бота — щит
        row.Children.Add(new Border
        {
            Width = 28,
            Height = 28,
            CornerRadius = new CornerRadius(14),
            Background = new SolidColorBrush(Color.Parse("#07100B")),
            VerticalAlignment = VerticalAlignment.Top,
            Child = new Viewbox
            {
                Width = 14,
                Height = 14,
                Child = BuildIconCanvas("Fennenor.Icon.Shield", "#CC00FFA3"),
            },
        });

        var content = new Border
        {
            // Максимальная ширина 280
            MaxWidth = 280,
            Padding = new Thickness(14, 10),
            CornerRadius = new CornerRadius(20, 20, 20, 6),
            Background = new SolidColorBrush(Color.Parse("#A60B1813")),
            BorderBrush = new SolidColorBrush(Color.Parse("#0FFFFFFF")),
            BorderThickness = new Thickness(1),
            Child = BuildBody(msg, Color.Parse("#E6FFFFFF")),
        };

        row.Children.Add(content);
        return row;
    }

    /// <summary>
    /// Centred plain text row; system messages show only their text, so attachments on them are not
    /// rendered.
    /// </summary>
    private Control BuildSystemRow(SupportMessage msg)
    {
        return new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 4),
            Padding = new Thickness(12, 6),
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(Color.Parse("#990B1813")),
            Child = new TextBlock
            {
                Text = msg.Text,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Color.Parse("#5C7E6D")),
            },
        };
    }

    /// <summary>
    /// Builds the attachment badge above the text when a MediaUrl is present, then the text with
    /// its links.
    /// </summary>
    private Control BuildBody(SupportMessage msg, Color textColor)
    {
        var stack = new StackPanel { Spacing = 6 };

        // Вложение: картинку показываем в окне, прочее — ссылкой наружу
        if (!string.IsNullOrEmpty(msg.MediaUrl))
        {
            var mediaText = new TextBlock
            {
                Text = "📎 Вложение",
                FontSize = 14,
                TextDecorations = TextDecorations.Underline,
                Foreground = new SolidColorBrush(Color.Parse(LinkHex)),
            };

            // With no session, attachments are treated as not showable in the window.
            var openable = _session?.ShowsPictureInWindow(msg) ?? false;
            // Not shown in the window, the badge opens externally only when TryResolveMediaUrl
            // accepts the URL; otherwise it stays plain text with no click.
            if (!openable && FennenorSupportChatSession.TryResolveMediaUrl(msg.MediaUrl, out var safeMediaUrl))
            {
                mediaText.Cursor = new Cursor(StandardCursorType.Hand);
                mediaText.PointerPressed += (_, _) =>
                {
                    ProcUtils.ProcessStart(safeMediaUrl, "");
                    FennenorUiJournal.Ui("chat", "chat:media_opened");
                };
            }

            AutomationProperties.SetAutomationId(mediaText, "chat.media:" + msg.Id.ToString(CultureInfo.InvariantCulture));

            stack.Children.Add(openable ? BuildPictureSpot(msg, mediaText) : mediaText);
        }

        if (msg.Text.Length > 0)
        {
            var tb = new TextBlock
            {
                Background = Brushes.Transparent,
                FontSize = 14,
                FontWeight = FontWeight.Medium,
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(textColor),
            };

            // Интервалы ссылок в одном проходе — hit-test тапа пробегает их O(число ссылок),
            // не пере-делая разметку на каждый тап
            var links = new List<(int Start, int End, string Url)>();
            // Running character offset into the whole text, so each link interval matches
            // TextLayout text positions.
            var offset = 0;
            foreach (var (part, isLink) in FennenorSupportChatSession.SplitTextUrls(msg.Text))
            {
                // A link is clickable only if it passes the inline check and the session maps it
                // to a URL; rejected links still look like links but do nothing.
                if (isLink && FennenorSupportChatSession.IsSafeInlineUrl(part) && _session?.LinkToOpen(part) != null)
                {
                    links.Add((offset, offset + part.Length, part));
                }

                offset += part.Length;

                tb.Inlines?.Add(new Run(part) { Foreground = new SolidColorBrush(isLink ? Color.Parse(LinkHex) : textColor), TextDecorations = isLink ? TextDecorations.Underline : null });
            }

            // Handlers are attached only when there is at least one clickable link.
            if (links.Count > 0)
            {
                tb.PointerPressed += (_, e) =>
                {
                    // The session is asked again at tap time, and the result is checked again
                    // before it is opened.
                    if (_session?.LinkToOpen(InlineLinkAt(tb, links, e.GetPosition(tb))) is { } url && FennenorSupportChatSession.IsSafeInlineUrl(url))
                    {
                        ProcUtils.ProcessStart(url, "");
                        e.Handled = true;
                    }
                };

                // Курсор-рука только над самой ссылкой, не над всем пузырём
                tb.PointerMoved += (_, e) =>
                    tb.Cursor = InlineLinkAt(tb, links, e.GetPosition(tb)) != null
                        ? new Cursor(StandardCursorType.Hand)
                        : Cursor.Default;
            }

            stack.Children.Add(tb);
        }

        return stack;
    }

    /// <summary>
    /// Returns the URL whose interval contains the hit character, or null when the point misses the
    /// text or lands outside every link.
    /// </summary>
    private static string? InlineLinkAt(TextBlock tb, IReadOnlyList<(int Start, int End, string Url)> links, Point point)
    {
        // TextLayout.HitTestPoint мимо текста отдаёт ближайший символ — проверка IsInside; иначе
        // клик рядом со ссылкой засчитывался бы как попадание и открывал браузер.
        var hit = tb.TextLayout.HitTestPoint(point);
        if (!hit.IsInside)
        {
            return null;
        }

        var position = hit.TextPosition;
        foreach (var (start, end, url) in links)
        {
            // Half-open intervals: with parts of length 4, 12 and 4, the link covers 4 to 15, so
            // position 16 belongs to the following text.
            if (position >= start && position < end)
            {
                return url;
            }
        }

        return null;
    }

    /// <summary>Одна кнопка на каждый быстрый вопрос; нажатие отправляет его, ответ приходит в переписку.</summary>
    private void EnsureChips()
    {
        // Chips are built on the first Show only, from the session's static options, and reused
        // afterwards.
        if (pnlQuickCompact.Children.Count > 0)
        {
            return;
        }

        foreach (var (id, label) in FennenorSupportChatSession.QuickReplyOptions)
        {
            var chip = new Button
            {
                Content = label,
                Padding = new Thickness(12, 8),
                CornerRadius = new CornerRadius(16),
                Background = new SolidColorBrush(Color.Parse("#0A140F")),
                BorderBrush = new SolidColorBrush(Color.Parse("#3300FFA3")),
                BorderThickness = new Thickness(1),
                Foreground = Brushes.White,
                FontSize = 13,
            };
            AutomationProperties.SetAutomationId(chip, "chat.quick:" + id);
            // Forces a scroll to the end so the sent question and its answer come into view.
            chip.Click += (_, _) =>
            {
                _forceScrollToEnd = true;
                _ = _session?.QuickReplyAsync(id);
            };
            pnlQuickCompact.Children.Add(chip);
        }
    }

    private Canvas BuildIconCanvas(string geometryKey, string strokeHex)
    {
        // 24pt canvas with stroke-based icons via Path data
        var canvas = new Canvas { Width = 24, Height = 24 };
        var path = new Avalonia.Controls.Shapes.Path
        {
            Stroke = new SolidColorBrush(Color.Parse(strokeHex)),
            StrokeThickness = 2,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
        };

        // A missing key or a resource that is not a Geometry leaves the path empty, so the avatar
        // shows no icon.
        if (this.TryFindResource(geometryKey, out var resource) && resource is Geometry geom)
        {
            path.Data = geom;
        }

        canvas.Children.Add(path);
        return canvas;
    }

    private FontFamily? ResolveFont(string key)
    {
        // Null when the key is missing or not a FontFamily, leaving the TextBlock with its default
        // font.
        return this.TryFindResource(key, out var value) ? value as FontFamily : null;
    }
}
