/*
 * Holds drawing data as immutable records: a path primitive with paint, dash, transform and clip
 * settings, an ink layer, and a polyline that measures its own arc length.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;

namespace v2rayN.Desktop.Views.Cyviro;

/// <summary>
/// 渲染图元：路径及其填充、描边、透明度、变换与裁剪属性。
/// Clip 为可空的裁剪矩形。
/// </summary>
public sealed record Prim(PathRec Path, Color? Fill = null, bool FillHeart = false, Color? Stroke = null,
    double Sw = 0, double Op = 1, bool Cap = false, bool Join = false, double[]? Dash = null,
    Tf? Tf = null, Rect? Clip = null);

/// <summary>墨线层：K、O 两个系数与颜色。</summary>
public sealed record InkLayer(double K, double O, Color Color);

/// <summary>
/// 折线：Pts=顶点序列；Cum=各顶点累积弧长（cum[0]=0）。
/// </summary>
public sealed record Poly(List<double[]> Pts) {
    public readonly double[] Cum = CumOf(Pts);
    /// <summary>
    /// An empty point list gives a zero-length array, so this returns 0 instead of indexing past
    /// the end.
    /// </summary>
    public double Len => Cum.Length == 0 ? 0 : Cum[^1];

    private static double[] CumOf(List<double[]> pts) {
        var cum = new double[pts.Count];
        // Each entry adds the straight segment length to the previous total, so (0,0),(3,4),(3,10)
        // gives 0, 5, 11.
        for (var i = 1; i < pts.Count; i++)
            cum[i] = cum[i - 1] + CyviroGeom.Hypot(pts[i][0] - pts[i - 1][0], pts[i][1] - pts[i - 1][1]);
        return cum;
    }
}
