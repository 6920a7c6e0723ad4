/*
 * Holds the display data for one server row as an immutable record, and derives flag, favourite,
 * ring and automation flags from it. The static builders turn a load percentage into the load
 * visuals: five segments, a conic ring brush, a solid tier brush and a horizontal groove brush.
 * Each builder clamps the percentage to 0–100 on its own and applies the same green, amber and red
 * thresholds, so a given load gets the same tier colour in every visual.
 */
using Avalonia.Collections;
using Avalonia.Media;
using ReactiveUI;
using ServiceLib.Models.Dto;

namespace v2rayN.Desktop.Views;

public sealed record FennenorServerRow
{
    /// <summary>
    /// Tier bounds are inclusive: 0–49 is green, 50–79 amber and 80–100 red.
    /// </summary>
    public const int LoadGreenMax = 49;
    public const int LoadAmberMax = 79;
    /// <summary>
    /// Each segment covers 20 percentage points, and five of them span the full 0–100 range used by
    /// BuildLoadSegments.
    /// </summary>
    public const int SegmentCount = 5;

    private static readonly Color RingGreen = Color.Parse("#00FFA3");
    private static readonly Color RingAmber = Color.Parse("#F5B942");
    private static readonly Color RingRed = Color.Parse("#FF5757");
    private static readonly Color RingTrack = Color.Parse("#0AFFFFFF");

    public bool IsAuto { get; init; }
    public string Title { get; init; } = string.Empty;

    /// <summary>When true, <see cref="Title"/> is the short instance name (no connection flag row).</summary>
    public bool IsMonoTitle { get; init; }
    public bool IsRecommended { get; init; }
    public string? SubLine { get; init; }
    public bool SubIsBrand { get; init; }
    public string? FlagEmoji { get; init; }
    public Avalonia.Media.IImage? FlagImage { get; init; }
    public string? Code { get; init; }
    public string? FlagKey { get; init; }
    public bool IsSelected { get; init; }
    public bool IsActive { get; init; }
    public bool HasLoad { get; init; }
    public IReadOnlyList<FennenorLoadSegment> LoadSegments { get; init; } = Array.Empty<FennenorLoadSegment>();
    public Avalonia.Media.IBrush? LoadRingBrush { get; init; }
    public Avalonia.Media.IBrush? LoadGrooveBrush { get; init; }
    public string? LoadText { get; init; }
    public Avalonia.Media.IBrush? LoadTierBrush { get; init; }
    public int CountryRank { get; init; }
    public bool IsGroupStart { get; init; }
    public bool IsFavorite { get; init; }
    /// <summary>
    /// The ring shows only when both the brush and the text are set, so setting just one of them
    /// hides it.
    /// </summary>
    public bool HasRing => LoadRingBrush != null && LoadText != null;
    /// <summary>
    /// Auto rows and rows without a Code never show a filled star, even when IsFavorite is true.
    /// </summary>
    public bool ShowFavoriteFill => IsFavorite && !IsAuto && !string.IsNullOrEmpty(Code);
    public string FavoriteGlyph => ShowFavoriteFill ? "★" : "☆";
    public ProfileItemModel? Profile { get; init; }
    public string AutomationName { get; init; } = string.Empty;
    /// <summary>
    /// The Auto row gets a fixed id, and any other row without a Code gets null.
    /// </summary>
    public string? AutomationId => IsAuto ? "server:auto" : string.IsNullOrEmpty(Code) ? null : $"server:{Code}";
    /// <summary>
    /// Together with ShowSparkle and ShowGlobe, exactly one of flag, sparkle or globe is true for
    /// any row.
    /// </summary>
    public bool ShowFlag => FlagImage != null;

    /// <summary>Brand sparkle in the flag slot (Recommended) when no bundled flag image.</summary>
    public bool ShowSparkle => FlagImage == null && !string.IsNullOrEmpty(FlagEmoji);

    /// <summary>Brand globe in the flag slot (Auto / proxy) when no bundled flag image.</summary>
    public bool ShowGlobe => FlagImage == null && string.IsNullOrEmpty(FlagEmoji);
    public string? AutoSparkle => ShowSparkle ? FlagEmoji : null;
    public bool HasSubLine => !string.IsNullOrEmpty(SubLine);

    public static IReadOnlyList<FennenorLoadSegment> BuildLoadSegments(int loadPercent)
    {
        // Out-of-range input such as -5 or 130 becomes 0 or 100, which lights 0 or 5 segments.
        var p = Math.Clamp(loadPercent, 0, 100);
        // Rounding up means any nonzero load lights at least one segment, for example 45 gives
        // 2.25 and so 3 segments, while 40 gives exactly 2.
        var filled = (int)Math.Ceiling(p / 20.0);
        // Exactly one tier flag is true, and every segment carries it whether filled or not.
        var isGreen = p <= LoadGreenMax;
        var isAmber = !isGreen && p <= LoadAmberMax;
        var isRed = p > LoadAmberMax;
        return Enumerable.Range(0, SegmentCount)
            .Select(i => new FennenorLoadSegment(i < filled, isGreen, isAmber, isRed))
            .ToList();
    }

    public static Avalonia.Media.IBrush BuildLoadRingBrush(int loadPercent)
    {
        var p = Math.Clamp(loadPercent, 0, 100);
        var frac = p / 100.0;
        var tierColor = p <= LoadGreenMax ? RingGreen : p <= LoadAmberMax ? RingAmber : RingRed;
        // The two stops at frac make a hard edge instead of a blend, for example 65 draws amber
        // from 0 to 0.65 and the track colour from there to the end.
        return new ConicGradientBrush
        {
            Center = Avalonia.RelativePoint.Center,
            Angle = 0,
            GradientStops =
            {
                new GradientStop(tierColor, 0),
                new GradientStop(tierColor, frac),
                new GradientStop(RingTrack, frac),
                new GradientStop(RingTrack, 1),
            },
        };
    }

    public static Avalonia.Media.IBrush BuildLoadTierBrush(int loadPercent)
    {
        var p = Math.Clamp(loadPercent, 0, 100);
        var tierColor = p <= LoadGreenMax ? RingGreen : p <= LoadAmberMax ? RingAmber : RingRed;
        // This brush is the tier colour alone, with no fill fraction.
        return new SolidColorBrush(tierColor, 1);
    }

    public static Avalonia.Media.IBrush BuildLoadGrooveBrush(int loadPercent)
    {
        var p = Math.Clamp(loadPercent, 0, 100);
        var frac = p / 100.0;
        var tierColor = p <= LoadGreenMax ? RingGreen : p <= LoadAmberMax ? RingAmber : RingRed;
        // This uses the same hard-edged split as the ring but runs left to right along the
        // vertical midline, so 30 fills the left 30% in green.
        return new LinearGradientBrush
        {
            StartPoint = new(0, 0.5, Avalonia.RelativeUnit.Relative),
            EndPoint = new(1, 0.5, Avalonia.RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(tierColor, 0),
                new GradientStop(tierColor, frac),
                new GradientStop(RingTrack, frac),
                new GradientStop(RingTrack, 1),
            },
        };
    }
}
