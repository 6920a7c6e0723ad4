/*
 * Renders one effect frame onto an Avalonia drawing context. Frame applies the overall opacity,
 * then Body picks the camera path when the variant has a Cam, otherwise the edit-stage path when
 * it has an Edge. Both paths draw a tinted scrim, solve the pose with FxPose.Apply, fill the
 * shared scene.Hooks and draw CyviroFigure under a placement transform. The camera path draws
 * parts behind, inside and in front of the figure, then ink and the blob. The edit path adds a
 * left vignette, draws the fists on top and ends with primitives placed through HandsOf.
 */
using System;
using Avalonia;
using Avalonia.Media;

namespace v2rayN.Desktop.Views.Cyviro;

/// <summary>
/// 对应 cyviro-fx.jsx 的 CyviroFxFrame(scene, 变体, t, alpha, calm)：暗场、取景、气泡、笔迹与稿纸，
/// 手臂姿势统一经 FxPose.Apply 求解。
/// </summary>
public static class FxDraw
{
    public static void Frame(DrawingContext dc, FxScene scene, FxVariant v, double t, double alpha, bool calm)
    {
        // Near-zero alpha skips all drawing. Below 0.995 the body goes into an opacity scope,
        // otherwise it is drawn directly without that extra layer.
        if (alpha <= 0.003) return;
        var a = FxConst.C01(alpha);
        if (a < 0.995)
        {
            using var _ = SafeScope.Opacity(dc, a);
            Body(dc, scene, v, t, calm);
        }
        else
        {
            Body(dc, scene, v, t, calm);
        }
    }

    private static void Body(DrawingContext dc, FxScene scene, FxVariant v, double t, bool calm)
    {
        // Cam wins over Edge when both are set. A variant with neither draws nothing.
        if (v.Cam is { } cv)
        {
            CamFrameDraw(dc, scene, cv, t, calm);
            return;
        }
        if (v.Edge is { } ed) EdgeFrameDraw(dc, scene, ed, t, calm);
    }

    // ── 暗场 ──

    private static void Scrim(DrawingContext dc, FxScene scene, bool kind, double op)
    {
        // kind picks the tint (TintKind or TintAngry). The gradient runs top to bottom over the
        // whole scene.
        if (op <= 0.003) return;
        dc.DrawRectangle(
            Svg.Linear(0, 0, 0, 1, kind ? FxScene.TintKind : FxScene.TintAngry, FxConst.C01(op)),
            null, new Rect(0, 0, scene.W, scene.H));
    }

    // ── main-cam：按镜头取景 ──

    private static void CamFrameDraw(DrawingContext dc, FxScene scene, CamVariant v, double t, bool calm)
    {
        var (l, fx, art, hk) = (scene.Lay2, scene.Fx, scene.Art, scene.Hooks);
        var tt = calm ? v.Hero : t;                // calm 定格取最高光那一刻
        var frame = v.Frame(tt, l);
        var f = frame.F;
        var acc = Svg.Rgb(v.Kind ? FxConst.AccKind : FxConst.AccAngry, 1);
        Scrim(dc, scene, v.Kind, calm ? 1 : f.Scrim);
        var blob = calm ? Blob.None : v.BlobOf(tt, l);

        var res = FxPose.Apply(frame.Pose);
        var pose = res.Pose;
        var (headX, headY) = (res.Last.HeadX, res.Last.HeadY);

        // Begin runs once per frame, before DrawInk takes path builders from the same pool.
        fx.Pool.Begin();
        // Parts are drawn in three passes for layering: non-grid back parts before the figure,
        // grid parts inside the figure transform, and non-grid front parts after it.
        foreach (var p in frame.Parts)
            if (!p.Grid && p.Back) DrawPart(dc, p, p.X, p.Y, fx);

        if (calm || frame.E.On)
        {
            // 落地时脸部缩放随 blob 形变走；只改 scale 不改平移
            var jx = f.Jx;
            var jy = f.Jy;
            // The squash only applies while the blob is shown in its "land" phase, and never in
            // calm. Example: blob.A 30 over l.A 20 makes jx 1.5 times wider.
            var land = blob.Show && blob.Phase == "land";
            if (!calm)
            {
                if (land) jx *= blob.A / l.A;     // 包住人、被撑扁的那一眼
                if (land) jy *= blob.B / l.B;
            }

            var sc = l.S0 * f.Ez;
            // While landing, the pivot moves by half the blob centre's offset from l.T.Y, in
            // figure units. Example: Cy − T.Y = 10 and S0 = 2 give u = 57.5 + 2.5 = 60.
            var u = 57.5 + (land ? 0.5 * (blob.Cy - l.T.Y) / l.S0 : 0);   // 缩放中心（角色局部 Y）

            // Hooks belong to the scene and are shared with EdgeFrameDraw. Both paths assign the
            // same nine fields every frame, so no value carries over from the other variant.
            hk.Emerge = calm ? Emerge.Full : frame.E;
            hk.TorsoA = calm ? 1 : v.TorsoAlpha(t);
            hk.Puff = frame.Puff;
            hk.PuffWhole = false;
            hk.FistR = frame.FistR;
            hk.FistL = frame.FistL;
            hk.FistStyle = FistStyle.Camera;
            hk.FrontR = frame.ForceR;
            hk.FrontL = frame.ForceL;

            // Math.Max(0.001, …) stops a zero or negative jx or jy from collapsing or flipping the
            // face.
            var mt = Mx.Chain(Mx.T(l.Ax + f.Ex, l.Ay + f.Ey), Mx.R(f.Er), Mx.S(sc),
                Mx.T(-32, -CyviroGeom.FootY), Mx.T(32, u), Mx.S(Math.Max(0.001, jx), Math.Max(0.001, jy)), Mx.T(-32, -57.5));
            using (dc.PushTransform(mt))
            {
                CyviroFigure.Draw(dc, pose, acc, art, fx, hk);
                // Head-anchored grid parts follow the head position from the pose solve plus their
                // Dx/Dy. Other grid parts keep their own X/Y, in the figure's coordinates.
                foreach (var p in frame.Parts)
                    if (p.Grid)
                        DrawPart(dc, p, p.Head ? headX + p.Dx : p.X, p.Head ? headY + p.Dy : p.Y, fx);
            }
        }
        

        foreach (var p in frame.Parts)
            if (!p.Grid && !p.Back) DrawPart(dc, p, p.X, p.Y, fx);

        // Ink and then the blob are drawn after everything else, so the blob ends up topmost.
        if (frame.Ink is { } ink) DrawInk(dc, ink, fx);
        if (blob.Show) DrawBlob(dc, blob, l, acc, fx);
    }

    /// <summary>零件（手势粒子）。大小爱心都带 −32 −50 的偏移，vein/puff/dust 不带。</summary>
    private static void DrawPart(DrawingContext dc, Part p, double x, double y, FxArt fx)
    {
        // Almost invisible or almost zero-size parts are skipped. s is still floored so a tiny
        // positive size never reaches zero.
        if (p.O <= 0.003 || p.S <= 0.0005) return;
        var a = FxConst.C01(p.O);
        var s = Math.Max(0.0001, p.S);
        // The extra (−32, −50) matches the heart pivot used for the ink fill in DrawInk, so heart
        // parts are placed by their centre.
        var mt = p.Kind is "heart" or "heartBig"
            ? Mx.Chain(Mx.T(x, y), Mx.R(p.R), Mx.S(s), Mx.T(-32, -50))
            : Mx.Chain(Mx.T(x, y), Mx.R(p.R), Mx.S(s));
        using var _ = dc.PushTransform(mt);
        switch (p.Kind)
        {
            case "heartBig":
                // 径向渐变 + 描边 + 白色高光
                Dc.Fill(dc, fx.Heart, Svg.Radial(0.42, 0.34, 0.75, CyviroArt.CHeart, a));
                Dc.Stroke(dc, fx.Heart, Svg.Rgb("#FFE3A8", 1), 0.55, 0.8 * a);
                Dc.Stroke(dc, fx.HeartShine, Colors.White, 0.9, 0.7 * a, PenLineCap.Round, PenLineJoin.Miter);
                break;
            case "heart":
                Dc.Fill(dc, fx.Heart, Svg.Radial(0.42, 0.34, 0.75, CyviroArt.CHeart, a));
                Dc.Stroke(dc, fx.HeartShine, Colors.White, 1, 0.6 * a, PenLineCap.Round, PenLineJoin.Miter);
                break;
            case "puff":
                Dc.Fill(dc, fx.Puff, Svg.Rgb("#E6EEEA", 1), a);
                break;
            case "vein":
                Dc.Stroke(dc, fx.Vein, Svg.Rgb("#FF6B6B", 1), 1.05, a, PenLineCap.Round, PenLineJoin.Miter);
                break;
            case "dust":
                Dc.Fill(dc, fx.Dust, Svg.Rgb("#8FA39A", 1), a);
                break;
        }
    }

    // ── 气泡 ──

    private static IImmutableBrush VerticalAbs(Rect box, double y1, double y2, Stop[] stops, double opacity)
    {
        // Turns absolute y values into fractions of the box height. Example: box.Y 100, height 50,
        // y1 110 gives 0.2. The floor avoids dividing by zero for a flat box.
        var h = Math.Max(1e-6, box.Height);
        return Svg.Linear(0, (y1 - box.Y) / h, 0, (y2 - box.Y) / h, stops, opacity);
    }

    private static void DrawBlob(DrawingContext dc, Blob bl, Lay2 l, Color acc, FxArt fx)
    {
        var a = FxConst.C01(bl.Op);
        var path = FxBlob.BlobPath(bl, fx.Blob).ToGeometry();
        var hasNeck = FxBlob.NeckPath(l.Src, bl, bl.Neck, fx.Neck);
        // cyP is the top of the blob ellipse, centre minus its vertical radius.
        var cyP = bl.Cy - bl.B;

        if (hasNeck)
        {
            var ng = fx.Neck.ToGeometry();
            var box = ng.Bounds;
            var ny1 = l.Src.Y;                // 上端 = 出发端
            // The neck gradient always covers at least 4 units below the source. Example: Src.Y 20
            // and cyP 10 give ny2 = max(24, 13) = 24.
            var ny2 = Math.Max(l.Src.Y + 4, cyP + 3);   // 下端 = 顶帽
            Dc.Fill(dc, ng, VerticalAbs(box, ny1, ny2, new[]
            {
                new Stop(0, Colors.Black),
                new Stop(0.55, Svg.Rgb("#0b1c14", 1)),
                new Stop(1, Svg.Rgb("#1f4434", 1)),
            }, a));
            // The box is inflated by 1.2, half the 2.4 stroke width, so the stroke gradient spans
            // the stroke's full extent.
            Dc.Stroke(dc, ng, VerticalAbs(box.Inflate(1.2), ny1, ny2, new[]
            {
                new Stop(0, Svg.WithAlpha(acc, 0)),
                new Stop(0.6, Svg.WithAlpha(acc, 0.25)),
                new Stop(1, Svg.WithAlpha(acc, 0.85)),
            }, a), 2.4);
        }

        // The stroke is drawn before the fill, so the fill covers its inner half and only the
        // outer rim stays visible.
        Dc.Stroke(dc, path, acc, 2.4, 0.85 * a);
        Dc.Fill(dc, path, Svg.Linear(0, 0, 0, 1, CyviroArt.CBody, a));

        // 边缘高光：仅 N < 4 且 A > 5 时绘制
        if (bl.N < 4 && bl.A > 5)
        {
            // Ang goes straight into Math.Cos/Sin, so it is in radians.
            var (cosr, sinr) = (Math.Cos(bl.Ang), Math.Sin(bl.Ang));
            var cpl = fx.Spec; cpl.Reset();
            var first = true;
            // Samples 198° to 238° in 5° steps, 9 points, on an ellipse at 0.66 of the blob radii.
            // In y-down coordinates this is an upper-left arc before it is rotated by Ang around
            // (Cx, Cy).
            for (var dd = 198.0; dd <= 238; dd += 5)
            {
                var th = dd * Math.PI / 180;
                var ex = 0.66 * bl.A * Math.Cos(th);
                var ey = 0.66 * bl.B * Math.Sin(th);
                var px = bl.Cx + (ex * cosr) - (ey * sinr);
                var py = bl.Cy + (ex * sinr) + (ey * cosr);
                if (first) { cpl.MoveTo(px, py); first = false; }
                else cpl.LineTo(px, py);
            }
            Dc.Stroke(dc, cpl.ToGeometry(), Colors.White, 1.6, 0.34 * a, PenLineCap.Round, PenLineJoin.Miter);
        }

        if (bl.RemR > 0.2) Dc.Circle(dc, bl.RemX, bl.RemY, bl.RemR, Colors.Black, a);
    }

    // ── 写入（main-cam：满地笔迹 + 拖入直线 + 路由 + 光标 + 未写部分的虚线引导）──

    private static void DrawInk(DrawingContext dc, Ink ink, FxArt fx)
    {
        if (ink.O <= 0.003) return;
        var a = FxConst.C01(ink.O);
        var h = ink.H;
        var zoom = ink.Zoom;

        // 引导与光标（在心与笔迹之下）
        var cord = ink.Cord;
        if (cord is { O: > 0.003 })
        {
            var c = fx.Cord; c.Reset();
            var any = false;
            if (cord.CamSeg is { } seg)
            { c.MoveTo(seg[0][0], seg[0][1]); c.LineTo(seg[1][0], seg[1][1]); any = true; }
            // The route up to F is added to the same builder as the camera segment, so both are
            // stroked as one geometry.
            if (cord.F >= 0)
                any |= FxInk.RouteLinePath(cord.Route, 0, cord.F, h, c) || any;
            if (any)
            {
                var op = FxConst.C01(cord.O) * a;
                var g = c.ToGeometry();
                // Three strokes from widest to narrowest (6, 3.6, 1) build a dark outline, a body
                // and a faint light core.
                Dc.Stroke(dc, g, Svg.Rgb("#06100b", 1), 6, op, PenLineCap.Round);
                Dc.Stroke(dc, g, Svg.Rgb("#5f7d70", 1), 3.6, op, PenLineCap.Round);
                Dc.Stroke(dc, g, Svg.Rgb("#cfe9dd", 1), 1, 0.35 * op, PenLineCap.Round);
            }
            if (cord.Cur > 0)
            {
                // The whole route is rebuilt into its own builder. Multiplying Route.Len by h.W
                // gives lenPx, and Cur times 1.2 lenPx moves the 9-on/17-off dash along it.
                FxInk.RouteLinePath(cord.Route, 0, cord.Route.N - 1, h, fx.CordCur, false);
                var lenPx = cord.Route.Len * h.W;
                Dc.Stroke(dc, fx.CordCur.ToGeometry(), Svg.Rgb("#00FFA3", 1), 3,
                    0.9 * cord.CurO * cord.O * a, PenLineCap.Round,
                    PenLineJoin.Miter, [9, 17], Svg.DashPhase(9, 17, cord.Cur * lenPx * 1.2));
            }
        }

        // 笔迹：统一平移 ink.Dx / ink.Dy，并绕心位缩放
        using (dc.PushTransform(Mx.Chain(Mx.T(h.X + ink.Dx, h.Y + ink.Dy), Mx.S(zoom), Mx.T(-h.X, -h.Y))))
        {
            // 爱心填充
            var fi = ink.Fill;
            if (fi is { O: > 0.003, Level: > 0.002 })
            {
                // unit maps heart-path units onto the ink heart width h.W.
                var unit = h.W / FxConst.HeartW;
                var scale = Math.Max(0.001, fi.S);
                var op = FxConst.C01(fi.O) * a;
                var mt2 = Mx.Chain(Mx.T(h.X, h.Y), Mx.R(h.Rot), Mx.S(unit * scale), Mx.T(-32, -50));
                using (dc.PushTransform(mt2))
                {
                    using (SafeScope.Clip(dc, fx.Heart))
                    {
                        // The rectangle is offset by (1 − C01(Level)) × 13.2 and clipped to the
                        // heart: 13.2 at Level 0, none at Level 1, 6.6 at Level 0.5. Slosh turns
                        // it about (32, 50).
                        using (dc.PushTransform(Mx.Chain(Mx.R(fi.Slosh, 32, 50),
                            Mx.T(0, (1 - FxConst.C01(fi.Level)) * 13.2))))
                        {
                            dc.DrawRectangle(
                                Svg.Radial(0.42, 0.34, 0.75, CyviroArt.CHeart, op), null,
                                new Rect(18, 43.6, 28, 16));
                        }
                    }
                    // The shine argument is 0 at Level 0.6 and 1 at Level 1, so the highlight only
                    // appears near full.
                    Dc.Stroke(dc, fx.HeartShine, Colors.White, 0.5,
                        0.6 * FxConst.Ss((fi.Level - 0.6) / 0.4) * op, PenLineCap.Round, PenLineJoin.Miter);
                }
            }

            // A null Routes list is treated as empty.
            foreach (var r in ink.Routes ?? Array.Empty<InkRoute>())
            {
                // Each InkCam layer draws a ribbon up to FLine, width Wmul × K, with its own
                // builder from the pool.
                foreach (var lay in FxInk.InkCam)
                {
                    var pp = fx.Pool.Take();
                    if (FxInk.RibbonPath(r.Route, 0, Math.Max(0, r.FLine), h, r.Wmul * lay.K, pp))
                        Dc.Fill(dc, pp.ToGeometry(), lay.Color, FxConst.C01(lay.O * ink.LineO) * a);
                }

                if (ink.Hot > 0.01)
                {
                    // The hot segment starts InkHotLen × (N − 1) points before FLine, floored at
                    // 0. Example: N 11, InkHotLen 0.2, FLine 5 give a start of 3, drawn up to
                    // FPen.
                    var of = Math.Max(0, r.FLine - FxInk.InkHotLen * (r.Route.N - 1));
                    var pp = fx.Pool.Take();
                    if (FxInk.RibbonPath(r.Route, of, r.FPen, h, r.Wmul * FxInk.InkHot.K, pp))
                        Dc.Fill(dc, pp.ToGeometry(), FxInk.InkHot.Color, FxInk.InkHot.O * FxConst.C01(ink.Hot) * a);
                }
            }
        }

        // 放射线（K 0→1 一次出相）
        var rays = ink.Rays;
        // Rays are only drawn while K is strictly between 0 and 1.
        if (rays is { K: > 0 and < 1 })
        {
            var inR = rays.S * (0.6 + 1.1 * FxConst.Ss(rays.K));
            var outR = rays.S * (0.6 + 1.9 * FxConst.Ss(rays.K));
            var rc = fx.Rays; rc.Reset();
            // All four angles are negative, so in y-down coordinates the rays fan over the upper
            // side of (X, Y).
            foreach (var dd in new[] { -60.0, -120.0, -25.0, -155.0 })
            {
                var th = dd * Math.PI / 180;
                var (cs, sn) = (Math.Cos(th), Math.Sin(th));
                rc.MoveTo(rays.X + (cs * inR), rays.Y + (sn * inR));
                rc.LineTo(rays.X + (cs * outR), rays.Y + (sn * outR));
            }
            // The opacity argument is 0 at K 0.4 and reaches 1 at K 1, so the rays fade out during
            // the second part of their run.
            Dc.Stroke(dc, rc.ToGeometry(), Svg.Rgb("#FFE3A8", 1), 2.6, (1 - FxConst.Ss((rays.K - 0.4) / 0.6)) * a, PenLineCap.Round, PenLineJoin.Miter);
        }
    }

    // ── 编辑台：角色 + 拳头置顶 + 稿纸原语 ──

    private static void EdgeFrameDraw(DrawingContext dc, FxScene scene, EdgeVariant v, double t, bool calm)
    {
        var (l, fx, art, hk) = (scene.Lay3, scene.Fx, scene.Art, scene.Hooks);
        var frame = v.Frame(calm ? v.Hero : t, l);
        var scrim = calm ? 1 : frame.Scrim;
        var acc = Svg.Rgb(v.Kind ? FxConst.AccKind : FxConst.AccAngry, 1);
        Scrim(dc, scene, v.Kind, scrim);
        // 左侧 42% 暗角渐变（0.8 × 暗场 α）
        var ga = 0.8 * FxConst.C01(scrim);
        if (ga > 0.003)
        {
            // The stops go from black at 0.55 alpha to transparent, left to right.
            var lst = new[] { new Stop(0, Color.FromArgb(Svg.A(0.55), 0, 0, 0)), new Stop(1, Color.FromArgb(0, 0, 0, 0)) };
            dc.DrawRectangle(
                Svg.Linear(0, 0, 1, 0, lst, ga), null, new Rect(0, 0, 0.42 * scene.W, scene.H));
        }

        var res = FxPose.Apply(frame.Pose);
        var pose = res.Pose;
        var place = frame.T;

        // The edit stage always shows the full figure with a whole-body puff and no front-arm
        // flags.
        hk.Emerge = Emerge.Full;
        hk.TorsoA = 1;
        hk.Puff = frame.Puff;
        hk.PuffWhole = true;
        hk.FistR = frame.FistR;
        hk.FistL = frame.FistL;
        hk.FistStyle = FistStyle.Edge;
        hk.FrontR = false;
        hk.FrontL = false;

        fx.Pool.Begin();
        // Uses the same place fields and the same (32, FootY) pivot as EdgeT.G2sX/G2sY, which
        // HandsOf uses to map points onto the stage.
        var mt = Mx.Chain(Mx.T(place.X, place.Y), Mx.R(place.Er), Mx.S(place.S), Mx.T(-32, -CyviroGeom.FootY));
        using (dc.PushTransform(mt))
        {
            CyviroFigure.Draw(dc, pose, acc, art, fx, hk);
            // The fists are drawn after the figure, in the same transform, so they sit above it.
            CyviroFigure.DrawFistsOnTop(dc, pose, fx, hk);
        }

        // 稿纸原语，按 DrawPrims 给出的顺序绘制
        var hands = HandsOf(place, pose, res.Last);
        foreach (var p in frame.DrawPrims(hands, fx.Pool))
            DrawPrim(dc, p);
    }

    /// <summary>姿势坐标→舞台坐标：双手指尖、手位与头部偏移点。</summary>
    public static Hands HandsOf(EdgeT place, Pose pose, CyviroPoser.Last last) =>
        new(place.G2sX(pose.ArmR.TipX, pose.ArmR.TipY), place.G2sY(pose.ArmR.TipX, pose.ArmR.TipY),
            place.G2sX(pose.ArmR.Hx, pose.ArmR.Hy), place.G2sY(pose.ArmR.Hx, pose.ArmR.Hy),
            place.G2sX(pose.ArmL.TipX, pose.ArmL.TipY), place.G2sY(pose.ArmL.TipX, pose.ArmL.TipY),
            place.G2sX(pose.ArmL.Hx, pose.ArmL.Hy), place.G2sY(pose.ArmL.Hx, pose.ArmL.Hy),
            place.G2sX(last.HeadX + 11.5, last.HeadY - 10.5), place.G2sY(last.HeadX + 11.5, last.HeadY - 10.5));

    /// <summary>一条舞台原语：仿射变换 → 可选剪裁 → 填充 + 描边。</summary>
    private static void DrawPrim(DrawingContext dc, Prim p)
    {
        // FillHeart takes precedence over Fill. With Cap set, caps and joins are round. With only
        // Join set, caps are flat and joins round.
        if (p.Op <= 0.003) return;
        var a = FxConst.C01(p.Op);
        var g = p.Path.ToGeometry();

        void Paint()
        {
            if (p.FillHeart) Dc.Fill(dc, g, Svg.Radial(0.42, 0.34, 0.75, CyviroArt.CHeart, a));
            else if (p.Fill is { } f) Dc.Fill(dc, g, f, a);
            if (p.Stroke is { } st)
                Dc.Stroke(dc, g, st, p.Sw, a,
                    p.Cap ? PenLineCap.Round : PenLineCap.Flat,
                    (p.Cap || p.Join) ? PenLineJoin.Round : PenLineJoin.Miter, p.Dash);
        }

        void Clipped()
        {
            // The clip is pushed inside any prim transform, so the clip rectangle is in the prim's
            // local coordinates.
            if (p.Clip is { } clip)
            {
                using var _ = SafeScope.Clip(dc, new RectangleGeometry(clip));
                Paint();
            }
            else
            {
                Paint();
            }
        }

        var tf = p.Tf;
        if (tf is null) { Clipped(); return; }
        // Cx/Cy appear with opposite signs around Rot and S, so they act as the pivot. Tx/Ty are
        // applied outermost.
        var mt = Mx.Chain(Mx.T(tf.Tx, tf.Ty), Mx.T(tf.Cx, tf.Cy), Mx.R(tf.Rot), Mx.S(tf.S), Mx.T(-tf.Cx, -tf.Cy));
        using var _1 = dc.PushTransform(mt);
        Clipped();
    }
}
