/*
 * Sets up the sheet's visuals and services: the card's fade-and-slide entry, a disclaimer whose
 * two link phrases open legal documents, and lazily created services. Those services are the API
 * client, account, purchase coordinator, plans cache and a process-wide charge-marker store.
 * EnsureServices must run before anything reads _api, _account or _purchase, and it returns at
 * once once _purchase exists. Link hit-testing depends on character offsets that BuildDisclaimer
 * computes from the same strings it uses for the runs. Changing a phrase in one place without the
 * other would shift the clickable ranges.
 */
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Media;
using Avalonia.Threading;
using ServiceLib.Fennenor.Account;
using ServiceLib.Fennenor.Journal;
using ServiceLib.Common;

namespace v2rayN.Desktop.Views;

// Entry animation, disclaimer + legal links, and lazy service wiring.
public partial class FennenorPurchaseDialog
{
    /// <summary>Spring-in. The start and end states are set explicitly because the sheet is
    /// reused and its transitions are created only once.</summary>
    private void PlayIntro()
    {
        // ??= keeps one transition set across reuses of the sheet.
        dlgCard.Transitions ??= new Avalonia.Animation.Transitions
        {
            new DoubleTransition
            {
                Property = OpacityProperty,
                Duration = TimeSpan.FromMilliseconds(200),
                Easing = new CubicEaseOut(),
            },
            new TransformOperationsTransition
            {
                Property = RenderTransformProperty,
                Duration = TimeSpan.FromMilliseconds(420),
                Easing = new SpringEasing { Mass = 1d, Stiffness = 90d, Damping = 13d },
            },
        };
        // Jump to the hidden, 48 px lower start state.
        dlgCard.Opacity = 0;
        dlgCard.RenderTransform = Avalonia.Media.Transformation.TransformOperations.Parse("translateY(48px)");
        // The end values are posted at render priority so they land after the start values,
        // letting the transitions run from hidden and lowered up to full opacity at rest.
        Dispatcher.UIThread.Post(() =>
        {
            dlgCard.Opacity = 1;
            dlgCard.RenderTransform = Avalonia.Media.Transformation.TransformOperations.Parse("translateY(0px)");
        }, DispatcherPriority.Render);
    }

    private void BuildDisclaimer()
    {
        // Offsets form half-open ranges within the concatenated text, e.g. the first run is 49
        // characters and "Лицензионного соглашения" is 24, so the license link covers positions 49
        // to 72.
        _licenseStart = "Нажимая кнопку «Оплатить», вы принимаете условия ".Length;
        _licenseEnd = _licenseStart + "Лицензионного соглашения".Length;
        _privacyStart = _licenseEnd + " и даете согласие на ".Length;
        _privacyEnd = _privacyStart + "обработку персональных данных".Length;
        var medium = Brush(TextMutedHex);
        var link = Brush(BrandHex);
        // Inlines can be null on a fresh text block, so one is created before clearing.
        txtDisclaimer.Inlines ??= new Avalonia.Controls.Documents.InlineCollection();
        txtDisclaimer.Inlines.Clear();
        txtDisclaimer.Inlines.Add(new Avalonia.Controls.Documents.Run("Нажимая кнопку «Оплатить», вы принимаете условия ") { Foreground = medium });
        txtDisclaimer.Inlines.Add(new Avalonia.Controls.Documents.Run("Лицензионного соглашения") { Foreground = link });
        txtDisclaimer.Inlines.Add(new Avalonia.Controls.Documents.Run(" и даете согласие на ") { Foreground = medium });
        txtDisclaimer.Inlines.Add(new Avalonia.Controls.Documents.Run("обработку персональных данных") { Foreground = link });
        txtDisclaimer.PointerPressed += OnDisclaimerPressed;
        txtDisclaimer.PointerMoved += OnDisclaimerMoved;
    }

    private FennenorLegalDoc? LegalDocAt(Avalonia.Point point)
    {
        // Points outside the laid-out text give no document.
        var hit = txtDisclaimer.TextLayout.HitTestPoint(point);
        if (!hit.IsInside)
        {
            return null;
        }
        var index = hit.TextPosition;
        // The connecting phrase between the links falls in neither range and is not clickable.
        if (index >= _licenseStart && index < _licenseEnd)
        {
            return FennenorLegalDoc.License;
        }
        if (index >= _privacyStart && index < _privacyEnd)
        {
            return FennenorLegalDoc.Privacy;
        }
        return null;
    }

    private void OnDisclaimerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        var doc = LegalDocAt(e.GetPosition(txtDisclaimer));
        if (doc != null)
        {
            dlgLegal.Show(doc);
            // Handled is set only on a link hit, so other presses still propagate.
            e.Handled = true;
        }
    }

    private void OnDisclaimerMoved(object? sender, Avalonia.Input.PointerEventArgs e)
    {
        // Shows a hand cursor only while the pointer is over one of the two link phrases.
        txtDisclaimer.Cursor = LegalDocAt(e.GetPosition(txtDisclaimer)) != null
            ? new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand)
            : Avalonia.Input.Cursor.Default;
    }

    /// <summary>Wires the purchase coordinator once. The payment URL is opened
    /// through the process launcher.</summary>
    private void EnsureServices()
    {
        // _purchase is the single guard, since _api and _account are assigned in the same pass.
        if (_purchase != null)
        {
            return;
        }
        var configPath = Utils.GetConfigPath("");
        var deviceId = new FennenorDeviceId(configPath);
        var tokenStore = new FennenorTokenStore(configPath);
        // Prefer the existing service's client; otherwise create a default one.
        _api = _service?.Api ?? FennenorApiClient.CreateDefault(tokenStore, deviceId);
        // The existing service doubles as the account plane when present; otherwise the shared
        // plane for the config path is used.
        _account = _service ?? FennenorAccountPlane.Shared(configPath);
        // The callback opens the payment URL and then journals that the browser was opened.
        _purchase = new FennenorPurchaseService(_api, _account,
            url =>
            {
                ProcUtils.ProcessStart(url);
                FennenorUiJournal.Ui("pay", "pay:browser_opened");
            },
            markers: ChargeMarkers());
    }

    /// <summary>
    /// The cache is created on first use and reused for the life of the sheet.
    /// </summary>
    private FennenorPlansCache PlansCache()
        => _plansCache ?? (_plansCache = new FennenorPlansCache(Utils.GetConfigPath("")));

    /// <summary>Process-wide, so every sheet shares one charge marker store.</summary>
    internal static FennenorChargeMarkerStore ChargeMarkers()
        => _sharedChargeMarkers ?? (_sharedChargeMarkers = new FennenorFileChargeMarkerStore(Utils.GetConfigPath("")));

}
