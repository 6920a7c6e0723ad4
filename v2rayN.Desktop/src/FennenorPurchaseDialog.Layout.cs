/*
 * Builds the purchase dialog's whole visual tree in code. A dimming scrim, a card anchored to the
 * bottom and a legal-content overlay are stacked in one root panel. The card holds a single panel
 * in which five step views lie on top of one another. Only the renew step starts visible, so
 * switching steps means toggling IsVisible on these fields. Each control that needs a field is
 * also registered by name in one NameScope, which is attached and completed only after every
 * builder has run; fonts, sizes, brushes and radii are bound through Res, while a few colors are
 * fixed ARGB literals.
 */
using System.Net.Http;
using System.Text.Json;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using v2rayN.Desktop.ViewModels;
using Avalonia.Layout;
using Avalonia.Threading;
using ServiceLib.Resx;
using Geometry = Avalonia.Media.Geometry;

namespace v2rayN.Desktop.Views;

public partial class FennenorPurchaseDialog : UserControl
{
    /// <summary>
    /// Both device-section transitions parse this same string, so height and opacity ease along one
    /// curve.
    /// </summary>
    private const string DeviceSectionEasing = "0.16,1,0.3,1";

    /// <summary>
    /// These are the root layers: the scrim sits behind, the card sits over it, and stepHost fills
    /// the card. The children of stepHost overlap, so their visibility decides which step shows.
    /// </summary>
    private Border dlgScrim;
    private Border dlgCard;
    private Panel stepHost;

    /// <summary>
    /// These are the renew step controls, assigned in BuildRenewStep; they stay null until
    /// InitializeComponent has run.
    /// </summary>
    private ScrollViewer stepRenew;
    private TextBlock txtRenewTitle;
    private Button btnCloseRenew;
    private Border deviceSection;
    private TextBlock txtDeviceHint;
    private Button btnDeviceMinus;
    private TextBlock txtDeviceCount;
    private Button btnDevicePlus;
    private StackPanel tariffContainer;
    private TextBlock txtRenewCaption;
    private TextBlock txtRenewPerMonth;
    private TextBlock txtRenewPrice;
    private Button btnPlansRetry;
    private TextBlock txtPlansRetry;
    private Button btnProceed;

    /// <summary>
    /// These are the confirm step controls, assigned in BuildConfirmStep. rcvSlotHost and rcvRenew
    /// are two receipt areas above the payment methods, and the first is created hidden.
    /// </summary>
    private ScrollViewer stepConfirm;
    private Button btnBack;
    private TextBlock txtConfirmTitle;
    private TextBlock txtConfirmSubtitle;
    private Button btnCloseConfirm;
    private ContentControl rcvSlotHost;
    private Border rcvRenew;
    private TextBlock txtRcvPlan;
    private TextBlock txtRcvDevices;
    private Grid rcvDiscountRow;
    private TextBlock txtRcvDiscount;
    private TextBlock txtRcvEndDate;
    private Grid methodContainer;
    private StackPanel savedMethodContainer;
    private Button btnPay;
    private TextBlock txtPayLabel;
    private TextBlock txtPayAmount;
    private TextBlock txtPayStatus;
    private Button btnCheckPayment;
    private TextBlock txtPayError;
    private TextBlock txtDisclaimer;

    /// <summary>
    /// These are the slot step views, created in InitializeComponent. slotHost is the padded stack
    /// inside the scrolling stepSlot, and stepSlotDone starts as an empty, hidden ContentControl.
    /// </summary>
    private ScrollViewer stepSlot;
    private StackPanel slotHost;
    private ContentControl stepSlotDone;

    /// <summary>
    /// These are the success step and its four value texts, assigned in BuildSuccessStep.
    /// </summary>
    private StackPanel stepSuccess;
    private TextBlock txtSucPlan;
    private TextBlock txtSucDevices;
    private TextBlock txtSucAmount;
    private TextBlock txtSucEndDate;

    /// <summary>
    /// This overlay is added to the root after the card, so when shown it draws above the whole
    /// card.
    /// </summary>
    private FennenorContentDialog dlgLegal;

    /// <summary>
    /// A Panel draws later children on top, so the scrim is added first, then the card, then
    /// dlgLegal. The card is at most 440 wide, stretches between 10-unit margins, sits at the
    /// bottom and clips its children to its bounds. Inside it, stepHost gets renew, confirm, slot,
    /// slot-done and success in that order, all but renew created hidden. The dialog starts hidden
    /// and sets the sans font that every text inherits unless overridden. SetNameScope and Complete
    /// come last, after every builder has registered into the same scope.
    /// </summary>
    private void InitializeComponent()
    {
        var scope = new NameScope();

        Res(this, FontFamilyProperty, "Fennenor.Font.Sans");
        IsVisible = false;

        var root = new Panel();
        Content = root;

        dlgScrim = Named(scope, new Border(), "dlgScrim");
        Res(dlgScrim, Border.BackgroundProperty, "Fennenor.Brush.Scrim85");
        root.Children.Add(dlgScrim);

        dlgCard = Named(scope, new Border
        {
            MaxWidth = 440,
            Margin = new Thickness(10),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Bottom,
            Background = new ImmutableSolidColorBrush(0xFF0A0D0B),
            BorderBrush = new ImmutableSolidColorBrush(0x1AFFFFFF),
            BorderThickness = new Thickness(1),
            ClipToBounds = true
        }, "dlgCard");
        Res(dlgCard, Border.CornerRadiusProperty, "Fennenor.Radius.32");
        Res(dlgCard, Border.BoxShadowProperty, "Fennenor.Shadow.Modal");
        root.Children.Add(dlgCard);

        stepHost = Named(scope, new Panel(), "stepHost");
        dlgCard.Child = stepHost;

        stepHost.Children.Add(BuildRenewStep(scope));
        stepHost.Children.Add(BuildConfirmStep(scope));

        stepSlot = Named(scope, new ScrollViewer
        {
            IsVisible = false,
            MaxHeight = 660,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        }, "stepSlot");
        slotHost = Named(scope, new StackPanel { Margin = new Thickness(16) }, "slotHost");
        stepSlot.Content = slotHost;
        stepHost.Children.Add(stepSlot);

        stepSlotDone = Named(scope, new ContentControl { IsVisible = false }, "stepSlotDone");
        stepHost.Children.Add(stepSlotDone);

        stepHost.Children.Add(BuildSuccessStep(scope));

        dlgLegal = Named(scope, new FennenorContentDialog(), "dlgLegal");
        root.Children.Add(dlgLegal);

        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }

    /// <summary>
    /// Creates the renew step, stores it in stepRenew and returns it. It is the only step not
    /// created hidden. Height is capped at 660 and horizontal scrolling is off, so content wraps to
    /// the card width and scrolls only vertically.
    /// </summary>
    private Control BuildRenewStep(INameScope scope)
    {
        stepRenew = Named(scope, new ScrollViewer
        {
            MaxHeight = 660,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        }, "stepRenew");

        // The 18-unit spacing separates the header, device section, tariff list, price summary and
        // proceed button, in that order.
        var body = new StackPanel { Margin = new Thickness(20), Spacing = 18 };
        stepRenew.Content = body;

        // The "*,Auto" columns give the titles all remaining width and the close button only its
        // own size.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var titles = new StackPanel { Spacing = 3 };
        Grid.SetColumn(titles, 0);
        txtRenewTitle = Named(scope, CreateText("Продление", "Fennenor.Text.20", "Fennenor.Brush.TextPrimary", FontWeight.Bold), "txtRenewTitle");
        titles.Children.Add(txtRenewTitle);
        titles.Children.Add(CreateText("Выберите тариф", "Fennenor.Text.12", "Fennenor.Brush.TextMuted", FontWeight.Medium));
        header.Children.Add(titles);

        btnCloseRenew = Named(scope, CreateCloseButton(), "btnCloseRenew");
        Grid.SetColumn(btnCloseRenew, 1);
        header.Children.Add(btnCloseRenew);
        body.Children.Add(header);

        deviceSection = Named(scope, CreateSectionBorder(), "deviceSection");
        Res(deviceSection, Border.CornerRadiusProperty, "Fennenor.Radius.20");
        // These transitions act only when Height or Opacity is changed later. Height eases over
        // 300 ms and opacity over 200 ms, so a fade finishes before the resize does.
        deviceSection.Transitions = new Transitions
        {
            new DoubleTransition
            {
                Property = Layoutable.HeightProperty,
                Duration = TimeSpan.FromMilliseconds(300),
                Easing = Easing.Parse(DeviceSectionEasing)
            },
            new DoubleTransition
            {
                Property = Visual.OpacityProperty,
                Duration = TimeSpan.FromMilliseconds(200),
                Easing = Easing.Parse(DeviceSectionEasing)
            }
        };

        var deviceGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12 };
        deviceSection.Child = deviceGrid;

        var deviceLabels = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        Grid.SetColumn(deviceLabels, 0);
        deviceLabels.Children.Add(CreateText("Устройства", "Fennenor.Text.14", "Fennenor.Brush.TextPrimary", FontWeight.SemiBold));
        // The hint starts with empty text.
        txtDeviceHint = Named(scope, CreateText("", "Fennenor.Text.11", "Fennenor.Brush.TextMuted"), "txtDeviceHint");
        deviceLabels.Children.Add(txtDeviceHint);
        deviceGrid.Children.Add(deviceLabels);

        // The stepper sits in the Auto column, vertically centered beside the two labels.
        var stepper = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 14,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(stepper, 1);

        // The label is the Unicode minus sign, not an ASCII hyphen.
        btnDeviceMinus = Named(scope, CreateStepperButton("−"), "btnDeviceMinus");
        stepper.Children.Add(btnDeviceMinus);

        // The count starts at "1". A MinWidth of 28 keeps a single digit from shrinking the space
        // between the two stepper buttons.
        txtDeviceCount = Named(scope, new TextBlock
        {
            MinWidth = 28,
            FontSize = 24,
            FontWeight = FontWeight.Bold,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Text = "1"
        }, "txtDeviceCount");
        // Only the family and brush come from resources; the size is a fixed 24.
        Res(txtDeviceCount, TextBlock.FontFamilyProperty, "Fennenor.Font.Mono");
        Res(txtDeviceCount, TextBlock.ForegroundProperty, "Fennenor.Brush.TextPrimary");
        stepper.Children.Add(txtDeviceCount);

        btnDevicePlus = Named(scope, CreateStepperButton("+"), "btnDevicePlus");
        stepper.Children.Add(btnDevicePlus);
        deviceGrid.Children.Add(stepper);
        body.Children.Add(deviceSection);

        // Created empty; nothing in this file adds tariff rows.
        tariffContainer = Named(scope, new StackPanel { Spacing = 10 }, "tariffContainer");
        body.Children.Add(tariffContainer);

        var summary = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(2, 4, 2, 0)
        };

        // The left column stacks the "К ОПЛАТЕ" caption over an empty per-month line.
        var captions = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        Grid.SetColumn(captions, 0);
        txtRenewCaption = Named(scope, CreateText("К ОПЛАТЕ", "Fennenor.Text.10", "Fennenor.Brush.TextMuted", FontWeight.SemiBold), "txtRenewCaption");
        txtRenewCaption.LetterSpacing = 1.5;
        captions.Children.Add(txtRenewCaption);
        txtRenewPerMonth = Named(scope, CreateText("", "Fennenor.Text.11", "Fennenor.Brush.TextMuted"), "txtRenewPerMonth");
        captions.Children.Add(txtRenewPerMonth);
        summary.Children.Add(captions);

        txtRenewPrice = Named(scope, new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 22,
            FontWeight = FontWeight.Bold,
            Text = ""
        }, "txtRenewPrice");
        Grid.SetColumn(txtRenewPrice, 1);
        Res(txtRenewPrice, TextBlock.FontFamilyProperty, "Fennenor.Font.Mono");
        Res(txtRenewPrice, TextBlock.ForegroundProperty, "Fennenor.Brush.TextPrimary");
        summary.Children.Add(txtRenewPrice);

        txtPlansRetry = Named(scope, CreateText("ПОВТОРИТЬ", "Fennenor.Text.13", "Fennenor.Brush.Brand", FontWeight.Bold), "txtPlansRetry");
        txtPlansRetry.LetterSpacing = 0.5;
        txtPlansRetry.TextDecorations = TextDecorations.Underline;

        // The brush 0x00FFFFFF has alpha 0 and the border is zero, so only the underlined text and
        // the hand cursor show.
        btnPlansRetry = Named(scope, new Button
        {
            IsVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(0),
            Background = new ImmutableSolidColorBrush(0x00FFFFFF),
            BorderThickness = new Thickness(0),
            Cursor = new Cursor(StandardCursorType.Hand),
            Content = txtPlansRetry
        }, "btnPlansRetry");
        // This shares column 1 with txtRenewPrice. It starts hidden so the price shows; if both
        // were visible they would draw over each other.
        Grid.SetColumn(btnPlansRetry, 1);
        summary.Children.Add(btnPlansRetry);
        body.Children.Add(summary);

        btnProceed = Named(scope, new Button
        {
            Height = 52,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.Bold,
            Content = "ОПЛАТИТЬ"
        }, "btnProceed");
        // The style class supplies the look, while the radius and font size stay bound to
        // resources.
        btnProceed.Classes.Add("fennenor-flat-cta");
        Res(btnProceed, TemplatedControl.CornerRadiusProperty, "Fennenor.Radius.16");
        Res(btnProceed, TemplatedControl.FontSizeProperty, "Fennenor.Text.14");
        body.Children.Add(btnProceed);

        return stepRenew;
    }

    /// <summary>
    /// Creates the confirm step, hidden at first and scrolling the same way as the renew step,
    /// stores it in stepConfirm and returns it.
    /// </summary>
    private Control BuildConfirmStep(INameScope scope)
    {
        stepConfirm = Named(scope, new ScrollViewer
        {
            IsVisible = false,
            MaxHeight = 660,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        }, "stepConfirm");

        var body = new StackPanel { Margin = new Thickness(20), Spacing = 16 };
        stepConfirm.Content = body;

        // The three columns are the back button, titles taking remaining width, and the close
        // button.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };

        btnBack = Named(scope, new Button
        {
            VerticalAlignment = VerticalAlignment.Top,
            Content = "‹",
            FontSize = 22,
            FontWeight = FontWeight.Bold
        }, "btnBack");
        Grid.SetColumn(btnBack, 0);
        // The back button reuses the close-button style class. Its automation name gives assistive
        // tools a label, since its content is only a glyph.
        btnBack.Classes.Add("fennenor-dialog-close");
        AutomationProperties.SetName(btnBack, "Назад");
        Res(btnBack, TemplatedControl.ForegroundProperty, "Fennenor.Brush.TextHint");
        header.Children.Add(btnBack);

        // A 10-unit side margin keeps the titles clear of both header buttons.
        var titles = new StackPanel { Margin = new Thickness(10, 0, 10, 0), Spacing = 3 };
        Grid.SetColumn(titles, 1);
        txtConfirmTitle = Named(scope, CreateText("Оформление", "Fennenor.Text.20", "Fennenor.Brush.TextPrimary", FontWeight.Bold), "txtConfirmTitle");
        titles.Children.Add(txtConfirmTitle);
        txtConfirmSubtitle = Named(scope, CreateText("Способ оплаты", "Fennenor.Text.12", "Fennenor.Brush.TextMuted", FontWeight.Medium), "txtConfirmSubtitle");
        titles.Children.Add(txtConfirmSubtitle);
        header.Children.Add(titles);

        btnCloseConfirm = Named(scope, CreateCloseButton(), "btnCloseConfirm");
        Grid.SetColumn(btnCloseConfirm, 2);
        header.Children.Add(btnCloseConfirm);
        body.Children.Add(header);

        // This starts empty and hidden above the renew receipt.
        rcvSlotHost = Named(scope, new ContentControl { IsVisible = false }, "rcvSlotHost");
        body.Children.Add(rcvSlotHost);

        rcvRenew = Named(scope, CreateSectionBorder(), "rcvRenew");
        Res(rcvRenew, Border.CornerRadiusProperty, "Fennenor.Radius.20");
        var receipt = new StackPanel { Spacing = 10 };
        rcvRenew.Child = receipt;

        // CreateValueText sets only the brush; CreateInfoRow then supplies column, size and
        // weight.
        txtRcvPlan = Named(scope, CreateValueText("Fennenor.Brush.TextPrimary"), "txtRcvPlan");
        receipt.Children.Add(CreateInfoRow("Тарифный план", txtRcvPlan, "Fennenor.Text.13"));

        txtRcvDevices = Named(scope, CreateValueText("Fennenor.Brush.TextPrimary"), "txtRcvDevices");
        receipt.Children.Add(CreateInfoRow("Устройства", txtRcvDevices, "Fennenor.Text.13"));

        txtRcvDiscount = Named(scope, CreateValueText("Fennenor.Brush.Brand"), "txtRcvDiscount");
        // Both the value and its whole row are named. The row starts hidden, so the discount line
        // appears only when shown.
        rcvDiscountRow = Named(scope, CreateInfoRow("Скидка", txtRcvDiscount, "Fennenor.Text.13"), "rcvDiscountRow");
        rcvDiscountRow.IsVisible = false;
        receipt.Children.Add(rcvDiscountRow);

        txtRcvEndDate = Named(scope, CreateValueText("Fennenor.Brush.Brand"), "txtRcvEndDate");
        receipt.Children.Add(CreateInfoRow("Действует до", txtRcvEndDate, "Fennenor.Text.13"));
        body.Children.Add(rcvRenew);

        // The caption is neither named nor kept in a field, so it cannot be changed later.
        var methodCaption = CreateText("СПОСОБ ОПЛАТЫ", "Fennenor.Text.10", "Fennenor.Brush.TextMuted", FontWeight.SemiBold);
        methodCaption.LetterSpacing = 1.5;
        body.Children.Add(methodCaption);

        // Two equal star columns and two Auto rows give four cells with 10-unit gaps. The grid is
        // created empty.
        methodContainer = Named(scope, new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnSpacing = 10,
            RowSpacing = 10
        }, "methodContainer");
        body.Children.Add(methodContainer);

        savedMethodContainer = Named(scope, new StackPanel { Spacing = 8 }, "savedMethodContainer");
        body.Children.Add(savedMethodContainer);

        btnPay = Named(scope, new Button
        {
            Height = 52,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.Bold
        }, "btnPay");
        // A fixed automation id lets UI automation find the button whatever its text says.
        AutomationProperties.SetAutomationId(btnPay, "pay.submit");
        btnPay.Classes.Add("fennenor-flat-cta");
        Res(btnPay, TemplatedControl.CornerRadiusProperty, "Fennenor.Radius.16");
        Res(btnPay, TemplatedControl.FontSizeProperty, "Fennenor.Text.16");

        // Label and amount sit side by side, and only the amount uses the mono font.
        var payContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        txtPayLabel = Named(scope, new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Text = "ОПЛАТИТЬ"
        }, "txtPayLabel");
        payContent.Children.Add(txtPayLabel);
        txtPayAmount = Named(scope, new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Text = ""
        }, "txtPayAmount");
        Res(txtPayAmount, TextBlock.FontFamilyProperty, "Fennenor.Font.Mono");
        payContent.Children.Add(txtPayAmount);
        btnPay.Content = payContent;
        body.Children.Add(btnPay);

        // This starts hidden, wrapped and centered; its text is preset.
        txtPayStatus = Named(scope, CreateText("Ожидаем оплату…", "Fennenor.Text.12", "Fennenor.Brush.TextMuted"), "txtPayStatus");
        txtPayStatus.IsVisible = false;
        txtPayStatus.TextWrapping = TextWrapping.Wrap;
        txtPayStatus.TextAlignment = TextAlignment.Center;
        body.Children.Add(txtPayStatus);

        // This starts hidden; it is 44 high, shorter than the 52-high pay button.
        btnCheckPayment = Named(scope, new Button
        {
            IsVisible = false,
            Height = 44,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Content = "Проверить оплату"
        }, "btnCheckPayment");
        btnCheckPayment.Classes.Add("fennenor-text-btn");
        Res(btnCheckPayment, TemplatedControl.CornerRadiusProperty, "Fennenor.Radius.14");
        body.Children.Add(btnCheckPayment);

        // This starts hidden with empty text and uses the error brush.
        txtPayError = Named(scope, CreateText("", "Fennenor.Text.12", "Fennenor.Brush.Error"), "txtPayError");
        txtPayError.IsVisible = false;
        txtPayError.TextWrapping = TextWrapping.Wrap;
        txtPayError.TextAlignment = TextAlignment.Center;
        body.Children.Add(txtPayError);

        // A non-null transparent background makes the whole text box hit-testable, unlike a null
        // one. The text starts unset, with a fixed line height of 14.
        txtDisclaimer = Named(scope, new TextBlock
        {
            Background = new ImmutableSolidColorBrush(0x00FFFFFF),
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            LineHeight = 14
        }, "txtDisclaimer");
        Res(txtDisclaimer, TextBlock.FontSizeProperty, "Fennenor.Text.10");
        Res(txtDisclaimer, TextBlock.ForegroundProperty, "Fennenor.Brush.TextMuted");
        body.Children.Add(txtDisclaimer);

        return stepConfirm;
    }

    /// <summary>
    /// Creates the hidden, centered success step, stores it in stepSuccess and returns it.
    /// </summary>
    private Control BuildSuccessStep(INameScope scope)
    {
        stepSuccess = Named(scope, new StackPanel
        {
            IsVisible = false,
            Margin = new Thickness(28),
            Spacing = 14,
            HorizontalAlignment = HorizontalAlignment.Center
        }, "stepSuccess");

        // Fill and border use one color at two alphas: 0x1A is about 10 percent and 0x33 is 20
        // percent.
        var badge = new Border
        {
            Width = 72,
            Height = 72,
            HorizontalAlignment = HorizontalAlignment.Center,
            Background = new ImmutableSolidColorBrush(0x1A00FFA3),
            BorderBrush = new ImmutableSolidColorBrush(0x3300FFA3),
            BorderThickness = new Thickness(1.5)
        };
        Res(badge, Border.CornerRadiusProperty, "Fennenor.Radius.Pill");
        var check = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 36,
            FontWeight = FontWeight.Black,
            Text = "✓"
        };
        Res(check, TextBlock.ForegroundProperty, "Fennenor.Brush.Brand");
        badge.Child = check;
        stepSuccess.Children.Add(badge);

        // CreateText leaves alignment at its default, so each centered line sets
        // HorizontalAlignment itself.
        var title = CreateText("Оплата успешна", "Fennenor.Text.20", "Fennenor.Brush.TextPrimary", FontWeight.Bold);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        stepSuccess.Children.Add(title);

        var subtitle = CreateText("Подписка активирована", "Fennenor.Text.13", "Fennenor.Brush.TextMuted");
        subtitle.HorizontalAlignment = HorizontalAlignment.Center;
        stepSuccess.Children.Add(subtitle);

        var details = CreateSectionBorder();
        details.Margin = new Thickness(0, 8, 0, 0);
        Res(details, Border.CornerRadiusProperty, "Fennenor.Radius.16");
        // The step is centered and sizes to its content, so a MinWidth of 240 stops the details
        // box from shrinking to its widest row.
        var rows = new StackPanel { Spacing = 8, MinWidth = 240 };
        details.Child = rows;

        txtSucPlan = Named(scope, CreateValueText("Fennenor.Brush.TextPrimary"), "txtSucPlan");
        rows.Children.Add(CreateInfoRow("Тариф", txtSucPlan, "Fennenor.Text.12"));

        txtSucDevices = Named(scope, CreateValueText("Fennenor.Brush.TextPrimary"), "txtSucDevices");
        rows.Children.Add(CreateInfoRow("Устройства", txtSucDevices, "Fennenor.Text.12"));

        // Only the amount switches to the mono font, matching the prices on the other steps.
        txtSucAmount = Named(scope, CreateValueText("Fennenor.Brush.TextPrimary"), "txtSucAmount");
        Res(txtSucAmount, TextBlock.FontFamilyProperty, "Fennenor.Font.Mono");
        rows.Children.Add(CreateInfoRow("Сумма", txtSucAmount, "Fennenor.Text.12"));

        txtSucEndDate = Named(scope, CreateValueText("Fennenor.Brush.Brand"), "txtSucEndDate");
        rows.Children.Add(CreateInfoRow("Действует до", txtSucEndDate, "Fennenor.Text.12"));

        stepSuccess.Children.Add(details);

        return stepSuccess;
    }

    /// <summary>
    /// Each call returns a new Border with a black fill at alpha 0x66 (about 40 percent), a white
    /// border at alpha 0x0D (about 5 percent) and 16 padding. It sets no corner radius; every
    /// caller here binds its own.
    /// </summary>
    private static Border CreateSectionBorder()
    {
        return new Border
        {
            Background = new ImmutableSolidColorBrush(0x66000000),
            BorderBrush = new ImmutableSolidColorBrush(0x0DFFFFFF),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(16)
        };
    }

    /// <summary>
    /// The X geometry is looked up once from the application resources, not bound. If there is no
    /// current application, or the resource is not a Geometry, Data is null and the button draws no
    /// icon. The 24x24 canvas is the icon's coordinate space, and the Viewbox scales it to 16x16, a
    /// factor of 16/24 ≈ 0.67.
    /// </summary>
    private static Button CreateCloseButton()
    {
        var button = new Button { VerticalAlignment = VerticalAlignment.Top };
        button.Classes.Add("fennenor-dialog-close");
        AutomationProperties.SetName(button, ResUI.FennenorClose);

        var icon = new Avalonia.Controls.Shapes.Path
        {
            Data = Application.Current?.FindResource("Fennenor.Icon.X") as Geometry
        };
        icon.Classes.Add("fennenor-licon");
        Res(icon, Shape.StrokeProperty, "Fennenor.Brush.TextHint");

        var canvas = new Canvas { Width = 24, Height = 24 };
        canvas.Children.Add(icon);

        button.Content = new Viewbox { Width = 16, Height = 16, Child = canvas };
        return button;
    }

    /// <summary>
    /// Zero padding and centered content keep the one-character label in the middle of the 40x40
    /// button.
    /// </summary>
    private static Button CreateStepperButton(string content)
    {
        var button = new Button
        {
            Width = 40,
            Height = 40,
            Padding = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Content = content
        };
        button.Classes.Add("fennenor-stepper-btn");
        return button;
    }

    /// <summary>
    /// Builds a text with bound size and brush. With a null weight, FontWeight is left unset and
    /// comes from the parent or the default; for example, CreateText("", "Fennenor.Text.11",
    /// "Fennenor.Brush.TextMuted") gives an empty muted text with no weight of its own.
    /// </summary>
    private static TextBlock CreateText(string text, string sizeKey, string brushKey, FontWeight? weight = null)
    {
        var block = new TextBlock { Text = text };
        Res(block, TextBlock.FontSizeProperty, sizeKey);
        if (weight.HasValue)
        {
            block.FontWeight = weight.Value;
        }
        Res(block, TextBlock.ForegroundProperty, brushKey);
        return block;
    }

    /// <summary>
    /// Only the brush is set here. Every value text in this file then goes through CreateInfoRow,
    /// which adds size and weight.
    /// </summary>
    private static TextBlock CreateValueText(string brushKey)
    {
        var block = new TextBlock { Text = "" };
        Res(block, TextBlock.ForegroundProperty, brushKey);
        return block;
    }

    /// <summary>
    /// Changes the value block passed in: it gets column 1, the row's size key and SemiBold. The
    /// block must not already have a parent, because Avalonia throws when a control is added to a
    /// second parent.
    /// </summary>
    private static Grid CreateInfoRow(string label, TextBlock value, string sizeKey)
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

        var caption = new TextBlock { Text = label };
        Grid.SetColumn(caption, 0);
        Res(caption, TextBlock.FontSizeProperty, sizeKey);
        Res(caption, TextBlock.ForegroundProperty, "Fennenor.Brush.TextMuted");
        row.Children.Add(caption);

        Grid.SetColumn(value, 1);
        Res(value, TextBlock.FontSizeProperty, sizeKey);
        value.FontWeight = FontWeight.SemiBold;
        row.Children.Add(value);

        return row;
    }

    /// <summary>
    /// Sets Name and registers the element under that name, then returns it so creation, naming and
    /// field assignment fit in one expression. Each name is used once in this file.
    /// </summary>
    private static T Named<T>(INameScope scope, T element, string name) where T : StyledElement
    {
        element.Name = name;
        scope.Register(name, element);
        return element;
    }

    /// <summary>
    /// Binds rather than sets, so the property follows later changes to the resource and resolves
    /// once the control reaches a tree where the key is found. The binding's handle is dropped, so
    /// the binding lasts for the control's life.
    /// </summary>
    private static void Res(Control target, AvaloniaProperty property, string key)
    {
        target.Bind(property, target.GetResourceObservable(key));
    }
}
