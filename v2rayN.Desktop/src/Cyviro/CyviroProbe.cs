using System.Collections.Generic;
using v2rayN.Desktop.Views.Cyviro;

namespace v2rayN.Desktop.Views.Cyviro;

/// <summary>
/// 一次取样。
/// </summary>
public sealed record CyviroProbe(
    double T, string App, CyviroEngine.BubOut Bub,
    string PlugPh, string PlugId, string PlugType, double PlugCur,
    double PlugX, double PlugY,
    IReadOnlyList<double[]> Feet, double CyviroX, double CyviroY,
    CyviroEngine.Pt HandR, CyviroEngine.Pt HandL, EyePose LidsL, EyePose LidsR,
    double BlinkUp, double BlinkLow, string BlinkKind,
    string SymId, bool SymLeaving, double SymK, double SymA,
    double HfA, double HOpen, double HeartA, double Beat, double Ring, double Stand,
    double Gx, double Gy, double HeadX);
