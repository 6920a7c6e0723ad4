/*
 * Builds the seat-purchase ("slot") flow of the purchase dialog as Avalonia controls made in code:
 * a quantity stepper, a receipt of seats, charge and cycle end, a pay bar that leads to the
 * confirm step, and the done screen. Payment takes one of two paths from the confirm step: a saved
 * card charged through `PayWithSavedAsync`, or a new method through `PayViaBankAsync`, which opens
 * a bill that `WatchSlotBill` awaits on a background task and reports back on the UI thread. Both
 * paths end in `ShowSlotDone`, which shows the kassa view and closes it with a timer. The methods
 * share the dialog's `_slot*` fields (paying, opened, mode, saved-off, notice and error text), and
 * the render methods re-read them, so each state change is followed by a re-render.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using ReactiveUI;
using ServiceLib;
using ServiceLib.Fennenor.Account;
using ServiceLib.Fennenor.Account.Models;
using ServiceLib.Fennenor.Journal;
using ServiceLib.Common;

namespace v2rayN.Desktop.Views;

public partial class FennenorPurchaseDialog : UserControl
{
    // ---------- +/- per key (full button, 48 px, no stock hover) ----------

    private Grid BuildQtyRow(string key, int value, bool canMinus, bool canPlus)
    {
        var keyLabel = new TextBlock
        {
            Text = key, FontSize = 15, FontWeight = FontWeight.Medium,
            Foreground = Brush("#D4D4D8"), VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 0, 0),
        };

        // Each button moves the target by exactly one seat. The row does no bounds check of its
        // own, so the caller's `canMinus` and `canPlus` flags are what stop the count from leaving
        // its allowed range.
        var minus = StepperButton("−", canMinus, () => ChangeSlotTarget(-1));
        var plus = StepperButton("+", canPlus, () => ChangeSlotTarget(1));

        var count = new TextBlock
        {
            Text = value.ToString(CultureInfo.InvariantCulture),
            FontFamily = MonoFont(), FontSize = 24, FontWeight = FontWeight.Bold,
            Foreground = Brush(TextWhiteHex),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };

        // Three fixed 48 px columns put the count between the buttons. Each 44 px button is
        // centred in its column, which leaves a small gap around it.
        var stage = new Grid { ColumnDefinitions = new ColumnDefinitions("48,48,48"), Height = 48 };
        Grid.SetColumn(minus, 0);
        Grid.SetColumn(count, 1);
        Grid.SetColumn(plus, 2);
        stage.Children.Add(minus);
        stage.Children.Add(count);
        stage.Children.Add(plus);

        var cluster = new Border
        {
            Width = 148, Height = 48, Padding = new Thickness(2, 0),
            CornerRadius = new CornerRadius(14),
            Background = Brush("#0DFFFFFF"),
            BorderBrush = Brush("#14FFFFFF"),
            BorderThickness = new Thickness(1),
            Child = stage,
        };

        // The star column gives the key label all leftover width and pushes the stepper cluster to
        // the right edge at its own size.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 4, 0, 0),
        };
        Grid.SetColumn(keyLabel, 0);
        Grid.SetColumn(cluster, 1);
        grid.Children.Add(keyLabel);
        grid.Children.Add(cluster);
        return grid;
    }

    private Button StepperButton(string glyph, bool enabled, Action onClick)
    {
        // A disabled button raises no Click, so `IsEnabled` alone keeps the action from running
        // when stepping is not allowed.
        var button = new Button
        {
            Content = glyph, Width = 44, Height = 44, Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            IsEnabled = enabled,
        };
        button.Classes.Add("fennenor-stepper-btn");
        button.Click += (_, _) => onClick();
        return button;
    }

    // ---------- receipt panel: seats after, charge now, cycle end ----------

    private Border BuildSlotReceipt(bool tick)
    {
        // Assumes `_slotSeats` was loaded before the receipt is built. The null-forgiving operator
        // does no check of its own.
        var seats = _slotSeats!;
        var quote = LoadedQuote();
        var amount = SlotAmount();
        var rows = new StackPanel();
        rows.Children.Add(ReceiptRow("Станет мест", FennenorSeats.NowHint(seats),
            _slotTarget.ToString(CultureInfo.InvariantCulture), BrandHex, 18));
        rows.Children.Add(DashedLine());
        // The hint is told whether no slot quote is loaded. When `SlotAmount()` has no value, the
        // value column stays blank instead of showing a price.
        rows.Children.Add(ReceiptRow("Спишется сейчас", FennenorSeats.ChargeHint(quote, _slotQuote == null),
            amount is { } rub ? $"{rub} ₽" : string.Empty, TextWhiteHex, 18));
        rows.Children.Add(DashedLine());
        // Every receipt states the unchanged cycle end (the continuity contract).
        rows.Children.Add(ReceiptRow("Подписка до", "срок не меняется",
            ShortDate(_slotEndIso), "#D4D4D8", 14));
        return new Border
        {
            CornerRadius = new CornerRadius(18),
            Background = Brush("#0B0C0C"),
            BorderBrush = Brush("#0DFFFFFF"),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(16, 6),
            Child = rows,
        };
    }

    private Grid ReceiptRow(string key, string hint, string value, string valueHex, double valueSize)
    {
        var labels = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        labels.Children.Add(new TextBlock
        {
            Text = key, FontSize = 13, FontWeight = FontWeight.Medium, Foreground = Brush(TextWhiteHex),
        });
        // Passing an empty hint drops the second line, so the row keeps only its key label.
        if (!string.IsNullOrEmpty(hint))
        {
            labels.Children.Add(new TextBlock { Text = hint, FontSize = 11, Foreground = Brush("#71717A") });
        }

        var valueText = new TextBlock
        {
            Text = value, FontFamily = MonoFont(), FontSize = valueSize, FontWeight = FontWeight.Bold,
            Foreground = Brush(valueHex), VerticalAlignment = VerticalAlignment.Center,
        };

        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 10) };
        Grid.SetColumn(labels, 0);
        Grid.SetColumn(valueText, 1);
        row.Children.Add(labels);
        row.Children.Add(valueText);
        return row;
    }

    // 1px #1F stroke, dash 3/3, stretched to the row width.
    private static Line DashedLine()
    {
        // A unit-length segment with `Stretch.Fill` is scaled to whatever width the parent gives
        // it, so the dash line always spans the full row.
        return new Line
        {
            StartPoint = new Point(0, 0), EndPoint = new Point(1, 0), Stretch = Stretch.Fill,
            Height = 1,
            Stroke = new SolidColorBrush(Color.Parse("#1FFFFFFF"), 1),
            StrokeThickness = 1,
            StrokeDashArray = new AvaloniaList<double> { 3, 3 },
        };
    }

    // ---------- notes ----------

    private Border BuildNote(string? title, string text, string hex)
    {
        var column = new StackPanel { Spacing = 4 };
        // A null title omits the heading, leaving only the wrapped body text.
        if (title != null)
        {
            column.Children.Add(new TextBlock
            {
                Text = title, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Brush(TextWhiteHex),
            });
        }

        column.Children.Add(new TextBlock
        {
            Text = text, FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = Brush("#D4D4D8"),
        });
        // The background and border reuse the RGB channels of `hex` but replace its alpha. 0x10 is
        // 16 of 255, about 6% for the fill, and 0x4D is 77 of 255, about 30% for the stroke.
        var tint = Color.Parse(hex);
        return new Border
        {
            CornerRadius = new CornerRadius(14),
            Background = new SolidColorBrush(Color.FromArgb(0x10, tint.R, tint.G, tint.B)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x4D, tint.R, tint.G, tint.B)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(12),
            Child = column,
        };
    }

    // ---------- slot step: pay bar (label + amount + CTA to the confirm step) ----------

    private Border BuildPayBar()
    {
        var amount = SlotAmount();

        var left = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        left.Children.Add(new TextBlock
        {
            Text = "К ОПЛАТЕ", FontSize = 10, FontWeight = FontWeight.Bold, LetterSpacing = 1.5,
            Foreground = Brush(TextMutedHex),
        });
        // With no amount, the bar shows a muted "no price" label, and the CTA below is disabled
        // for the same reason.
        left.Children.Add(amount is { } value
            ? new TextBlock
            {
                Text = $"{value} ₽", FontFamily = MonoFont(), FontSize = 22, FontWeight = FontWeight.Bold,
                Foreground = Brush(TextWhiteHex),
            }
            : new TextBlock
            {
                Text = "цены нет", FontSize = 14, FontWeight = FontWeight.Bold,
                Foreground = Brush(TextMutedHex),
            });

        var cta = new Button
        {
            Content = _slotOpened ? PaymentOpenedLabel : "ОПЛАТИТЬ", Height = 48, MinWidth = 136,
            Padding = new Thickness(20, 0), FontSize = 14, FontWeight = FontWeight.Bold,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            CornerRadius = new CornerRadius(16),
            IsEnabled = amount.HasValue && !_slotPaying && !_slotOpened,
        };
        cta.Classes.Add("fennenor-flat-cta");
        cta.Click += (_, _) => GoToSlotConfirm();
        AutomationProperties.SetAutomationId(cta, "slots.submit");

        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        Grid.SetColumn(left, 0);
        Grid.SetColumn(cta, 1);
        row.Children.Add(left);
        row.Children.Add(cta);

        return new Border
        {
            CornerRadius = new CornerRadius(18),
            Background = Brush("#0B0C0C"),
            BorderBrush = Brush("#0DFFFFFF"),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(18, 10, 10, 10),
            Child = row,
        };
    }

    // The saved cards the confirm step offers: none unless the quote allows
    // quick pay and saved cards are neither switched off nor banned.
    private IReadOnlyList<FennenorPaymentMethod> SlotSavedShown()
    {
        // When `_slots` is null, `SavedBanned()` is not called and the comparison `null != false`
        // is true, so no cards are offered. The same happens when quick pay is not explicitly
        // true.
        if (LoadedQuote()?.QuickPay != true || _slotSavedOff || _slots?.SavedBanned() != false)
        {
            return Array.Empty<FennenorPaymentMethod>();
        }

        return _savedMethods;
    }

    private void GoToSlotConfirm()
    {
        // Re-checks the same conditions the CTA was enabled on, because the price or the seats may
        // have changed since the bar was drawn.
        if (SlotAmount() is null || _slotSeats is null)
        {
            return;
        }

        // Method cards are rebuilt before rendering so the confirm view lists what
        // `SlotSavedShown` allows now. The pay state is reset before the step becomes visible.
        BuildMethodCards();
        RenderSlotConfirm();
        ResetConfirmPayState();
        ShowStep(stepConfirm);
    }

    private void BackToSlot()
    {
        // Re-renders the slot step before showing it, so changes made while on the confirm step,
        // such as a deadline error, appear.
        RenderSlot();
        ShowStep(stepSlot);
    }

    private async Task OnSlotPayAsync()
    {
        // Re-entry guard: a second tap while a charge is running does nothing. A missing seats
        // snapshot also aborts silently.
        if (_slotPaying || _slotSeats is not { } seats)
        {
            return;
        }

        EnsureSlots();
        var slots = _slots!;
        var quote = LoadedQuote()!;
        // Captured before any await, so a stepper change during the network call cannot alter the
        // target that gets charged or shown.
        var target = _slotTarget;
        _slotPayError = null;
        _slotChargeError = null;

        // ---- Saved card → direct charge + immediate count-up.
        if (!_useNewMethod && _selectedMethodId is { } savedId)
        {
            // The chosen id is matched against the list as it is now, not the one the cards were
            // drawn from.
            var method = SlotSavedShown().FirstOrDefault(m => m.Id == savedId);
            if (method is null)
            {
                // The shown list is from load/confirmation time; reverify
                // killing it downgrades to SBP.
                SelectType(FennenorPaymentType.Sbp);
                _slotNotice = SavedNotShown;
                BuildMethodCards();
                RenderSlotConfirm();
                return;
            }

            _slotNotice = null;
            SetSlotPaying(true);
            // Rebill + 3DS handoff are network/OS-blocking — off the UI thread.
            var outcome = await Task.Run(() => slots.PayWithSavedAsync(target, quote, method));
            SetSlotPaying(false);
            switch (outcome.Kind)
            {
                // A Done outcome without a state does not match this case and falls through to
                // `default`, where it is shown as a charge error.
                case FennenorSlotSavedKind.Done when outcome.State is { } state:
                    ShowSlotDone(seats.Limit, target, quote.AmountRub, state);
                    return;
                // Handoff is not an error: its words become a notice, and the method still falls
                // through to re-render below.
                case FennenorSlotSavedKind.Handoff:
                    _slotNotice = outcome.Words;
                    break;
                default:
                    _slotChargeError = outcome.Words;
                    FennenorUiJournal.PayFailed("slots", outcome.Words);
                    break;
            }

            // Once the core reports saved cards as off, `_slotSavedOff` makes `SlotSavedShown`
            // return an empty list for the rest of this dialog, and SBP is selected in their
            // place.
            if (outcome.SavedOff)
            {
                _slotSavedOff = true;
                SelectType(FennenorPaymentType.Sbp);
            }

            BuildMethodCards();
            RenderSlotConfirm();
            return;
        }

        // ---- NEW METHOD: paid bill → payment-choice page; starting twice is
        // USELESS (the state+target idempotency rule lives in the core).
        if (_slotOpened)
        {
            return;
        }

        SetSlotPaying(true);
        // Assumes `_slotPlan` is set. The bill is built from the seats limit before the purchase
        // plus the target, along with the selected payment type in its API form.
        var outcomeBank = await Task.Run(() => slots.PayViaBankAsync(
            _slotPlan!, seats.Limit, target, quote, FennenorPaymentTypes.ApiValue(_selectedType)));
        SetSlotPaying(false);
        switch (outcomeBank.Kind)
        {
            // Setting `_slotOpened` disables the pay CTA. The bill is then watched in the
            // background until it is paid or reaches its deadline.
            case FennenorSlotBankKind.Opened:
                _slotOpened = true;
                ShowWaiting();
                WatchSlotBill(outcomeBank.Bill!);
                RenderSlotConfirm();
                break;
            // An immediate Done still fetches fresh account state off the UI thread, and the done
            // view takes its numbers from the bill, not from the local fields.
            case FennenorSlotBankKind.Done:
                var refreshed = await Task.Run(() => _account.RefreshMeAsync());
                ShowSlotDone(outcomeBank.Bill!.SeatsBefore, outcomeBank.Bill.Target,
                    outcomeBank.Bill.AmountRub, refreshed);
                break;
            default:
                _slotPayError = outcomeBank.Words;
                FennenorUiJournal.PayFailed("slots", outcomeBank.Words);
                RenderSlotConfirm();
                break;
        }
    }

    private void SetSlotPaying(bool paying)
    {
        _slotPaying = paying;
        // Only redraws the confirm step while it is shown, so a change of paying state made from
        // elsewhere leaves hidden steps alone.
        if (stepConfirm.IsVisible)
        {
            RenderSlotConfirm();
        }
    }

    // Hand the bill to the core's watcher. The deadline and the payment rules
    // live THERE; this surface only renders the outcome once.
    private void WatchSlotBill(FennenorSlotBill bill)
    {
        // Checks by reference, not by value: the same bill object is never watched twice, but an
        // equal bill object would start a second watch.
        if (ReferenceEquals(_slotWaitingFor, bill))
        {
            return;
        }

        _slotWaitingFor = bill;
        var slots = _slots!;
        // Runs as fire-and-forget. If the wait throws, the error is only logged and nothing is
        // posted to the UI.
        _ = Task.Run(async () =>
        {
            FennenorSlotWait wait;
            try
            {
                wait = await slots.WaitBillAsync(bill);
            }
            catch (Exception ex)
            {
                Logging.SaveLog("FennenorPurchaseDialog slot wait", ex);
                return;
            }

            // The result is marshalled to the UI thread because everything below touches controls
            // and dialog fields.
            Dispatcher.UIThread.Post(() =>
            {
                // Clears the marker only if no newer bill has replaced it while waiting.
                if (ReferenceEquals(_slotWaitingFor, bill))
                {
                    _slotWaitingFor = null;
                }

                switch (wait.Kind)
                {
                    // Other wait kinds, and Paid with a null state, have no case and change
                    // nothing beyond the marker.
                    case FennenorSlotWaitKind.Paid when wait.State != null:
                        // If the user has left slot mode but the dialog is still visible, only the
                        // purchase callback is raised and the current step stays as it is.
                        if (!_slotMode && IsVisible)
                        {
                            // The body surface was left — plan behavior unchanged.
                            _onPurchased?.Invoke(wait.State);
                        }
                        else
                        {
                            ShowSlotDone(bill.SeatsBefore, bill.Target, bill.AmountRub, wait.State);
                        }

                        break;
                    case FennenorSlotWaitKind.Deadline:
                        // Clearing `_slotOpened` re-enables the pay CTA. The error is always
                        // recorded, but a redraw happens only while the slot flow is on screen,
                        // choosing whichever of the two slot steps is visible.
                        _slotOpened = false;
                        _slotPayError = wait.Words;
                        FennenorUiJournal.PayFailed("slots", wait.Words);
                        if (_slotMode && IsVisible)
                        {
                            txtPayStatus.IsVisible = false;
                            if (stepConfirm.IsVisible)
                            {
                                RenderSlotConfirm();
                            }
                            else
                            {
                                RenderSlot();
                            }
                        }

                        break;
                }
            });
        });
    }

    // The SAME kassa view the plan purchase shows; it closes itself after one
    // breath, exactly like plan mode's success timer.
    private void ShowSlotDone(int before, int after, int amount, AccountState state)
    {
        // The purchase callback runs before any view change. Forcing `_slotMode` true makes the
        // done screen belong to the slot flow even when it is reached from a background watch.
        _onPurchased?.Invoke(state);
        _slotOpened = false;
        _slotMode = true;
        // Prefers the fresh subscription end and falls back to the cycle end loaded with the slot
        // step.
        var expiresIso = state.Subscription?.ExpiresAt ?? _slotEndIso;
        stepSlotDone.Content = BuildSlotDone(before, after, amount, expiresIso);
        UseKassaLook();
        ShowStep(stepSlotDone);
        FennenorUiJournal.Ui("slots", "pay_success_shown");
        // A bill paid after the dialog was hidden makes it visible again and replays the intro.
        if (!IsVisible)
        {
            IsVisible = true;
            PlayIntro();
        }

        // Stops any earlier auto-close timer so only one can fire. Its delay comes from
        // `FennenorKassaView.AutoCloseAfterMs(KassaStill)`.
        _slotDoneClose?.Stop();
        _slotDoneClose = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(FennenorKassaView.AutoCloseAfterMs(KassaStill)),
        };
        // On the first tick the timer stops itself, so hiding and resetting slot mode run once.
        _slotDoneClose.Tick += (_, _) =>
        {
            _slotDoneClose?.Stop();
            Hide();
            ResetSlotMode();
        };
        _slotDoneClose.Start();
    }

    private Control BuildSlotDone(int before, int after, int amount, string? expiresIso)
    {
        var end = LongDate(expiresIso);
        // An unparseable or missing end date is replaced with a "see profile" text instead of a
        // blank.
        return new FennenorKassaView(before, after, amount, string.IsNullOrEmpty(end) ? "см. в профиле" : end,
            MonoFont(), KassaStill, () =>
            {
                _slotDoneClose?.Stop();
                Hide();
                ResetSlotMode();
            })
        {
            Margin = new Thickness(8, 8, 8, 4),
        };
    }

    private static string ShortDate(string? iso)
    {
        if (FennenorSubscriptionMath.ParseFlexibleUtc(iso) is not { } parsed)
        {
            return string.Empty;
        }

        // Converts the UTC instant to local time before formatting, so the shown day can differ
        // from the UTC day. Day 5 of month 3 prints as "05.03." followed by the four-digit year.
        return parsed.ToLocalTime().ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
    }

    private static string LongDate(string? iso)
    {
        if (FennenorSubscriptionMath.ParseFlexibleUtc(iso) is not { } parsed)
        {
            return string.Empty;
        }

        var local = parsed.ToLocalTime();
        // Russian month names in the genitive case are needed after a day number. The array index
        // is `Month - 1`, so month 3 selects "марта", and the day is printed without zero-padding.
        string[] months = ["января", "февраля", "марта", "апреля", "мая", "июня",
            "июля", "августа", "сентября", "октября", "ноября", "декабря"];
        return $"{local.Day} {months[local.Month - 1]} {local.Year}";
    }
}
