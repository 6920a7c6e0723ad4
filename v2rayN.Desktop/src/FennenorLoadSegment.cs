namespace v2rayN.Desktop.Views;

/// <summary>One of the five segments of a server's load meter: lit or not, and the load tier it shows.</summary>
public sealed record FennenorLoadSegment(bool IsFilled, bool IsGreen, bool IsAmber, bool IsRed);
