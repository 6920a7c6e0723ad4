/*
 * Shows the account's payment history as a dialog overlay. Show bumps a sequence counter and
 * starts a background load through the account service; a result is applied only if no newer Show
 * happened meanwhile. Every visual state (loading, error, empty, data) goes through SetBodyState,
 * which sets the header totals, toggles visibility and rebuilds the month-grouped list from
 * controls made in code by BuildMonthHeader and BuildRow. Init must be called before Show, or
 * nothing is loaded.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ServiceLib.Fennenor.Account;
using ServiceLib.Resx;

namespace v2rayN.Desktop.Views;

/// <summary>История платежей аккаунта Fennenor: шапка (всего операций / потрачено) и список по месяцам.</summary>
public partial class FennenorTransactionsDialog : UserControl
{
    /// <summary>
    /// Stays null until Init; LoadAsync then returns without touching the view.
    /// </summary>
    private FennenorAccountService? _service;
    /// <summary>
    /// Incremented on each Show; a load keeps its own copy and applies its result only while the
    /// two still match, so a slow earlier response cannot overwrite a newer one.
    /// </summary>
    private int _openSequence;

    public FennenorTransactionsDialog()
    {
        InitializeComponent();

        btnCloseDialog.Click += (_, _) => Hide();
        // Clicking the backdrop closes the dialog, as the close button and Escape do.
        dlgScrim.PointerPressed += (_, _) => Hide();

        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                Hide();
                e.Handled = true;
            }
        };
    }

    /// <summary>Подключает сервис аккаунта; без него история не загружается.</summary>
    public void Init(FennenorAccountService service) => _service = service;

    public void Show()
    {
        IsVisible = true;
        // Makes the control focusable so Focus can take keyboard focus, letting the constructor's
        // KeyDown handler see Escape.
        Focusable = true;
        Focus();

        _openSequence++;
        // Not awaited; LoadAsync catches and logs its own exceptions.
        _ = LoadAsync(_openSequence);
    }

    public void Hide() => IsVisible = false;

    private async Task LoadAsync(int sequence)
    {
        // Copied to a local so the Task.Run lambda uses the same instance that passed the null
        // check.
        var service = _service;
        if (service == null)
        {
            return;
        }

        // Clears the old list and shows the progress bar; the header is formatted with zero totals
        // while waiting.
        SetBodyState(loading: true, error: null, groups: null, totalOps: 0, totalSpent: 0);

        try
        {
            // Runs the service call off the UI thread; SetBodyState checks thread access, so it
            // works whichever thread this resumes on.
            var result = await Task.Run(() => service.LoadPaymentsHistoryAsync(CancellationToken.None));

            if (sequence != _openSequence)
            {
                return; // диалог переоткрыли — этот ответ устарел
            }

            if (!result.Ok || result.Payments == null)
            {
                // Fallback text for a failed result that has no ErrorText of its own.
                SetBodyState(loading: false, error: result.ErrorText ?? "Ошибка сети. Попробуйте позже", groups: null, totalOps: 0, totalSpent: 0);
                return;
            }

            var payments = result.Payments;
            // Example: three payments give totalOps 3; the spent total comes from SpentRub over
            // the same list.
            SetBodyState(false, null, FennenorPaymentsFormat.GroupByMonth(payments), payments.Count, FennenorPaymentsFormat.SpentRub(payments));
        }
        catch (Exception ex)
        {
            ServiceLib.Common.Logging.SaveLog("FennenorTransactionsDialog load", ex);
            // A stale failure is only logged, so it cannot replace the view of a newer open.
            if (sequence == _openSequence)
            {
                SetBodyState(loading: false, error: "Ошибка сети. Попробуйте позже", groups: null, totalOps: 0, totalSpent: 0);
            }
        }
    }

    private void SetBodyState(bool loading, string? error, List<FennenorPaymentsGroup>? groups, int totalOps, double totalSpent)
    {
        void Apply()
        {
            txtTotalOps.Text = FennenorPaymentsFormat.TotalOperationsLine(totalOps);
            txtTotalSpent.Text = FennenorPaymentsFormat.TotalSpentLine(totalSpent);

            pbHistoryLoading.IsVisible = loading;
            // The states exclude each other: loading shows only the bar, and the error text only
            // appears once loading is false.
            txtHistoryError.IsVisible = !loading && error != null;
            txtHistoryError.Text = error ?? string.Empty;

            var hasData = !loading && error == null && groups is { Count: > 0 };
            // With no error and groups null or empty, the empty message is shown instead of the
            // list.
            txtHistoryEmpty.IsVisible = !loading && error == null && !hasData;
            histScroll.IsVisible = hasData;

            // Cleared on every state so rows from an earlier load never stay under a loading or
            // error view.
            pnlHistory.Children.Clear();
            if (hasData)
            {
                foreach (var group in groups!)
                {
                    pnlHistory.Children.Add(BuildMonthHeader(group.Month));
                    foreach (var row in group.Rows)
                    {
                        pnlHistory.Children.Add(BuildRow(row));
                    }
                }
            }
        }

        // Runs Apply at once on the UI thread, otherwise posts it there, because controls may only
        // be changed from that thread.
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            Apply();
        }
        else
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(Apply);
        }
    }

    /// <summary>Заголовок месяца группы.</summary>
    private Control BuildMonthHeader(string month) => new TextBlock
    {
        Text = month,
        FontSize = 13,
        FontWeight = FontWeight.SemiBold,
        Foreground = new SolidColorBrush(Color.Parse("#52525B")),
        Margin = new Thickness(0, 8),
    };

    /// <summary>Строка транзакции: иконка · тариф+дата · сумма+статус.</summary>
    private Control BuildRow(FennenorPaymentRow row)
    {
        // Icon and amount columns size to their content; the plan and date column takes the
        // remaining width.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };

        var icon = new TextBlock
        {
            Text = row.Icon,
            FontSize = 20,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(icon, 0);
        grid.Children.Add(icon);

        var info = new StackPanel
        {
            Margin = new Thickness(12, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 2,
        };
        info.Children.Add(new TextBlock
        {
            Text = row.PlanLabel,
            FontSize = 14,
            FontWeight = FontWeight.Medium,
            Foreground = ResolveBrush("Fennenor.Brush.TextPrimary"),
        });
        info.Children.Add(new TextBlock
        {
            Text = row.DateText,
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.Parse("#71717A")),
        });
        Grid.SetColumn(info, 1);
        grid.Children.Add(info);

        // Amounts that are not Paid are greyed out; Paid ones use the theme text brush.
        var amount = new TextBlock
        {
            Text = row.AmountText,
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            Foreground = row.State != FennenorPayState.Paid
                ? new SolidColorBrush(Color.Parse("#A1A1AA"))
                : ResolveBrush("Fennenor.Brush.TextPrimary"),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        var amountCol = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 2,
        };
        amountCol.Children.Add(amount);
        // The state label is added only when StateWord is non-empty; its colour follows the state,
        // grey for any state not listed.
        if (row.StateWord.Length > 0)
        {
            amountCol.Children.Add(new TextBlock
            {
                Text = row.StateWord,
                FontSize = 10,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Right,
                Foreground = new SolidColorBrush(Color.Parse(row.State switch
                {
                    FennenorPayState.Refunded => "#8CC2FF",
                    FennenorPayState.Rejected => "#FF8A8A",
                    FennenorPayState.Pending => "#FFB800",
                    _ => "#A1A1AA",
                })),
            });
        }
        Grid.SetColumn(amountCol, 2);
        grid.Children.Add(amountCol);

        return new Border
        {
            Margin = new Thickness(0, 4),
            Padding = new Thickness(14, 10),
            CornerRadius = new CornerRadius(12),
            Background = new SolidColorBrush(Color.Parse("#111916")),
            BorderBrush = new SolidColorBrush(Color.Parse("#99111916")),
            BorderThickness = new Thickness(1),
            Child = grid,
        };
    }

    /// <summary>
    /// Returns null when the key is not found or the resource is not a brush.
    /// </summary>
    private IBrush? ResolveBrush(string key) =>
        this.TryFindResource(key, out var resource) ? resource as IBrush : null;
}
