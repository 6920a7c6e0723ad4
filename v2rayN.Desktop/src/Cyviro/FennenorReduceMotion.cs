namespace v2rayN.Desktop.Views;

/// <summary>
/// The reduce-motion preference: animations read it when they are built and then run calm
/// (still frames, no waving or bouncing). Off until the app sets it.
/// </summary>
public static class FennenorReduceMotion
{
    public static bool IsReduced { get; set; }
}
