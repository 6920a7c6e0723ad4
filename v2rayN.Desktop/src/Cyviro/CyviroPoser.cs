/*
 * ApplyPose turns a PoseInput of motion and expression weights into a Pose for drawing, plus a
 * Last snapshot of body offset, head position and tilt. It first takes the body's vertical offset
 * and head geometry from CyviroGeom. It then builds two legs, two eye lines, two eyes through the
 * local Eye function, cheek and heart values, and two arms through ArmOf, all sharing that offset
 * and the sideways shift. Most weights are clamped to 0..1 by C, and Curious is clamped to -1..1;
 * nothing is kept between calls, so the caller must hold on to Last itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace v2rayN.Desktop.Views.Cyviro;

/// <summary>ポーズ計算（純粋計算・UI 非依存）。</summary>
public static class CyviroPoser
{
    public sealed record Result(Pose Pose, Last Last);

    public sealed record Last(double Ty, double HeadX, double HeadY, double HeadTop, double Tilt);

    /// <summary>
    /// Clamps to 0..1, so 1.3 gives 1 and -0.2 gives 0.
    /// </summary>
    private static double C(double x) => Math.Max(0, Math.Min(1, x));

    private static double Max(params double[] v) => v.Max();

    public static Result ApplyPose(PoseInput p)
    {
        var b = C(p.Feet);

        // 胴体
        var ty = CyviroGeom.BodyTy(b, p.Lift, p.Hop, p.Crouch, p.Bob);
        var g = CyviroGeom.HeadGeom(ty, p.Neck, p.Hide, p.Surprise, p.Turn, p.Shift, p.Gx, p.Gy, p.LagX, p.LagY, p.Proud);
        var turn = p.Turn;
        var shift = p.Shift;
        var breath = p.Breath;
        var proud = C(p.Proud);

        // Breath stretches and crouch squashes, e.g. breath 1 alone gives 1.018 and crouch 1 alone
        // gives 0.93.
        var scaleY = 1 + 0.018 * breath - 0.07 * C(p.Crouch) + 0.03 * proud;
        // A full turn of either sign narrows the body by 7 percent, while crouch widens it by up
        // to 5 percent.
        var scaleX = (1 - Math.Abs(turn) * 0.07) * (1 - 0.01 * breath + 0.05 * C(p.Crouch));
        // The same sideways offset is added to hips, collar and every arm point, so the whole body
        // moves together.
        var sh = shift * 0.7;
        var rot = shift * 2.2 + p.Lean;

        // 足
        var legs = new List<LegPose>(2);
        var hop = p.Hop;
        var lift = C(p.Lift);
        for (var i = 0; i < 2; i++)
        {
            var side = i == 0 ? -1.0 : 1.0;
            var fox = p.FeetX[i];
            // Only a positive hop raises the target; a negative hop is ignored here.
            var tarY = CyviroGeom.FootY - Math.Max(0, hop) - p.FeetUp[i];
            var hx = 32 + side * 5.6 + sh;
            var hy = 69 + ty;
            var rawFootY = (tarY - 4.2) + lift * 1.1;
            // Keeps the foot at least 0.5 below the hip, e.g. hip at 70 and raw foot at 68 gives
            // 70.5, so the leg never folds upward.
            var footY = Math.Max(rawFootY, hy + 0.5);
            // The knee sits at the hip–foot midpoint, pushed 0.8 outward on its own side.
            var kx = (hx + fox) / 2 + side * 0.8;
            var ky = (hy + footY) / 2;

            legs.Add(new LegPose(
                HipX: hx,
                HipY: hy,
                KneeX: kx,
                KneeY: ky,
                FootX: fox,
                FootY: footY,
                TarX: fox,
                TarY: tarY,
                Rot: p.FeetRot[i],
                Bulge: 1 + 0.08 * C(p.Crouch),
                FSq: 1 - 0.25 * lift));
        }

        var bxBase = 32 + sh;
        var byBase = CyviroGeom.CollarY + ty;
        var headY = g.Y + 5.4;

        // 両目
        var sleep = C(p.Sleep);
        // Sleep damps the other moods, so at sleep 1 happy, sad, worry and surprise all become 0.
        var happy = C(Math.Max(p.Happy, p.Laugh) * (1 - sleep));
        var sad = C(p.Sad * (1 - sleep));
        var worry = C(p.Worry * (1 - sleep));
        var squint = C(p.Squint);
        var surprise = C(p.Surprise * (1 - sleep));
        var shy = C(p.Shy);
        var curious = Math.Max(-1, Math.Min(1, p.Curious));
        var zoom = C(p.Zoom);
        var laugh = C(p.Laugh);
        var t = p.T;
        var focus = C(p.Focus);
        var aha = C(p.Aha);
        var flirt = C(p.Flirt);
        var calm = C(p.Calm);

        // Combined head tilt in degrees; laugh adds a wobble of up to 4 degrees that follows
        // sin(22·T).
        var tilts = p.Tilt + curious * 8 - turn * 4 + shy * 7 - proud * 3
                    + laugh * 4 * Math.Sin(t * 22) + flirt * 6;

        var tiltRad = tilts * Math.PI / 180;
        var eyeLines = new List<double[]>(2);
        foreach (var side in new[] { -1.0, 1.0 })
        {
            // Each line runs from the head centre out to 0.62 of the eye spacing, turned by the
            // tilt.
            var reach = side * CyviroGeom.EyeX * 0.62;
            eyeLines.Add(new[]
            {
                g.X,
                headY,
                g.X + reach * Math.Cos(tiltRad),
                g.Y + 3.4 + reach * Math.Sin(tiltRad),
            });
        }

        var bkU = p.Blink;
        var bkL = C(p.BlinkLow);
        var bkB = p.BlinkBrow;
        var bkS = C(p.BlinkSq);
        var gxP = p.Gx * 0.42;
        var gyP = p.Gy * 0.5;
        var ping = C(p.Ping);

        // Each expression multiplies openness down; sleep 1 closes the eyes completely whatever
        // the others are.
        var openBase = (1 - 0.3 * calm) * (1 - 0.6 * squint) * (1 - 0.3 * sad) * (1 - 0.38 * shy)
                     * (1 - 0.45 * proud) * (1 - 0.22 * happy) * (1 - 0.22 * focus) * (1 - 0.3 * flirt) * (1 - sleep);

        EyePose Eye(double sg, double ox, double oy, double wk0)
        {
            var wink = C(wk0);
            var eyeRot = 5 * sad + 3 * worry - 4 * happy - sg * curious * 5 + 2 * shy;
            var eyeY = -1.2 * worry + sad - 0.8 * happy - sg * curious * 1.2 + sleep - 1.1 * surprise
                       + laugh * 0.8 * Math.Sin(t * 22 + sg);
            var eyeX = sg * (CyviroGeom.EyeX + 0.5 * zoom + 0.6 * surprise - 0.6 * worry);
            var scale = 1 + 0.05 * zoom + 0.1 * surprise + 0.06 * aha;
            var pupil = 1.55 + 0.7 * zoom + 0.75 * aha - 0.55 * surprise - 0.35 * focus - 0.3 * squint
                        + 0.2 * happy + 0.35 * flirt + 0.25 * shy;

            var open = openBase * (1 - bkU) * (1 - wink);
            // Surprise and aha can push openness above 1, capped at 1.14, so shut can fall to
            // -0.14 for wide eyes.
            open = Math.Min(1.14, open + 0.12 * surprise + 0.1 * aha);
            var shut = 1 - open;

            var lidRot = 12 * sad + 8 * worry - 5 * curious * sg - 3 * proud + 7 * shy - 5 * focus
                         + flirt * (sg > 0 ? -4 : 6);
            // The strongest of these raises the lower lid; lidEndY then moves from 6.6 at 0 to 1.6
            // at 1.
            var lower = Max(bkL, 0.7 * happy, 0.85 * laugh, 0.25 * shy, 0.45 * proud, 0.3 * flirt,
                            0.25 * focus, 0.4 * squint, 0.6 * sleep, 0.35 * wink);
            var smile = Max(happy, laugh, 0.5 * flirt, 0.4 * proud);
            var lidEndY = 6.6 - 5 * lower;
            var lidCurve = 1.2 - 1.4 * lower - 2 * smile;

            var shutC = Math.Max(-0.14, Math.Min(1, shut));
            // Smoothstep 3s²−2s³, e.g. shutC 0.5 gives 0.5 and shutC 0.25 gives about 0.16.
            var shutSmooth = shutC <= 0 ? 0 : shutC * shutC * (3 - 2 * shutC);
            // The lid moves linearly from -5.3 (open) to lidEndY (shut); a negative shut lifts it
            // higher, e.g. -0.14 gives about -6.21.
            var lidY = shutC >= 0 ? -5.3 + (lidEndY + 5.3) * shutC : -5.3 + shutC * 6.5;
            var lidBend = shutC >= 0 ? -0.9 + (lidCurve + 0.9) * shutC * 0 + (lidCurve + 0.9) * shutSmooth : -0.9 - shutC * 0.4;

            var brow = CyviroGeom.BrowOf(sg, happy, laugh, sad, worry, surprise, focus, aha, shy, proud,
                                       curious, flirt, calm, squint, p.FlirtB);

            // The gaze offset is multiplied by the side sign, so the same input moves the two eyes
            // in mirrored directions.
            var lookX = (gxP + ox) * sg;
            var lookY = gyP + oy;
            return new EyePose(
                eyeX,
                eyeY,
                eyeRot,
                scale,
                scale * (1 - 0.045 * bkS),
                lookX,
                lookY,
                -0.15 * lookX,
                -0.15 * lookY,
                pupil,
                lidY,
                lidBend,
                lidRot,
                lidEndY,
                lidCurve,
                5 + 4 * ping,
                ping > 0 && ping < 1 ? 0.6 * (1 - ping) : 0,
                CyviroGeom.BrowY + brow.Y + 0.55 * bkB,
                brow.A,
                brow.Arch,
                shutC,
                lower);
        }

        // The left eye takes WinkL and the right eye takes Wink.
        var eyeL = Eye(-1, p.LookLX, p.LookLY, p.WinkL);
        var eyeR = Eye(1, p.LookRX, p.LookRY, p.Wink);

        // 頬・ハート
        var ch = C(Max(p.Cheeks, shy, 0.4 * flirt));
        var heart = C(p.Heart);
        var heartScale = p.HeartScale;
        var hG = C(p.HGlow);
        var hfA = C(p.HfA);
        var hO = C(p.HOpen);
        var cosOpen = Math.Cos(0.64 * Math.PI * hO);
        // The cosine goes from 1 at HOpen 0 to about -0.43 at HOpen 1; magnitudes under 0.04 snap
        // to ±0.04, keeping the sign.
        var heartSw = Math.Abs(cosOpen) < 0.04 ? 0.04 * (cosOpen < 0 ? -1 : 1) : cosOpen;
        // Squash only applies while the heart is closed, e.g. hfA 1 and HOpen 0 give 0.42.
        var hSx = 1 - 0.58 * hfA * (1 - hO);

        // Slot 0 is the right arm (side 1) and slot 1 the left; the Pose arguments below rely on
        // this order.
        var arms = new[]
        {
            ArmOf(1, p.ArmR, p.ExtR, p.GripR, p.ElbowR, p.WristR),
            ArmOf(-1, p.ArmL, p.ExtL, p.GripL, p.ElbowL, p.WristL),
        };

        ArmPose ArmOf(double sg, double deg, double ext, double grip, double elb, double wr)
        {
            // Normalises the angle to -180..180; below -4 marks the arm as drawn in front of the
            // body. For example, 350 becomes -10, so it is in front.
            var front = (((deg % 360) + 540) % 360) - 180 < -4;
            var a = CyviroGeom.ArmGeom(sg, deg, ext, ty, elb);
            var sx = a.Sx + sh; var sy = a.Sy;
            var ex = a.Ex + sh; var ey = a.Ey;
            var hxA = a.Hx + sh; var hyA = a.Hy;
            // Arm direction in degrees, offset by the wrist angle mirrored for each side; the tip
            // is 3.4 along it.
            var rotD = Math.Atan2(a.DirY, a.DirX) * 180 / Math.PI - sg * wr;
            var gr = C(grip);
            var rr = rotD * Math.PI / 180;
            return new ArmPose(
                Front: front,
                Sx: sx, Sy: sy, Ex: ex, Ey: ey, Hx: hxA, Hy: hyA,
                Ang: rotD,
                F1: -8 - 30 * gr,
                F2: 8 + 30 * gr,
                TipX: hxA + Math.Cos(rr) * 3.4,
                TipY: hyA + Math.Sin(rr) * 3.4);
        }

        // Positional arguments, so their order must follow the Pose constructor exactly.
        var pose = new Pose(
            sh,
            ty,
            scaleX,
            scaleY,
            rot,
            turn * 2,
            legs,
            bxBase,
            byBase,
            g.JointX,
            g.JointY,
            g.X,
            g.Y,
            headY,
            tilts,
            eyeLines,
            eyeL,
            eyeR,
            ch,
            p.Gear,
            heart,
            heartScale,
            0.9 + 0.55 * hG + 0.25 * (heartScale - 1) * 4,
            0.3 + 0.5 * hG,
            hfA,
            hO,
            heartSw,
            hSx,
            heartSw < 0,
            0.25 * hfA + 0.7 * hO,
            1 - hO,
            (1 - heart) * 0.4,
            arms[0],
            arms[1],
            g.Top);

        var last = new Last(ty, g.X, g.Y, g.Top, tilts);
        return new Result(pose, last);
    }
}
