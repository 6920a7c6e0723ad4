/*
 * Runs the home screen of the desktop shell. It binds the connect toggle and full-protection
 * button to the shared status-bar view model, and repaints the turbine and the companion stage
 * from that model's pose. It also shows a server card and an account card. Clicks on the period,
 * days badge, status badge, inactive block or prolong button open either the in-app purchase
 * dialog or the billing URL, depending on config. The account card is filled by
 * LoadHomeProCardAsync, which fetches the account in the background, waits for the startup
 * subscription probe and the plane B expiry, then renders on the UI thread.
 */
using System.Linq.Expressions;
using System.Reactive.Disposables;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Input;
using v2rayN.Desktop.Views.Cyviro;
using ReactiveUI;
using static ReactiveUI.Primitives.LinqExtensions;
using ReactiveUI.Avalonia;
using ServiceLib.Fennenor;
using ServiceLib.Fennenor.Account;
using ServiceLib.Common;
using ServiceLib.ViewModels;

namespace v2rayN.Desktop.Views;

public partial class DorbeTecHomeView : ReactiveUserControl<StatusBarViewModel>, IFennenorModalHost
{
    /// <summary>
    /// Null when the parameterless constructor is used; the server picker is initialised only when
    /// a shell is given.
    /// </summary>
    private readonly FennenorShellView? _shell;
    private AccountState? _lastAccountState;
    /// <summary>
    /// Set while a card load runs; a call arriving meanwhile returns at once instead of queueing,
    /// so that trigger is dropped.
    /// </summary>
    private bool _meLoadInFlight;
    private long? _lastPlaneBExpire;
    private long _waitHeldSinceMs;
    private bool? _subscriptionLive;
    private DispatcherTimer? _accountRetry;
    private int _avatarGen;
    private Action? _repaintHomeProgress;
    private bool _breathePinned;
    private bool _trialAsked;
    private bool _trialAskedBefore;
    private bool _trialWired;

    /// <summary>
    /// Builds the view without a view model, shell or dialogs, painting only the disconnected
    /// turbine and the interaction and gaze wiring.
    /// </summary>
    public DorbeTecHomeView()
    {
        InitializeComponent();
        WireInteractionMirrors();
        PaintTurbine(ServiceLib.Handler.FennenorTurbinePose.Disconnected);
        WireCompanionGaze();
    }

    public DorbeTecHomeView(FennenorShellView shell)
    {
        InitializeComponent();
        WireInteractionMirrors();
        WireCompanionGaze();
        _shell = shell;
        ViewModel = StatusBarViewModel.Instance;
        if (_shell is not null)
        {
            dlgServerPicker.Init(_shell);
        }

        btnServerCard.Click += (_, _) => dlgServerPicker.Show();
        // Re-renders the server card each time the picker becomes hidden, so a choice made there
        // shows on return.
        dlgServerPicker.GetObservable(IsVisibleProperty).Subscribe(visible =>
        {
            if (!visible)
            {
                RenderServerCard();
            }
        });
        periodSection.PointerPressed += (_, e) =>
        {
            OpenRenewModal();
            e.Handled = true;
        };
        daysBadge.PointerPressed += (_, e) =>
        {
            OpenRenewModal();
            e.Handled = true;
        };
        statusBadge.PointerPressed += (_, e) =>
        {
            OpenRenewModal();
            e.Handled = true;
        };
        btnProlong.Click += (_, _) => OpenRenewModal();
        inactiveBlock.PointerPressed += (_, e) =>
        {
            OpenRenewModal();
            e.Handled = true;
        };
        // The task is discarded; failures are handled inside LoadHomeProCardAsync itself.
        btnRetry.Click += (_, _) => _ = LoadHomeProCardAsync();
        this.WhenActivated(disposables =>
        {
            this.BindCommand(ViewModel,
                    vm => vm.ToggleConnectCmd,
                    v => v.btnConnectToggle)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel,
                    vm => vm.ConnectButtonText,
                    v => v.btnConnectToggle.Content)
                .DisposeWith(disposables);
            // One pose drives both the painted turbine and the companion stage, keeping them in
            // step.
            this.WhenAnyValue(x => x.ViewModel.TurbinePose)
                .Subscribe(pose =>
                {
                    PaintTurbine(pose);
                    cyviroStage.Keep.SetPose(pose);
                })
                .DisposeWith(disposables);
            this.BindCommand(ViewModel,
                    vm => vm.EnableFullProtectionCmd,
                    v => v.btnEnableFullProtection)
                .DisposeWith(disposables);
        });

        // Paints once before activation so the turbine has a state at once; falls back to
        // Disconnected when ViewModel is null.
        PaintTurbine(ViewModel?.TurbinePose ?? ServiceLib.Handler.FennenorTurbinePose.Disconnected);
        WireServerCard();
        // Started without awaiting; the card load later waits for this probe to settle before
        // reading the account.
        FennenorStartupSubProbe.EnsureStartedAsync(ServiceLib.Manager.AppManager.Instance.Config, null);
        WireProCardAccount();
        // When the purchase dialog reports a state, the card is reloaded from the server rather
        // than painted from that state.
        dlgPurchase.Init(null, state => _ = LoadHomeProCardAsync());
        if (ServiceLib.Manager.AppManager.Instance.Config.UiItem.FennenorUx.UseProfile)
        {
            // The refresh event may fire off the UI thread, so the reload is posted to the
            // dispatcher.
            ServiceLib.Events.AppEvents.SubscriptionsRefreshRequested.AsObservable().Subscribe(e =>
                Dispatcher.UIThread.Post(() => _ = LoadHomeProCardAsync()));
        }
    }

    private void OpenRenewModal()
    {
        // With purchases off, the billing page opens externally and the last account state is not
        // used.
        if (ServiceLib.Manager.AppManager.Instance.Config.UiItem.FennenorUx.UsePurchase)
            dlgPurchase.Show(_lastAccountState);
        else
            ServiceLib.Common.ProcUtils.ProcessStart(ServiceLib.Global.FennenorBillingUrl, "");
    }

    public void CloseModals()
    {
        dlgServerPicker.Hide();
        dlgPurchase.Hide();
        CloseTrialExpired();
    }

    private void WireProCardAccount()
    {
        // With the profile feature off, the account card is never loaded, not even on reattach.
        if (!ServiceLib.Manager.AppManager.Instance.Config.UiItem.FennenorUx.UseProfile)
        {
            return;
        }

        _ = LoadHomeProCardAsync();
        // Home shown again (the shell swaps it back in): the card is read afresh, as the Profile
        // tab is, so an account that changed meanwhile is not shown in its old state.
        AttachedToVisualTree += (_, _) => _ = LoadHomeProCardAsync();
    }

    private async Task LoadHomeProCardAsync()
    {
        if (_meLoadInFlight)
        {
            return;
        }

        _meLoadInFlight = true;
        // Started before the waits, so the account fetch overlaps the probe wait and the plane B
        // read.
        var meTask = Task.Run(() => FennenorAccountPlane.Shared(Utils.GetConfigPath(""))
            .EnsureAuthAndLoadAsync(default));
        await FennenorStartupSubProbe.WaitSettledAsync();
        var planeBExpire = await LoadPlaneBExpireAsync();
        try
        {
            // A failure of the background fetch surfaces at this await and is rendered as an error
            // state with a fixed message, keeping the plane B expiry.
            RenderHomeProCard(await meTask, planeBExpire);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Fennenor home PRO-card /me load failed", ex);
            RenderHomeProCard(AccountState.Error("Нет соединения"), planeBExpire);
        }
        finally
        {
            _meLoadInFlight = false;
        }
    }

    private static async Task<long?> LoadPlaneBExpireAsync()
    {
        return await FennenorPlaneBReader.LoadRenderableExpireAsync(ServiceLib.Manager.AppManager.Instance.Config);
    }

    /// <summary>
    /// Callable from any thread; runs inline on the UI thread, otherwise posts the render.
    /// </summary>
    private void RenderHomeProCard(AccountState state, long? planeBExpire)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            RenderHomeProCardCore(state, planeBExpire);
            return;
        }

        Dispatcher.UIThread.Post(() => RenderHomeProCardCore(state, planeBExpire));
    }

    private void PaintTurbine(ServiceLib.Handler.FennenorTurbinePose pose)
    {
        // Reduces the pose to three flags: connected, waiting across the adapter window, and
        // partial protection.
        UpdateConnectState(ServiceLib.Handler.FennenorTurbinePolicy.RendersConnected(pose),
            RendersWaitAcrossAdapterWindow(pose),
            ServiceLib.Handler.FennenorTurbinePolicy.RendersPartial(pose));
    }
}
