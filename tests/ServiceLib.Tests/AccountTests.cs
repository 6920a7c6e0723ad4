using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using ServiceLib.Fennenor.Account;
using ServiceLib.Fennenor.Account.Models;
using ServiceLib.Fennenor.News;
using ServiceLib.Models.Configs;

namespace ServiceLib.Tests;

/// <summary>Account, billing, support and news through the program's classes, against the backend stand-in.</summary>
public sealed class AccountTests(BackendStandIn backend) : IDisposable
{
    /// <summary>
    /// Every folder a test creates is deleted in Dispose.
    /// </summary>
    private readonly List<string> _dirs = [];

    /// <summary>A fresh device: its own config folder, device id, token store, API client and account service.</summary>
    private sealed record Device(string Dir, FennenorDeviceId Id, FennenorTokenStore Tokens, FennenorApiClient Api, FennenorAccountService Account);

    private Device NewDevice(string? dir = null, string? baseUrl = null)
    {
        dir ??= Directory.CreateTempSubdirectory("fennenor-acc").FullName;
        _dirs.Add(dir);
        var (id, tokens, api) = backend.NewApi(dir, baseUrl);
        return new Device(dir, id, tokens, api, new FennenorAccountService(id, tokens, api, dir));
    }

    /// <summary>A call of the test itself to the stand-in (pay a payment, expire tokens, end a trial).</summary>
    private async Task TestCallAsync(string path)
    {
        using var client = backend.DirectClient();
        using var answer = await client.PostAsync(path, null);
        answer.EnsureSuccessStatusCode();
    }

    /// <summary>Creates a payment and has the test mark it paid; returns the account after the server says paid.</summary>
    private async Task<AccountState> BuyAsync(Device d, string plan, int devices, FennenorPaymentType type = FennenorPaymentType.Card)
    {
        // Opened confirmation links are ignored.
        var purchase = new FennenorPurchaseService(d.Api, d.Account, _ => { });
        var created = await purchase.CreatePaymentAsync(plan, devices, type);
        Assert.True(created.Ok, created.ErrorText);
        await TestCallAsync($"/test/payments/{created.PaymentId}/paid");
        var check = await purchase.CheckPaymentOnceAsync(created.PaymentId, default);
        Assert.Equal(FennenorPaymentCheck.Paid, check.Verdict);
        return check.State!;
    }

    [Fact]
    public async Task SignInLoadsTheAccountAndOfflineShowsTheCachedCard()
    {
        var d = NewDevice();
        var state = await d.Account.EnsureAuthAndLoadAsync();
        Assert.Equal(AccountPhase.Loaded, state.Phase);
        Assert.True(state.IsActive);
        Assert.Equal("trial", state.Subscription!.Plan);
        Assert.Equal(FennenorHomeCardState.Active, FennenorCardStateResolver.Resolve(state, null));

        // A cold start with the backend out of reach shows the card cached on disk.
        var offline = await NewDevice(d.Dir, "https://127.0.0.1:1").Account.RefreshMeAsync();
        Assert.Equal(AccountPhase.Offline, offline.Phase);
        Assert.Equal(state.Me!.User!.Id, offline.Me!.User!.Id);
        Assert.Equal("trial", offline.Subscription!.Plan);

        // A device never signed in has no card to fall back on.
        Assert.Equal(AccountPhase.Error, (await NewDevice(null, "https://127.0.0.1:1").Account.EnsureAuthAndLoadAsync()).Phase);
    }

    [Fact]
    public async Task AnExpiredTokenIsRenewedAndAnEndedTrialStaysInactive()
    {
        var d = NewDevice();
        await d.Account.EnsureAuthAndLoadAsync();
        var before = await d.Tokens.GetTokenAsync();
        // After the test expires the tokens, a refresh still loads and the token differs, so it
        // was renewed.
        await TestCallAsync($"/test/devices/{d.Id.Get()}/tokens/expire");
        var state = await d.Account.RefreshMeAsync();
        Assert.Equal(AccountPhase.Loaded, state.Phase);
        Assert.NotEqual(before, await d.Tokens.GetTokenAsync());

        await TestCallAsync($"/test/devices/{d.Id.Get()}/trial-ends");
        var ended = await d.Account.RefreshMeAsync();
        Assert.False(ended.IsActive);
        // A live /me decides: a later subscription expiry cannot bring the card back.
        var later = DateTimeOffset.UtcNow.AddDays(5).ToUnixTimeSeconds();
        Assert.Equal(FennenorHomeCardState.Inactive, FennenorCardStateResolver.Resolve(ended, later));
        Assert.False(FennenorTrialExpiredPolicy.IsAlive(ended, later));
        // The bank page still opens for an ended trial, a payment is what renews it.
        Assert.True((await new FennenorPurchaseService(d.Api, d.Account, _ => { }).CreatePaymentAsync("month", 1, FennenorPaymentType.Sbp)).Ok);
    }

    [Fact]
    public async Task OverTheProgramsRoadsTheAccountLoadsAndAChatPictureArrives()
    {
        using var roads = new StandInRoads(backend);
        // The newer note from this stand-in puts its own port in the book.
        await roads.Ladder.PassAsync(TestContext.Current.CancellationToken);
        var dir = Directory.CreateTempSubdirectory("fennenor-acc").FullName;
        _dirs.Add(dir);
        var id = new FennenorDeviceId(dir, null, () => null);
        var tokens = new FennenorTokenStore(dir);
        // api starts null because reAuth refers to the client being built. The closure reads api
        // only when called, after the assignment.
        FennenorApiClient? api = null;
        Func<CancellationToken, Task<string?>> reAuth = ct => api!.ReAuthAsync(tokens, id, ct);
        api = new FennenorApiClient(ServiceLib.Fennenor.Roads.FennenorRoadClient.Api(roads.Runtime, tokens, reAuth));
        var state = await new FennenorAccountService(id, tokens, api, dir).EnsureAuthAndLoadAsync();
        Assert.Equal(AccountPhase.Loaded, state.Phase);
        Assert.NotEqual(ServiceLib.Fennenor.Freshness.FennenorRoadTrust.None, state.Me!.Trust);

        var media = new FennenorChatMediaLoader(() => ServiceLib.Fennenor.Roads.FennenorRoadClient.PersonalAttachment(roads.Runtime, tokens, reAuth));
        var chat = new FennenorSupportChatSession(api, null, () => true, media);
        await chat.LoadMessagesAsync();
        // The picture is passed through unchanged.
        var picture = await chat.LoadPictureAsync(chat.State.Messages.Single(), p => p);
        Assert.Null(picture.Refusal);
        Assert.Equal((16, 16), (picture.Picture!.Width, picture.Picture.Height));
    }

    [Fact]
    public async Task PlansAreLoadedCachedAndMappedToPrices()
    {
        var d = NewDevice();
        await d.Account.EnsureAuthAndLoadAsync();
        var cache = new FennenorPlansCache(d.Dir);
        var load = await new FennenorPlansLoader(d.Api, cache).LoadAsync();
        Assert.True(load.Ok);
        var plans = FennenorPlansModel.MapPlans(cache.Get(), DateTimeOffset.UtcNow);
        Assert.Equal(["month", "quarter", "halfyear", "year"], plans.Select(p => p.Id));
        var year = plans[^1];
        // Year for two devices costs 2580 while the discount runs, and 2980 thirty days later.
        Assert.Equal(2580, FennenorPlansModel.PriceOf(year, 2));
        // A month for one device works out to 199 per month.
        Assert.Equal(199, FennenorPlansModel.PerMonth(plans[0].BasePrice, plans[0].Days, 1));
        // Once the discount has run out, the base price applies.
        var later = FennenorPlansModel.MapPlans(load.Plans, DateTimeOffset.UtcNow.AddDays(30));
        Assert.Equal(2980, FennenorPlansModel.PriceOf(later[^1], 2));

        // Offline, the loader falls back to the cached answer.
        var offline = await new FennenorPlansLoader(NewDevice(d.Dir, "https://127.0.0.1:1").Api, cache).LoadAsync();
        Assert.False(offline.Ok);
        Assert.Equal(4, FennenorPlansModel.MapPlans(offline.Plans, DateTimeOffset.UtcNow).Count);
    }

    [Fact]
    public async Task APaymentIsPaidOnlyWhenTheTestMarksIt()
    {
        var d = NewDevice();
        await d.Account.EnsureAuthAndLoadAsync();
        var opened = new List<string>();
        var purchase = new FennenorPurchaseService(d.Api, d.Account, opened.Add, new FennenorFileChargeMarkerStore(d.Dir));
        var created = await purchase.CreatePaymentAsync("month", 2, FennenorPaymentType.Card);
        // Reopening opens the link through opened.Add, so exactly one link is recorded.
        Assert.True(purchase.TryReopenConfirmation(created.ConfirmationUrl, created.Trust, created.Decides));
        Assert.Single(opened);
        Assert.Equal(FennenorPaymentCheck.Pending, (await purchase.CheckPaymentOnceAsync(created.PaymentId, default)).Verdict);
        Assert.Equal(FennenorPaymentCheck.NotFound, (await purchase.CheckPaymentOnceAsync("pay_unknown", default)).Verdict);

        await TestCallAsync($"/test/payments/{created.PaymentId}/paid");
        var paid = await purchase.CheckPaymentOnceAsync(created.PaymentId, default);
        Assert.Equal(FennenorPaymentCheck.Paid, paid.Verdict);
        Assert.Equal(("month", 2), (paid.State!.Subscription!.Plan, paid.State.Subscription.DevicesLimit));

        // A saved-card charge is declined unless the test approves it.
        var card = (await new FennenorPaymentMethodsService(d.Api).LoadAsync())!.Single();
        // Without an approval from the test, the charge is declined; approve-next lets the
        // following one through.
        var declined = await purchase.QuickPayAsync("year", 2, card);
        Assert.False(declined.Ok);
        await TestCallAsync("/test/quick-pay/approve-next");
        var approved = await purchase.QuickPayAsync("year", 2, card);
        Assert.True(approved.Ok, approved.ErrorText);
        Assert.Equal("year", approved.State!.Subscription!.Plan);
    }

    [Fact]
    public async Task AQuickPayWithALostAnswerBlocksTheNextCharge()
    {
        var d = NewDevice();
        var markers = new FennenorFileChargeMarkerStore(d.Dir);
        var offline = NewDevice(d.Dir, "https://127.0.0.1:1");
        // This card is never sent anywhere: the backend is unreachable, so the charge's answer is
        // lost.
        var card = new FennenorPaymentMethod { Id = 1, MethodType = "bank_card" };
        var lost = await new FennenorPurchaseService(offline.Api, offline.Account, _ => { }, markers).QuickPayAsync("month", 1, card);
        Assert.Equal(FennenorServerRefusal.ChargeUnknown, lost.ErrorText);
        // Even a restarted program with the backend back refuses to charge again.
        var again = await new FennenorPurchaseService(d.Api, d.Account, _ => { }, new FennenorFileChargeMarkerStore(d.Dir)).QuickPayAsync("month", 1, card);
        Assert.Equal(FennenorPurchaseService.QuickPayWait, again.ErrorText);
    }

    [Fact]
    public async Task AnUnfinishedPaymentIsResumedAfterARestart()
    {
        var d = NewDevice();
        await d.Account.EnsureAuthAndLoadAsync();
        var purchase = new FennenorPurchaseService(d.Api, d.Account, _ => { });
        var created = await purchase.CreatePaymentAsync("quarter", 1, FennenorPaymentType.Sbp);
        // This config is what a program that saved a pending payment before a restart would hold.
        var config = new Config { UiItem = new UiItem { FennenorUx = new FennenorUxItem { UsePaymentWatch = true } } };
        config.UiItem.FennenorUx.PendingPaymentId = created.PaymentId;
        config.UiItem.FennenorUx.PendingPaymentCreatedAtUtcMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        await TestCallAsync($"/test/payments/{created.PaymentId}/paid");

        var seen = new List<FennenorPaymentWatchState>();
        using var sub = ServiceLib.Events.AppEvents.FennenorPaymentWatchChanged.AsObservable().Subscribe(seen.Add);
        // Checks are 10 ms apart.
        var watch = new FennenorPendingPaymentService(purchase, _ => Task.CompletedTask, (_, ct) => Task.Delay(10, ct));
        await watch.StartAsync(config);
        await watch.WaitSettledAsync();
        Assert.Equal(FennenorPaymentWatchOutcome.Activated, watch.LastOutcome);
        Assert.Contains(seen, s => s.PaymentId == created.PaymentId && s.State!.Subscription!.Plan == "quarter");
        // The pending id is cleared once the subscription is activated.
        Assert.Null(config.UiItem.FennenorUx.PendingPaymentId);
    }

    [Fact]
    public async Task APaymentPaidWhileNoWindowIsUpIsAnnouncedOnceAndNotAfterARestart()
    {
        var d = NewDevice();
        var trial = (await d.Account.EnsureAuthAndLoadAsync()).Subscription!;
        var purchase = new FennenorPurchaseService(d.Api, d.Account, _ => { });
        var created = await purchase.CreatePaymentAsync("month", 1, FennenorPaymentType.Sbp);
        var config = new Config { UiItem = new UiItem { FennenorUx = new FennenorUxItem { UsePaymentWatch = true } } };
        var shown = new List<FennenorPaymentWatchState>();
        void Show(FennenorPaymentWatchState s) { if (s.PaymentId == created.PaymentId) shown.Add(s); }

        // The watch's first check waits until the test has marked the payment paid.
        var paid = new TaskCompletionSource();
        // The watch's wait holds until the payment is marked paid.
        var watch = new FennenorPendingPaymentService(purchase, _ => Task.CompletedTask, (_, ct) => paid.Task.WaitAsync(ct));
        var announcer = new FennenorPaymentAnnouncer(watch);
        await watch.StartAsync(config);
        await watch.WatchAsync(created.PaymentId, DateTimeOffset.UtcNow);
        await TestCallAsync($"/test/payments/{created.PaymentId}/paid");
        paid.SetResult();
        await watch.WaitSettledAsync();
        // No surface is ready yet, so nothing is shown.
        Assert.Empty(shown);
        announcer.SurfaceReady(Show);
        // A second ready surface gets no second announcement.
        announcer.SurfaceReady(Show);
        Assert.Equal(FennenorPaymentWatchOutcome.Activated, Assert.Single(shown).Outcome);
        // Bought during the trial, the month counts from the trial's end, as the purchase sheet promises.
        Assert.Equal(FennenorSubscriptionMath.ParseFlexibleUtc(trial.ExpiresAt)!.Value.AddDays(30),
            FennenorSubscriptionMath.ParseFlexibleUtc(shown[0].State!.Subscription!.ExpiresAt));

        // A restart over the same saved state has nothing to announce.
        var again = new FennenorPendingPaymentService(purchase, _ => Task.CompletedTask);
        new FennenorPaymentAnnouncer(again).SurfaceReady(Show);
        await again.StartAsync(config);
        await again.WaitSettledAsync();
        Assert.Single(shown);
    }

    [Fact]
    public async Task AnAnnouncedRecheckOutcomeIsAcknowledgedAndNotReplayed()
    {
        var d = NewDevice();
        await d.Account.EnsureAuthAndLoadAsync();
        var purchase = new FennenorPurchaseService(d.Api, d.Account, _ => { });
        // A random id the backend cannot know, so the recheck ends NotFound.
        var noteId = "pay_unknown_" + Guid.NewGuid().ToString("N");
        var config = new Config { UiItem = new UiItem { FennenorUx = new FennenorUxItem { UsePaymentWatch = true } } };
        config.UiItem.FennenorUx.UnconfirmedPaymentId = noteId;
        config.UiItem.FennenorUx.UnconfirmedPaymentCreatedAtUtcMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var shown = new List<FennenorPaymentWatchState>();

        // A saved note's recheck ends not found, a kept outcome; shown in the window, it is acknowledged.
        for (var start = 0; start < 2; start++)
        {
            var watch = new FennenorPendingPaymentService(purchase, _ => Task.CompletedTask);
            new FennenorPaymentAnnouncer(watch).SurfaceReady(s => { if (s.PaymentId == noteId) shown.Add(s); });
            await watch.StartAsync(config);
            await watch.WaitSettledAsync();
            Assert.Equal(FennenorPaymentWatchOutcome.NotFound, Assert.Single(shown).Outcome);
            Assert.Null(config.UiItem.FennenorUx.UndeliveredOutcomeId);
        }
    }

    [Fact]
    public async Task SavedCardsAreMadePrimaryAndDeletedAndHistoryIsGrouped()
    {
        var d = NewDevice();
        await d.Account.EnsureAuthAndLoadAsync();
        await BuyAsync(d, "month", 1);
        await BuyAsync(d, "month", 1, FennenorPaymentType.TPay);
        var methods = new FennenorPaymentMethodsService(d.Api);
        var cards = (await methods.LoadAsync())!;
        // The card from the first purchase is primary.
        Assert.Equal([true, false], cards.Select(c => c.IsPrimary));

        Assert.True((await methods.SetPrimaryAsync(cards[1].Id)).Ok);
        Assert.Equal(cards[1].Id, (await methods.LoadAsync())!.Single(c => c.IsPrimary).Id);
        Assert.Equal(cards[1].Id, (await d.Account.RefreshMeAsync()).Me!.PaymentMethod!.Id);
        Assert.True((await methods.DeleteAsync(cards[1].Id)).Ok);
        // Deleting the same card twice fails the second time.
        Assert.False((await methods.DeleteAsync(cards[1].Id)).Ok);
        // Deleting the primary card makes the remaining card primary.
        Assert.Equal(cards[0].Id, (await methods.LoadAsync())!.Single(c => c.IsPrimary).Id);

        var history = await d.Account.LoadPaymentsHistoryAsync();
        Assert.Equal(2, history.Payments!.Count);
        // Two one-device months at 199 each make 398, both in the same month group.
        Assert.Equal(398, FennenorPaymentsFormat.SpentRub(history.Payments));
        Assert.Single(FennenorPaymentsFormat.GroupByMonth(history.Payments));
    }

    [Fact]
    public async Task AShareCodeIsRefusedWithoutAFreeSeatAndAcceptedWithOne()
    {
        var owner = NewDevice();
        var code = (await owner.Account.EnsureAuthAndLoadAsync()).Subscription!.ShareCode!;
        var guest = NewDevice();
        await guest.Account.EnsureAuthAndLoadAsync();

        // A trial has no free seat; the owner's own code and a link with the code in it are
        // refused too.
        Assert.Equal("В подписке нет свободных мест", (await guest.Account.LinkShareCodeAsync(code)).ErrorText);
        Assert.Equal("Нельзя активировать свой код", (await owner.Account.LinkShareCodeAsync(code)).ErrorText);
        Assert.Equal("Код не найден", (await guest.Account.LinkShareCodeAsync("https://fennenor.test/" + code)).ErrorText);

        await BuyAsync(owner, "month", 2);
        // A leading space, lower case and a trailing zero-width space are still accepted.
        var linked = await guest.Account.LinkShareCodeAsync(" " + code.ToLowerInvariant() + "\u200B");
        Assert.True(linked.Ok, linked.ErrorText);
        Assert.True(linked.State!.IsActive);
        Assert.True(linked.State.Subscription!.IsShared);
        Assert.Equal("Вы уже активировали этот код", (await guest.Account.LinkShareCodeAsync(code)).ErrorText);
    }

    [Fact]
    public async Task ASupportMessageIsSentAndReadBack()
    {
        var d = NewDevice();
        // A new device starts with one unread support message, a picture.
        Assert.Equal(1, (await d.Account.EnsureAuthAndLoadAsync()).Me!.UnreadSupport);
        var chat = new FennenorSupportChatSession(d.Api, null, () => false);
        await chat.LoadMessagesAsync();
        Assert.True(FennenorSupportChatSession.IsPicture(chat.State.Messages.Single()));
        // The text is stored trimmed, as the read-back below shows.
        await chat.SendAsync("  Не подключается  ");
        await chat.QuickReplyAsync("trial");
        // The quick reply adds a client message and support's answer.
        Assert.Equal(["support", "client", "client", "support"], chat.State.Messages.Select(m => m.SenderType));

        var reopened = new FennenorSupportChatSession(d.Api, null, () => false);
        await reopened.LoadMessagesAsync();
        Assert.Equal("Не подключается", reopened.State.Messages[1].Text);
        await reopened.MarkReadAsync();
        Assert.Equal(0, (await d.Account.RefreshMeAsync()).Me!.UnreadSupport);
    }

    [Fact]
    public async Task NewsCountUnreadAndShowAnImportantItemOnce()
    {
        var d = NewDevice();
        await d.Account.EnsureAuthAndLoadAsync();
        // Each service built here reads marks from the same folder, as after a restart.
        FennenorNewsService News() => new(ct => d.Api.NewsAsync(ct), new FennenorFileNewsMarks(d.Dir), null);
        var news = News();
        await news.LoadAsync(default);
        Assert.Equal(3, news.State.UnreadCount);
        var important = Assert.Single(news.UnshownImportant());
        news.MarkImportantShown(important.Id);
        Assert.Empty(news.UnshownImportant());
        news.MarkAllRead();

        // After a restart nothing is unread and the important item does not come back.
        var again = News();
        await again.LoadAsync(default);
        Assert.Equal(0, again.State.UnreadCount);
        Assert.Empty(again.UnshownImportant());
    }

    public void Dispose()
    {
        foreach (var dir in _dirs.Distinct())
        {
            // A folder still in use is left behind rather than failing the test.
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }
    }
}
