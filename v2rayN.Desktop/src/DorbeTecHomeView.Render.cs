/*
 * Renders the account home card and the connection indicator. RenderFromSnapshot saves the
 * snapshot and expiry, applies the avatar, and then picks a card through
 * FennenorCardStateResolver. ApplyAvatar loads the photo on a background task. It uses the
 * _avatarGen counter so that a result from an older call is never shown.
 * ApplyMasterConnectionState turns the kill-switch, fetching and connection flags into style
 * classes on this control, checked in that order of priority.
 */
using System;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using ReactiveUI;
using ReactiveUI.Avalonia;
using ServiceLib;
using ServiceLib.Fennenor;
using ServiceLib.Fennenor.Account;
using Avalonia.Media.Imaging;
using ServiceLib.Resx;
using ServiceLib.ViewModels;
using Account = ServiceLib.Fennenor.Account;

namespace v2rayN.Desktop.Views;

public partial class DorbeTecHomeView : ReactiveUserControl<StatusBarViewModel>, IFennenorModalHost
{
    private void RenderFromSnapshot(Account.AccountState state, long? planeBExpire)
    {
        // The fields are written before the loading check, so the last snapshot is kept even when
        // only the skeleton is drawn.
        _lastAccountState = state;
        _lastPlaneBExpire = planeBExpire;
        GateTrialExpired(true);
        ApplyAvatar(state.Me?.User?.Id.ToString(System.Globalization.CultureInfo.InvariantCulture));

        // While loading, the avatar is still applied but no card is resolved.
        if (state.Phase == Account.AccountPhase.Loading)
        {
            RenderHomeSkeleton();
            return;
        }

        var cardState = FennenorCardStateResolver.Resolve(state, planeBExpire, null);
        switch (cardState)
        {
            case Account.FennenorHomeCardState.Inactive:
                RenderInactiveCard(state);
                break;
            case Account.FennenorHomeCardState.Offline:
                RenderOfflineCard();
                break;
            default:
                // Covers an inactive state that still has a positive planeBExpire. A null or
                // non-positive planeBExpire falls through to RenderActiveCard.
                if (!state.IsActive && planeBExpire is { } fromPlaneB && fromPlaneB > 0)
                    RenderActiveFromExpiry(fromPlaneB);
                else
                    RenderActiveCard(state);
                break;
        }
    }

    private void ApplyAvatar(string? telegramUserId)
    {
        // A blank or null id gives a null URL, which clears the avatar and hides it.
        var tgUrl = string.IsNullOrWhiteSpace(telegramUserId)
            ? null
            : AppConfig.FennenorTgPicUrlPrefix + telegramUserId;

        // Invalidate early: a failed/empty resolution must never leave a
        // previous account's decoded avatar standing on screen.
        if (!string.Equals(_loadedAvatarUrl, tgUrl, StringComparison.OrdinalIgnoreCase))
        {
            // Bumping the generation makes any pending load, for whatever URL, drop its bitmap
            // when it finishes.
            _avatarGen++;
            avatarImage.Source = null;
            _loadedAvatarUrl = null;
        }

        // The host stays hidden until a bitmap arrives. If the lookup fails, the avatar stays
        // hidden rather than showing an older image.
        avatarImageHost.IsVisible = false;
        if (tgUrl is null)
            return;

        var gen = _avatarGen;
        _ = Task.Run(async () =>
        {
            if (await FennenorProfilePhotoCache.TryGetTelegramPhotoAsync(tgUrl) is not { } bmp)
                return;

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // The check runs on the UI thread, where _avatarGen is changed. If a later call
                // bumped it from 3 to 4, a load captured at 3 is ignored.
                if (gen != _avatarGen)
                    return;

                avatarImage.Source = bmp;
                avatarImageHost.IsVisible = true;
            });
        });
    }

    private void ApplyProgress(Account.FennenorSubscriptionProgress progress, bool isActive)
    {
        FennenorCardPaint.PaintProgress(progressTrack, progressBar, progressDot,
            progress.Progress, isActive, progress.ShowHours, progress.IsTrial);
    }

    private void ApplyMasterConnectionState(bool connected, bool partial)
    {
        bool fetching = ViewModel?.SpeedFetching == true;
        bool fullyConnected = connected && !partial;
        // The breathing animation is stopped in every case except full connection with no
        // kill-switch block and no fetch. Every path then ends in ReleaseBreatheHandover.
        if (!(ViewModel?.IsKillSwitchBlocking != true && !fetching && connected && !partial))
            StopBreatheWithHandover();

        // While the kill switch is blocking, only the fail-safe state is shown.
        if (ViewModel?.IsKillSwitchBlocking == true)
        {
            Classes.Remove("arriving");
            Classes.Remove("dropping");
            Classes.Remove("disconnected");
            Classes.Remove("connecting");
            Classes.Remove("connected");
            Classes.Remove("partial");
            Classes.Add("killswitch-blocking");
            ReleaseBreatheHandover();
            return;
        }
        Classes.Remove("killswitch-blocking");

        // Fetching shows "connecting" whatever the connected flag says.
        if (fetching)
        {
            Classes.Remove("arriving");
            Classes.Remove("dropping");
            Classes.Remove("disconnected");
            Classes.Remove("connected");
            Classes.Remove("partial");
            Classes.Add("connecting");
            ReleaseBreatheHandover();
            return;
        }

        // Transition classes track edges. With connected true, partial false and no "connected"
        // class yet, "arriving" is added. Losing the connection while "connected" is present adds
        // "dropping". A fresh entry into partial or disconnected clears both.
        if (fullyConnected && !Classes.Contains("connected"))
        {
            Classes.Remove("dropping");
            Classes.Add("arriving");
        }
        else if (!connected && Classes.Contains("connected"))
        {
            Classes.Remove("arriving");
            Classes.Add("dropping");
        }
        else if ((connected && partial && !Classes.Contains("partial"))
                 || (!connected && !Classes.Contains("disconnected")))
        {
            Classes.Remove("arriving");
            Classes.Remove("dropping");
        }
        Classes.Remove("connecting");

        if (connected && partial)
        {
            // The partial caption depends on the kill-switch setting in the tunnel-mode config.
            protectionCaption.Text = ServiceLib.Manager.AppManager.Instance.Config.TunModeItem.KillSwitchEnabled
                ? ResUI.FennenorKillSwitchNeedsFullMode
                : ResUI.PartialProtectionCaption;
            Classes.Remove("disconnected");
            Classes.Remove("connected");
            Classes.Add("partial");
        }
        else if (connected)
        {
            Classes.Remove("disconnected");
            Classes.Remove("partial");
            Classes.Add("connected");
            // "breathing" is added only here, on full connection.
            Classes.Add("breathing");
        }
        else
        {
            Classes.Remove("connected");
            Classes.Remove("partial");
            Classes.Add("disconnected");
        }
        ReleaseBreatheHandover();
    }
}
