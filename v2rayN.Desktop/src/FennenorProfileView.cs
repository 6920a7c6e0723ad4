using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ServiceLib.Common;
using ServiceLib.Fennenor.Account;
using ServiceLib.Manager;
using ServiceLib.Resx;

namespace v2rayN.Desktop.Views;

/// <summary>
/// The profile tab: the subscription card, and the ways into the purchase sheet, the payment
/// methods, the payment history and the support chat, each an overlay over the tab.
/// </summary>
public sealed class FennenorProfileView : UserControl, IFennenorModalHost
{
    private readonly FennenorAccountService _account;
    private readonly FennenorProCard _card = new();
    private readonly Button _btnSeats = LinkButton("Добавить места для устройств");
    private readonly TextBox _txtShareCode = new() { PlaceholderText = "Код подключения", FontSize = 14 };
    private readonly Button _btnLinkCode = new() { Content = "Подключить", Padding = new Thickness(16, 8), CornerRadius = new CornerRadius(12) };
    private readonly TextBlock _txtLinkResult = new() { IsVisible = false, FontSize = 13, TextWrapping = TextWrapping.Wrap };
    private readonly FennenorPurchaseDialog _purchase = new();
    private readonly FennenorPaymentsDialog _payments = new();
    private readonly FennenorTransactionsDialog _transactions = new();
    private readonly FennenorSupportChatDialog _support = new();
    private AccountState? _state;
    private long? _planeBExpire;
    private bool _loading;

    /// <summary>
    /// The parameterless constructor uses the shared account plane for the app's config path.
    /// </summary>
    public FennenorProfileView() : this(FennenorAccountPlane.Shared(Utils.GetConfigPath("")))
    {
    }

    internal FennenorProfileView(FennenorAccountService account)
    {
        _account = account;
        var title = new TextBlock
        {
            Text = ResUI.FennenorProfileTitle,
            FontSize = 20,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White,
        };

        var btnPayments = LinkButton("Способы оплаты и автопродление");
        var btnHistory = LinkButton(ResUI.FennenorTransactionsTitle);
        var btnSupport = LinkButton("Помощь и поддержка");
        // The support chat appears only when the config turns it on; a missing config hides it.
        btnSupport.IsVisible = AppManager.Instance.Config?.UiItem?.FennenorUx?.UseSupportChat == true;
        // The seats button stays hidden until Render finds a slot action for the current
        // subscription.
        _btnSeats.IsVisible = false;

        var body = new StackPanel
        {
            Margin = new Thickness(20),
            MaxWidth = 520,
            Spacing = 12,
            Children = { title, _card, _btnSeats, ShareCodeEntry(), btnPayments, btnHistory, btnSupport },
        };

        // The dialogs come after the scroll viewer in one panel, so each overlay draws over the
        // profile.
        Content = new Panel
        {
            Children =
            {
                new ScrollViewer { Content = body },
                _purchase,
                _payments,
                _transactions,
                _support,
            },
        };

        // Callbacks re-render with the last known plane-B expiry, since they bring no new one.
        _purchase.Init(_account, state => Render(state, _planeBExpire));
        _payments.Init(_account, state =>
        {
            // The payments dialog may report no state, and then the card is left as it is.
            if (state is not null)
            {
                Render(state, _planeBExpire);
            }
        }, OpenTransactions);
        _transactions.Init(_account);
        _card.SetRenewAction(() =>
        {
            // With purchase turned off, renewal opens the billing page in the browser instead of
            // the sheet.
            if (AppManager.Instance.Config?.UiItem?.FennenorUx?.UsePurchase == true)
            {
                _purchase.Show(_state);
            }
            else
            {
                ProcUtils.ProcessStart(ServiceLib.Global.FennenorBillingUrl, "");
            }
        });
        _btnSeats.Click += (_, _) =>
        {
            // Seats cannot be bought before a state has loaded.
            if (_state is not null)
            {
                _purchase.ShowSlot(_state);
            }
        };
        btnPayments.Click += (_, _) => _payments.Show(_state);
        btnHistory.Click += (_, _) => OpenTransactions();
        btnSupport.Click += (_, _) => OpenSupport();
        _btnLinkCode.Click += async (_, _) => await LinkShareCodeAsync();

        // Each attach to the visual tree reloads. A load still in flight makes later requests
        // return at once; they are not queued.
        AttachedToVisualTree += (_, _) => _ = LoadAsync();
    }

    /// <summary>Opens the support chat over the profile.</summary>
    public void OpenSupport()
    {
        // Other overlays close first, so only the chat is open.
        CloseModals();
        _support.Show();
    }

    public void CloseModals()
    {
        _purchase.Hide();
        _payments.Hide();
        _transactions.Hide();
        _support.Hide();
    }

    private void OpenTransactions()
    {
        // History opened from the payments sheet replaces it rather than stacking over it.
        _payments.Hide();
        _transactions.Show();
    }

    private async Task LoadAsync()
    {
        if (_loading)
        {
            return;
        }

        _loading = true;
        try
        {
            // Auth and loading run on the thread pool to keep the UI responsive.
            var state = await Task.Run(() => _account.EnsureAuthAndLoadAsync(default));
            var planeB = await FennenorPlaneBReader.LoadRenderableExpireAsync(AppManager.Instance.Config);
            Render(state, planeB);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("FennenorProfileView load", ex);
            // A failed load shows an error state but keeps the last plane-B expiry.
            Render(AccountState.Error("Нет соединения"), _planeBExpire);
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>The connection code of another device's subscription: a field, a button and the answer.</summary>
    private Control ShareCodeEntry()
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8 };
        Grid.SetColumn(_btnLinkCode, 1);
        row.Children.Add(_txtShareCode);
        row.Children.Add(_btnLinkCode);
        return new StackPanel { Spacing = 6, Children = { row, _txtLinkResult } };
    }

    /// <summary>Links this device by the pasted code; shows the refusal, or the account it now uses.</summary>
    private async Task LinkShareCodeAsync()
    {
        // A cleared field is sent as an empty code.
        var code = _txtShareCode.Text ?? string.Empty;
        // The button stays disabled while a link is running, so a code cannot be sent twice.
        // Finally re-enables it on every path.
        _btnLinkCode.IsEnabled = false;
        try
        {
            var result = await Task.Run(() => _account.LinkShareCodeAsync(code));
            _txtLinkResult.IsVisible = true;
            // On refusal the code stays in the field so it can be corrected.
            if (!result.Ok)
            {
                _txtLinkResult.Text = result.ErrorText;
                _txtLinkResult.Foreground = new SolidColorBrush(Color.Parse("#FF6B6B"));
                return;
            }

            _txtShareCode.Text = string.Empty;
            _txtLinkResult.Text = "Устройство подключено к подписке";
            _txtLinkResult.Foreground = new SolidColorBrush(Color.Parse("#00FFA3"));
            // A successful result carries the new state, which replaces the card.
            Render(result.State!, _planeBExpire);
        }
        finally
        {
            _btnLinkCode.IsEnabled = true;
        }
    }

    private void Render(AccountState state, long? planeBExpire)
    {
        // Render is reached from background callbacks and is re-posted to the UI thread.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => Render(state, planeBExpire));
            return;
        }

        _state = state;
        _planeBExpire = planeBExpire;
        _card.Render(state, planeBExpire);
        var seats = FennenorSeats.SeatsOf(state.Subscription, state.IsActive);
        // The seats button shows only when there are seats and a slot action for them.
        _btnSeats.IsVisible = seats is not null && FennenorSeats.SlotActionOf(seats) is not null;
    }

    private static Button LinkButton(string text)
    {
        return new Button
        {
            Content = text,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(16, 14),
            CornerRadius = new CornerRadius(16),
            Background = new SolidColorBrush(Color.Parse("#0D1210")),
            BorderBrush = new SolidColorBrush(Color.Parse("#1AFFFFFF")),
            BorderThickness = new Thickness(1),
            Foreground = Brushes.White,
            FontSize = 14,
        };
    }
}
