using System.Globalization;
using System.Text;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using ServiceLib.Common;
using ServiceLib.Fennenor.Account;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Resx;
using v2rayN.Desktop.Views.Cyviro;

namespace v2rayN.Desktop.Views;

// The subscription card's states, the server card, the trial-expired gate and the connect
// toggle's look.
public partial class DorbeTecHomeView
{
    /// <summary>
    /// While the tunnel adapter comes up, the core may report a short drop between connecting and
    /// connected; the wait look is held across that window instead of flashing "disconnected".
    /// </summary>
    private const long AdapterWindowMs = 2000;

    private string? _loadedAvatarUrl;

    // ── interaction ──────────────────────────────────────────────────────────

    /// <summary>Mirrors the pointer over and press of the connect toggle onto the view's classes.</summary>
    private void WireInteractionMirrors()
    {
        btnConnectToggle.PointerEntered += (_, _) => Classes.Set("toggle-hover", true);
        btnConnectToggle.PointerExited += (_, _) =>
        {
            Classes.Set("toggle-hover", false);
            Classes.Set("toggle-pressed", false);
        };
        btnConnectToggle.AddHandler(PointerPressedEvent, (_, _) => Classes.Set("toggle-pressed", true),
            Avalonia.Interactivity.RoutingStrategies.Tunnel);
        btnConnectToggle.AddHandler(PointerReleasedEvent, (_, _) => Classes.Set("toggle-pressed", false),
            Avalonia.Interactivity.RoutingStrategies.Tunnel);
    }

    /// <summary>The companion looks at the pointer while it moves over the home screen.</summary>
    private void WireCompanionGaze()
    {
        PointerMoved += (_, e) =>
        {
            var engine = cyviroStage.Keep.Engine;
            var p = e.GetPosition(cyviroStage);
            engine.Pointer = new CyviroEngine.Pt(p.X, p.Y);
            engine.PointerT = engine.T;
        };
        PointerExited += (_, _) => cyviroStage.Keep.Engine.Pointer = null;
    }

    // ── server card ─────────────────────────────────────────────────────────

    private void WireServerCard()
    {
        RenderServerCard();
        // The server may be picked on the servers tab; the card is repainted when home shows again.
        AttachedToVisualTree += (_, _) => RenderServerCard();
    }

    private void RenderServerCard()
    {
        var ux = AppManager.Instance.Config?.UiItem?.FennenorUx;
        var code = ux?.SelectedServerCode;
        var remarks = ux?.SelectedServerRemarks;
        if (string.IsNullOrWhiteSpace(code))
        {
            // A pick from a saved profile has remarks only; no pick is Auto.
            txtServerTitle.Text = CleanGeoText(remarks) ?? ResUI.FennenorServerAuto;
            txtServerSub.Text = CleanGeoText(remarks) is null ? ResUI.FennenorServerAutoSub : string.Empty;
            imgServerFlag.Source = null;
        }
        else
        {
            txtServerTitle.Text = FennenorCountryFlags.DisplayNameFor(code) ?? code;
            txtServerSub.Text = CleanGeoText(remarks) ?? code;
            var key = FennenorCountryFlags.KeyFor(code);
            imgServerFlag.Source = key != null && this.TryFindResource("Fennenor.Flag." + key, out var flag)
                ? flag as IImage
                : null;
        }
        txtServerSub.IsVisible = !string.IsNullOrEmpty(txtServerSub.Text);
        cyviroStage.Keep.SetServer(code ?? string.Empty);
    }

    /// <summary>
    /// A city or country name as shown: flag emoji and other symbols dropped, spaces squeezed;
    /// null when nothing readable is left.
    /// </summary>
    internal static string? CleanGeoText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var sb = new StringBuilder(text.Length);
        foreach (var rune in text.EnumerateRunes())
        {
            var cat = Rune.GetUnicodeCategory(rune);
            var keep = Rune.IsLetterOrDigit(rune)
                || cat is UnicodeCategory.DashPunctuation or UnicodeCategory.ConnectorPunctuation
                || rune.Value is '.' or ',' or '\'' or '(' or ')'
                || Rune.IsWhiteSpace(rune);
            sb.Append(keep ? rune.ToString() : " ");
        }

        var cleaned = string.Join(' ', sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries)).Trim(' ', '-', ',', '.');
        return cleaned.Length == 0 ? null : cleaned;
    }

    // ── subscription card ───────────────────────────────────────────────────

    internal void RenderHomeProCardCore(AccountState state, long? planeBExpire)
    {
        // A loaded account stops the retry; anything else (offline, error) retries until it loads.
        if (state.Phase == AccountPhase.Loaded)
        {
            _accountRetry?.Stop();
        }
        else if (state.Phase != AccountPhase.Loading)
        {
            if (_accountRetry is null)
            {
                _accountRetry = new DispatcherTimer { Interval = AccountRetryEvery };
                _accountRetry.Tick += (_, _) => _ = LoadHomeProCardAsync();
            }
            _accountRetry.Start();
        }

        _subscriptionLive = FennenorCardStateResolver.Resolve(state, planeBExpire) == FennenorHomeCardState.Active;
        RenderFromSnapshot(state, planeBExpire);
    }

    private void RenderHomeSkeleton()
    {
        txtPlanName.Text = "—";
        statusBadge.IsVisible = false;
        txtDevices.IsVisible = false;
        periodSection.IsVisible = false;
        inactiveBlock.IsVisible = false;
        btnRetry.IsVisible = false;
        _repaintHomeProgress = null;
        SetRenewLabel(false);
    }

    private void RenderInactiveCard(AccountState state)
    {
        var sub = state.Subscription;
        var period = FennenorSubscriptionMath.Calculate(sub);
        txtPlanName.Text = sub is null ? "—" : ResUI.FennenorPlanPro;
        txtPlanName.Foreground = new SolidColorBrush(Color.Parse("#D4D4D8"));
        FennenorCardPaint.PaintStatusBadge(statusBadge, txtStatus, sub is not null && !string.IsNullOrWhiteSpace(sub.Status), false, period.IsTrial);
        txtDevices.IsVisible = false;
        periodSection.IsVisible = false;
        _repaintHomeProgress = null;
        ShowInactiveBlock(ResUI.FennenorInactiveTitle, period.IsTrial ? ResUI.FennenorPlanTrial + " · " + ResUI.FennenorExpired : ResUI.FennenorExpired, retry: false);
        SetRenewLabel(false);
    }

    private void RenderOfflineCard()
    {
        txtPlanName.Text = "—";
        statusBadge.IsVisible = false;
        txtDevices.IsVisible = false;
        periodSection.IsVisible = false;
        _repaintHomeProgress = null;
        ShowInactiveBlock(ResUI.FennenorOfflineTitle, string.Empty, retry: true);
        SetRenewLabel(false);
    }

    /// <summary>Painted from the subscription's own expiry alone: end date and days left, no progress.</summary>
    private void RenderActiveFromExpiry(long expireEpoch)
    {
        var left = FennenorSubscriptionMath.DaysHoursUntil(expireEpoch);
        txtPlanName.Text = ResUI.FennenorPlanPro;
        txtPlanName.Foreground = new SolidColorBrush(Color.Parse(left.IsActive ? "#FFFFFF" : "#D4D4D8"));
        FennenorCardPaint.PaintStatusBadge(statusBadge, txtStatus, true, left.IsActive, false);
        txtDevices.IsVisible = false;
        inactiveBlock.IsVisible = false;
        btnRetry.IsVisible = false;

        periodSection.IsVisible = true;
        txtPeriodLabel.Text = ResUI.FennenorCurrentPeriod;
        txtDaysLeft.Text = !left.IsActive
            ? ResUI.FennenorExpired
            : left.LowTime
                ? string.Format(ResUI.FennenorLeftHours, left.HoursLeft)
                : string.Format(ResUI.FennenorLeftDays, left.DaysLeft);
        FennenorCardPaint.PaintDaysBadge(daysBadge, txtDaysLeft, left.IsActive, left.LowTime);
        progressTrack.IsVisible = false;
        progressDot.IsVisible = false;
        _repaintHomeProgress = null;
        dateRange.IsVisible = true;
        txtDateStart.IsVisible = false;
        txtDateEnd.Text = left.ExpireDate;
        SetRenewLabel(left.IsActive);
    }

    private void RenderActiveCard(AccountState state)
    {
        var sub = state.Subscription;
        var isActive = state.IsActive;
        var period = FennenorSubscriptionMath.Calculate(sub);
        txtPlanName.Text = sub is null ? "—" : ResUI.FennenorPlanPro;
        txtPlanName.Foreground = new SolidColorBrush(Color.Parse(isActive ? "#FFFFFF" : "#D4D4D8"));
        FennenorCardPaint.PaintStatusBadge(statusBadge, txtStatus, sub is not null && !string.IsNullOrWhiteSpace(sub.Status), isActive, period.IsTrial);

        txtDevices.IsVisible = sub is not null;
        if (sub is not null)
        {
            FennenorCardPaint.PaintDevicesBadge(txtDevices, sub.DevicesCount, sub.DevicesLimit, isActive, null);
        }

        if (sub is not null && period.HasProgress)
        {
            periodSection.IsVisible = true;
            txtPeriodLabel.Text = period.IsTrial && isActive ? ResUI.FennenorPlanTrial : ResUI.FennenorCurrentPeriod;
            txtDaysLeft.Text = !isActive
                ? ResUI.FennenorExpired
                : period.ShowHours
                    ? string.Format(ResUI.FennenorLeftHours, period.HoursLeft)
                    : string.Format(ResUI.FennenorLeftDays, period.DaysLeft);
            FennenorCardPaint.PaintDaysBadge(daysBadge, txtDaysLeft, isActive, period.ShowHours);
            progressTrack.IsVisible = true;
            ApplyProgress(period, isActive);
            // The track has its width only after layout: repaint on every resize.
            _repaintHomeProgress = () => ApplyProgress(period, isActive);
            progressTrack.SizeChanged -= OnHomeTrackSizeChanged;
            progressTrack.SizeChanged += OnHomeTrackSizeChanged;
            dateRange.IsVisible = !string.IsNullOrEmpty(period.EndFormatted);
            txtDateStart.IsVisible = true;
            txtDateStart.Text = period.StartFormatted;
            txtDateEnd.Text = period.EndFormatted;
        }
        else
        {
            periodSection.IsVisible = false;
            _repaintHomeProgress = null;
        }

        if (isActive)
        {
            inactiveBlock.IsVisible = false;
            btnRetry.IsVisible = false;
        }
        else
        {
            // Reached with no usable account (error): the error text, or the offline title for a
            // lost connection.
            var text = string.IsNullOrWhiteSpace(state.ErrorText)
                ? ResUI.FennenorInactiveTitle
                : string.Equals(state.ErrorText, "Нет соединения", StringComparison.Ordinal)
                    ? ResUI.FennenorOfflineTitle
                    : state.ErrorText;
            ShowInactiveBlock(text, string.Empty, retry: state.Phase == AccountPhase.Error);
        }
        SetRenewLabel(isActive);
    }

    private void OnHomeTrackSizeChanged(object? sender, SizeChangedEventArgs e) => _repaintHomeProgress?.Invoke();

    private void ShowInactiveBlock(string title, string sub, bool retry)
    {
        inactiveBlock.IsVisible = true;
        txtInactiveTitle.Text = title;
        txtInactiveSub.Text = sub;
        txtInactiveSub.IsVisible = !string.IsNullOrEmpty(sub);
        btnRetry.IsVisible = retry;
    }

    private void SetRenewLabel(bool active)
    {
        btnProlong.Content = active ? ResUI.FennenorProlong : ResUI.FennenorSubscribe;
    }

    // ── trial-expired gate ──────────────────────────────────────────────────

    /// <summary>
    /// Asks once per run, unprompted, when a signed-in account has no live access, and closes the
    /// question as soon as access is alive again or another sheet is open.
    /// </summary>
    private void GateTrialExpired(bool unprompted)
    {
        if (!_trialWired)
        {
            _trialWired = true;
            dlgTrialExpired.Dismissed += () => _trialAsked = false;
            dlgTrialExpired.UpgradeRequested += OpenRenewModal;
        }

        var allowed = FennenorTrialExpiredPolicy.UnpromptedAllowed(dlgPurchase.IsVisible, false, false);
        if (unprompted && FennenorTrialExpiredPolicy.ShouldAsk(_trialAskedBefore, allowed, _lastAccountState, _lastPlaneBExpire))
        {
            _trialAsked = true;
            _trialAskedBefore = true;
            var cache = new FennenorPlansCache(Utils.GetConfigPath(""));
            var month = FennenorTrialExpiredPolicy.Month(FennenorPlansModel.MapPlans(cache.Get(), DateTimeOffset.UtcNow));
            dlgTrialExpired.Show(month);
            if (month is null)
            {
                _ = LoadTrialPriceAsync(cache);
            }
            return;
        }

        if (dlgTrialExpired.IsVisible
            && !FennenorTrialExpiredPolicy.IsVisible(_trialAsked, allowed, _lastAccountState, _lastPlaneBExpire))
        {
            CloseTrialExpired();
        }
    }

    /// <summary>
    /// Only the purchase sheet writes the plans cache; with no month plan in it the plans are
    /// loaded here, and the modal's price is set once they come.
    /// </summary>
    private async Task LoadTrialPriceAsync(FennenorPlansCache cache)
    {
        try
        {
            var api = FennenorAccountPlane.Shared(Utils.GetConfigPath("")).Api;
            var load = await Task.Run(() => new FennenorPlansLoader(api, cache).LoadAsync());
            if (FennenorTrialExpiredPolicy.Month(FennenorPlansModel.MapPlans(load.Plans, DateTimeOffset.UtcNow)) is { } month)
            {
                Dispatcher.UIThread.Post(() => dlgTrialExpired.SetPrice(month));
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Fennenor trial-expired plans load", ex);
        }
    }

    private void CloseTrialExpired()
    {
        _trialAsked = false;
        dlgTrialExpired.Hide();
    }

    // ── connect toggle ──────────────────────────────────────────────────────

    /// <summary>
    /// True while the pose is connecting, and for <see cref="AdapterWindowMs"/> after it when the
    /// pose falls back to disconnected (the adapter coming up); a repaint ends the hold.
    /// </summary>
    private bool RendersWaitAcrossAdapterWindow(FennenorTurbinePose pose)
    {
        var now = Environment.TickCount64;
        if (pose == FennenorTurbinePose.Connecting)
        {
            _waitHeldSinceMs = now;
            return true;
        }

        if (pose == FennenorTurbinePose.Disconnected && _waitHeldSinceMs > 0 && now - _waitHeldSinceMs < AdapterWindowMs)
        {
            var left = AdapterWindowMs - (now - _waitHeldSinceMs);
            DispatcherTimer.RunOnce(() =>
            {
                if (ViewModel?.TurbinePose is { } current)
                {
                    PaintTurbine(current);
                }
                else
                {
                    PaintTurbine(FennenorTurbinePose.Disconnected);
                }
            }, TimeSpan.FromMilliseconds(left + 1));
            return true;
        }

        _waitHeldSinceMs = 0;
        return false;
    }

    private void UpdateConnectState(bool connected, bool wait, bool partial)
    {
        if (wait && ViewModel?.IsKillSwitchBlocking != true)
        {
            StopBreatheWithHandover();
            Classes.Remove("arriving");
            Classes.Remove("dropping");
            Classes.Remove("disconnected");
            Classes.Remove("connected");
            Classes.Remove("partial");
            Classes.Remove("killswitch-blocking");
            Classes.Add("connecting");
            ReleaseBreatheHandover();
        }
        else
        {
            ApplyMasterConnectionState(connected, partial);
        }

        var showPartial = Classes.Contains("partial");
        protectionCaption.IsVisible = showPartial;
        btnEnableFullProtection.IsVisible = showPartial;
    }

    /// <summary>
    /// Ends the breathing glow, keeping it at its resting strength until the new state's look is
    /// applied, so the glow does not blink out in between.
    /// </summary>
    private void StopBreatheWithHandover()
    {
        if (!Classes.Contains("breathing"))
        {
            return;
        }

        Classes.Remove("breathing");
        _breathePinned = true;
        Classes.Add("breathe-handover");
    }

    private void ReleaseBreatheHandover()
    {
        if (!_breathePinned)
        {
            return;
        }

        _breathePinned = false;
        Classes.Remove("breathe-handover");
    }
}
