using System;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Media;
using ServiceLib;
using ServiceLib.Common;
using ServiceLib.Fennenor.Account;
using ServiceLib.Resx;
using ServiceLib.Fennenor.Account.Models;

namespace v2rayN.Desktop.Views;

/// <summary>
/// Compact subscription card shown on the Home page: plan, status, devices,
/// current period and share code.
/// </summary>
public partial class FennenorProCard : UserControl
{
    private Action? _onRenew;
    private AccountState? _lastState;
    private long? _lastPlaneBExpire;
    private string? _shareCode;
    private int _avatarGen;
    private Action? _repaintProgress;

    public FennenorProCard()
    {
        InitializeComponent();

        // _onRenew is read at click time, so SetRenewAction may be called after construction and
        // still take effect.
        btnProlong.Click += (_, _) => (_onRenew ?? OpenBilling)();
        subIdPill.Click += async (_, _) => await CopyShareCodeAsync();
        btnCopyShareCode.Click += async (_, _) => await CopyShareCodeAsync();
    }

    /// <summary> Copies the share code to the clipboard. </summary>
    private async System.Threading.Tasks.Task CopyShareCodeAsync()
    {
        // Snapshot of the field, so a render during the await cannot change which code is copied.
        var code = _shareCode;
        if (string.IsNullOrWhiteSpace(code))
        {
            return;
        }
        try
        {
            // The clipboard is null while the card is not in a top level; the copy then ends
            // silently with no toast.
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is null)
            {
                return;
            }
            await clipboard.SetTextAsync(code);
            FennenorToastHost.TryShow(ResUI.FennenorCopied, FennenorToastKind.Success);
        }
        catch (Exception ex)
        {
            // Failures are only logged; no error toast is shown.
            Logging.SaveLog("FennenorProCard copy share-code", ex);
        }
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        if (_lastState is not null)
        {
            Apply(_lastState, _lastPlaneBExpire);
        }
    }

    /// <summary> Wire the "Продлить"/"Подписка" action. </summary>
    public void SetRenewAction(Action onRenew)
    {
        _onRenew = onRenew;
    }

    /// <summary>
    /// Fallback when no renew action is wired: opens the billing page via
    /// <see cref="Global.FennenorBillingUrl"/>.
    /// </summary>
    private static void OpenBilling()
    {
        ProcUtils.ProcessStart(Global.FennenorBillingUrl, "");
    }

    /// <summary>
    /// Paint the subscription card from the account state. Dispatches to the
    /// UI thread when called from another thread.
    /// </summary>
    public void Render(AccountState state)
    {
        Render(state, null);
    }

    /// <summary>
    /// Paint the subscription card. When <paramref name="planeBExpire"/> is supplied,
    /// it is used as a fallback expiry so a plan that is still running is not shown
    /// as inactive while the account data lags behind.
    /// </summary>
    public void Render(AccountState state, long? planeBExpire)
    {
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            Apply(state, planeBExpire);
            return;
        }
        // Posted renders run later in queue order, so the last posted state wins.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => Apply(state, planeBExpire));
    }

    private void Apply(AccountState state, long? planeBExpire)
    {
        // Kept so OnAttachedToVisualTree can repaint the same state and fallback expiry when the
        // card is attached again.
        _lastState = state;
        _lastPlaneBExpire = planeBExpire;
        ApplyAvatar(state.Me?.User?.Id);

        // Idle is handled before the resolver, so no expiry fallback is applied while nothing has
        // loaded yet.
        if (state.Phase == AccountPhase.Idle)
        {
            RenderSkeleton();
            return;
        }

        // Live before Error before the expiry fallback.
        FennenorHomeCardState resolved = FennenorCardStateResolver.Resolve(state, planeBExpire);
        if (resolved == FennenorHomeCardState.Live)
        {
            RenderReal(state);
            return;
        }
        if (resolved == FennenorHomeCardState.Error)
        {
            RenderError(state.ErrorText);
            return;
        }

        // The expiry fallback applies only when the account reports inactive and the expiry is
        // positive; null or 0 falls through to the normal render.
        if (!state.IsActive && planeBExpire is > 0)
        {
            RenderActiveFromExpiry(planeBExpire.Value);
            return;
        }

        // Reached for any other resolved state, including an inactive account with no usable
        // fallback expiry.
        RenderReal(state);
    }

    /// <summary>
    /// Show the cached avatar immediately; otherwise hide the photo and load it
    /// in the background. A newer call discards the result of an older load.
    /// </summary>
    private void ApplyAvatar(long? userId)
    {
        // The generation rises on every call, including a null user, so any avatar load still in
        // flight from an earlier call is discarded.
        int gen = ++_avatarGen;
        if (userId is null)
        {
            avatarImageHost.IsVisible = false;
            return;
        }
        long id = userId.Value;
        var cached = FennenorAvatarLoader.TryGetCached(id);
        if (cached is not null)
        {
            avatarImage.Source = cached;
            avatarImageHost.IsVisible = true;
            return;
        }
        // Cold cache: keep the photo hidden until the bitmap lands.
        avatarImageHost.IsVisible = false;
        _ = LoadAvatarAsync(id, gen);
    }

    private async System.Threading.Tasks.Task LoadAvatarAsync(long userId, int gen)
    {
        var bmp = await FennenorAvatarLoader.LoadAsync(userId);
        // A null bitmap leaves the photo hidden; no retry is made here.
        if (bmp is null || gen != _avatarGen)
        {
            return;
        }
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            ShowAvatarIfCurrent();
        }
        else
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(ShowAvatarIfCurrent);
        }

        void ShowAvatarIfCurrent()
        {
            // Checked again because another ApplyAvatar call may run between the Post and this
            // callback and hide or replace the photo.
            if (gen != _avatarGen) return;
            avatarImage.Source = bmp;
            avatarImageHost.IsVisible = true;
        }
    }

    /// <summary> Idle/skeleton render: default title + copy action only. </summary>
    private void RenderSkeleton()
    {
        // Clearing the share code makes both copy buttons do nothing until real data arrives.
        _shareCode = null;
        txtPlanName.Text = "—";
        statusBadge.IsVisible = false;
        subIdPill.IsVisible = false;
        periodSection.IsVisible = false;
        txtInactive.IsVisible = false;
        SetRenewLabel(false);
    }

    /// <summary>
    /// Error render: the latest sync failed.
    /// </summary>
    private void RenderError(string? errorText)
    {
        _shareCode = null;
        txtPlanName.Text = "—";
        statusBadge.IsVisible = false;
        subIdPill.IsVisible = false;
        periodSection.IsVisible = false;
        txtInactive.IsVisible = true;
        // A blank error shows the inactive title, and only an exact ordinal match of that literal
        // shows the offline title; any other text is shown as is.
        txtInactive.Text = string.IsNullOrWhiteSpace(errorText)
            ? ResUI.FennenorInactiveTitle
            : string.Equals(errorText, "Нет соединения", StringComparison.Ordinal)
                ? ResUI.FennenorOfflineTitle
                : errorText;
        SetRenewLabel(false);
    }

    private void RenderReal(AccountState state)
    {
        SubscriptionInfo? sub = state.Subscription;
        bool isActive = state.IsActive;
        var period = FennenorSubscriptionMath.Calculate(sub);
        bool isTrial = period.IsTrial;

        txtPlanName.Text = sub is null
            ? "—"
            : ResUI.FennenorPlanPro;
        txtPlanName.Foreground = new SolidColorBrush(Color.Parse(isActive ? "#FFFFFF" : "#D4D4D8"));

        // Avatar gradient ring and dot on an active plan only.
        avatarRing.IsVisible = isActive;
        avatarDot.IsVisible = isActive;

        // The trial label is used only while the trial is active; an expired trial shows the
        // normal period label.
        txtPeriodLabel.Text = isTrial && isActive
            ? ResUI.FennenorPlanTrial
            : ResUI.FennenorCurrentPeriod;

        FennenorCardPaint.PaintStatusBadge(statusBadge, txtStatus, sub is not null && !string.IsNullOrWhiteSpace(sub.Status), isActive, isTrial);

        // Blank codes are stored as null so a click on a copy button is ignored instead of copying
        // whitespace.
        _shareCode = string.IsNullOrWhiteSpace(sub?.ShareCode) ? null : sub!.ShareCode;

        if (sub is not null)
        {
            subIdPill.IsVisible = true;
            FennenorCardPaint.PaintDevicesBadge(txtSubId, sub.DevicesCount, sub.DevicesLimit, isActive, null);
        }
        else
        {
            subIdPill.IsVisible = false;
        }

        // The period section needs both a subscription and progress data; otherwise it stays
        // hidden along with its share code row.
        if (sub is not null && period.HasProgress)
        {
            periodSection.IsVisible = true;
            RenderPeriod(sub, period, isActive, isTrial);
        }
        else
        {
            periodSection.IsVisible = false;
        }

        // The inactive note is shown for any inactive plan, even with no subscription at all.
        txtInactive.IsVisible = !isActive;
        txtInactive.Text = ResUI.FennenorInactiveTitle;
        SetRenewLabel(isActive);
    }

    /// <summary>Active card painted from an expiry time alone.</summary>
    private void RenderActiveFromExpiry(long expireEpoch)
    {
        var left = ServiceLib.Fennenor.Account.FennenorSubscriptionMath.DaysHoursUntil(expireEpoch);

        txtPlanName.Text = ResUI.FennenorPlanPro;
        txtPlanName.Foreground = new SolidColorBrush(Color.Parse("#FFFFFF"));
        txtPeriodLabel.Text = ResUI.FennenorCurrentPeriod;
        FennenorCardPaint.PaintStatusBadge(statusBadge, txtStatus, true, true, false);
        // No subscription data here, so copying is disabled and the device badge below is painted
        // with zero counts.
        _shareCode = null;
        subIdPill.IsVisible = true;
        FennenorCardPaint.PaintDevicesBadge(txtSubId, 0, 0, true, null);
        avatarRing.IsVisible = true;
        avatarDot.IsVisible = true;

        periodSection.IsVisible = true;
        txtDaysLeft.Text = left.LowTime
            ? string.Format(ResUI.FennenorLeftHours, left.HoursLeft)
            : string.Format(ResUI.FennenorLeftDays, left.DaysLeft);
        FennenorCardPaint.PaintDaysBadge(daysBadge, txtDaysLeft, true, left.LowTime);

        dateRange.IsVisible = true;
        // Only the end date is known from an expiry time, so the start column is hidden and there
        // is no progress bar.
        txtDateStart.IsVisible = false;
        txtDateEnd.Text = left.ExpireDate;
        progressTrack.IsVisible = false;
        progressDot.IsVisible = false;
        // Cleared so a later resize of the hidden track does not repaint the bar with values from
        // an earlier full render.
        _repaintProgress = null;
        shareCodeSection.IsVisible = false;

        txtInactive.IsVisible = false;
        SetRenewLabel(true);
    }

    private void RenderPeriod(
        SubscriptionInfo sub,
        FennenorSubscriptionProgress progress,
        bool isActive,
        bool isTrial)
    {
        // Days-left label: expired, hours or days.
        if (!isActive)
        {
            txtDaysLeft.Text = ResUI.FennenorExpired;
        }
        else if (progress.ShowHours)
        {
            txtDaysLeft.Text = string.Format(ResUI.FennenorLeftHours, progress.HoursLeft);
        }
        else
        {
            txtDaysLeft.Text = string.Format(ResUI.FennenorLeftDays, progress.DaysLeft);
        }
        FennenorCardPaint.PaintDaysBadge(daysBadge, txtDaysLeft, isActive, progress.ShowHours);

        // Progress track and dot
        progressTrack.IsVisible = true;
        SetProgressPaint(progress, isActive, isTrial);

        // Date range
        if (!string.IsNullOrEmpty(progress.StartFormatted) && !string.IsNullOrEmpty(progress.EndFormatted))
        {
            dateRange.IsVisible = true;
            txtDateStart.IsVisible = true;
            txtDateStart.Text = progress.StartFormatted;
            txtDateEnd.Text = progress.EndFormatted;
        }
        else
        {
            dateRange.IsVisible = false;
        }

        // Share code at bottom
        if (!string.IsNullOrWhiteSpace(sub.ShareCode))
        {
            shareCodeSection.IsVisible = true;
            txtShareCode.Text = sub.ShareCode;
        }
        else
        {
            shareCodeSection.IsVisible = false;
        }
    }

    /// <summary>
    /// Paints the progress fill and dot, and repaints them when the track is resized.
    /// </summary>
    private void SetProgressPaint(FennenorSubscriptionProgress progress, bool isActive, bool isTrial)
    {
        FennenorCardPaint.PaintProgress(progressTrack, progressBar, progressDot,
            progress.Progress, isActive, progress.ShowHours, isTrial);

        // Repaint once the track has its real width and on every later resize.
        progressTrack.SizeChanged -= OnTrackSizeChanged;
        progressTrack.SizeChanged += OnTrackSizeChanged;
        // The closure captures this render's progress and flags, so a resize repaints with the
        // latest values rather than those of the first render.
        _repaintProgress = () => FennenorCardPaint.PaintProgress(progressTrack, progressBar, progressDot,
            progress.Progress, isActive, progress.ShowHours, isTrial);
    }

    private void OnTrackSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        _repaintProgress?.Invoke();
    }

    /// <summary>
    /// Active plan → Продлить, otherwise → Подписка.
    /// </summary>
    private void SetRenewLabel(bool active)
    {
        btnProlong.Content = active ? ResUI.FennenorProlong : ResUI.FennenorSubscribe;
    }
}
