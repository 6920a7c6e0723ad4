using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using ServiceLib.Fennenor.Account;
using v2rayN.Desktop.Common;
using v2rayN.Desktop.Views.Cyviro;

namespace v2rayN.Desktop.Views;

/// <summary>
/// Модальное окно «Время вышло» для истёкшего trial'а.
/// Показывается поверх окна через IsVisible: затемнение, карточка тарифа PRO с ценой,
/// список преимуществ и кнопка «Перейти к оплате», которая вызывает
/// <see cref="UpgradeRequested"/>. Скан-линия (<see cref="FennenorTrialScanLine"/>) и
/// пульсирующий маркер (<see cref="FennenorTrialPulseDot"/>) двигаются общим
/// CyviroFrameClock, который стоит, пока модалка скрыта.
/// </summary>
public partial class FennenorTrialExpiredModal : UserControl
{
    public event Action? UpgradeRequested;
    public event Action? Dismissed;

    private readonly CyviroFrameClock _clock;
    private double _ms;
    private bool _frozen;
    private double? _pixelScale;

    public FennenorTrialExpiredModal()
    {
        InitializeComponent();

        btnClose.Click += (_, _) => Dismiss();

        // Кнопка «Перейти к оплате»: закрывает модалку и сообщает подписчику
        // о переходе к оплате.
        btnUpgrade.Click += (_, _) =>
        {
            // Dismissed fires before UpgradeRequested, so subscribers to both see the close first
            // and the payment request second.
            Dismiss();
            UpgradeRequested?.Invoke();
        };

        // Клик по затемнению модалку не закрывает и не доходит до элементов за ней.
        dlgScrim.PointerPressed += (_, e) => e.Handled = true;

        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                Dismiss();
                // Marking Escape handled keeps it from reaching handlers behind the modal.
                e.Handled = true;
            }
        };

        // Один общий кадровый таймер для скан-линии и пульса маркера; он стоит,
        // пока модалка скрыта или анимация заморожена.
        _clock = new CyviroFrameClock(this, () => IsVisible && !_frozen, dt =>
        {
            // The clock reports dt in seconds, while the motion helpers take milliseconds.
            _ms += dt * 1000.0;
            ApplyMotion();
        });
        // The clock stops itself through the predicate while the modal is hidden, so each
        // visibility change has to wake it again.
        this.GetObservable(IsVisibleProperty).Subscribe(_ => _clock.Kick());

        // Сияние пересчитывается при любом изменении границ карточки и при
        // подключении к визуальному дереву, когда становится известен масштаб.
        dlgCard.GetObservable(BoundsProperty).Subscribe(_ => ApplyGlow());
        AttachedToVisualTree += (_, _) => ApplyGlow();

        ApplyMotion();
    }

    /// <summary>
    /// Показывает модалку с указанной ценой тарифа.
    /// </summary>
    public void Show(FennenorPlanDisplay? month)
    {
        SetPrice(month);

        // Анимация стартует с первого кадра при каждом показе.
        _ms = 0;
        ApplyMotion();

        IsVisible = true;
        // Focusable must be set before Focus(), or the control cannot take focus and Escape would
        // never reach KeyDown.
        Focusable = true;
        Focus();
    }

    public void Hide()
    {
        IsVisible = false;
    }

    /// <summary>
    /// Закрывает модалку и поднимает <see cref="Dismissed"/>.
    /// </summary>
    public void Dismiss()
    {
        Hide();
        Dismissed?.Invoke();
    }

    /// <summary>
    /// Заполняет плашку тарифа. null (цена не загрузилась) — заглушка «не загрузилась»;
    /// иначе — цена и, если есть, зачёркнутая старая цена.
    /// См. <see cref="FennenorTrialExpiredPolicy.PriceLine"/>.
    /// </summary>
    public void SetPrice(FennenorPlanDisplay? month)
    {
        var (price, oldPrice) = FennenorTrialExpiredPolicy.PriceLine(month);

        // The trailing space separates the price from the struck-through old price that follows
        // it.
        txtPrice.Text = price == null ? "не загрузилась " : price + " ";
        txtOldPrice.Text = oldPrice;
        // The old price shows only next to a real price, never next to the placeholder, even if
        // oldPrice is set.
        txtOldPrice.IsVisible = price != null && oldPrice != null;
        AlignOldPriceBaseline();
    }

    /// <summary>
    /// Замораживает скан-линию и маркер на кадре <paramref name="ms"/> и перерисовывает
    /// сияние. <paramref name="pixelScale"/> переопределяет масштаб рендеринга для
    /// сияния (null = TopLevel.RenderScaling).
    /// </summary>
    public void FreezeAt(double ms, double? pixelScale = null)
    {
        // Setting _frozen stops the clock through its predicate, so the chosen frame stays until
        // the next Show resets _ms. Show does not clear _frozen.
        _frozen = true;
        _ms = ms;
        // This scale stays in effect for all later ApplyGlow calls, including those from bounds
        // changes.
        _pixelScale = pixelScale;
        ApplyMotion();
        ApplyGlow();
    }

    // --- Motion ---

    private void ApplyMotion()
    {
        scanLine.SetProgress(FennenorTrialExpiredMotion.ScanProgress(_ms));
        pulseDot.SetScale(FennenorTrialExpiredMotion.PulseScale(_ms));
    }

    // --- Сияние в углу карточки ---

    private void ApplyGlow()
    {
        // Радиус делится на масштаб рендеринга, чтобы 400 px оставались
        // 400 физическими px при любом DPI.
        double scale = _pixelScale
                       ?? TopLevel.GetTopLevel(this)?.RenderScaling
                       ?? 1.0;

        // Dividing by the scale gives 400 physical px, for example 266.7 DIPs at 1.5x scaling. The
        // 0.1 floor stops a zero or broken scaling value from giving an infinite or negative
        // radius.
        double radius = 400.0 / Math.Max(scale, 0.1);
        cornerGlow.Background = new RadialGradientBrush
        {
            Center = new RelativePoint(1.0, 0.0, RelativeUnit.Relative),
            GradientOrigin = new RelativePoint(1.0, 0.0, RelativeUnit.Relative),
            RadiusX = new RelativeScalar(radius, RelativeUnit.Absolute),
            RadiusY = new RelativeScalar(radius, RelativeUnit.Absolute),
            GradientStops =
            {
                new GradientStop(Color.Parse("#2600FFA3"), 0), // rgba(0,255,163,0.15)
                new GradientStop(Colors.Transparent, 1)
            }
        };
    }

    /// <summary>
    /// Опускает старую цену на разницу высот подъёма шрифтов, чтобы её базовая линия
    /// совпала с базовой линией основной цены.
    /// </summary>
    private void AlignOldPriceBaseline()
    {
        double shift = Ascent(txtPrice) - Ascent(txtOldPrice);
        // The margin is never negative. If the old price's ascent is the larger one, it gets no
        // shift. For example, ascents of 14 and 11 give a 3 px top margin.
        txtOldPrice.Margin = new Thickness(0, Math.Max(0, shift), 0, 0);
    }

    private static double Ascent(TextBlock t)
    {
        try
        {
            var typeface = new Typeface(t.FontFamily, t.FontStyle, t.FontWeight);
            if (FontManager.Current.TryGetGlyphTypeface(
                    typeface, out GlyphTypeface? glyphTypeface))
            {
                var metrics = glyphTypeface.Metrics;
                // The ascent is in font design units and its sign depends on the font's
                // convention. Abs and division by the em height turn it into pixels at this font
                // size.
                return Math.Abs(metrics.Ascent) * t.FontSize / metrics.DesignEmHeight;
            }
        }
        catch (Exception ex)
        {
            ServiceLib.Common.Logging.SaveLog("FennenorTrialExpiredModal ascent", ex);
        }

        // This fallback applies when the typeface cannot be resolved or reading the metrics
        // throws. It approximates the ascent as 97% of the font size.
        return t.FontSize * 0.97;
    }
}
