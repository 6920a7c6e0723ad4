using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ReactiveUI.Avalonia;
using ServiceLib.Events;
using ServiceLib.Fennenor.Account;
using v2rayN.Desktop.ViewModels;

namespace v2rayN.Desktop.Views;

/// <summary>The main window: it hosts the shell, which holds every screen.</summary>
public class MainWindow : ReactiveWindow<MainWindowViewModel>
{
    public MainWindow()
    {
        ViewModel = new MainWindowViewModel();
        Title = ServiceLib.Global.AppName;
        Width = 1000;
        Height = 680;
        MinWidth = 800;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Content = new FennenorShellView(this);

        // A closed window cannot be shown again, so it stops following the requests.
        var showHide = AppEvents.ShowHideWindowRequested.AsObservable().Subscribe(show => Dispatcher.UIThread.Post(() => ShowHide(show)));
        // While the window is up the payment announcements are shown in it; before, they wait.
        Opened += (_, _) => Payments?.SurfaceReady(state => Dispatcher.UIThread.Post(() => Announce(state)));
        Closed += (_, _) =>
        {
            showHide.Dispose();
            Payments?.SurfaceLost();
        };
    }

    /// <summary>The payment announcements, made at start before the payment watch; none where
    /// nothing made them.</summary>
    public static FennenorPaymentAnnouncer? Payments { get; set; }

    private void ShowHide(bool show)
    {
        if (!show)
        {
            Hide();
            return;
        }

        Show();
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        Activate();
    }

    private void Announce(FennenorPaymentWatchState state)
    {
        ShowHide(true);
        // The purchase sheet open on that very payment shows the outcome itself.
        if (this.GetVisualDescendants().OfType<FennenorPurchaseDialog>().Any(d => d.Watches(state.PaymentId)))
        {
            return;
        }

        FennenorToastHost.TryShow(state.Outcome switch
        {
            FennenorPaymentWatchOutcome.Activated => "Оплата прошла. Подписка активна.",
            FennenorPaymentWatchOutcome.Declined => "Платёж отменён.",
            _ => "Платёж не найден. Если деньги списаны, напишите в поддержку.",
        }, state.Outcome == FennenorPaymentWatchOutcome.Activated ? FennenorToastKind.Success : FennenorToastKind.Info);
    }
}
