using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Threading;
using ServiceLib.Common;
using ServiceLib.Fennenor.Account;
using ServiceLib.Fennenor.Account.Models;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Resx;
using ServiceLib.Tests;
using ServiceLib.ViewModels;
using v2rayN.Desktop.Views;

namespace DorbeTec.Tests;

/// <summary>The home screen, the trial-expired gate and the purchase sheet, as the app builds them.</summary>
public sealed class HomeTests(BackendStandIn backend)
{
    internal static void UseAppResources()
    {
        // The app is initialised only once; later calls reuse the loaded config.
        if (AppManager.Instance.Config is null)
        {
            AppManager.Instance.InitApp(ConfigHandler.LoadConfig() ?? new ServiceLib.Models.Configs.Config());
        }
        // The profile stays off so a home view built by a test does not load the account unless
        // that test turns it on.
        AppManager.Instance.Config!.UiItem.FennenorUx.UseProfile = false;
        var app = Application.Current!;
        // The theme is merged only once. Checking for a brand key keeps repeated calls from
        // stacking duplicate dictionaries.
        if (!app.TryGetResource("Fennenor.Brush.Brand", null, out _))
        {
            app.Resources.MergedDictionaries.Add(new ResourceInclude(new Uri("avares://DorbeTec/"))
            {
                Source = new Uri("avares://DorbeTec/src/App/FennenorTheme.axaml"),
            });
        }
    }

    internal static Window Show(Control content)
    {
        UseAppResources();
        var window = new Window { Width = 480, Height = 820, Content = content };
        window.Show();
        // Runs the UI jobs queued by Show so layout and bindings are in place before the caller
        // looks at controls.
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    internal static async Task WaitUntil(Func<bool> done, int seconds, string what)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        // Polls every 50 ms and runs pending UI jobs each time, so work posted by the awaited
        // calls reaches the controls. It fails with the given description once the deadline
        // passes.
        while (!done())
        {
            Assert.True(DateTime.UtcNow < until, "timed out waiting for " + what);
            await Task.Delay(50);
            Dispatcher.UIThread.RunJobs();
        }
    }

    internal static T Named<T>(Control root, string name) where T : Control =>
        root.FindControl<T>(name) ?? throw new InvalidOperationException(name + " not found");

    /// <summary>
    /// UTC with second precision and a trailing Z.
    /// </summary>
    private static string Iso(DateTimeOffset at) => at.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ");

    private static AccountState Loaded(string status, string plan, int startedDaysAgo, int expiresInDays, UserInfo? user = null) =>
        AccountState.Loaded(new MeResponse
        {
            User = user,
            Subscription = new SubscriptionInfo
            {
                Status = status,
                Plan = plan,
                StartedAt = Iso(DateTimeOffset.UtcNow.AddDays(-startedDaysAgo)),
                ExpiresAt = Iso(DateTimeOffset.UtcNow.AddDays(expiresInDays).AddHours(1)),
                DevicesCount = 1,
                DevicesLimit = 3,
            },
        });

    [AvaloniaFact]
    public void HomeCardShowsActiveInactiveAndOfflineFromTheAccount()
    {
        var home = new DorbeTecHomeView();
        var window = Show(home);
        var period = Named<Border>(home, "periodSection");
        var inactive = Named<Border>(home, "inactiveBlock");
        var prolong = Named<Button>(home, "btnProlong");

        home.RenderHomeProCardCore(Loaded("active", "month", 10, 20), null);
        Assert.True(period.IsVisible);
        Assert.False(inactive.IsVisible);
        Assert.Equal(string.Format(ResUI.FennenorLeftDays, 20), Named<TextBlock>(home, "txtDaysLeft").Text);
        Assert.Equal(ResUI.FennenorProlong, prolong.Content);

        // A live /me that says expired decides: a later subscription expiry does not bring the card back.
        var later = DateTimeOffset.UtcNow.AddDays(5).ToUnixTimeSeconds();
        home.RenderHomeProCardCore(Loaded("expired", "month", 40, -10), later);
        Assert.False(period.IsVisible);
        Assert.True(inactive.IsVisible);
        Assert.Equal(ResUI.FennenorInactiveTitle, Named<TextBlock>(home, "txtInactiveTitle").Text);
        Assert.Equal(ResUI.FennenorSubscribe, prolong.Content);

        // Without /me the subscription's own expiry shows the access as alive, with its end date.
        home.RenderHomeProCardCore(AccountState.Error("Нет соединения"), later);
        Assert.True(period.IsVisible);
        Assert.False(inactive.IsVisible);
        Assert.Equal(FennenorSubscriptionMath.DaysHoursUntil(later).ExpireDate, Named<TextBlock>(home, "txtDateEnd").Text);

        // Offline with nothing cached: the offline title and a retry.
        home.RenderHomeProCardCore(AccountState.Offline(new MeResponse()), null);
        Assert.False(period.IsVisible);
        Assert.Equal(ResUI.FennenorOfflineTitle, Named<TextBlock>(home, "txtInactiveTitle").Text);
        Assert.True(Named<Button>(home, "btnRetry").IsVisible);
        window.Close();
    }

    [AvaloniaFact]
    public void TrialExpiredGateAsksOnceAndClosesWhenAccessReturns()
    {
        var home = new DorbeTecHomeView();
        Show(home);
        var modal = Named<FennenorTrialExpiredModal>(home, "dlgTrialExpired");
        var user = new UserInfo { Id = 0 };

        home.RenderHomeProCardCore(Loaded("expired", "trial", 4, -1, user), null);
        Assert.True(modal.IsVisible);

        // Dismissed, it is not asked again in this run.
        modal.Dismiss();
        home.RenderHomeProCardCore(Loaded("expired", "trial", 4, -1, user), null);
        Assert.False(modal.IsVisible);

        // A second view asks again; a paid plan closes it.
        var other = new DorbeTecHomeView();
        Show(other);
        var otherModal = Named<FennenorTrialExpiredModal>(other, "dlgTrialExpired");
        other.RenderHomeProCardCore(Loaded("expired", "trial", 4, -1, user), null);
        Assert.True(otherModal.IsVisible);
        other.RenderHomeProCardCore(Loaded("active", "month", 1, 29, user), null);
        Assert.False(otherModal.IsVisible);
    }

    [AvaloniaFact]
    public async Task HomeShownAgainAfterTheTrialEndsIsInactiveAndTheModalLoadsItsPrice()
    {
        UseAppResources();
        // With the plans cache gone, any price shown must come from the backend.
        File.Delete(Path.Combine(Utils.GetConfigPath(""), FennenorPlansCache.FileName));
        var dir = Directory.CreateTempSubdirectory("fennenor-home").FullName;
        var (id, tokens, api) = backend.NewApi(dir);
        // The program's shared account, here a fresh device's on the stand-in; the home card loads with the profile on.
        var shared = FennenorAccountPlane.Shared(Utils.GetConfigPath(""));
        FennenorAccountPlane.ResetForTests(new FennenorAccountService(id, tokens, api, dir));
        AppManager.Instance.Config.UiItem.FennenorUx.UseProfile = true;
        try
        {
            var home = new DorbeTecHomeView(new FennenorShellView());
            var window = Show(home);
            await WaitUntil(() => Named<Border>(home, "periodSection").IsVisible, 20, "the trial's card");

            // Another tab is shown while the trial ends, then home again.
            window.Content = null;
            using (var client = backend.DirectClient())
            {
                (await client.PostAsync($"/test/devices/{id.Get()}/trial-ends", null)).EnsureSuccessStatusCode();
            }
            window.Content = home;
            await WaitUntil(() => Named<Border>(home, "inactiveBlock").IsVisible, 20, "the inactive card");

            // The trial-expired modal asks, with the month's price although nothing was cached.
            var modal = Named<FennenorTrialExpiredModal>(home, "dlgTrialExpired");
            Assert.True(modal.IsVisible);
            await WaitUntil(() => Named<TextBlock>(modal, "txtPrice").Text == "199 ₽ ", 20, "the month's price");
            window.Close();
        }
        finally
        {
            FennenorAccountPlane.ResetForTests(shared);
            AppManager.Instance.Config.UiItem.FennenorUx.UseProfile = false;
        }
    }

    [AvaloniaFact]
    public async Task ConnectToggleDrivesTheStageThroughTheViewModel()
    {
        UseAppResources();
        var home = new DorbeTecHomeView(new FennenorShellView());
        // A view model of this test's UI session (the shared instance keeps the session it was made in).
        var vm = new StatusBarViewModel();
        home.ViewModel = vm;
        Show(home);
        var stage = Named<CyviroStage>(home, "cyviroStage");
        var toggle = Named<Button>(home, "btnConnectToggle");
        Assert.Equal(FennenorTurbinePose.Disconnected, vm.TurbinePose);

        var sawConnecting = false;
        // The class is recorded when it is added, because it may be removed again before any poll
        // could see it.
        home.Classes.CollectionChanged += (_, e) => sawConnecting |= e.NewItems?.Contains("connecting") == true;
        Assert.NotNull(toggle.Command);
        toggle.Command.Execute(toggle.CommandParameter);
        await WaitUntil(() => sawConnecting, 10, "the connecting look");

        // With no server to connect to the attempt fails; the stage and the toggle follow.
        await WaitUntil(() => vm.TurbinePose != FennenorTurbinePose.Connecting, 60, "the connect attempt to end");
        await WaitUntil(() => stage.Keep.Want == v2rayN.Desktop.Views.Cyviro.CyviroHomeKeep.MapPose(vm.TurbinePose, false), 5, "the stage's pose");
        Assert.DoesNotContain("connecting", home.Classes);
        Assert.Equal(vm.ConnectButtonText, toggle.Content);
    }

    [AvaloniaFact]
    public async Task PurchaseSheetShowsPlansAndAPaymentStaysPendingUntilPaid()
    {
        UseAppResources();
        File.Delete(Path.Combine(Utils.GetConfigPath(""), FennenorPlansCache.FileName));
        var dir = Directory.CreateTempSubdirectory("fennenor-home").FullName;
        var (id, tokens, api) = backend.NewApi(dir);
        var account = new FennenorAccountService(id, tokens, api, dir);
        var state = await account.EnsureAuthAndLoadAsync();

        var sheet = new FennenorPurchaseDialog();
        AccountState? purchased = null;
        sheet.Init(account, s => purchased = s);
        Show(sheet);
        sheet.Show(state);

        // The year plan with its discount, for the devices the subscription has.
        var devices = FennenorPlansModel.RenewDefaultsOf(state.Subscription, state.IsActive).Devices;
        var price = Named<TextBlock>(sheet, "txtRenewPrice");
        await WaitUntil(() => price.IsVisible, 20, "the plans");
        // The year price of 1290 per device: 3 devices gives 3870 ₽.
        Assert.Equal($"{1290 * devices} ₽", price.Text);

        Named<Button>(sheet, "btnProceed").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.True(Named<Control>(sheet, "stepConfirm").IsVisible);
        Named<Button>(sheet, "btnPay").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Read by reflection to learn when the payment exists. Renaming the private field breaks
        // this test.
        var paymentId = typeof(FennenorPurchaseDialog).GetField("_paymentId", BindingFlags.NonPublic | BindingFlags.Instance)!;
        await WaitUntil(() => paymentId.GetValue(sheet) is string, 20, "the payment");

        // Unpaid, the sheet waits and nothing is applied.
        await Task.Delay(3500);
        Dispatcher.UIThread.RunJobs();
        Assert.False(Named<Control>(sheet, "stepSuccess").IsVisible);
        Assert.Null(purchased);

        using (var client = backend.DirectClient())
        {
            (await client.PostAsync($"/test/payments/{paymentId.GetValue(sheet)}/paid", null)).EnsureSuccessStatusCode();
        }
        await WaitUntil(() => purchased is not null, 20, "the paid payment");
        Assert.True(Named<Control>(sheet, "stepSuccess").IsVisible);
        Assert.True(purchased!.IsActive);
        Assert.NotEqual("trial", purchased.Subscription!.Plan);
    }

    [AvaloniaFact]
    public async Task APaymentPaidAfterItsSheetWasHiddenIsAnnouncedOnce()
    {
        UseAppResources();
        var dir = Directory.CreateTempSubdirectory("fennenor-home").FullName;
        var (id, tokens, api) = backend.NewApi(dir);
        var account = new FennenorAccountService(id, tokens, api, dir);
        var state = await account.EnsureAuthAndLoadAsync();
        // The program's watch and announcer over this device; the watch's checks wait until the
        // hidden sheet's own poll has seen the payment paid, the order that lost the announcement.
        var sheetSawPaid = new TaskCompletionSource();
        // The watch's check waits on sheetSawPaid, so it cannot finish before the hidden sheet's
        // poll has seen the payment paid.
        var watch = new FennenorPendingPaymentService(new FennenorPurchaseService(api, account, _ => { }),
            _ => Task.CompletedTask, (_, ct) => sheetSawPaid.Task.WaitAsync(ct));
        var announced = new System.Collections.Concurrent.ConcurrentQueue<FennenorPaymentWatchState>();
        new FennenorPaymentAnnouncer(watch).SurfaceReady(announced.Enqueue);
        // The shared watch is swapped for this one and restored in finally.
        var shared = FennenorPendingPaymentService.Instance;
        FennenorPendingPaymentService.ResetForTests(watch);
        try
        {
            var sheet = new FennenorPurchaseDialog();
            AccountState? purchased = null;
            sheet.Init(account, s => purchased = s);
            Show(sheet);
            sheet.Show(state);
            await WaitUntil(() => Named<TextBlock>(sheet, "txtRenewPrice").IsVisible, 20, "the plans");
            Named<Button>(sheet, "btnProceed").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Named<Button>(sheet, "btnPay").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await WaitUntil(() => watch.PendingPaymentId is not null, 20, "the watched payment");
            var paymentId = watch.PendingPaymentId!;

            // Hidden before the payment is marked paid, so only the hidden sheet's poll and the
            // watch can notice it.
            sheet.Hide();
            using (var client = backend.DirectClient())
            {
                (await client.PostAsync($"/test/payments/{paymentId}/paid", null)).EnsureSuccessStatusCode();
            }
            await WaitUntil(() => purchased is not null, 20, "the hidden sheet's poll");
            // The watch is released only after the sheet's callback has fired, which forces that
            // order.
            sheetSawPaid.SetResult();

            await WaitUntil(() => announced.Any(a => a.PaymentId == paymentId), 20, "the announcement");
            // Waiting for the watch to settle first means a late second announcement would still
            // be counted by Single.
            await watch.WaitSettledAsync();
            var shown = Assert.Single(announced, a => a.PaymentId == paymentId);
            Assert.Equal(FennenorPaymentWatchOutcome.Activated, shown.Outcome);
            Assert.False(sheet.IsVisible);
        }
        finally
        {
            FennenorPendingPaymentService.ResetForTests(shared);
        }
    }
}
