/*
 * Builds the purchase dialog's plan cards and payment-method cards, keeps the highlight on the
 * chosen method in step with a few shared fields, and follows a payment after it is created. Each
 * card builder records its card in _tariffViews or _methodViews and wires a pointer press to
 * SelectPlan, SelectType or SelectSavedMethod. RenderMethodSelection then restyles every recorded
 * method card from _useNewMethod, _selectedType and _selectedMethodId. RenderConfirm fills the
 * confirmation summary for the selected plan and device count. TryReuseOutstandingPaymentAsync
 * checks the last created payment intent before a new one is made, and PollAsync waits for a
 * payment's outcome.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using ServiceLib.Fennenor.Account;
using ServiceLib.Fennenor.Account.Models;
using ServiceLib.Common;

namespace v2rayN.Desktop.Views;

public partial class FennenorPurchaseDialog
{
    /// <summary>
    /// Large card for a featured plan, with the label and tagline on the left and the price on the
    /// right. The price TextBlock is left empty here and stored in _tariffViews beside the plan id,
    /// so it can be reached from that list later.
    /// </summary>
    private Border BuildHeroCard(FennenorPlanDisplay plan)
    {
        TextBlock price = new()
        {
            FontFamily = MonoFont(),
            FontSize = 26,
            FontWeight = FontWeight.Black,
            Foreground = Brush(TextWhiteHex),
            VerticalAlignment = VerticalAlignment.Center,
        };
        StackPanel priceRow = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 3,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                price,
                new TextBlock
                {
                    Text = "₽",
                    FontSize = 15,
                    Foreground = Brush(TextMutedHex),
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(0, 0, 0, 3),
                },
            },
        };

        StackPanel left = new() { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        left.Children.Add(new TextBlock
        {
            Text = plan.Label,
            FontSize = 18,
            FontWeight = FontWeight.Bold,
            Foreground = Brush(TextWhiteHex),
        });
        left.Children.Add(new TextBlock
        {
            Text = "Оптимальный выбор",
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brush(BrandHex),
        });

        // The "*,Auto" columns give the label all the spare width and size the price column to its
        // content, which keeps the price against the right edge.
        Grid row = new() { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        Grid.SetColumn(left, 0);
        Grid.SetColumn(priceRow, 1);
        row.Children.Add(left);
        row.Children.Add(priceRow);

        Border card = new()
        {
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(18, 16),
            Background = Brush(CardBgHex),
            BorderBrush = Brush(CardBorderHex),
            BorderThickness = new Thickness(1.5),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = row,
        };
        // A press anywhere on the card selects the plan by id, and the same id goes into the
        // automation id "pay.plan:" + id.
        card.PointerPressed += (_, _) => SelectPlan(plan.Id);
        AutomationProperties.SetAutomationId(card, "pay.plan:" + plan.Id);
        _tariffViews.Add(new TariffView { PlanId = plan.Id, Card = card, Price = price });
        return card;
    }

    /// <summary>
    /// Compact variant of the plan card, with the label stacked over the price. It is recorded in
    /// _tariffViews the same way as the hero card, so selection code can treat both alike.
    /// </summary>
    private Border BuildMicroCard(FennenorPlanDisplay plan)
    {
        TextBlock price = new()
        {
            FontFamily = MonoFont(),
            FontSize = 17,
            FontWeight = FontWeight.Bold,
            Foreground = Brush(TextWhiteHex),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        StackPanel stack = new() { Spacing = 4, HorizontalAlignment = HorizontalAlignment.Center };
        stack.Children.Add(new TextBlock
        {
            Text = plan.Label,
            FontSize = 12,
            FontWeight = FontWeight.Medium,
            Foreground = Brush(TextMutedHex),
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        stack.Children.Add(price);

        Border card = new()
        {
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(8, 14),
            Background = Brush(CardBgHex),
            BorderBrush = Brush(CardBorderHex),
            BorderThickness = new Thickness(1),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = stack,
        };
        card.PointerPressed += (_, _) => SelectPlan(plan.Id);
        AutomationProperties.SetAutomationId(card, "pay.plan:" + plan.Id);
        _tariffViews.Add(new TariffView { PlanId = plan.Id, Card = card, Price = price });
        return card;
    }

    /// <summary>
    /// Fills the confirmation pane for the current plan. When no plan is selected it returns at
    /// once and leaves the earlier texts as they were.
    /// </summary>
    private void RenderConfirm()
    {
        FennenorPlanDisplay? plan = SelectedPlan();
        if (plan is null)
        {
            return;
        }
        int devices = EffectiveDevices();
        txtRcvPlan.Text = plan.Label;
        txtRcvDevices.Text = FennenorPurchaseFormat.DevicesLine(devices);
        txtRcvEndDate.Text = FennenorPurchaseFormat.EndDateLabel(plan.Days, _currentExpiresAt);
        // The discount row appears only for a positive percent. For example, 15 shows "15%", while
        // 0 hides the row and clears the text.
        rcvDiscountRow.IsVisible = plan.DiscountPercent > 0;
        txtRcvDiscount.Text = plan.DiscountPercent > 0 ? $"{plan.DiscountPercent}%" : string.Empty;
        // The total comes from FennenorPlansModel.PriceOf for the plan and the effective device
        // count, and is shown with a ruble sign.
        int total = FennenorPlansModel.PriceOf(plan, devices);
        txtPayAmount.Text = total + " ₽";
        // Re-applied at the end so the method highlight matches the current selection fields
        // whenever the summary is redrawn.
        RenderMethodSelection();
    }

    private void BuildMethodCards()
    {
        // Both containers and _methodViews are cleared before rebuilding. Otherwise
        // RenderMethodSelection would go on styling cards that are no longer on screen.
        methodContainer.Children.Clear();
        savedMethodContainer.Children.Clear();
        _methodViews.Clear();

        IReadOnlyList<FennenorPaymentType> types = FennenorPaymentTypes.All;
        // Lays the payment types out two to a row: index i goes to row i/2 and column i%2. With
        // four types, indexes 0 and 1 fill row 0 and indexes 2 and 3 fill row 1. Only row 0 gets
        // badgeHeadroom, which keeps every card in that row at the same height.
        for (int i = 0; i < types.Count; i++)
        {
            Panel card = BuildTypeCard(types[i], i / 2 == 0);
            Grid.SetRow(card, i / 2);
            Grid.SetColumn(card, i % 2);
            methodContainer.Children.Add(card);
        }

        // In slot mode only the SlotSavedShown subset is listed; otherwise every entry of
        // _savedMethods gets a card.
        IEnumerable<FennenorPaymentMethod> shown = _slotMode ? SlotSavedShown() : _savedMethods;
        foreach (FennenorPaymentMethod method in shown)
        {
            savedMethodContainer.Children.Add(BuildSavedCard(method));
        }
    }

    /// <summary>
    /// Builds one tile for a payment type and returns it wrapped in a Panel, so a badge can be
    /// layered over the tile.
    /// </summary>
    private Panel BuildTypeCard(FennenorPaymentType type, bool badgeHeadroom)
    {
        Control logo = BuildTypeLogo(type);
        Grid.SetRow(logo, 0);

        TextBlock title = new()
        {
            Text = FennenorPaymentTypes.DisplayTitle(type),
            FontSize = 13,
            FontWeight = FontWeight.Bold,
            Foreground = Brush(TextWhiteHex),
            LetterSpacing = 0.65,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        Grid.SetRow(title, 2);

        // The Auto,*,Auto rows put the logo at the top. The star row absorbs the rest of the fixed
        // 74-pixel height, which pushes the title to the bottom.
        Grid content = new() { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        content.Children.Add(logo);
        content.Children.Add(title);

        Border card = new()
        {
            Height = 74,
            MinWidth = 116,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            CornerRadius = new CornerRadius(14),
            Background = Brush("#0B1813"),
            BorderBrush = Brush("#162E23"),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(12),
            Cursor = new Cursor(StandardCursorType.Hand),
            Margin = badgeHeadroom ? new Thickness(0, 10, 0, 0) : new Thickness(0),
            Child = content,
        };
        card.PointerPressed += (_, _) => SelectType(type);
        // The Card type gets "pay.newcard". Other types use their lower-cased enum name, so Sbp
        // becomes "pay.method:sbp".
        AutomationProperties.SetAutomationId(
            card,
            type == FennenorPaymentType.Card ? "pay.newcard" : "pay.method:" + type.ToString().ToLowerInvariant());

        Panel wrapper = new();
        wrapper.Children.Add(card);
        // The "БЕЗ КОМИССИИ" chip sits on the top border of the СБП card.
        if (type == FennenorPaymentType.Sbp)
        {
            wrapper.Children.Add(BuildSbpBadge());
        }

        // The inner Border is recorded, not the wrapper, so selection styling changes the tile and
        // never the badge layer.
        _methodViews.Add(new MethodView { Card = card, Type = type, IsSaved = false });
        return wrapper;
    }

    /// <summary>«БЕЗ КОМИССИИ» chip overlaid at the top of the СБП card.
    /// <c>IsHitTestVisible=false</c> so taps on the badge still reach the card.</summary>
    private Border BuildSbpBadge()
    {
        return new Border
        {
            Background = Brush(BrandHex),
            CornerRadius = new CornerRadius(50),
            Padding = new Thickness(8, 2),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 4, 0, 0),
            BoxShadow = BoxShadows.Parse("0 0 10 0 #6600FFA3"),
            IsHitTestVisible = false,
            Child = new TextBlock
            {
                Text = "БЕЗ КОМИССИИ",
                FontSize = 8,
                FontWeight = FontWeight.ExtraBold,
                Foreground = Brush("#013320"),
                LetterSpacing = 0.8,
            },
        };
    }

    /// <summary>
    /// Card, and any type without its own case, falls back to the generic card icon box.
    /// </summary>
    private Control BuildTypeLogo(FennenorPaymentType type) => type switch
    {
        FennenorPaymentType.Sbp => BuildSbpLogo(),
        FennenorPaymentType.SberPay => BuildSberPayLogo(),
        FennenorPaymentType.TPay => BuildTPayLogo(),
        _ => BuildCardIconBox(),
    };

    /// <summary>
    /// The logo comes from the resource "Fennenor.Logo.Sbp". If LogoImage returns null, the 28×28
    /// box is left without an image.
    /// </summary>
    private Control BuildSbpLogo()
    {
        return new Border
        {
            Width = 28,
            Height = 28,
            CornerRadius = new CornerRadius(6),
            ClipToBounds = true,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new Image { Source = LogoImage("Fennenor.Logo.Sbp"), Stretch = Stretch.Uniform },
        };
    }

    /// <summary>T-Pay логотип из ресурса Fennenor.Logo.TPay; крупнее СБП.</summary>
    private Control BuildTPayLogo()
    {
        return new Border
        {
            Width = 32,
            Height = 32,
            CornerRadius = new CornerRadius(6),
            ClipToBounds = true,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new Image { Source = LogoImage("Fennenor.Logo.TPay"), Stretch = Stretch.Uniform },
        };
    }

    /// <summary>SberPay из Assets/sberpay_logo.png; круглый клип.</summary>
    private Control BuildSberPayLogo()
    {
        Image img = new() { Stretch = Stretch.Uniform };
        try
        {
            // Loaded from an application asset instead of a resource. If loading throws, the error
            // is logged, the image stays empty and the tile is still built.
            img.Source = new Bitmap(AssetLoader.Open(new Uri("avares://DorbeTec/Assets/sberpay_logo.png")));
        }
        catch (Exception ex)
        {
            Logging.SaveLog("FennenorPurchaseDialog sberpay logo", ex);
        }

        // A corner radius of 16 on a 32×32 box with ClipToBounds turns the logo into a circle.
        return new Border
        {
            Width = 32,
            Height = 32,
            CornerRadius = new CornerRadius(16),
            ClipToBounds = true,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = img,
        };
    }

    /// <summary>Рамка 28×28 с иконкой карты.</summary>
    private Control BuildCardIconBox()
    {
        // The stroke colour is set here. The "fennenor-licon" class lets styles supply the
        // remaining look of the path.
        Avalonia.Controls.Shapes.Path icon = new()
        {
            Stroke = Brush("#5C7E6D"),
            Classes = { "fennenor-licon" },
        };
        // The geometry is used only if the resource exists and is a StreamGeometry. In any other
        // case the path has no data and draws nothing.
        if (this.TryFindResource("Fennenor.Icon.CreditCard", out object? iconObj) && iconObj is StreamGeometry geom)
        {
            icon.Data = geom;
        }

        // The icon is laid out on a 24×24 canvas, and the 14×14 Viewbox scales it down to fit
        // inside the 28×28 frame.
        Canvas canvas = new() { Width = 24, Height = 24, Children = { icon } };
        return new Border
        {
            Width = 28,
            Height = 28,
            CornerRadius = new CornerRadius(6),
            Background = Brush("#112119"),
            BorderBrush = Brush("#1C3328"),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new Viewbox { Width = 14, Height = 14, Child = canvas },
        };
    }

    /// <summary>
    /// Returns null when the key is not found or the resource is not an IImage, so callers get an
    /// empty Image instead of an exception.
    /// </summary>
    private IImage? LogoImage(string key)
        => this.TryFindResource(key, out object? res) ? res as IImage : null;

    /// <summary>
    /// Card for a stored payment method. It is recorded as type Card with IsSaved set, so
    /// RenderMethodSelection matches it by SavedId and not by type.
    /// </summary>
    private Border BuildSavedCard(FennenorPaymentMethod method)
    {
        TextBlock icon = new() { Text = "💳", FontSize = 18, VerticalAlignment = VerticalAlignment.Center };
        TextBlock label = new()
        {
            Text = FennenorPurchaseFormat.SavedMethodLabel(method),
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brush(TextWhiteHex),
            VerticalAlignment = VerticalAlignment.Center,
        };
        StackPanel stack = new() { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center, Children = { icon, label } };

        Border card = new()
        {
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(14, 12),
            Background = Brush(CardBgHex),
            BorderBrush = Brush(CardBorderHex),
            BorderThickness = new Thickness(2),
            Child = stack,
        };
        card.PointerPressed += (_, _) => SelectSavedMethod(method.Id);
        // The id is formatted with the invariant culture, so 42 always gives "pay.method:42"
        // whatever the user's locale.
        AutomationProperties.SetAutomationId(card, "pay.method:" + method.Id.ToString(System.Globalization.CultureInfo.InvariantCulture));
        _methodViews.Add(new MethodView { Card = card, Type = FennenorPaymentType.Card, IsSaved = true, SavedId = method.Id });
        return card;
    }

    private void SelectType(FennenorPaymentType type)
    {
        // Choosing a type switches to a new method and clears any saved-method id.
        _selectedType = type;
        _useNewMethod = true;
        _selectedMethodId = null;
        RenderMethodSelection();
    }

    private void SelectSavedMethod(int methodId)
    {
        // _selectedType is left as it was, so switching back from a saved method can still find
        // the previous type.
        _selectedMethodId = methodId;
        _useNewMethod = false;
        RenderMethodSelection();
    }

    /// <summary>
    /// Restyles every recorded method card. A saved card is selected only when _useNewMethod is
    /// false and its id matches. A type card is selected only when _useNewMethod is true and its
    /// type matches. Because of this, saved cards and type cards are never highlighted at the same
    /// time.
    /// </summary>
    private void RenderMethodSelection()
    {
        foreach (MethodView view in _methodViews)
        {
            bool selected = view.IsSaved
                ? !_useNewMethod && view.SavedId == _selectedMethodId
                : _useNewMethod && view.Type == _selectedType;
            // Every card that is not selected gets the fixed unselected border, background and no
            // shadow, whatever style it was built with.
            view.Card.BorderBrush = Brush(selected ? BrandHex : "#162E23");
            view.Card.BorderThickness = new Thickness(selected ? 2 : 1);
            view.Card.Background = Brush(selected ? CardSelBgHex : "#0B1813");
            view.Card.BoxShadow = selected ? BoxShadows.Parse("0 0 15 0 #2600FFA3") : default;
        }
    }

    /// <summary>Переоткрывает checkout уже созданного, но НЕоплаченного платежа
    /// вместо создания дубля (иначе юзер получит несколько неоплаченных карточек
    /// в ЛК за один сеанс кассы).</summary>
    private async Task<bool> TryReuseOutstandingPaymentAsync(FennenorPlanDisplay plan, int devices)
    {
        // The service keeps the last intent created. When there is none, false tells the caller
        // that nothing was reused.
        FennenorPaymentCreateIntent? intent = FennenorPendingPaymentService.Instance.LastCreateIntent;

        if (intent is null)
        {
            return false;
        }

        // Сначала дешёвый read-only status: вдруг юзер уже УСПЕЛ доплатить —
        // тогда не переоткрываем старый UI, а сразу применяем платёж.
        PaymentCheckOutcome current = await Task.Run(() => _purchase.CheckPaymentOnceAsync(intent.PaymentId, default));
        switch (current.Verdict)
        {
            case FennenorPaymentCheck.Succeeded:
                // With a returned state, the purchase is applied in the same way as a completed
                // poll.
                if (current.State is not null)
                {
                    OnPurchaseSucceeded(current.State, plan, devices);
                    _busy = false;
                    SetPayBusy(false);
                    return true;
                }

                // The check succeeded but no state came back: report success
                // instead of creating another payment.
                txtPayStatus.Text = "Оплата прошла. Подписка активна.";
                txtPayStatus.IsVisible = true;
                btnCheckPayment.IsVisible = false;
                txtPayError.IsVisible = false;
                _busy = false;
                SetPayBusy(false);
                return true;

            // A declined or cancelled payment cannot be reused, so the pending wait is dropped and
            // false lets a fresh payment go ahead.
            case FennenorPaymentCheck.Declined:
            case FennenorPaymentCheck.Cancelled:
                await FennenorPendingPaymentService.Instance.DiscardOutstandingWaitAsync();

                return false;

            // Returns true even though the check failed, so no second payment is created while the
            // old one's status is unclear.
            case FennenorPaymentCheck.Unknown:
                ShowPayError("Не удалось проверить платёж. Попробуйте ещё раз.", false);
                _busy = false;
                SetPayBusy(false);
                return true;

            // Any other verdict means the payment is still open. The code reopens its confirmation
            // link, restores the dialog's payment fields and shows the waiting view.
            default:
                _purchase.TryReopenConfirmation(intent.ConfirmationUrl, intent.Trust, intent.Decides);
                _paymentId = intent.PaymentId;
                _plannedPlan = plan;
                _plannedDevices = devices;
                ShowWaiting();
                // Starts watching only when the service is not already watching this payment id,
                // so the same payment is not watched twice.
                if (FennenorPendingPaymentService.Instance.PendingPaymentId != intent.PaymentId)
                {
                    await FennenorPendingPaymentService.Instance.WatchAsync(intent.PaymentId, intent.CreatedAt, intent);
                }

                _busy = false;
                SetPayBusy(false);
                return true;
        }
    }

    // Polls the payment off the UI thread; every exception is contained here so
    // it cannot escape to the caller.
    private async Task PollAsync(string paymentId, FennenorPlanDisplay plan, int devices)
    {
        // Cancels any earlier poll before starting this one, so only the newest poll updates the
        // dialog. The earlier one ends in the OperationCanceledException branch below.
        _pollCts?.Cancel();
        _pollCts = new CancellationTokenSource();
        CancellationToken ct = _pollCts.Token;
        try
        {
            PollOutcome result = await Task.Run(() => _purchase.PollPaymentAsync(paymentId, ct), ct);
            // Applied counts only when a state is also returned. Applied without a state falls
            // through to ShowCheckPayment.
            if (result.Phase == PurchasePhase.Applied && result.State is { } state)
            {
                OnPurchaseSucceeded(state, plan, devices);
                return;
            }

            if (result.Phase == PurchasePhase.Failed)
            {
                ShowDeclined();
                return;
            }

            // Neither applied nor failed: let the user check the payment.
            ShowCheckPayment();
        }
        catch (OperationCanceledException)
        {
            // Superseded or cancelled poll.
        }
        catch (Exception ex)
        {
            // Any other failure is logged, and the user is offered a manual check instead of an
            // error.
            Logging.SaveLog("FennenorPurchaseDialog poll", ex);
            ShowCheckPayment();
        }
        finally
        {
            // Runs on every outcome, cancellation included, so the pay controls are always
            // re-enabled when this poll ends.
            _busy = false;
            SetPayBusy(false);
        }
    }
}
