namespace v2rayN.Desktop.Views;

/// <summary>Which server row stands for the profile the app runs.</summary>
public static class FennenorSelectionTruth
{
    /// <summary>A row is active when it is bound to a profile and that profile is the active one.</summary>
    public static bool IsRowActive(string? rowIndexId, string? activeIndexId) =>
        !string.IsNullOrEmpty(rowIndexId) && string.Equals(rowIndexId, activeIndexId, StringComparison.Ordinal);
}
