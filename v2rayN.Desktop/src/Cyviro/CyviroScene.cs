namespace v2rayN.Desktop.Views.Cyviro;

/// <summary>
/// FPen, FLine and Wmul are carried per route and not used in this file.
/// </summary>
public sealed record InkRoute(Route Route, double FPen, double FLine, double Wmul);

/// <summary>Ink fill state for a render time.</summary>
public sealed record InkFill(double Level, double Slosh, double S, double O);
