using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using ServiceLib.Fennenor.Account;
using ServiceLib.Tests;
using v2rayN.Desktop.Views;
using static DorbeTec.Tests.HomeTests;

namespace DorbeTec.Tests;

/// <summary>The profile tab's connection code and the support chat's quick replies and effects, against the stand-in.</summary>
public sealed class ProfileTests(BackendStandIn backend)
{
    /// <summary>
    /// Raising ClickEvent runs the button's handlers directly, with no pointer input.
    /// </summary>
    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    private async Task TestCallAsync(string path)
    {
        using var client = backend.DirectClient();
        (await client.PostAsync(path, null)).EnsureSuccessStatusCode();
    }

    private (FennenorDeviceId Id, FennenorApiClient Api, FennenorAccountService Account) NewDevice()
    {
        // Each device gets its own temp folder, so ids and tokens never carry over from another
        // device.
        var dir = Directory.CreateTempSubdirectory("fennenor-profile").FullName;
        var (id, tokens, api) = backend.NewApi(dir);
        return (id, api, new FennenorAccountService(id, tokens, api, dir));
    }

    /// <summary>
    /// A text block built from inlines can carry its text only in a Run, so both places are
    /// searched.
    /// </summary>
    private static bool Shows(Control root, string text) =>
        root.GetVisualDescendants().OfType<TextBlock>()
            .Any(t => t.Text == text || t.Inlines?.OfType<Run>().Any(r => r.Text == text) == true);

    [AvaloniaFact]
    public async Task ASecondDevicesCodeLinksThisDeviceFromTheProfileTab()
    {
        var owner = NewDevice();
        var code = (await owner.Account.EnsureAuthAndLoadAsync()).Subscription!.ShareCode!;
        // The owner buys a month for two devices and the test marks it paid, which opens a second
        // seat for the code.
        var paid = await new FennenorPurchaseService(owner.Api, owner.Account, _ => { }).CreatePaymentAsync("month", 2, FennenorPaymentType.Card);
        await TestCallAsync($"/test/payments/{paid.PaymentId}/paid");

        // The profile belongs to a fresh second device, not the owner.
        var profile = new FennenorProfileView(NewDevice().Account);
        Show(profile);
        var field = profile.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "Код подключения");
        var link = profile.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == "Подключить");
        var devices = Named<TextBlock>(profile.GetVisualDescendants().OfType<FennenorProCard>().Single(), "txtSubId");
        // The account has loaded once the card reads one of one seats.
        await WaitUntil(() => devices.Text == "1/1 УСТР.", 20, "the account");
        // The answer line is the only TextBlock in the panel two levels above the field; moving
        // the field breaks this lookup.
        var answer = ((StackPanel)field.Parent!.Parent!).Children.OfType<TextBlock>().Single();

        Click(link);
        // An empty field is answered with the network-error text, as the next line pins.
        await WaitUntil(() => answer.IsVisible, 20, "the empty field's answer");
        Assert.Equal("Ошибка сети. Попробуйте позже", answer.Text);

        field.Text = "FEN0";
        Click(link);
        await WaitUntil(() => answer.Text == "Код не найден", 20, "the wrong code's answer");

        field.Text = code;
        Click(link);
        await WaitUntil(() => answer.Text == "Устройство подключено к подписке", 20, "the link");
        // A successful link takes the owner's subscription to two of two seats.
        Assert.Equal("2/2 УСТР.", devices.Text);
    }

    /// <summary>The support chat over the device's own session, shown and loaded.</summary>
    private static async Task<FennenorSupportChatDialog> OpenChatAsync(FennenorSupportChatSession session)
    {
        var chat = new FennenorSupportChatDialog();
        chat.UseSession(session);
        Show(chat);
        chat.Show();
        // The quick-reply buttons exist only once messages have loaded and the compact strip is
        // visible.
        await WaitUntil(() => session.State.Messages.Count > 0 && Named<Control>(chat, "scrQuickCompact").IsVisible, 20, "the chat");
        return chat;
    }

    [AvaloniaFact]
    public async Task AQuickReplyButtonShowsItsAnswer()
    {
        var device = NewDevice();
        await device.Account.EnsureAuthAndLoadAsync();
        var chat = await OpenChatAsync(new FennenorSupportChatSession(device.Api, null, () => false));
        var buttons = Named<StackPanel>(chat, "pnlQuickCompact").Children.OfType<Button>().ToList();
        // Buttons follow QuickReplyOptions in order, so buttons[2] is the third option.
        Assert.Equal(FennenorSupportChatSession.QuickReplyOptions.Select(o => o.label), buttons.Select(b => b.Content as string));

        Click(buttons[2]);
        await WaitUntil(() => Shows(chat, "Пробный период длится 3 дня с первого входа."), 20, "the answer");
        Assert.True(Shows(chat, "Пробный период"));
        chat.Hide();
    }

    [AvaloniaFact]
    public async Task AnEffectFromSupportPlaysOnce()
    {
        var device = NewDevice();
        await device.Account.EnsureAuthAndLoadAsync();
        // The played effects are kept in this folder; the reopened session below shares it, which
        // is what keeps the effect from replaying.
        var shown = new FennenorFileShownEffects(Directory.CreateTempSubdirectory("fennenor-fx").FullName);
        var session = new FennenorSupportChatSession(device.Api, shown, () => false);
        var chat = await OpenChatAsync(session);
        var overlay = Named<FennenorSupportFxOverlay>(chat, "fxOverlay");
        var played = new List<long>();
        // Finished reports the id of each effect that played.
        overlay.Finished += played.Add;

        await TestCallAsync($"/test/devices/{device.Id.Get()}/support-effect/cam_k1");
        await session.PollOnceAsync();
        await WaitUntil(() => played.Count > 0, 30, "the effect to play");
        Assert.True(Shows(chat, "Рады помочь!"));
        // A played effect is cleared from the session state.
        Assert.Null(session.State.Effect);

        // The stand-in still sends it; neither this chat nor a reopened one plays it again.
        await session.PollOnceAsync();
        var reopened = new FennenorSupportChatSession(device.Api, shown, () => false);
        await reopened.LoadMessagesAsync();
        Assert.Null(session.State.Effect);
        Assert.Null(reopened.State.Effect);
        Assert.Single(played);
        chat.Hide();
    }
}
