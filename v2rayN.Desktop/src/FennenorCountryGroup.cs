using Avalonia.Media;

namespace v2rayN.Desktop.Views;

/// <summary>
/// A block of the server list: a country's rows under a header that folds them, or the Auto row
/// alone without a header.
/// </summary>
public sealed class FennenorCountryGroup
{
    /// <summary>The flag key (NL, DE, ...); null for the Auto block and for servers of other countries.</summary>
    public string? CountryKey { get; init; }
    public string GroupName { get; init; } = string.Empty;
    public IReadOnlyList<FennenorServerRow> Rows { get; init; } = [];
    public IImage? FlagImageSource { get; init; }
    public bool HasHeader { get; init; } = true;
    public bool IsExpanded { get; init; } = true;
    public bool HasFlag => FlagImageSource != null;
    public bool HasNoFlag => FlagImageSource == null;
    public string ServerCountText => Rows.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
