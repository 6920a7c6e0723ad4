/*
 * Builds one CyviroFrame per call from the engine's current state, covering world scene weights,
 * dust motes, the character pose, the plug with its cord, and the speech bubble. Render calls the
 * part renderers in a fixed order. Several of them also write results back onto the engine:
 * FrameNow, LastPose, LastP, lids, hand and head screen points, PlugPos, BubOp and the sun
 * spring's target. Probe reads those stored values to report a snapshot of the state, so it only
 * works after Render has run. Dust motes come from a lazily built table with a fixed seed, so
 * every run uses the same motes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace v2rayN.Desktop.Views.Cyviro;

public static class CyviroRender
{
    private const int DustRngSeed = 2010;
    private const int DustN = 18;
    /// <summary>
    /// Built once, on first use, from a fixed seed. Each of the DustN rows holds five values: a
    /// horizontal offset of 2·draw−1, a start phase, a rise speed of 0.035 + 0.05·draw, a size
    /// factor of 0.45 + 0.9·draw, and a sway phase of draw·Tau.
    /// </summary>
    private static readonly Lazy<double[][]> DustSeed = new(() =>
    {
        var r = new Rng32(DustRngSeed);
        var s = new double[DustN][];
        for (var i = 0; i < DustN; i = checked(i + 1))
        {
            s[i] = new[] { r.Next() * 2 - 1, r.Next(), 0.035 + r.Next() * 0.05, 0.45 + r.Next() * 0.9, r.Next() * CyviroMath.Tau };
        }

        return s;
    });

    /// <summary>
    /// The frame: world, dust, cyviro's pose, the plug and the bubble.
    /// </summary>
    public static CyviroFrame Render(this CyviroEngine e)
    {
        // Order matters: RenderCyviro sets FrameNow, which is read right after it, and RenderPlug
        // and RenderBubble run after the pose is stored.
        var world = RenderWorld(e);
        var dust = RenderDust(e);
        var pose = RenderCyviro(e);
        var xf = e.FrameNow;
        // Off dims this value to 0.35. Probe recomputes it with the same rule, so the two must
        // stay in step.
        var ringA = e.AppState == CyviroEngine.App.Off ? 0.35 : 0.9;
        var plug = RenderPlug(e);
        var bubble = RenderBubble(e);

        var h = e.Hc;
        // The last size values shrink with the hop: at Hc.Up = 1 the width is 22·0.94 = 20.68·Sx
        // instead of 22·Sx.
        return new CyviroFrame(world, dust, pose, e.HflagId ?? "", xf, e.Col.Color, ringA, plug, bubble, xf.X0, xf.Y0 + 1, 22.0 * xf.Sx * (1 - 0.06 * h.Up), 2.8 * xf.Sy, e.G, e.Col.Color);
    }

    private static WorldFrame RenderWorld(CyviroEngine e)
    {
        // Weights are clamped to [0,1]. Scenes at or below 0.002 are dropped, and the rest are
        // sorted by ascending SceneLast, so the one with the largest SceneLast comes last.
        var sceneW = CyviroEngine.Servers.ToDictionary(id => id, id => CyviroMath.Clamp(e.SceneW[id].X, 0, 1));
        var active = CyviroEngine.Servers.Where(id => sceneW[id] > 0.002).OrderBy(id => e.SceneLast[id]).ToList();

        // The arrival runs for 1.6 seconds; with no arrival, 9 keeps arriveK well past 1, so no
        // arrival id is shown.
        var arriveK = e.ArriveId != null ? (e.T - e.ArriveT) / 1.6 : 9;
        string arriveId = null;
        if (arriveK < 1)
        {
            var id = e.ArriveId;
            if (id != null)
            {
                // Anything from the first '@' on is cut, so "abc@2" becomes "abc". An id without
                // '@' is kept whole.
                var at = id.IndexOf('@');
                arriveId = at >= 0 ? id.Substring(0, at) : id;
            }
        }

        // Land is copied into a new dictionary, so later changes on the engine do not reach this
        // frame. Servers missing from PlugRise or PlugLit get 0. Spark progress is −1 for every
        // server except PlugId, and for all servers while Calm.
        return new WorldFrame(
            active.Select(id => new SceneOut(id, sceneW[id])).ToList(),
            e.T,
            e.Calm,
            e.Fog.X,
            arriveId,
            arriveK,
            e.LifeS.Select(s => s.X).ToArray(),
            CyviroEngine.Servers.ToDictionary(id => id, id => e.FlagIn[id].X),
            new Dictionary<string, double>(e.Land),
            CyviroEngine.Servers.ToDictionary(id => id, id => e.PlugRise.TryGetValue(id, out var o) ? o.X : 0d),
            CyviroEngine.Servers.ToDictionary(id => id, id => e.PlugId == id && !e.Calm ? (e.T - e.PlugSparkT) / CyviroEngine.DurSpark : -1d),
            CyviroEngine.Servers.ToDictionary(id => id, id => e.PlugLit.TryGetValue(id, out var v) ? v : 0),
            e.Dest
        );
    }

    private static DustFrame RenderDust(CyviroEngine e)
    {
        var g = e.G;
        // Rising dust motes resetting from the bottom.
        var sun = e.SunW;
        // The sun spring's target depends on the app state. Any state not listed, NetLost for
        // example, aims at 0.3.
        sun.T = e.AppState switch
        {
            CyviroEngine.App.Off => 0.25,
            CyviroEngine.App.Connecting => 0.5,
            CyviroEngine.App.Checking => 0.55,
            CyviroEngine.App.Switching => 0.5,
            CyviroEngine.App.Connected => 1,
            _ => 0.3,
        };
        // When DtLast is zero or negative, the step falls back to 1/60 s.
        e.SunW.Step(e.DtLast > 0 ? e.DtLast : 1.0 / 60.0);
        var sw = e.SunW.X;
        // In Calm, time is held at 0, so motes and their sway stand still.
        var tt = e.Calm ? 0 : e.T;
        var dots = DustSeed.Value.Select(d =>
       {
           // The phase wraps into [0,1). For example, d[1] = 0.9, d[2] = 0.05 and tt = 5 give 1.15
           // % 1 = 0.15.
           var p = (d[1] + tt * d[2]) % 1d;
           // As p goes from 0 to 1, the mote rises from Hy to 1.25·R above it, then wraps back to
           // the bottom.
           var y = g.Hy - p * 1.25 * g.R;
           var x = g.Cx + d[0] * 0.85 * g.R + Math.Sin(tt * 0.5 + d[4]) * 0.05 * g.R;
           var w = CyviroGeom.Hypot(x - g.Cx, y - g.Cy) / g.R;
           // Alpha fades in over the first 15% of the rise. It fades out as the mote's distance
           // from the centre goes from 0.78·R to 0.95·R, and it brightens with the sun weight,
           // from ×0.25 up to ×0.65.
           var a = CyviroMath.Smooth(0, 0.15, p) * (1 - CyviroMath.Smooth(0.78, 0.95, w)) * (0.25 + 0.4 * sw);
           // Each dot is [x, y, size, alpha], with size scaled by the unit U.
           return new[] { x, y, d[3] * g.U, a };
       }).ToList();

        return new DustFrame(g.Cx - 0.42 * g.R, g.Hy - 0.1 * g.R, 0.95 * g.R, 0.55 * g.R, 0.22 + 0.38 * sw, dots);
    }

    private static Pose RenderCyviro(CyviroEngine e)
    {
        // FrameNow is set before the pose is built. Render reads it straight after this call, and
        // Probe throws while it is null.
        var o = e.XfNow();
        e.FrameNow = o;
        var bn = e.BlinkNowOf();
        var u = e.T;
        double db;
        if (u < e.ReliefUntil)
        {
            // db runs from 0 to 1 over the 1.4 s before ReliefUntil. For example, with 0.7 s left,
            // db = 0.5. After ReliefUntil it stays at 1.
            db = 1 - (e.ReliefUntil - u) / 1.4;
        }
        else
        {
            db = 1;
        }

        // The relief blink is a bump over the first 45% of db, scaled by the relief weight. It is
        // merged below with the normal blink by Max.
        var wv = e.WRelief.X * CyviroMath.Bump(CyviroMath.Clamp(db / 0.45, 0, 1));

        // While the network is lost, the heart alpha pulses between 0.6 and 1.0 at 10 rad/s.
        // Otherwise the factor is 1.
        var es = e.AppState == CyviroEngine.App.NetLost ? 0.8 + 0.2 * Math.Sin(u * 10) : 1;
        var wk = e.WRelief.X;
        e.BlinkNowV = bn;
        var gait = e.GaitS;
        // Gait arrays are cloned so the poser never shares the gait's arrays. The boop wink runs
        // for 0.5 s after BoopT, except when Connected. A BeatAmp of 0 is replaced by 0.1. LagY
        // and LagX are clamped to ±3 and ±2.5. Ping is progress over 0.42 s. Crouch gets a relief
        // bump over the first 60% of db.
        var res = CyviroPoser.ApplyPose(new PoseInput
        {
            T = u,
            Gx = e.Gx.X,
            Gy = e.Gy.X,
            Blink = Math.Max(bn.Up, wv),
            BlinkLow = Math.Max(bn.Low, 0.6 * wv),
            BlinkBrow = Math.Max(bn.Brow, wv),
            BlinkSq = bn.Sq,
            Sleep = e.WSleep.X,
            Happy = e.WHappy.X,
            Worry = e.WWorry.X,
            Sad = e.WSad.X,
            Focus = e.WFocus.X,
            Aha = e.WAha.X,
            Calm = e.WCalm.X,
            Squint = e.WSquint.X,
            Cheeks = e.WCheeks.X,
            Laugh = e.WLaugh.X,
            Surprise = e.WSurprise.X,
            Shy = e.WShy.X,
            Proud = e.WProud.X,
            Heart = e.HeartA.X * es,
            HeartScale = 1 + (e.BeatAmp == 0 ? 0.1 : e.BeatAmp) * e.Beat,

            HGlow = e.HGlow.X + 0.35 * e.Beat + 0.9 * e.HOpen.X,
            HfA = e.HfA.X,
            HOpen = e.HOpen.X,
            Turn = e.Turn.X,
            ArmR = e.ArmR.X,
            ArmL = e.ArmL.X,
            ExtR = e.ExtR.X,
            ExtL = e.ExtL.X,
            GripR = e.GripR.X,
            GripL = e.GripL.X,
            Feet = CyviroMath.Clamp(e.Stand.X, 0, 1),

            Neck = e.Neck.X,
            Lift = e.Lift.X,
            Tilt = e.Tilt.X,
            Curious = e.Curious.X,
            Zoom = e.Zoom.X,
            Hide = e.Hide.X,

            Shift = e.Shift.X + gait.Shift,
            Lean = e.Lean.X,

            FeetX = new[] { 32 + gait.F[0] - gait.X, 32 + gait.F[1] - gait.X },
            FeetUp = (double[])gait.Up.Clone(),
            FeetRot = (double[])gait.Rot.Clone(),
            Bob = gait.Bob,
            ElbowR = e.ElbowR.X,
            ElbowL = e.ElbowL.X,
            WristR = e.WristR.X,
            WristL = e.WristL.X,

            Wink = Math.Max(e.Wink.X, u - e.BoopT < 0.5 && e.AppState != CyviroEngine.App.Connected ? CyviroMath.Bump((u - e.BoopT) / 0.5) : 0),
            WinkL = e.WinkL.X,
            Flirt = e.WFlirt.X,
            FlirtB = e.FlirtB,
            LookLX = e.LLx.X,
            LookLY = e.LLy.X,
            LookRX = e.LRx.X,
            LookRY = e.LRy.X,
            Hop = e.Hc.Up,
            Crouch = e.Hc.Crouch + 0.5 * wk * CyviroMath.Bump(CyviroMath.Clamp(db / 0.6, 0, 1)),
            Breath = e.Calm ? 0 : Math.Sin(e.BrPh * CyviroMath.Tau) * (1 + 0.6 * e.WSleep.X),

            LagY = CyviroMath.Clamp(e.LagY.X - e.TyNow, -3, 3),
            LagX = CyviroMath.Clamp(e.LagX.X - (e.Shift.X + gait.Shift) * 0.9 - gait.X, -2.5, 2.5),
            Gear = e.Gear,
            Ping = CyviroMath.Clamp((u - e.PingT) / 0.42, 0, 1),
        });
        // The results are kept on the engine for later readers: Probe reads lids, hands and LastP,
        // and the hands and head are turned into screen points through Local.
        var p = res.Pose;
        e.LastP = res.Last;
        e.LidsL = p.EyeL;
        e.LidsR = p.EyeR;
        var handR = e.Local(p.ArmR.TipX, p.ArmR.TipY);
        var handL = e.Local(p.ArmL.TipX, p.ArmL.TipY);
        e.HandsScr = (handR, handL);
        e.HeadScr = e.Local(p.HeadX, p.HeadY);
        e.LastPose = p;
        return p;
    }

    /// <summary>
    /// dt counts time since the current plug phase started. Calm and the "plugtp" injection bypass
    /// the phase animation: Calm holds the plug in hand, and "plugtp" pins it at the socket when
    /// there is a destination and the app is not Off.
    /// </summary>
    private static PlugOut PlugNow(CyviroEngine e)
    {
        var dt = e.T - e.PlugT0;
        var sock = e.SockScr();
        var hand = e.PlugInHand();
        if (e.Calm)
        {
            return new PlugOut(hand.X, hand.Y, -1, 1, 1, 0);
        }

        if (e.Inject == "plugtp" && e.Dest != null && e.AppState != CyviroEngine.App.Off)
        {
            return new PlugOut(sock.X, sock.Y, -1, 1, 1, 0);
        }

        switch (e.PlugPh)
        {
            case CyviroEngine.PlugPhase.In:
            {
                var sc = e.T - e.PlugClickT;
                // After a click, the scale gets a damped ringing for 0.3 s. At sc = 0 the scale is
                // 0.94 − 0.08 = 0.86, and after that the kick decays with a 0.06 s time constant.
                var kick = sc < 0.3 ? -0.08 * Math.Exp(-sc / 0.06) * Math.Cos(sc * 40) : 0;
                return new PlugOut(sock.X, sock.Y, -1, 1, 0.94 + kick, 0);
            }
            case CyviroEngine.PlugPhase.Push:
            {
                var k = CyviroAnim.EaseIO(dt / CyviroEngine.DurPush);
                // Push eases the plug from hand to socket while its scale shrinks from 1.06 to
                // 0.92.
                return new PlugOut(CyviroMath.Lerp(hand.X, sock.X, k), CyviroMath.Lerp(hand.Y, sock.Y, k), -1, 1, CyviroMath.Lerp(1.06, 0.92, k), 0);
            }
            case CyviroEngine.PlugPhase.Pull:
            {
                var k = CyviroAnim.EaseIO(dt / CyviroEngine.DurPull);
                // Pull reverses Push and adds an arc: it lifts by up to 1.3·U, and shifts left by
                // 0.6 of that lift, at the middle of the move.
                var lift = 1.3 * e.G.U * CyviroMath.Bump(CyviroMath.Clamp(dt / CyviroEngine.DurPull, 0, 1));
                return new PlugOut(CyviroMath.Lerp(sock.X, hand.X, k) - lift * 0.6, CyviroMath.Lerp(sock.Y, hand.Y, k) - lift, -1, 1, CyviroMath.Lerp(0.94, 1, k) + 0.1 * CyviroMath.Bump(k), 0);
            }
            case CyviroEngine.PlugPhase.Show:
            {
                var k = CyviroMath.Clamp(dt / CyviroEngine.DurShow, 0, 1);
                // Over k 0 to 0.3, flip goes from cos 0 = 1 to cos π = −1. It holds −1 until 0.72,
                // then returns to 1 by the end. While flip is negative the third argument is 1
                // instead of −1. The fourth argument is |flip| floored at 0.05, and the scale
                // peaks at 1.30 when flip crosses 0.
                var flip = Math.Cos(Math.PI * (CyviroMath.Smooth(0, 0.3, k) - CyviroMath.Smooth(0.72, 1, k)));
                return new PlugOut(hand.X, hand.Y, flip < 0 ? 1 : -1, Math.Max(0.05, Math.Abs(flip)), 1.25 * (1 - 0.2 * Math.Abs(flip)) + 0.05, CyviroMath.Smooth(0.38, 0.62, k));
            }
            case CyviroEngine.PlugPhase.Aim:
                return new PlugOut(hand.X, hand.Y, -1, 1, 1.06, 0);
            default:
                return new PlugOut(hand.X, hand.Y, -1, 1, 1, 0);
        }
    }

    /// <summary>
    /// The cord runs from the home point down to y0, then to the plug's end, whose y is shifted by
    /// the plug scale K.
    /// </summary>
    private static CordOut CordPath(CyviroEngine e, PlugOut end)
    {
        var u = e.G.U;
        var home = e.HomeScr();
        var y0 = e.G.Cy + 55.4 * u;
        var x1 = end.X;
        var y1 = end.Y + 6.4399999999999995 * end.K * u;
        var hx = home.X + 4 * u;
        // Reach is 0.9 of the vertical gap, kept within 4·U and 14·U. With U = 1, a gap of 10
        // gives 9, and a gap of 30 gives 14.
        var reach = Math.Max(4 * u, Math.Min(14 * u, Math.Abs(y0 - y1) * 0.9));
        var s = CyviroAnim.Sign(x1 - hx);
        // The control point sits reach before the plug, on the side facing hx. A zero sign is
        // treated as 1.
        var cx = x1 - (s == 0 ? 1 : s) * reach;
        return new CordOut(home.X, home.Y, y0, hx, cx, x1, y1);
    }

    private static PlugFrame RenderPlug(CyviroEngine e)
    {
        var n = PlugNow(e);
        // PlugPos is stored for Probe, which reads (0,0) until this runs.
        e.PlugPos = new CyviroEngine.Pt(n.X, n.Y);
        var c = CordPath(e, n);

        var timed = (e.T - e.PlugPulseT) / CyviroEngine.DurPulse;
        var sck = e.T - e.PlugClickT;
        // Click-spark progress exists only in the In phase, during the first DurSpark seconds
        // after the click and outside Calm. Otherwise it is −1.
        var cf = (e.PlugPh == CyviroEngine.PlugPhase.In) && sck < CyviroEngine.DurSpark && !e.Calm ? sck / CyviroEngine.DurSpark : -1;
        // The second plug type is shown only during Show. Pulse progress is eased within [0,1) and
        // is −1 outside that range or while Calm.
        return new PlugFrame(
            n, c, e.PlugCur.X, e.PlugType, e.PlugPh == CyviroEngine.PlugPhase.Show ? e.PlugType2 : e.PlugType, e.PlugPh,
            (timed >= 0 && timed < 1 && !e.Calm) ? CyviroAnim.EaseIO(timed) : -1, cf, 0.5 + 0.5 * e.PlugCur.X,
            0.45 + 0.55 * e.PlugCur.X, e.Col.Color
        );
    }

    /// <summary>
    /// The bubble.
    /// </summary>
    private static BubbleFrame RenderBubble(CyviroEngine e)
    {
        var g = e.BubGeomOf();

        var tipX = e.G.Cx + e.BubTx.X;
        // Alpha is clamped to [0,1].
        var alpha = CyviroMath.Clamp(e.BubA.X, 0, 1);
        // For the "bubjump" injection the old bubble's spring supplies the scale, and the origin
        // moves to the tail tip.
        Bouncy? old = e.Inject == "bubjump" ? e.BubOld : null;
        var scale = old?.X ?? e.BubK.X;
        var ocx = old != null ? tipX : g.Cx;
        var ocy = old != null ? g.TipY : g.Cy;

        // BubOp keeps the bubble's own centre rather than the jump origin, and Probe reports it.
        e.BubOp = new CyviroEngine.BubOut(alpha, scale, g.X, g.Y, g.Cx, g.Cy, tipX);
        return new BubbleFrame(alpha, scale, g.X, g.Y, tipX, g.TipY, ocx, ocy);

    }

    public static CyviroProbe Probe(this CyviroEngine e)
    {
        // Probe must follow Render: a null FrameNow or HandsScr throws InvalidOperationException.
        var xf = e.FrameNow ?? throw new InvalidOperationException("Render() first");
        var ph = e.PlugPos ?? new CyviroEngine.Pt(0, 0);
        var hs = e.HandsScr ?? throw new InvalidOperationException("Render() first");
        var n = e.BlinkNowV;
        var g = e.G;
        var a = e.GaitS;
        // Each leg is given as the screen x of its foot, G.Cx plus the gait offset scaled by SF,
        // paired with the foot's lift.
        var legsD = new[] { new[] { g.Cx + a.F[0] * g.SF, a.Up[0] }, new[] { g.Cx + a.F[1] * g.SF, a.Up[1] } };
        return new CyviroProbe(
            e.T,
            CyviroEngine.Name(e.AppState),
            e.BubOp,
            CyviroEngine.Name(e.PlugPh),
            e.PlugId,
            e.PlugType,
            e.PlugCur.X,
            ph.X,
            ph.Y,
            legsD,
            xf.X0,
            e.Local(32, 36).Y,
            hs.Item1,
            hs.Item2,
            e.LidsL,
            e.LidsR,
            n?.Up ?? 0,
            n?.Low ?? 0,
            e.Bk.Kind,
            e.SymId,
            e.SymLeaving,
            e.SymK.X,
            e.SymA.X,
            e.HfA.X,
            e.HOpen.X,
            e.HeartA.X,
            e.Beat,
            e.AppState == CyviroEngine.App.Off ? 0.35 : 0.9,
            e.Stand.X,
            e.Gx.X,
            e.Gy.X,
            e.LastP.HeadX
        );
    }
}
