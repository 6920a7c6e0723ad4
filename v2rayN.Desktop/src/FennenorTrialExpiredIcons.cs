using Avalonia.Media;

namespace v2rayN.Desktop.Views;

/// <summary>Filled 24×24 icons of the trial-expired modal: close cross, lightning bolt, globe.</summary>
public static class FennenorTrialExpiredIcons
{
    public static readonly Geometry Close = StreamGeometry.Parse(
        "M6.4,5 L12,10.6 L17.6,5 L19,6.4 L13.4,12 L19,17.6 L17.6,19 L12,13.4 L6.4,19 L5,17.6 L10.6,12 L5,6.4 Z");

    public static readonly Geometry FlashOn = StreamGeometry.Parse(
        "M7,2 L17,2 L13.5,9.5 L18,9.5 L9.5,22 L10.5,13 L7,13 Z");

    /// <summary>
    /// F0 selects even-odd fill, so the inner circle cuts a hole and leaves a ring. Each circle is
    /// one arc ending 0.01 from its start, because an arc with equal endpoints draws nothing.
    /// </summary>
    public static readonly Geometry Public = StreamGeometry.Parse(
        "F0 M12,2 A10,10 0 1 1 11.99,2 Z M12,4 A8,8 0 1 0 12.01,4 Z " +
        "M4.2,11.2 L19.8,11.2 L19.8,12.8 L4.2,12.8 Z " +
        "M11.2,4.1 L12.8,4.1 L12.8,19.9 L11.2,19.9 Z");
}
