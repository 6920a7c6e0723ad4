/*
 * Immutable per-frame records whose positional properties carry computed values; sealed records
 * compare by value, and nothing here computes or validates them.
 */
namespace v2rayN.Desktop.Views.Cyviro;

// 共享物理世界的数据模型。
public sealed record WorldFrame(
    IReadOnlyList<SceneOut> Scenes,
    double T, bool Calm, double Fog,
    string ArriveId, double ArriveK,
    double[] HomeLife,
    IReadOnlyDictionary<string, double> FlagIn,
    IReadOnlyDictionary<string, double> Land,
    IReadOnlyDictionary<string, double> Rise,
    IReadOnlyDictionary<string, double> Spark,
    IReadOnlyDictionary<string, double> Lit,
    string Dest);

/// <summary>
/// The length of each array in Dots is not fixed or checked here.
/// </summary>
public sealed record DustFrame(
    double SunCx, double SunCy, double SunRx, double SunRy, double SunA,
    IReadOnlyList<double[]> Dots);

// 微缩舞台的每帧状态
public sealed record PlugOut(
    double X, double Y, int View, double Sx, double K, double Morph);

/// <summary>
/// No ordering or range among these seven doubles is enforced.
/// </summary>
public sealed record CordOut(
    double Hx, double Hy, double Gy,
    double X1, double Xg, double Ex, double Ey);
