/*
 * Draws an animated figure from a Pose snapshot into an Avalonia DrawingContext, painting back to
 * front: legs, arms that are behind, neck, torso with its heart and gear window, arms that are in
 * front, then the head and eyes. Draw is the entry point. FxHooks supplies the per-frame effects:
 * emerge scales that grow parts from pivot points, fist overlays, torso opacity, cheek puff and a
 * flag drawer. Every transform, clip and opacity change sits in a using scope, so state is
 * restored when each helper returns. DrawTorso measures FxArt.BodyLen the first time it needs it
 * and stores it there for later calls.
 */
using System;
using Avalonia;
using Avalonia.Media;

namespace v2rayN.Desktop.Views.Cyviro;

// Idle-figure drawing.
public static class CyviroFigure {
    public static void Draw(DrawingContext dc, Pose p, Color acc, CyviroArt art, FxArt fx, FxHooks h) {
        Emerge em = h.Emerge;
        double ty = p.Ty;
        double ccy = CyviroGeom.CollarY + ty;
        // An arm counts as front if either the pose or the hooks say so. Each arm is then drawn
        // exactly once, either before the torso (behind it) or after it (over it).
        bool frontR = p.ArmR.Front || h.FrontR;
        bool frontL = p.ArmL.Front || h.FrontL;
        // Neck and head share this matrix, so they grow together about the collar point (32, ccy +
        // 1), which moves with ty. Math.Max keeps each scale factor at .001 or more, so an
        // un-emerged part shrinks nearly to a point without a zero scale.
        Matrix headXf = Mx.Chain(Mx.T(32, ccy + 1), Mx.S(Math.Max(.001, em.HeadX), Math.Max(.001, em.HeadY)), Mx.T(-32, -ccy - 1));

        // The legs scale about (32, 68 + ty). Width never drops below .6 while height can
        // collapse. For example, Legs = .5 gives an x scale of .8 and a y scale of .5.
        using (dc.PushTransform(Mx.Chain(Mx.T(32, 68 + ty), Mx.S(Math.Max(.001, .6 + .4 * em.Legs), Math.Max(.001, em.Legs)), Mx.T(-32, -68 - ty)))) {
            DrawLegs(dc, p, acc, art);
        }
        if (!frontR) {
            // With FistsOnTop, no fist is passed here, so DrawArm skips the camera fist and keeps
            // the fingers full size. DrawFistsOnTop draws the fists later in that case.
            DrawArm(dc, p.ArmR, 1, em.ArmR, ty, acc, art, fx, h.FistsOnTop ? null : h.FistR, h);
        }

        if (!frontL) {
            DrawArm(dc, p.ArmL, -1, em.ArmL, ty, acc, art, fx, h.FistsOnTop ? null : h.FistL, h);
        }

        using (dc.PushTransform(headXf)) {
            DrawNeck(dc, p, acc, art);
        }
        // Near-full torso opacity skips the extra opacity layer. Lower values are clamped to 0..1
        // before they are pushed.
        if (h.TorsoA < .995) {
            using (SafeScope.Opacity(dc, CyviroMath.Clamp01(h.TorsoA))) {
                DrawTorso(dc, p, acc, art, fx, em.Stroke, h);
            }
        } else {
            DrawTorso(dc, p, acc, art, fx, em.Stroke, h);
        }

        if (frontR) {
            DrawArm(dc, p.ArmR, 1, em.ArmR, ty, acc, art, fx, h.FistsOnTop ? null : h.FistR, h);
        }

        if (frontL) {
            DrawArm(dc, p.ArmL, -1, em.ArmL, ty, acc, art, fx, h.FistsOnTop ? null : h.FistL, h);
        }

        using (dc.PushTransform(headXf)) {
            DrawHead(dc, p, acc, art);
        }
    }

    // selection pass: fists above head/band geometry
    public static void DrawFistsOnTop(DrawingContext dc, Pose p, FxArt fx, FxHooks h) {
        FxFist fr = h.FistR;
        // The property pattern matches only a non-null fist whose K is above .003.
        if (fr is { K: > .003 }) {
            // This uses the same hand frame as in DrawArm (hand point, then arm angle), but
            // without the arm's emerge scale.
            using (dc.PushTransform(Mx.Chain(Mx.T(p.ArmR.Hx, p.ArmR.Hy), Mx.R(p.ArmR.Ang)))) {
                DrawFistEdge(dc, fr, fx, h.Angry);
            }
        }

        FxFist fl = h.FistL;
        if (fl is { K: > .003 }) {
            using (dc.PushTransform(Mx.Chain(Mx.T(p.ArmL.Hx, p.ArmL.Hy), Mx.R(p.ArmL.Ang)))) {
                DrawFistEdge(dc, fl, fx, h.Angry);
            }
        }
    }

    static void DrawLegs(DrawingContext dc, Pose p, Color acc, CyviroArt art) {
        // Leg 0 gets its foot mirrored on x (mir = -1). Every later leg keeps it unmirrored.
        for (int s = 0; s < p.Legs.Count; s++) {
            LegPose l = p.Legs[s];
            PathRec st = new();
            st.MoveTo(l.HipX, l.HipY);
            // The knee is the quadratic control point, so the stroke bends toward it but does not
            // pass through it.
            st.QuadTo(l.KneeX, l.KneeY, l.FootX, l.FootY);
            Dc.Stroke(dc, st.ToGeometry(), CyviroArt.LegC, 4.2, 1, PenLineCap.Round, PenLineJoin.Miter);
            double mir = s == 0 ? -1 : 1;
            // The foot frame sits at the tarsus point, with rotation Rot and scales Bulge and FSq.
            // The mirror is pushed only around the foot art, so the sole line below is left
            // unmirrored.
            using (dc.PushTransform(Mx.Chain(Mx.T(l.TarX, l.TarY), Mx.R(l.Rot), Mx.S(l.Bulge, l.FSq)))) {
                using (dc.PushTransform(Mx.S(mir, 1))) {
                    Dc.Fill(dc, art.Foot, Svg.Linear(0, 0, 0, 1, CyviroArt.CBody, 1));
                    Dc.Stroke(dc, art.Foot, acc, 1.1, 1, PenLineCap.Flat, PenLineJoin.Round);
                }

                Dc.Line(dc, -6.2, -.8, 6.2, -.8, Colors.Black, 1, .35);
            }
        }
    }

    static void DrawArm(DrawingContext dc, ArmPose a, double sg, double k, double ty, Color acc,
        CyviroArt art, FxArt fx, FxFist fist, FxHooks h) {
        // xM works out to 32 + 12.1·sg: 44.1 for the right arm and 19.9 for the left. Together
        // with cyM = 52 + ty it is the shoulder pivot the whole arm scales about by k.
        double xM = 32 + sg * (45.6 - 32) - sg * 1.5, cyM = 52 + ty;
        using (dc.PushTransform(Mx.Chain(Mx.T(xM, cyM), Mx.S(Math.Max(.001, k)), Mx.T(-xM, -cyM)))) {
            // The thick sleeve covers shoulder to elbow. The thinner accent polyline, shoulder to
            // elbow to hand, is drawn on top of it.
            Dc.Line(dc, a.Sx, a.Sy, a.Ex, a.Ey, CyviroArt.Sleeve, 3.8, 1, PenLineCap.Round);
            PathRec fore = new();
            fore.MoveTo(a.Sx, a.Sy);
            fore.LineTo(a.Ex, a.Ey);
            fore.LineTo(a.Hx, a.Hy);
            Dc.Stroke(dc, fore.ToGeometry(), acc, 1.9, 1, PenLineCap.Round, PenLineJoin.Round);
            Dc.Circle(dc, a.Ex, a.Ey, 1.3, CyviroArt.Hand);
            Dc.CircleStroke(dc, a.Ex, a.Ey, 1.3, acc, .5);

            // kf comes from the fist actually passed in, so it is 0 when the fist is null and the
            // fingers stay full size.
            double kf = CyviroMath.Clamp01(fist?.K ?? 0);
            // In Edge style the open hand fades out as that side's fist closes, even when the fist
            // itself is drawn in the top pass. For example, K = .4 gives handA = .6.
            double handA = h.FistStyle == FistStyle.Edge ? 1 - CyviroMath.Clamp01(h.FistOf(sg)?.K ?? 0) : 1;
            using (dc.PushTransform(Mx.Chain(Mx.T(a.Hx, a.Hy), Mx.R(a.Ang)))) {
                Dc.Circle(dc, 0, 0, 1.9, CyviroArt.Hand, handA);
                Dc.CircleStroke(dc, 0, 0, 1.9, acc, .6, handA);
                // Fingers shrink as the fist forms. For example, kf = .75 gives a finger scale of
                // .25.
                double fs = Math.Max(.001, 1 - kf);
                using (dc.PushTransform(Mx.Chain(Mx.R(a.F1), Mx.S(fs)))) { Dc.Stroke(dc, art.Finger1, acc, 1.8, handA, PenLineCap.Round, PenLineJoin.Miter); }

                using (dc.PushTransform(Mx.Chain(Mx.R(a.F2), Mx.S(fs)))) { Dc.Stroke(dc, art.Finger2, acc, 1.8, handA, PenLineCap.Round, PenLineJoin.Miter); }

                // The camera fist is drawn only for a passed fist with K of at least .01 in Camera
                // style, inside the hand's rotated frame.
                if (fist is not null && fist.K >= .01 && h.FistStyle == FistStyle.Camera) {
                    DrawFistCamera(dc, fist, sg, fx, h.Angry);
                }
            }
        }
    }

    static void DrawFistCamera(DrawingContext dc, FxFist f, double sg, FxArt fx, Color angry) {
        // Alpha a reaches full at K = 1/3. Size g grows with K and with Pump. For example, K = .5
        // and Pump = .2 give .5 · 1.5 · 1.2 = .9. The frame is turned 90° and its x is mirrored by
        // sg.
        double a = CyviroMath.Clamp01(f.K * 3), g = Math.Max(.001, f.K) * 1.5 * (1 + f.Pump);
        using (dc.PushTransform(Mx.Chain(Mx.R(90), Mx.S(sg * g, g)))) {
            double fin = CyviroMath.Clamp01(f.Fin);
            // The finger stretches from the pivot (0, -4.3). Fin scales its length and narrows its
            // width to .75 when Fin is 0. Math.Max keeps the length scale above zero.
            using (dc.PushTransform(Mx.Chain(Mx.T(0, -4.3), Mx.S(1 - .25 * (1 - fin), Math.Max(.001, fin)), Mx.T(0, 4.3)))) {
                Dc.Fill(dc, fx.Finger, CyviroArt.Hand, a);
                Dc.Stroke(dc, fx.Finger, angry, .6, a, PenLineCap.Flat, PenLineJoin.Round);
                Dc.Stroke(dc, fx.Nail, Colors.White, .45, .4 * a, PenLineCap.Round, PenLineJoin.Miter);
                Dc.Stroke(dc, fx.FingerJoint, Svg.Rgb("#0b120e"), .35, a, PenLineCap.Round, PenLineJoin.Miter);
            }

            // The fist body is drawn after the finger, so it covers the finger's base.
            Dc.Fill(dc, fx.Fist, CyviroArt.Hand, a);
            Dc.Stroke(dc, fx.Fist, angry, .6, a, PenLineCap.Flat, PenLineJoin.Round);
            Dc.Stroke(dc, fx.FistLines, Svg.Rgb("#0b120e"), .4, a, PenLineCap.Round, PenLineJoin.Miter);
            Dc.Stroke(dc, fx.Thumb, angry, .5, .75 * a, PenLineCap.Round);
            Dc.Stroke(dc, fx.FistHi, Colors.White, .4, .35 * a, PenLineCap.Round);
        }
    }

    static void DrawFistEdge(DrawingContext dc, FxFist f, FxArt fx, Color angry) {
        // hg (equal to the clamped K) is the opacity for every piece of the edge fist. scale runs
        // from 1.08·Sc at K = 0 to 1.8·Sc at K = 1.
        double k = CyviroMath.Clamp01(f.K), fin = CyviroMath.Clamp01(f.Fin), hg = k;
        double scale = 1.8 * f.Sc * (.6 + .4 * k);
        using (dc.PushTransform(Mx.S(scale))) {
            const double y = 1.12;
            // As Fin goes from 0 to 1, the finger tip x0 moves from 2.4 to 9.4 and the crease from
            // 2.4 to 6.3. The outline is a bar between y = ±1.12 with an arc of radius y at its
            // tip.
            double x0 = 2.4 + 7 * fin, creaseX = 2.4 + 3.9 * fin;
            PathRec edge = new();
            edge.MoveTo(1.3, -y);
            edge.LineTo(x0, -y);
            edge.ArcCwTo(x0, y, y);
            edge.LineTo(1.3, y);
            edge.Close();
            Geometry g = edge.ToGeometry();
            Dc.Fill(dc, g, CyviroArt.Hand, hg);
            Dc.Stroke(dc, g, angry, .6, hg, PenLineCap.Flat, PenLineJoin.Round);
            // The crease only appears once Fin passes .3. The highlight line below appears a
            // little earlier, past .25.
            if (fin > .3) {
                PathRec b = new();
                b.MoveTo(creaseX, -1.05);
                b.QuadTo(creaseX + .28, 0, creaseX, 1.05);
                Dc.Stroke(dc, b.ToGeometry(), Svg.Rgb("#0b120e"), .38, hg, PenLineCap.Round, PenLineJoin.Miter);
            }

            if (fin > .25) {
                PathRec pl = new();
                pl.MoveTo(3.6, -.42);
                pl.LineTo(x0 - .7, -.42);
                Dc.Stroke(dc, pl.ToGeometry(), Colors.White, .34, .28 * hg, PenLineCap.Round, PenLineJoin.Miter);
            }

            // The knuckle block spans x from -1.9 to 3.2 and is drawn after the finger bar, which
            // starts at x = 1.3, so the block hides the bar's root.
            Dc.RoundRect(dc, -1.9, -2.9, 5.1, 5.8, 1.8, CyviroArt.Hand, hg);
            Dc.RoundRectStroke(dc, -1.9, -2.9, 5.1, 5.8, 1.8, angry, .6, hg);
            Dc.Stroke(dc, fx.EdgeLines, Svg.Rgb("#0b120e"), .42, .9 * hg, PenLineCap.Round, PenLineJoin.Miter);
            // The two knuckles mirror each other about y = 0 at x = 3.
            foreach (double knuckleY in new[] { -1.95, 1.95 }) {
                Dc.Circle(dc, 3, knuckleY, 1.05, CyviroArt.Joint, hg);
                Dc.CircleStroke(dc, 3, knuckleY, 1.05, angry, .5, hg);
            }

            Dc.Stroke(dc, fx.EdgeHi, Colors.White, .4, .18 * hg, PenLineCap.Round, PenLineJoin.Miter);
        }
    }

    static void DrawNeck(DrawingContext dc, Pose p, Color acc, CyviroArt art) {
        PathRec st = new();
        // The neck runs as a polyline from the collar (Cx0, Cy0) through the joint to the head
        // knob. It is stroked twice: a thick base, then a thin overlay.
        st.MoveTo(p.Cx0, p.Cy0);
        st.LineTo(p.JointX, p.JointY);
        st.LineTo(p.HeadX, p.KnobY);
        Geometry neck = st.ToGeometry();
        Dc.Stroke(dc, neck, CyviroArt.NeckC, 2.4, 1, PenLineCap.Round);
        Dc.Stroke(dc, neck, Svg.Rgb("#9fb3a8", .45), .6, 1, PenLineCap.Round);
        Dc.Circle(dc, p.JointX, p.JointY, 1.7, CyviroArt.Joint);
        Dc.CircleStroke(dc, p.JointX, p.JointY, 1.7, acc, .6);
        PathRec q = new();
        // Each stalk uses its first four values as one segment, x1, y1 to x2, y2. All segments
        // share one path and one stroke, and an empty Stalks list yields an empty path.
        foreach (double[] sk in p.Stalks) {
            q.MoveTo(sk[0], sk[1]);
            q.LineTo(sk[2], sk[3]);
        }

        Dc.Stroke(dc, q.ToGeometry(), CyviroArt.NeckC, 1.8, 1, PenLineCap.Round);
        Dc.Circle(dc, p.HeadX, p.KnobY, 2.0, CyviroArt.Joint);
        Dc.CircleStroke(dc, p.HeadX, p.KnobY, 2.0, Svg.Rgb("#0b120e"), .4);
    }


    static void DrawTorso(DrawingContext dc, Pose p, Color acc, CyviroArt art, FxArt fx, double strokeK, FxHooks h) {
        // The torso is offset by (Sh, Ty) and is scaled by Sxb and Sy and rotated by Rot about
        // (32, 70). Everything down to the heart shares this frame.
        using (dc.PushTransform(Mx.Chain(Mx.T(p.Sh, p.Ty), Mx.T(32, 70), Mx.S(p.Sxb, p.Sy), Mx.R(p.Rot), Mx.T(-32, -70)))) {
            // The back layer is the same body shape shifted by (2, -1.6) and filled first, so it
            // shows only where it sticks out past the body.
            using (dc.PushTransform(Mx.T(2, -1.6))) { Dc.Fill(dc, art.Body, Svg.Linear(0, 0, 0, 1, CyviroArt.CBack, 1)); }

            Dc.Fill(dc, art.Body, Svg.Linear(0, 0, 0, 1, CyviroArt.CBody, 1));

            // perimeter: when settled the whole outline is stroked; during formation only the produced part of it.
            if (strokeK >= .999) {
                Dc.Stroke(dc, art.Body, acc, 1.8, 1, PenLineCap.Flat, PenLineJoin.Round);
            } else if (strokeK > .002) {
                // A negative BodyLen means the contour has not been measured yet. It is measured
                // once and kept in fx for later frames.
                if (fx.BodyLen < 0) {
                    fx.BodyLen = art.Body.ContourLength;
                }

                // Only the first strokeK share of the outline is kept. For example, strokeK = .5
                // strokes half of the contour length, starting from its start point. A zero length
                // skips the stroke.
                if (fx.BodyLen > 0 && art.Body.TryGetSegment(0, fx.BodyLen * strokeK, true, out Geometry? kept))
                    Dc.Stroke(dc, kept, acc, 1.8, 1, PenLineCap.Flat, PenLineJoin.Round);
            }

            Dc.Fill(dc, art.Body, Svg.Linear(0, 0, 1, 0, CyviroArt.CSun, 1));
            Dc.Fill(dc, art.Lid, Svg.Linear(0, 0, 0, 1, CyviroArt.CLid, 1));
            Dc.Line(dc, 18.4, 48.6, 45.6, 48.6, Colors.Black, .6, .4);
            using (dc.PushTransform(Mx.T(p.ShineDx, 0))) {
                Dc.RectFill(dc, 20.4, 50, 5.2, 1.2, Colors.White, .07);
            }

            Dc.Circle(dc, 20.6, 46.9, .6, Svg.Rgb("#7f9087"), .8);
            Dc.Circle(dc, 43.4, 46.9, .6, Svg.Rgb("#7f9087"), .8);
            Dc.Fill(dc, art.Emblem, Svg.Rgb("#06120c"), .4125);
            Dc.Stroke(dc, art.Emblem, acc, .9, .75, PenLineCap.Flat, PenLineJoin.Round);
            Dc.RoundRect(dc, 22, 63.4, 20, 5.0, 2, Svg.Rgb("#040b08"));
            Dc.RoundRectStroke(dc, 22, 63.4, 20, 5.0, 2, Svg.Rgb("#0a1611"), .5);
            // The window rectangle, gears and glare line are clipped to GearWindow. The accent
            // outline at the end is drawn after the clip, so it is not cut.
            using (SafeScope.Clip(dc, art.GearWindow)) {
                Dc.RectFill(dc, 22, 63.4, 20, 5.0, Svg.Rgb("#FFB25B"), .1);
                for (int j = 0; j < 3; j++) {
                    // The middle gear turns by Gear. The outer two turn by 22.5 - 1.5·Gear, the
                    // other way and faster. For example, Gear = 10 gives 10 and 7.5, and Gear = 20
                    // gives 20 and -7.5.
                    double a = j == 1 ? p.Gear : 22.5 - p.Gear * 1.5;
                    using (dc.PushTransform(Mx.Chain(Mx.T(CyviroGeom.GearX[j], CyviroGeom.GearY), Mx.R(a)))) {
                        Dc.Fill(dc, art.Gears[j], j == 1 ? Svg.Rgb("#c9a35c") : Svg.Rgb("#8f9c94"));
                        Dc.Stroke(dc, art.Gears[j], Svg.Rgb("#2a2216"), .25, 1, PenLineCap.Flat, PenLineJoin.Miter);
                        Dc.Circle(dc, 0, 0, j == 1 ? 1.3 : .9, Svg.Rgb("#1a1f1c"));
                        Dc.Circle(dc, 0, 0, .4, j == 1 ? Svg.Rgb("#ffe3a8") : Svg.Rgb("#d6e2db"));
                    }
                }

                Dc.Line(dc, 22.8, 64.3, 41.2, 64.3, Colors.White, .6, .16);
            }

            Dc.RoundRectStroke(dc, 22, 63.4, 20, 5.0, 2, acc, .5, .55);

            if (p.Cheeks > .001) {
                // Cheek opacity is .7·Cheeks. With PuffWhole, both cheeks scale about the centre
                // (32, 55), so they move apart as they grow. For example, pf = 1 moves their
                // centres from 32 ± 10.4 to 32 ± 11.648. Otherwise each cheek scales about its own
                // centre, wider on x (.55 against .12).
                double pf = h.Puff; double cop = .7 * p.Cheeks;
                if (pf > .002 && h.PuffWhole) {
                    using (dc.PushTransform(Mx.Chain(Mx.T(32, 55), Mx.S(1 + .12 * pf, 1 + .75 * pf), Mx.T(-32, -55)))) {
                        Dc.Ellipse(dc, 21.6, 55, 1.8, 1, CyviroArt.Cheek, cop);
                        Dc.Ellipse(dc, 42.4, 55, 1.8, 1, CyviroArt.Cheek, cop);
                    }
                } else if (pf > .002) {
                    foreach (double cx in new[] { 21.6, 42.4 }) {
                        using (dc.PushTransform(Mx.Chain(Mx.T(cx, 55), Mx.S(1 + .55 * pf, 1 + .75 * pf), Mx.T(-cx, -55)))) {
                            Dc.Ellipse(dc, cx, 55, 1.8, 1, CyviroArt.Cheek, cop);
                        }
                    }
                } else {
                    Dc.Ellipse(dc, 21.6, 55, 1.8, 1, CyviroArt.Cheek, cop);
                    Dc.Ellipse(dc, 42.4, 55, 1.8, 1, CyviroArt.Cheek, cop);
                }
            }

            DrawHeart(dc, p, acc, art, h);
        }
    }

    static void DrawHeart(DrawingContext dc, Pose p, Color acc, CyviroArt art, FxHooks h) {
        // The heart art is centred on (32, 50) and is placed at (HeartCx, HeartCy) with scale
        // HeartK.
        using (dc.PushTransform(Mx.Chain(Mx.T(CyviroGeom.HeartCx, CyviroGeom.HeartCy), Mx.S(CyviroGeom.HeartK), Mx.T(-32, -50)))) {
            // The dashed slot outline comes before the Heart opacity check, so it can show while
            // the heart itself is hidden.
            if (p.SlotA > .001) {
                Dc.Stroke(dc, art.Heart, acc, 1.2, p.SlotA, PenLineCap.Flat, PenLineJoin.Miter, new double[] { 2, 2 },
                    Svg.DashPhase(2, 2, 0));
            }

            double op = p.Heart;
            if (op <= .001) {
                return;
            }

            // The glow circle scales about the heart centre by GlowScale. Its alpha GlowA·op is
            // clamped to 0..1.
            using (dc.PushTransform(Mx.Chain(Mx.T(32, 50), Mx.S(p.GlowScale), Mx.T(-32, -50))))
                Dc.Circle(dc, 32, 50, 11, Svg.Radial(.5, .5, .5, CyviroArt.CHGlow,
                    CyviroMath.Clamp01(p.GlowA * op)));
            using (dc.PushTransform(Mx.Chain(Mx.T(32, 50), Mx.S(p.HeartScale), Mx.T(-32, -50)))) {
                // body: base ink, the flag (if any) clipped to the real heart shape, then the heart-glow lift composited only over flag ink
                using (SafeScope.Clip(dc, art.Heart)) {
                    Dc.Fill(dc, art.Heart, Svg.Rgb("#3a1c0c"), op);
                    // The flag needs a non-empty string, HfA above .001 and a drawer. It is placed
                    // at (23.6, 44) with scales .56 and .63, inside the heart clip.
                    if (h.Flag.Length > 0 && p.HfA > .001) {
                        Action<DrawingContext, string>? fd = h.FlagDrawer;
                        if (fd is not null) {
                            using (dc.PushTransform(Mx.Chain(Mx.T(23.6, 44), Mx.S(.56, .63)))) {
                                double a = p.HfA * op;
                                if (a >= .995) {
                                    fd(dc, h.Flag);
                                } else {
                                    using (SafeScope.Opacity(dc, CyviroMath.Clamp01(a))) {
                                        fd(dc, h.Flag);
                                    }
                                }
                            }

                            // The light lift is applied only when the flag drawer ran. For
                            // example, HfA = .5, HOpen = 0 and op = 1 give an alpha of .35 +
                            // .65·.5 = .675.
                            Dc.Fill(dc, art.Heart, Svg.Radial(.5, .42, .7, CyviroArt.CHLight, CyviroMath.Clamp01((.35 + .65 * Math.Max(p.HfA, p.HOpen)) * op)));
                        }
                    }
                }

                double sw = p.Sw, glass = p.Glass * op;
                // Each half of the heart is clipped separately and squeezed horizontally by Sw
                // about its own pivot, 24.6 on the left and 39.4 on the right, so the two halves
                // narrow toward their own sides.
                foreach ((Geometry clip, double pivot) in new (Geometry clip, double pivot)[] { (art.HeartClipL, 24.6), (art.HeartClipR, 39.4) }) {
                    using (dc.PushTransform(Mx.Chain(Mx.T(pivot, 0), Mx.S(sw, 1), Mx.T(-pivot, 0)))) {
                        using (SafeScope.Clip(dc, clip)) {
                            Dc.Fill(dc, art.Heart, Svg.Radial(.42, .34, .75, CyviroArt.CHeart, glass));
                            if (p.BacksOn) {
                                Dc.Fill(dc, art.Heart, Svg.Linear(0, 0, 1, 1, CyviroArt.CHBack, glass));
                            }
                        }
                    }
                }

                // Rim and shine are drawn only above a small alpha, and both are scaled by the
                // heart opacity op.
                if (p.RimA > .001)
                    Dc.Stroke(dc, art.Heart, Svg.Rgb("#FFE3A8"), .7, p.RimA * op, PenLineCap.Flat,
                        PenLineJoin.Round);
                if (p.ShineA > .001)
                    Dc.Stroke(dc, art.HeartShine, Colors.White, .9, .7 * p.ShineA * op, PenLineCap.Round,
                        PenLineJoin.Miter);
            }
        }
    }


    static void DrawHead(DrawingContext dc, Pose p, Color acc, CyviroArt art) {
        // In the head frame (head point, rotated by Tilt), the left eye gets sg = -1, so one eye
        // art serves both sides.
        using (dc.PushTransform(Mx.Chain(Mx.T(p.HeadX, p.HeadY), Mx.R(p.Tilt)))) {
            DrawEye(dc, p.EyeL, -1, acc, art);
            DrawEye(dc, p.EyeR, 1, acc, art);
        }
    }

    /// <summary>
    /// The returned fill covers from y = -15 down to the lid curve, whose ends sit at YE with
    /// control heights at YC. It runs the curve right to left so the shape closes. edge is the same
    /// curve left to right, for stroking. hi is a copy raised by 1 and pulled in at both ends.
    /// </summary>
    static Geometry LidUpperFill(double yM, double bow, out Geometry edge, out Geometry hi) {
        CyviroGeom.LidCurve c = CyviroGeom.LidCurveOf(yM, bow);
        PathRec rect = new();
        rect.MoveTo(-10.5, -15);
        rect.LineTo(11.5, -15);
        rect.LineTo(11.5, c.YE);
        rect.CubicTo(4.5, c.YC, -3.5, c.YC, -10.5, c.YE);
        rect.Close();
        PathRec ut = new();
        ut.MoveTo(-10.5, c.YE);
        ut.CubicTo(-3.5, c.YC, 4.5, c.YC, 11.5, c.YE);
        PathRec uh = new();
        uh.MoveTo(-8, c.YE - 1);
        uh.CubicTo(-3.5, c.YC - 1, 4.5, c.YC - 1, 9, c.YE - 1);
        edge = ut.ToGeometry();
        hi = uh.ToGeometry();
        return rect.ToGeometry();
    }

    /// <summary>
    /// This is the mirror of LidUpperFill: the fill runs from y = 15 up to the lid curve, and no
    /// highlight is made.
    /// </summary>
    static Geometry LidLowerFill(double yM, double bow, out Geometry edge) {
        CyviroGeom.LidCurve c = CyviroGeom.LidCurveOf(yM, bow);
        PathRec rect = new();
        rect.MoveTo(-10.5, 15);
        rect.LineTo(11.5, 15);
        rect.LineTo(11.5, c.YE);
        rect.CubicTo(4.5, c.YC, -3.5, c.YC, -10.5, c.YE);
        rect.Close();
        PathRec ut = new();
        ut.MoveTo(-10.5, c.YE);
        ut.CubicTo(-3.5, c.YC, 4.5, c.YC, 11.5, c.YE);
        edge = ut.ToGeometry();
        return rect.ToGeometry();
    }

    static void DrawEye(DrawingContext dc, EyePose e, double sg, Color acc, CyviroArt art) {
        // Mirroring x by sg makes the left eye a reflection of the right.
        using (dc.PushTransform(Mx.Chain(Mx.T(e.Dx, e.Dy), Mx.S(sg, 1)))) {
            // Droop rotates the eye about (.5, 0), and K and KSq scale it about that same point.
            // The brow further down is outside this frame, so it does not squash with the eye.
            using (dc.PushTransform(Mx.Chain(Mx.R(e.Droop, .5, 0), Mx.T(.5, 0), Mx.S(e.K, e.KSq), Mx.T(-.5, 0)))) {
                Dc.Fill(dc, art.Eye, Svg.Linear(0, 0, 0, 1, CyviroArt.CShell, 1));
                Dc.Stroke(dc, art.Eye, Svg.Rgb("#40514a"), .5, 1, PenLineCap.Flat, PenLineJoin.Miter);
                // Glass, iris, glint and both lids are clipped to the eye shape. The iris moves by
                // IrisX and IrisY, and the glint moves on its own offset.
                using (SafeScope.Clip(dc, art.Eye)) {
                    Dc.Circle(dc, .5, 0, 5.15, Svg.Radial(.42, .36, .78, CyviroArt.CGlass, 1));
                    using (dc.PushTransform(Mx.T(e.IrisX, e.IrisY))) {
                        Dc.Circle(dc, .5, 0, 3.75, Svg.Radial(.5, .5, .5, CyviroArt.CIris, 1));
                        Dc.Stroke(dc, art.Fibers, Svg.Rgb("#dcfff1"), .16, .24, PenLineCap.Round, PenLineJoin.Miter);
                        Dc.CircleStroke(dc, .5, 0, 2.1, Svg.Rgb("#FFE3A8"), .3, .6, new[] { .55, .38 },
                            Svg.DashPhase(.55, .38, 0));
                        Dc.CircleStroke(dc, .5, 0, 3.72, Svg.Rgb("#02160f"), .6);
                        Dc.Circle(dc, .5, 0, e.PupilR, Svg.Rgb("#020604"));
                    }

                    using (dc.PushTransform(Mx.T(e.GlintX, e.GlintY))) {
                        using (dc.PushTransform(Mx.R(-28, -1.25, -2.15))) {
                            Dc.Ellipse(dc, -1.25, -2.15, 1.55, 1.05, Colors.White, .95);
                        }

                        Dc.Circle(dc, 2.45, 1.85, .56, Colors.White, .78);
                        Dc.Stroke(dc, art.GlintArc, Colors.White, .5, .13, PenLineCap.Round, PenLineJoin.Miter);
                    }

                    // The lids are drawn after the iris and glint so they cover them. The lower
                    // lid goes first. The upper lid tilts by Lt about (.5, -1).
                    Geometry lo = LidLowerFill(e.YMl, e.BowL, out Geometry loEdge);
                    Dc.Fill(dc, lo, Svg.Rgb("#a3b2aa"));
                    Dc.Stroke(dc, loEdge, Svg.Rgb("#2f3d37"), .55, 1, PenLineCap.Flat, PenLineJoin.Miter);
                    Geometry up = LidUpperFill(e.YMu, e.BowU, out Geometry upEdge, out Geometry upHi);
                    using (dc.PushTransform(Mx.R(e.Lt, .5, -1))) {
                        Dc.Fill(dc, up, Svg.Linear(0, 0, 0, 1, CyviroArt.CLidU, 1));
                        Dc.Stroke(dc, upEdge, Svg.Rgb("#17221d"), .85, 1, PenLineCap.Flat, PenLineJoin.Miter);
                        Dc.Stroke(dc, upHi, Colors.White, .4, .35, PenLineCap.Flat, PenLineJoin.Miter);
                    }
                }

                // The shell highlight and the ping ring lie outside the clip. The ring shows only
                // while PingA is above .001, with radius PingR.
                Dc.Stroke(dc, art.ShellHi, Colors.White, .55, .7, PenLineCap.Round, PenLineJoin.Miter);
                if (e.PingA > .001) {
                    Dc.CircleStroke(dc, .5, 0, e.PingR, acc, .6, e.PingA);
                }
            }

            // The brow sits at height BrowY, turned by BrowA, with BrowArch scaling its height. It
            // still follows the eye's offset and mirror.
            using (dc.PushTransform(Mx.Chain(Mx.T(.4, e.BrowY), Mx.R(e.BrowA), Mx.S(1, e.BrowArch)))) {
                Dc.Fill(dc, art.Brow, Svg.Linear(0, 0, 0, 1, CyviroArt.CBrow, 1));
                Dc.Stroke(dc, art.Brow, Svg.Rgb("#06100c"), .3, 1, PenLineCap.Flat, PenLineJoin.Miter);
                Dc.Stroke(dc, art.BrowHi, Svg.Rgb("#cfe9dd"), .32, .55, PenLineCap.Round, PenLineJoin.Miter);
                Dc.Stroke(dc, art.BrowAcc, acc, .26, .7, PenLineCap.Flat, PenLineJoin.Miter);
            }
        }
    }
}
