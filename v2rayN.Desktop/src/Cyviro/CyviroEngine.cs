/*
 * Drives an animated companion from the connection state in fixed steps of simulated time. Advance
 * turns real time into whole Tick calls. Each Tick runs, in order, the scene and plug planning,
 * the symbol planning, the face/arm/feeling planning, the spring stepping, the toast timer and the
 * speech bubble. Planners write only spring targets and timestamps, and the step methods then move
 * the springs toward them. SetApp, SetServer, SetToast and Boop are the outside inputs. They
 * change AppState, Dest and the trigger times that the next Tick reads, so their effects show up
 * on the following step, not at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace v2rayN.Desktop.Views.Cyviro;

/// <summary>
/// Fixed-step animation engine for the companion: plans actions, feelings, gaze and arms
/// from the connection state and steps its springs at a fixed rate.
/// </summary>
public sealed class CyviroEngine
{
    /// <summary>
    /// Advance only ever calls Tick with this step size and carries any remainder, so all rates and
    /// durations below are in simulated seconds.
    /// </summary>
    public const double DT = 1.0 / 120.0;             // physics step (real seconds)
    public const double Hz = 56.0;
    /// <summary>
    /// Scene coordinates: SceneScr maps them to the screen as Cx + x·U, Cy + y·U with U = R/100.
    /// With the default geometry (R 108.5, Cx 196.5, Cy 108.5), the socket (PoleX, SockY) lands at
    /// about (261.6, 145.4).
    /// </summary>
    public const double PoleX = 60, PoleTop = -40, SockY = 34;
    /// <summary>
    /// FlagRectOf keeps the flag's width and height fixed and moves its top from FlagStart up to
    /// -39 as the hoist goes from 0 to 1.
    /// </summary>
    public const double FlagW = 24, FlagH = 16, FlagStart = 6;
    /// <summary>
    /// HomeSockX and HomeSockY are the scene point returned by HomeScr.
    /// </summary>
    public const double HomeX = -68, HomeSockX = -68, HomeSockY = 44;
    /// <summary>
    /// XAt is the walk goal while live and the resting spot while plugged in, XBack is the goal
    /// after a server switch, and PlugK shifts the aim point left of the socket in units of U.
    /// </summary>
    public const double Hold = 0.34, XAt = 15, XBack = 10, PlugK = 1.4;
    /// <summary>
    /// Vertical gap, in units of U, between the hand and the held plug. PlugInHand adds it below
    /// the hand, and PlanArms subtracts it above the socket, so the plug ends up in the socket.
    /// </summary>
    public const double PlugHang = 8.12;
    /// <summary>
    /// Shared time span: the click window, the minimum saccade hold, the decay of Land, and the
    /// fade of scenes that are not the destination.
    /// </summary>
    public const double OutTau = 0.7;
    /// <summary>
    /// Seconds connected after which Stand relaxes to 0.3 and WCalm rises to 0.3.
    /// </summary>
    public const double RelaxAfter = 40;
    /// <summary>
    /// Welcome is how long the welcome runs after WelcomeT. SymOpenS bounds several short windows
    /// (proud, laugh, symbol open, bubble delay). ShowConnectedS is how long the connected toast
    /// stays up.
    /// </summary>
    public const double Welcome = 2.1, SymOpenS = 0.9, ShowConnectedS = 2.0;
    /// <summary>
    /// DurPush is the Push phase length and is reused as the wave delay, the squash window and the
    /// edge act extension. DurPull, DurShow and DurPulse time the Pull phase, the Show phase and
    /// the heart pulse decay.
    /// </summary>
    public const double DurPush = 0.10, DurPull = 0.34, DurShow = 0.62, DurPulse = 0.28, DurSpark = 0.22;
    /// <summary>
    /// Bubble box size and tail height used by BubGeomOf. BubKIn is the scale a new bubble snaps
    /// to, and BubKOut is the scale it shrinks toward while hiding.
    /// </summary>
    public const double BubW = 138, BubH = 44, BubTail = 7, BubKIn = 0.96, BubKOut = 0.975;
    /// <summary>
    /// Spring rates for the bubble growing in (BubWIn) and fading out (BubWOut).
    /// </summary>
    public const double BubWIn = 14, BubWOut = 24, BubWTip = 5;
    public const int WinBuckets = 6;

    /// <summary>
    /// Simulated clock, advanced only by Tick.
    /// </summary>
    public double T { get; private set; }
    public App AppState { get; private set; } = App.Off;
    /// <summary>
    /// Starts at -30 so the time since the state began is already large at start-up. PlanCyviro
    /// also reads a negative value as "no SetApp yet" and keeps the figure down.
    /// </summary>
    public double AppSince { get; private set; } = -30;
    public string? ToastText { get; private set; }
    public bool Calm;
    public string? Inject;
    /// <summary>
    /// Default layout. LayoutStand and LayoutApp replace it whole.
    /// </summary>
    public Geo G = new(393, 852, 300, 196.5, 298, 108.5, 6.6, 39.6, 491);
    public bool FitSky { get; set; } = true;
    public string Server { get; private set; } = "auto";
    public string? Dest { get; private set; }
    /// <summary>
    /// Key of the last recorded arrival, built as dest + "@" + AppSince. Each new connection
    /// therefore counts as a fresh arrival, even to the same server.
    /// </summary>
    public string? ArriveId { get; private set; }
    public double ArriveT { get; private set; } = -9;
    /// <summary>
    /// Every random pick in this class draws from this generator.
    /// </summary>
    public readonly Rng32 Rng;
    /// <summary>
    /// Filled by Log only while LogTransitions is true.
    /// </summary>
    public readonly List<Transition> Transitions = new();
    public bool LogTransitions;
    public double DtLast;
    public double Beat;
    public double BeatAmp;
    public Pt? ToastIcon;
    /// <summary>
    /// Gaze follows Pointer for 2.4 s after PointerT.
    /// </summary>
    public Pt? Pointer;
    public double PointerT = -9;
    public bool ToastVisible;
    /// <summary>
    /// Time at which StepToast hides the toast. Null means no automatic hide.
    /// </summary>
    private double? _toastHideAt;
    /// <summary>
    /// Per-server tables, filled for every entry of Servers in the constructor. SceneLag is a
    /// first-order lag toward the server's brightness target, and SceneW is a spring that follows
    /// it. SceneLast is -1 until the server first becomes Dest.
    /// </summary>
    public readonly Dictionary<string, Spring> SceneW = new();
    public readonly Dictionary<string, double> SceneLag = new();
    public readonly Dictionary<string, double> SceneLast = new();
    public readonly Dictionary<string, Spring> FlagIn = new();
    /// <summary>
    /// Land jumps to 1 when a plug is planted there and decays over OutTau. Planted is true only
    /// for the server whose plug is currently in and lit.
    /// </summary>
    public readonly Dictionary<string, double> Land = new();
    public readonly Dictionary<string, bool> Planted = new();
    /// <summary>
    /// Target 1 during NetLost, otherwise 0.
    /// </summary>
    public readonly Spring Fog = new(0, 3.2);
    public string? HflagId;
    /// <summary>
    /// Six on/off levels (1 or 0.15), one of which PlanScenes flips every 3 to 7 s. The LifeS
    /// springs smooth them.
    /// </summary>
    private readonly double[] _homeLife = Enumerable.Repeat(1.0, 6).ToArray();
    private double _lifeAt = 3;
    public readonly Spring[] LifeS = Enumerable.Range(0, 6).Select(_ => new Spring(1, 1.5)).ToArray();
    /// <summary>
    /// Target set by PlanCyviro from the state: 0 when at home and off, up to 1 when fully up.
    /// </summary>
    public readonly Bouncy Stand = new(0, 11, 0.5);
    public double FlirtB;
    /// <summary>
    /// The x the gait walks toward. StepGait plans steps until the body is within 0.5 of it.
    /// </summary>
    public double WalkTo;
    public readonly Spring Turn = new(0, 6);
    public double RestX;
    /// <summary>
    /// When true and no walking is needed, StepGait steps on the spot with alternating feet.
    /// </summary>
    public bool InPlace;
    /// <summary>
    /// Shortens the step duration from 0.28 s to 0.22 s.
    /// </summary>
    public bool Hurry;
    /// <summary>
    /// Shoulder angles in degrees. PlanArms passes their targets through NearDeg against the
    /// current value.
    /// </summary>
    public readonly Bouncy ArmR = new(12, 7.5, 0.62);
    public readonly Bouncy ArmL = new(12, 7.5, 0.62);
    /// <summary>
    /// Eases toward StateColor of the current state every step.
    /// </summary>
    public readonly ColorSpring Col = new(CyviroEngine.ColSleep, 6);
    public readonly Spring Squash = new(0, 16);
    public readonly Spring HeartA = new(0, 4);
    public readonly Spring BumpH = new(0, 9);
    public readonly Spring HOpen = new(0, 13);
    public readonly Spring HfA = new(0, 6);
    public readonly Spring HGlow = new(0.3, 5);
    /// <summary>
    /// HPulseT starts a heart glow pulse, and PlantT is the last time a plug was planted.
    /// </summary>
    public double HPulseT = -9, PlantT = -9, PingT = -9;
    /// <summary>
    /// Grows by dt over the beat interval, so its fractional part is the position within one
    /// heartbeat.
    /// </summary>
    public double BeatPh;
    public double HopT = -9;
    public readonly Bouncy Neck = new(0.35, 9, 0.4);
    public readonly Spring Lift = new(0, 7);
    public readonly Bouncy Tilt = new(0, 9, 0.45);
    public readonly Spring Curious = new(0, 7);
    public readonly Spring Zoom = new(0, 9);
    public readonly Spring Hide = new(0, 5);
    public readonly Spring Shift = new(0, 6);
    public readonly Spring Wink = new(0, 16);
    public readonly Spring WinkL = new(0, 9);
    public readonly Spring ExtR = new(0, 9);
    public readonly Spring ExtL = new(0, 9);
    public readonly Spring GripR = new(0.95, 12);
    public readonly Spring GripL = new(0.35, 12);
    public readonly Spring Lean = new(0, 6);
    public double ClickT = -9;
    /// <summary>
    /// Current saccade point, redrawn at SacAt.
    /// </summary>
    public double SacX;
    public double SacY = 0.5;
    public double SacAt = 1;
    public readonly Gait GaitS = new();
    /// <summary>
    /// Gear speed in revolutions per second. Gear is the resulting angle in degrees. GearKick and
    /// GearKickAt hold the random error stutter and its next re-roll time.
    /// </summary>
    public readonly Spring GearW = new(0.1, 2.4);
    public double Gear, GearKick, GearKickAt;
    /// <summary>
    /// Phase advanced with a period of 3.2 to 4.8 s depending on WSleep.
    /// </summary>
    public double BrPh;
    /// <summary>
    /// Earliest time PlanCyviro may pick a new act.
    /// </summary>
    public double NextActAt = 3;
    public Act? ActNow;
    /// <summary>
    /// The last three act names picked. PickAct skips them so acts do not repeat back to back.
    /// </summary>
    public List<string> Recent = new();
    public double WelcomeT = -99, SayT = -9, SayT2 = -9;
    /// <summary>
    /// ReliefUntil ends the relief look, and LastHello spaces out the hello pool.
    /// </summary>
    public double BoopT = -9, ReliefUntil = -9, LastHello = -99;
    public readonly Bouncy ElbowR = new(0, 15, 0.42);
    public readonly Bouncy ElbowL = new(0, 15, 0.42);
    public readonly Bouncy WristR = new(0, 18, 0.35);
    public readonly Bouncy WristL = new(0, 18, 0.35);
    public readonly Spring LLx = new(0, 12);
    public readonly Spring LLy = new(0, 12);
    public readonly Spring LRx = new(0, 12);
    public readonly Spring LRy = new(0, 12);
    public readonly Bouncy LagY = new(0, 13, 0.28);
    public readonly Bouncy LagX = new(0, 11, 0.30);
    /// <summary>
    /// Hop curve of the latest StepAll, kept for drawing.
    /// </summary>
    public CyviroAnim.Hop Hc = CyviroAnim.Hop.None;
    // feelings
    public readonly Spring WSleep = new(0, 3.2);
    public readonly Spring WFlirt = new(0, 10);
    public readonly Spring WHappy = new(0, 7.5);
    public readonly Spring WSad = new(0, 5);
    public readonly Spring WWorry = new(0, 7);
    public readonly Spring WCalm = new(0, 1.5);
    public readonly Spring WSquint = new(0, 18);
    public readonly Spring WCheeks = new(0, 3.5);
    public readonly Spring WLaugh = new(0, 8);
    public readonly Spring WSurprise = new(0, 14);
    public readonly Spring WShy = new(0, 6);
    public readonly Spring WProud = new(0, 6);
    public readonly Spring WRelief = new(0, 5);
    public readonly Spring WFocus = new(0, 9);
    public readonly Spring WAha = new(0, 16);
    public readonly Spring Gx = new(0, 10);
    public readonly Spring Gy = new(0, 10);
    /// <summary>
    /// The fifteen feeling springs. PlanCyviro zeroes all their targets at the start of every plan
    /// and steps them together at its end.
    /// </summary>
    private readonly Spring[] _feelings;
    public double TyNow;
    public EyePose LidsL, LidsR;

    /// <summary>
    /// Current blink: Kind is null until the first blink. T0 is its start, and Next is the earliest
    /// time ScheduleBlink may start another.
    /// </summary>
    public sealed class Blink
    {
        public string? Kind;
        public double T0 = -9, Next = 2.4;
    }
    public readonly Blink Bk = new();
    public CyviroGeom.BlinkNow BlinkNowV;
    public readonly Spring SunW = new(0.5, 1.2);
    /// <summary>
    /// Symbol shown after arrival: SymK is its pop scale, SymA its visibility, SymOpen its brief
    /// open state, and SymId the server it belongs to. SymLeaving marks the fade out before SymId
    /// is cleared.
    /// </summary>
    public readonly Bouncy SymK = new(0, 15, 0.5);
    public readonly Spring SymA = new(0, 6);
    public double SymLandT = -9;
    public readonly Spring SymOpen = new(0, 9);
    public string? SymId;
    public bool SymLeaving;
    /// <summary>
    /// PlugType is the plug shape in hand. PlugType2 holds the new shape during the Show phase
    /// until it is adopted.
    /// </summary>
    public string PlugType = "F";
    public string PlugType2 = "F";
    /// <summary>
    /// PlugPh is the plug phase, and PlugT0 the time that phase began. Phase durations are measured
    /// from PlugT0.
    /// </summary>
    public PlugPhase PlugPh = PlugPhase.Hand;
    public double PlugT0;
    public readonly Spring PlugInA = new(0, 7);
    /// <summary>
    /// Current through the plug: target 1 while lit and connected, 0.12 while lit otherwise, 0 when
    /// not lit.
    /// </summary>
    public readonly Spring PlugCur = new(0, 5);
    public double PlugClickT = -9;
    /// <summary>
    /// Server the plug was last clicked into. PlugBack asks the figure to walk to XBack before
    /// plugging in again.
    /// </summary>
    public string? PlugId;
    public bool PlugBack;
    public double PlugPulseT = -9;
    public double PlugSparkT = -9;
    /// <summary>
    /// PlugLit is set to 1 on a click and decays to 0 over 0.5 s. PlugRise entries are created on
    /// first use in PlanPlug.
    /// </summary>
    public readonly Dictionary<string, double> PlugLit = new();
    public readonly Dictionary<string, Bouncy> PlugRise = new();
    /// <summary>
    /// Time of the last switch to Connected that has not yet been matched by a click. PlugDelays
    /// collects the gap each time a click follows.
    /// </summary>
    public double PlugConnT = -9;
    public readonly List<double> PlugDelays = new();
    /// <summary>
    /// When set, gaze targets this point instead of the computed plug-in-hand point.
    /// </summary>
    public Pt? PlugPos;
    public readonly Spring BubA = new(0, 14);
    /// <summary>
    /// Bubble alpha, scale and tail x. BubShownAt marks the tick the bubble last appeared.
    /// </summary>
    public readonly Spring BubK = new(0.96, 14);
    public Bouncy? BubOld;
    public double BubHideUntil = -9;
    public readonly Spring BubTx = new(0, 5);
    public double BubShownAt = -9;
    /// <summary>
    /// When set, Local and ToGrid use this frame instead of computing one with XfNow.
    /// </summary>
    public FrameXf? FrameNow;
    public BubOut? BubOp;
    /// <summary>
    /// Hand points supplied from outside (right then left). HandPt prefers them over its own arm
    /// geometry.
    /// </summary>
    public (Pt, Pt)? HandsScr;
    public Pt? HeadScr;
    public Pose LastPose;
    /// <summary>
    /// Last pose figures (head position, body offset Ty) read by gaze, arm solving and the bubble
    /// tip.
    /// </summary>
    public CyviroPoser.Last LastP = new(0, 32, 24, 18, 0);
    /// <summary>
    /// Real time not yet consumed by whole Ticks, always below DT after Advance returns.
    /// </summary>
    private double _acc;

    /// <summary>
    /// Creates the per-server entries for every listed server, so later indexing by Dest or PlugId
    /// never misses, as long as those hold a listed id.
    /// </summary>
    public CyviroEngine(int seed = 20102026)
    {
        Rng = new Rng32(seed);
        foreach (var c in Servers)
        {
            SceneW[c] = new Spring(0, 7);
            SceneLag[c] = 0;
            SceneLast[c] = -1;
            FlagIn[c] = new Spring(0, 30);
            Land[c] = 0;
            Planted[c] = false;
        }

        _feelings = new[]
        {
            WSleep, WFlirt, WHappy, WSad, WWorry, WCalm, WSquint, WCheeks, WLaugh, WSurprise, WShy, WProud,
            WRelief, WFocus, WAha
        };
    }

    /// <summary>
    /// Picks a random act from the pool, leaving out the Recent ones. If none remain, Recent
    /// shrinks to its last name and a retry comes 0.4 s later. Otherwise the act runs for its
    /// ActDur, and the next pick waits 1.2 to 3.8 s more. Example: "wink" at T 10 runs until 10.9,
    /// and the next pick comes between 12.1 and 14.7.
    /// </summary>
    private void PickAct(IReadOnlyList<string> pool0)
    {
        var pool = pool0.Where(p => !Recent.Contains(p)).ToList();
        if (pool.Count == 0)
        {
            // Keeping only the most recent name makes the other names eligible again, so a
            // two-name pool like the hello pool alternates.
            Recent = Recent.Skip(Math.Max(0, Recent.Count - 1)).ToList();
            NextActAt = T + 0.4;
            return;
        }
        var name = pool[(int)Math.Floor(Rng.Next() * pool.Count)];
        // Random direction (±1) that several acts use to mirror their motion.
        var side = Rng.Next() < 0.5 ? -1.0 : 1.0;
        ActNow = new Act(name, T, T + ActDur[name], side);
        var r = new List<string>(Recent) { name };
        // Recent holds at most three names.
        Recent = r.Skip(Math.Max(0, r.Count - 3)).ToList();
        NextActAt = T + ActDur[name] + 1.2 + Rng.Next() * 2.6;
    }

    /// <summary>
    /// Shoulder angles and extensions for both arms.
    /// </summary>
    private readonly record struct Cup(double AR, double AL, double ER, double EL);

    /// <summary>
    /// Solves each arm toward the point (px, py) in body grid units, offset sideways by ±spread.
    /// The angles are passed through NearDeg against the current arm angles.
    /// </summary>
    private Cup CupArms(double px, double py, double spread)
    {
        var r = CyviroGeom.ArmSolve(1, px + spread, py, LastP.Ty);
        var l = CyviroGeom.ArmSolve(-1, px - spread, py, LastP.Ty);
        return new Cup(CyviroAnim.NearDeg(r.Deg, ArmR.X), CyviroAnim.NearDeg(l.Deg, ArmL.X), r.Ext, l.Ext);
    }

    /// <summary>
    /// Moves the two feet and the body toward WalkTo one step at a time. At rest the feet stand at
    /// X-8 and X+8. A step is planned only when none is in progress, and it then plays over its
    /// duration.
    /// </summary>
    private void StepGait(double dt)
    {
        var g = GaitS;
        // Step duration in seconds: slower when Calm, quicker when Hurry.
        var pulse = Calm ? 0.44 : Hurry ? 0.22 : 0.28;
        // With Inject set to "skate", the body glides at up to 28 units per second with both feet
        // flat and no steps.
        if (Inject == "skate")
        {
            var dx = CyviroMath.Clamp(WalkTo - g.X, -dt * 28, dt * 28);
            g.X += dx;
            g.F[0] = g.X - 8;
            g.F[1] = g.X + 8;
            g.Up[0] = 0;
            g.Up[1] = 0;
            return;
        }

        if (g.St is null)
        {
            // f is the remaining distance. dl and dr are how far each foot sits from its rest
            // spot.
            var f = WalkTo - g.X;
            var sg = CyviroAnim.Sign(f);
            var dl = g.F[0] - (g.X - 8);
            var dr = g.F[1] - (g.X + 8);
            var idx = -1;
            double tx = 0, bx = g.X;
            var push = false;
            // Walking: the lead foot on the travel side steps up to 10 units ahead, or if the other
            // foot moved last the trailing foot closes up to it; a direction change always leads
            // with the travel-side foot.
            if (Math.Abs(f) > 0.5)
            {
                // R is the index of the foot on the travel side (1 when moving right), and L is
                // the other foot. Worked walk from X 0 to 15: R steps from 8 to 18 (body to 5), L
                // closes to 2 (body 10), R steps to 23 (body 12.5), then L closes to 7 (body 15).
                var R = sg > 0 ? 1 : 0;
                var L = 1 - R;
                idx = g.Dir != sg ? R : g.Last == L ? R : L;
                if (idx == R)
                {
                    var step = Math.Min(10, Math.Abs(f));
                    tx = g.F[R] + sg * step;
                    bx = (tx + g.F[L]) / 2;
                }
                else
                {
                    // The trailing foot lands a full stance width (16) behind the lead foot, and
                    // the body moves to their midpoint.
                    tx = g.F[R] - sg * 2 * 8;
                    bx = (tx + g.F[R]) / 2;
                }

                g.Dir = sg;
            }
            else if (Math.Max(Math.Abs(dl), Math.Abs(dr)) > 0.4)
            {
                idx = Math.Abs(dl) > Math.Abs(dr) ? 0 : 1;
                tx = g.X + (idx == 1 ? 8.0 : -8.0);
                bx = (tx + g.F[1 - idx]) / 2;
            }
            else if (InPlace && T - g.EndT > 0.1)
            {
                idx = g.Last == 0 ? 1 : 0;
                tx = g.F[idx];
                push = true;
                g.Dir = 0;
            }

            if (idx >= 0)
                g.St = new Gait.Step(idx, g.F[idx], tx, T, push ? 0.38 : pulse, g.X, bx,
                    push ? 1.5 : 2.6);
        }

        // Landing dip weight: 1 at the moment of landing, decaying with a 0.09 s time constant,
        // and 0 before the first landing.
        var settle = Math.Exp(-Math.Max(0, T - g.LandT) / 0.09) * (T >= g.LandT ? 1 : 0);
        if (g.St is { } s)
        {
            var tm = CyviroMath.Clamp((T - s.T0) / s.T, 0, 1);
            // The foot waits for the first 18% of the step time before it leaves the ground.
            var u = CyviroMath.Clamp((tm - 0.18) / 0.82, 0, 1);
            g.F[s.I] = CyviroMath.Lerp(s.From, s.To, CyviroAnim.EaseIO(u));
            g.Up[s.I] = s.Up * Math.Sin(Math.PI * u);
            // The foot tilts against its travel, in proportion to the step length, peaking
            // mid-swing.
            g.Rot[s.I] = (s.To - s.From) * -0.9 * Math.Sin(Math.PI * u);
            // The body follows the foot with a 0.1 delay and takes 0.9 of the step time
            // to get there.
            g.X = CyviroMath.Lerp(s.Bx0, s.Bx1, CyviroAnim.EaseIO(CyviroMath.Clamp((tm - 0.1) / 0.9, 0, 1)));
            var sgn = s.I == 0 ? 1.0 : -1.0;
            // Weight shifts toward the standing foot. It peaks a little earlier than mid-step and
            // returns to 0 by about 91% of the step.
            g.Shift = sgn * 0.9 * Math.Sin(Math.PI * CyviroMath.Clamp(tm * 1.1, 0, 1));
            g.Bob = 0.8 * Math.Sin(Math.PI * u) - 0.6 * settle;
            // At the end the foot is set exactly on its target with no lift or tilt, and the
            // landing time starts the settle dip.
            if (tm >= 1)
            {
                g.F[s.I] = s.To;
                g.Up[s.I] = 0;
                g.Rot[s.I] = 0;
                g.Last = s.I;
                g.EndT = T;
                g.LandT = T;
                g.St = null;
            }
        }
        else
        {
            // Between steps the side shift fades out with a rate of 8 per second.
            g.Shift *= Math.Exp(-dt * 8);
            g.Bob = -0.6 * settle;
        }
    }

    /// <summary>
    /// Starts a new blink once Bk.Next is reached. When off, 70% are slow and the rest normal.
    /// Otherwise 68% normal, 12% slow, 8% half and 12% double. The next one is due after this
    /// blink's length plus 1.8 s (2.8 s when off) plus up to 3.8 s.
    /// </summary>
    private void ScheduleBlink(bool off)
    {
        if (T < Bk.Next) return;
        var r = Rng.Next();
        Bk.Kind = off ? (r < 0.7 ? "slow" : "normal")
            : r < 0.68 ? "normal" : r < 0.8 ? "slow" : r < 0.88 ? "half" : "double";
        Bk.T0 = T;
        Bk.Next = T + CyviroGeom.BlinkTotal(Bk.Kind) + (off ? 2.8 : 1.8) + Rng.Next() * 3.8;
    }

    /// <summary>
    /// Starts a blink of the given kind unless one is still playing. Next is moved so a scheduled
    /// blink starts no sooner than 0.8 s after this one ends.
    /// </summary>
    private void ForceBlink(string kind)
    {
        if (Bk.Kind is { } k && T - Bk.T0 < CyviroGeom.BlinkTotal(k)) return;
        Bk.Kind = kind;
        Bk.T0 = T;
        Bk.Next = Math.Max(Bk.Next, T + CyviroGeom.BlinkTotal(kind) + 0.8);
    }

    /// <summary>
    /// Lid state at time T. A "double" blink plays a normal blink, then the second blink shape
    /// after the first one's close, hold and open time plus DoubleGap. The two are merged: lid
    /// travel adds, and the other channels take the larger value.
    /// </summary>
    public CyviroGeom.BlinkNow BlinkNowOf()
    {
        if (Bk.Kind is not { } kind) return CyviroGeom.BlinkNow.None;
        var one = kind == "double" ? "normal" : kind;
        var k = CyviroGeom.BlinkKindOf(one);
        var t = T - Bk.T0;
        var snap = Inject == "lidsnap";
        var first = CyviroAnim.BlinkOne(t, k, snap);
        if (kind != "double") return first;
        var gap = k.Close + k.Hold + k.Open + CyviroGeom.DoubleGap;
        var second = CyviroAnim.BlinkOne(t - gap, CyviroGeom.BlinkSecond, snap);
        return new CyviroGeom.BlinkNow(
            first.Up + second.Up,
            Math.Max(first.Low, second.Low),
            Math.Max(first.Brow, second.Brow),
            Math.Max(first.Sq, second.Sq));
    }

    /// <summary>
    /// Screen point of the head from the last pose.
    /// </summary>
    public Pt EyesPoint() => Local(LastP.HeadX, LastP.HeadY);

    /// <summary>
    /// Gaze offset toward a screen point, scaled to the gaze limits. It reaches full strength at a
    /// distance of 0.2·G.B and falls off linearly below that. With B 300, a target 30 px to the
    /// right gives half the horizontal limit. A zero distance yields (0, 0).
    /// </summary>
    private (double, double) LookAt(Pt p)
    {
        var eyes = EyesPoint();
        var dx = p.X - eyes.X;
        var dy = p.Y - eyes.Y;
        var d = CyviroGeom.Hypot(dx, dy);
        if (d == 0) d = 1;
        var m = CyviroMath.Clamp(d / (G.B * 0.2), 0, 1);
        return (dx / d * CyviroGeom.GazeMaxX * m, dy / d * CyviroGeom.GazeMaxY * m);
    }

    /// <summary>
    /// Chooses the gaze target by a fixed priority list, and the first matching case wins. The
    /// fallback dwell point is the saccade scaled by 0.5 and 0.3 around a vertical 0.5. For
    /// example, SacX 1.7 and SacY -0.6 give (0.85, 0.32).
    /// </summary>
    private (double, double) GazeTarget(string? actK, Pt? fs, bool welcoming, double wel, double ap)
    {
        var s = AppState;
        const double dwellSx = 0.5, dwellSy = 0.3;
        var dwell = (SacX * dwellSx, 0.5 + SacY * dwellSy);
        if (Calm) return (0, 0.4);
        var pulse = T - PlugClickT;
        // Right after a click the eyes check the socket for 0.14 s, then glance at the toast icon
        // if it is showing.
        if (PlugPh == PlugPhase.In && pulse < 0.6)
        {
            if (pulse < 0.14) return LookAt(SockScr());
            if (ToastIcon is { } t && ToastVisible) return LookAt(t);
            return dwell;
        }

        if (PlugPh == PlugPhase.Show)
        {
            return LookAt(PlugPos ?? PlugInHand());
        }

        // While aiming, pushing or pulling, the eyes stay on the socket unless an "island" act has
        // a toast icon to look at.
        if (PlugPh == PlugPhase.Aim || PlugPh == PlugPhase.Push || PlugPh == PlugPhase.Pull)
        {
            if (actK == "island" && ToastIcon is { } i) return LookAt(i);
            return LookAt(SockScr());
        }

        // The moon is a fixed point up and left of the centre, 1.5 R across and 1.8 R up.
        if (actK == "moon") return LookAt(new Pt(G.Cx - 1.5 * G.R, G.Cy - 1.8 * G.R));
        if (actK == "plugLook") return LookAt(PlugPos ?? PlugInHand());
        // A freshly shown toast draws the eyes for SymOpenS seconds, except when connected.
        if (ToastVisible && T - SayT < SymOpenS && ToastIcon is { } ti && s != App.Connected) return LookAt(ti);
        if (actK == "island" && ToastIcon is { } ti2) return LookAt(ti2);
        if (welcoming)
        {
            // During the welcome the eyes stay on the flag until SymOpenS into it, then return to
            // the dwell point.
            if (wel >= SymOpenS || fs is not { } fp) return dwell;
            return LookAt(fp);
        }


        if (actK == "edge")
        {
            // Edge act: the eyes look one way between 30% and 72% of the act and the other way
            // outside it.
            if (ap > 0.30 && ap < 0.72) return (-2.6, 0.4);
            return (2.0, 0.6);
        }

        // Looks up, with a left or right sign fixed by the act's start time, so it holds for the
        // whole act.
        if (actK == "sky" && ActNow is { } sk) return (0.78 * CyviroAnim.Sign(Math.Sin(sk.T0)), -2.0);
        // After 15% of the act, shy looks down and away from the act's side.
        if (actK == "shy") { if (ActNow is { } shy) { if (ap >= 0.15) return (-shy.Side * 2.8, 2.3); return dwell; } }
        if ((actK == "flirt")) return (0.2, 0.2);
        if (actK == "cross" || actK == "wink" || actK == "you" || actK == "hello" || actK == "proud")
            return dwell;
        if (Pointer is { } ptr && T - PointerT < 2.4) return LookAt(ptr);
        if (s == App.NetLost)
        {
            // Network lost: alternates every 1.3 s between the socket and a fixed glance up and
            // right.
            if (T % 2.6 >= 1.3) return (1.56, -1.4);
            return LookAt(SockScr());
        }

        if (s == App.Error) return (0, 2.0);
        // While waiting, the eyes stay on the socket, but during the first 1.0 s of every 3.1 s
        // they glance at a visible toast icon.
        if (IsWaiting(s) && Dest is not null)
        {
            if (ToastIcon is { } t && ToastVisible && T % 3.1 < 1.0) return LookAt(t);
            return LookAt(SockScr());
        }

        // Looks at the flag during a flag act, or once connected while the destination is planted
        // but not yet fully lit.
        var foundIt = actK == "flag" || s == App.Connected && DestW() < 0.97 && Dest is { } dh && Planted.GetValueOrDefault(dh);
        if (foundIt && fs is not null) return LookAt(fs.Value);
        return dwell;
    }

    /// <summary>
    /// Target gear speed for the state. On Error it re-rolls every 0.16 to 0.56 s: a 55% chance of
    /// stopping, otherwise 0.25 to 0.7.
    /// </summary>
    private double GearTarget(double since)
    {
        var s = AppState;
        if (s == App.Error)
        {
            if (T >= GearKickAt)
            {
                GearKick = Rng.Next() < 0.55 ? 0 : 0.25 + Rng.Next() * 0.45;
                GearKickAt = T + 0.16 + Rng.Next() * 0.4;
            }

            return GearKick;
        }

        return s switch
        {
            App.Off => WSleep.X > 0.6 ? 0.025 : 0.12,
            App.Connecting => 1.1,
            App.Checking => 1.35,
            App.Switching => 1.2,
            App.NetLost => 0.5 + 0.3 * Math.Max(0, Math.Sin(T * 3.3)),
            App.Connected => since < 2.5 ? 0.6 : 0.2,
            _ => GearKick,
        };
    }

    /// <summary>
    /// Per-tick planner for acts, posture, walking, arms, feelings, blinks, turn and gaze. It must
    /// run after PlanScenes and PlanSym because it reads the plug phase, arrival and planting they
    /// update. With Inject set to "freeze", no targets change.
    /// </summary>
    private void PlanCyviro(double dt)
    {
        if (Inject == "freeze") return;
        var s = AppState;
        var since = T - AppSince;
        // Feeling targets start at 0 every tick, so only the feelings a planner raises this tick
        // stay up.
        foreach (var f in _feelings) f.T = 0;
        var welcomingT = T - WelcomeT;
        var live = IsLive(s) && Dest is not null;
        var isPlugIn = PlugPh == PlugPhase.In;
        var d0 = Dest;
        // Arriving means connected, but PlanScenes has not yet recorded the arrival for this
        // connection's key.
        var arriveKey = d0 is null ? null : d0 + "@" + Num(AppSince);
        var arriving = s == App.Connected && d0 is not null && ArriveId != arriveKey;
        // Waiting also covers an arrival before the plug is in.
        var waiting = IsWaiting(s) || arriving && !isPlugIn;
        var welcoming = s == App.Connected && welcomingT >= 0 && welcomingT < Welcome;
        var pulse = T - PlugClickT;
        // Clicking is the OutTau window after the plug clicked in.
        var clicking = isPlugIn && pulse < OutTau;
        // Held covers every phase where the plug moves in hand, plus the click window. Holding is
        // anything but fully in.
        var held = PlugPh is PlugPhase.Show or PlugPhase.Aim or PlugPhase.Push or PlugPhase.Pull || clicking;
        var holding = PlugPh != PlugPhase.In;
        var off = s == App.Off;
        // Home means standing still near x 0 with the plug in hand.
        var home = Math.Abs(GaitS.X) < 0.6 && GaitS.St is null && PlugPh == PlugPhase.Hand;
        var sinceAgree = T - PlantT;
        var proudNow = sinceAgree < SymOpenS && s == App.Connected;

        // Plug handling and the proud moment cancel any act and keep new ones off for at least 1
        // s.
        if (held || proudNow)
        {
            ActNow = null;
            NextActAt = Math.Max(NextActAt, T + 1.0);
        }

        if (T >= NextActAt)
        {
            IReadOnlyList<string> pool = Array.Empty<string>();
            // Pool choice by situation, checked in order. If none fits, the pool stays empty and
            // the next try comes in 0.5 s.
            if (waiting && since > 1.2 && PlugPh == PlugPhase.Hand && GaitS.St is null)
                pool = ToastVisible ? PoolIslandWait : PoolWait;
            else if (waiting && PlugPh == PlugPhase.Aim && since > 0.6)
                pool = PoolAim;
            else if (s == App.Connected && isPlugIn && welcomingT > 3.1)
                pool = since > 18 && T - LastHello > 22 ? PoolHello : PoolConnected;
            else if (off && home && since > 3)
                pool = PoolOff;

            // Calm drops the acts that move the body around.
            if (Calm) pool = pool.Where(p => p != "edge" && p != "hop" && p != "sway").ToList();
            // With walk or skate injected while connected, the pool becomes up to two of edge,
            // shuffle and hello. Recent ones are left out, and "edge" is appended as a fallback.
            // With Recent holding only "edge", it is shuffle and hello.
            if ((Inject == "walk" || Inject == "skate") && pool.Count > 0 && s == App.Connected)
                pool = new[] { "edge", "shuffle", "hello" }.Where(p => !Recent.Contains(p))
                    .Concat(new[] { "edge" }).Take(2).ToList();
            if (pool.Count > 0) PickAct(pool);
            else NextActAt = T + 0.5;
            if (ActNow is not null && ActNow.K == "hello") LastHello = T;
        }

        var act = ActNow;
        // An edge act whose time is up stays alive in DurPush increments until the body is back at
        // RestX and not mid-step.
        if (act is { K: "edge" } && act.Until <= T)
            if (Math.Abs(GaitS.X - RestX) > 0.6 || GaitS.St is not null)
                act.Until = T + DurPush;
        var actObj = act is not null && act.Until > T ? act : null;
        var actK = actObj?.K;
        // ap is act progress from 0 at start to 1 at Until.
        var ap = actObj is not null ? (T - actObj.T0) / (actObj.Until - actObj.T0) : 0;
        var side = actObj?.Side ?? 1;

        WSleep.T = 0;
        // Stand target: down at home when off, partly down at home on error, relaxed after a long
        // connection, otherwise up.
        if (off) Stand.T = home ? 0 : 1;
        else if (s == App.Error) Stand.T = home ? 0.55 : 1;
        else if (s == App.Connected && since > RelaxAfter) Stand.T = 0.3;
        else Stand.T = 1;
        if (off && AppSince < 0) Stand.T = 0;
        var goal = WalkGoal();
        // Once plugged in for more than 2.2 s, the rest spot moves from XAt back to 6. Without a
        // walk goal the figure stays where it is.
        RestX = isPlugIn ? (pulse > 2.2 && !clicking ? 6 : XAt) : (goal ?? GaitS.X);
        PlanFace(s, since, off, home, clicking, proudNow, welcoming, welcomingT, pulse, actObj, actK, ap, side,
            out var slide);
        // PlanFace may override the walk goal (the edge slide). Calm always walks to 0.
        WalkTo = Calm ? 0 : (slide ?? RestX);
        Hurry = s == App.Connected && !isPlugIn;

        var dest = Dest;
        var fs = dest is null ? (Pt?)null : FlagScreen(dest);
        var destPlanted = dest is not null && Planted.GetValueOrDefault(dest);
        PlanArms(s, since, live, off, home, holding, isPlugIn, clicking, pulse, proudNow, welcoming, waiting,
            welcomingT, fs, actK, ap);
        PlanFeelings(s, since, off, clicking, pulse, proudNow, welcoming, welcomingT, actK, ap);

        ScheduleBlink(off);
        // The shy act forces one double blink as it passes the middle. ForceBlink ignores repeats
        // while that blink plays.
        if (actK == "shy" && ap is > 0.50 and < 0.53) ForceBlink("double");
        // The welcome hop fires once per welcome, because HopT is compared against WelcomeT.
        if (welcoming && welcomingT > 0.05 && HopT < WelcomeT) HopT = T;
        // Body turn defaults to a small drift. The checks below override it in order, so the last
        // matching one wins.
        var turn = 0.12 * CyviroMath.Noise(T * 0.6, 11);
        if (live && PlugPh == PlugPhase.Hand && Math.Abs(WalkTo - GaitS.X) > 0.6)
            turn = 0.55 * CyviroAnim.Sign(WalkTo - GaitS.X);
        if (PlugPh == PlugPhase.Aim || PlugPh == PlugPhase.Push || PlugPh == PlugPhase.Pull) turn = 0.45;
        if (((arriving && destPlanted) || (welcoming && welcomingT < 1.0) || actK == "flag") && fs is not null) turn = 0.6;
        if (s == App.NetLost) turn = 0.35;
        if (actK == "shy")
            turn = -0.55 * side * CyviroMath.Smooth(0, 0.3, ap) * (1 - CyviroMath.Smooth(0.8, 1, ap));
        if ((actK == "flirt")) turn = -0.15;
        Turn.T = Calm ? turn * 0.5 : turn;

        // Saccade targets are drawn only when SacAt passes.
        if (T >= SacAt)
        {
            SacX = (Rng.Next() * 2 - 1) * 1.7;
            // Saccade targets span ±1.7 horizontally and 0.3 ± 0.9 vertically, held for
            // OutTau plus up to 2.2 s.
            SacY = 0.3 + (Rng.Next() * 2 - 1) * 0.9;
            SacAt = T + OutTau + Rng.Next() * 2.2;
        }

        var gz = GazeTarget(actK, fs, welcoming, welcomingT, ap);
        Gx.T = gz.Item1;
        Gy.T = gz.Item2;

        // Rates for the shy and flirt feelings are set here each tick, just before all feelings
        // are stepped.
        WShy.W = 3.2;
        WFlirt.W = 10;
        foreach (var f in _feelings) f.Step(dt);
    }

    /// <summary>
    /// Head and posture targets. It starts from noise baselines, applies state and plug-phase
    /// overrides, then act-specific ones, so later assignments win. Calm scales most of it down
    /// before the targets are written to the springs. slide is non-null only during an edge act.
    /// </summary>
    private void PlanFace(App s, double since, bool off, bool home, bool clicking, bool proudNow, bool welcoming, double wel,
        double sinceClick, Act? actObj, string? actK, double ap, double side, out double? slide)
    {
        var neckT = off ? 0.36 + 0.05 * CyviroMath.Noise(T * 0.7, 3) : 0.5 + 0.08 * CyviroMath.Noise(T, 3);
        var lift = 0.0;
        var tilt = 4 * CyviroMath.Noise(T * 0.8, 5);
        var curious = 0.0;
        var zoom = 0.0;
        var hide = 0.0;
        var shift = 0.3 * CyviroMath.Noise(T, 1);
        var wink = 0.0;
        var lean = 0.0;
        double lLx = 0, lLy = 0, lRx = 0, lRy = 0;
        var flirt = 0.0;
        var glanceX = 0.0;
        slide = null;
        var circle = false;
        if (off && home)
        {
            shift *= 0.5;
            tilt = 3 + 3 * CyviroMath.Noise(T * 0.4, 2);
        }

        if (s == App.Connecting && PlugPh == PlugPhase.Hand) { neckT = 0.72; curious = 0.25 * (1 + CyviroMath.Noise(T, 4)) / 2; }

        // Show phase, with m as its progress: the tilt goes from -7 to 3 over the last 40% and the
        // zoom from 1 to 0.4 over the last 25%.
        if (PlugPh == PlugPhase.Show)
        {
            var m = (T - PlugT0) / DurShow;
            neckT = 0.42;
            tilt = -7 + 10 * CyviroMath.Smooth(0.6, 1, m);
            zoom = 1 - CyviroMath.Smooth(0.75, 1, m) * 0.6;
            curious = 0.3 * CyviroMath.Bump(m);
        }

        if (PlugPh == PlugPhase.Aim || PlugPh == PlugPhase.Push)
        {
            neckT = 0.55;
            zoom = 0.7;
            tilt = -5;
            lean = 2.5;
        }

        if (clicking)
        {
            // The click nods the neck up to 0.62 plus 0.1 over its first 0.4 s.
            neckT = 0.62 + 0.1 * CyviroMath.Bump(CyviroMath.Clamp(sinceClick / 0.4, 0, 1));
            zoom = 0;
        }

        // State overrides come after the plug-phase ones, so proud, net loss, error and welcome
        // take precedence over them.
        if (proudNow) { neckT = 0.8; zoom = 0.2; }
        if (s == App.NetLost) { neckT = 0.9; lift = 0.4; zoom = 0.4; }
        if (s == App.Error) { neckT = 0.12; hide = 0.4; tilt = 7; }
        // The welcome tilt wiggles 7 degrees and fades out between 1.2 and 1.8 s.
        if (welcoming) { neckT = 0.7; tilt = 7 * Math.Sin(wel * 5) * (1 - CyviroMath.Smooth(1.2, 1.8, wel)); }

        if (actK == "curious") { curious = side * CyviroMath.Bump(ap); neckT = 0.72; }
        if (actK == "wink") wink = CyviroMath.Bump(ap);
        if (actK == "shuffle") circle = ap > 0.05 && ap < 0.85;
        if (actK == "island") { neckT = 0.95; lift = 0.6 * CyviroMath.Bump(ap); zoom = 0.5; }
        if (actK == "sky") neckT = 0.85;
        if (actK == "moon") { neckT = 0.6; tilt = -5 * CyviroMath.Bump(ap); }
        if (actK == "plugLook") { neckT = 0.3; tilt = 9 * CyviroMath.Bump(ap); zoom = 0.6 * CyviroMath.Bump(ap); }
        // Cross act moves the LL/LR offsets along one bump, mirrored by the act's side.
        if (actK == "cross")
        {
            var c = CyviroMath.Bump(ap);
            lLx = 0;
            lLy = -2.2 * c;
            lRx = 2.4 * c * side;
            lRy = 0.6 * c;
            tilt += 6 * c;
        }

        if (actK == "sway")
        {
            // Sway does one and a half cycles over the act, with the tilt lagging 0.6 rad behind
            // the shift and the whole motion enveloped by a bump.
            shift = 0.8 * Math.Sin(ap * CyviroMath.Tau * 1.5) * CyviroMath.Bump(ap);
            tilt += 8 * Math.Sin(ap * CyviroMath.Tau * 1.5 - 0.6) * CyviroMath.Bump(ap);
            lean = 3 * Math.Sin(ap * CyviroMath.Tau * 1.5) * CyviroMath.Bump(ap);
        }

        // A hop act starts its hop once, 5% into the act.
        if (actK == "hop" && ap > 0.05 && actObj is not null && HopT < actObj.T0) HopT = T;
        if (actK == "shy")
        {
            var m = CyviroMath.Smooth(0, 0.25, ap) * (1 - CyviroMath.Smooth(0.8, 1, ap));
            neckT = CyviroMath.Lerp(neckT, 0.22, m);
            tilt += 6 * m * -side;
            lean = -2 * m * side;
        }

        if ((actK == "flirt"))
        {
            // Flirt: an envelope ramps in over the first 12% and out over the last 15%. Two quick
            // bumps play at 20–31% and 33–44%, and a glance at 50–76%.
            var m = CyviroMath.Smooth(0, 0.12, ap) * (1 - CyviroMath.Smooth(0.85, 1, ap));
            neckT = CyviroMath.Lerp(neckT, 0.66, m);
            lean = 3.5 * m;
            lift = 0.25 * m;
            flirt = CyviroMath.Bump(CyviroMath.Clamp((ap - 0.20) / 0.11, 0, 1))
                  + CyviroMath.Bump(CyviroMath.Clamp((ap - 0.33) / 0.11, 0, 1));
            glanceX = CyviroMath.Bump(CyviroMath.Clamp((ap - 0.50) / 0.26, 0, 1));
        }

        // Edge act: for the first 66% the figure walks to x -50. On reaching it the peek clock
        // starts once and runs 1.6 s, with a wink between 45% and 65% of it. When the peek is done
        // the act ends on the next tick and the slide returns to RestX.
        if (actK == "edge" && actObj is not null)
        {
            var go = ap < 0.66;
            slide = go ? -50 : RestX;
            if (go && GaitS.St is null && Math.Abs(GaitS.X - -50) < 0.6)
                actObj.PeekT ??= T;
            var peek = actObj.PeekT is { } pk ? CyviroMath.Clamp((T - pk) / 1.6, 0, 1) : 0;
            var gf = CyviroMath.Smooth(0, 0.2, peek) * (1 - CyviroMath.Smooth(0.85, 1, peek)) * (go ? 1 : 0);
            lean = -7 * gf;
            curious = -0.6 * gf;
            neckT = CyviroMath.Lerp(neckT, 0.9, gf);
            if (peek is > 0.45 and < 0.65) wink = CyviroMath.Bump((peek - 0.45) / 0.2);
            if (go && peek >= 1) actObj.Until = Math.Min(actObj.Until, T + 0.01);
            if (!go || peek >= 1) slide = RestX;
        }

        if (Calm)
        {
            lift *= 0.4; tilt *= 0.5; curious *= 0.5; shift *= 0.2; lean = 0; flirt *= 0.5;
        }

        Neck.T = neckT;
        Lift.T = lift;
        Tilt.T = tilt;
        Curious.T = curious;
        Zoom.T = zoom;
        Hide.T = hide;
        Shift.T = shift;
        Wink.T = wink;
        WinkL.T = glanceX;
        FlirtB = flirt;
        Lean.T = lean;
        // Stepping on the spot is only asked for during a shuffle act and never when Calm.
        InPlace = circle && !Calm;
        LLx.T = lLx;
        LLy.T = lLy;
        LRx.T = lRx;
        LRy.T = lRy;
    }

    /// <summary>
    /// Solves an arm toward a screen point by converting it to body grid units. sg 1 is the right
    /// arm.
    /// </summary>
    private CyviroGeom.Solve Reach(Pt p, double sg = 1)
    {
        var (gx, gy) = ToGrid(p);
        return CyviroGeom.ArmSolve(sg, gx, gy, LastP.Ty);
    }

    /// <summary>
    /// Arm targets. It starts from a state-dependent rest angle with noise, then layers plug-phase,
    /// state and act overrides. The last assignment to each of shoulder angle (tR/tL), extension
    /// (xR/xL) and grip (gR/gL) wins, before hop and gait offsets are added.
    /// </summary>
    private void PlanArms(App s, double since, bool live, bool off, bool home, bool holding, bool plugIn,
        bool clicking, double sinceClick, bool proudNow, bool welcoming, bool waiting, double wel, Pt? fs, string? actK, double ap)
    {
        var rest = (s == App.Error ? 5 : s == App.NetLost ? 8 : 12) + 5 * CyviroMath.Noise(T * 0.7, 7);
        var tR = rest;
        var tL = rest + 4 * CyviroMath.Noise(T * 0.7, 8);
        var xR = 0.0;
        var xL = 0.0;
        var gR = 0.3 + 0.1 * CyviroMath.Noise(T, 9);
        var gL = 0.3 + 0.1 * CyviroMath.Noise(T, 10);

        var sock = SockScr();
        // The hand aims PlugHang above the socket so the hanging plug meets the socket itself.
        var sockIn = new Pt(sock.X, sock.Y - PlugHang * G.U);
        // Holding the plug: the right hand grips firmly and its pose follows the phase.
        if (holding && !Calm)
        {
            gR = 0.95;
            if (PlugPh == PlugPhase.Hand)
            {
                if (live)
                {
                    tR = 36 + 5 * CyviroMath.Noise(T * 0.9, 12);
                    xR = 0.05;
                }
                else
                {
                    tR = off && home ? 16 : 24;
                }
            }

            if (PlugPh == PlugPhase.Show)
            {
                var target = new Pt(Local(48.5, 0).X, Local(0, 37.5).Y);
                var s0 = Reach(target);
                tR = s0.Deg;
                xR = s0.Ext;
            }

            if (PlugPh == PlugPhase.Aim)
            {
                var p = AimPt();
                // Aiming jitters the plug by 0.4 U at 17 rad/s, except when already connected.
                var s0 = Reach(new Pt(p.X, p.Y - PlugHang * G.U + 0.4 * G.U * Math.Sin(T * 17) *
                    (s == App.Connected ? 0 : 1)));
                tR = s0.Deg;
                xR = s0.Ext;
            }

            if (PlugPh == PlugPhase.Push || PlugPh == PlugPhase.Pull)
            {
                var s0 = Reach(sockIn);
                tR = s0.Deg;
                xR = s0.Ext;
                if (PlugPh == PlugPhase.Pull) gR = 0.95;
            }
        }
        else if (Calm && holding)
        {
            gR = 0.95;
            tR = off ? 16 : 30;
        }

        if (plugIn && !Calm)
        {
            // For 0.55 s after the click, and for the whole of a network loss, the right hand
            // stays at the socket. It grips firmly for the first 0.3 s or during the loss.
            if (sinceClick < 0.55 || s == App.NetLost)
            {
                var s0 = Reach(sockIn);
                tR = s0.Deg;
                xR = s0.Ext;
                gR = sinceClick < 0.3 || s == App.NetLost ? 0.95 : 0.4;
            }
        }

        if (s == App.Checking || s == App.Switching || PlugPh == PlugPhase.Aim)
        {
            if (!plugIn)
            {
                var s0 = CyviroGeom.ArmSolve(-1, 24.6, 56.7, LastP.Ty);
                // The left arm eases into its checking pose over the first 0.4 s of the state.
                tL = CyviroMath.Lerp(tL, s0.Deg, CyviroMath.Smooth(0, 0.4, since));
                xL = s0.Ext;
            }
        }
        else if (s == App.Connecting && live) tL = CyviroMath.Lerp(rest, 34, CyviroMath.Smooth(DurPush, 0.6, since));


        if (s == App.Error)
        {
            var s0 = CyviroGeom.ArmSolve(-1, 25.4, 56.2, LastP.Ty);
            tL = s0.Deg;
            xL = s0.Ext;
            gL = 0.2;
        }

        if (proudNow && !clicking)
        {
            // Proud raises the left arm to 150 degrees, easing down to 130 as time since planting
            // goes from 0.4 to 1 of SymOpenS.
            tL = 150 - 20 * CyviroMath.Smooth(0.4, SymOpenS, (T - PlantT) / SymOpenS);
            gL = 1;
        }

        var wristRT = 0.0;
        var elL = 0.0;
        var wristLT = 0.0;
        // Applies the wave pose for time y into the wave, replacing the left shoulder, elbow,
        // wrist and grip targets.
        void WaveL(double y)
        {
            var w = CyviroGeom.WaveArm(y, rest, Calm);
            tL = w.Sh;
            elL = w.El;
            wristLT = w.Wr;
            gL = w.Grip;
        }

        // The welcome wave starts DurPush after WelcomeT.
        if (welcoming) WaveL(wel - DurPush);
        if (actK == "flag" && fs is not null && !waiting)
        {
            tL = CyviroMath.Lerp(tL, 100, 0.8);
            xL = 0.3;
        }

        // The hello act plays the wave over its full duration.
        if (actK == "hello") WaveL(ap * ActDur["hello"]);
        if (actK == "island")
        {
            var m = CyviroMath.Bump(ap);
            tL = CyviroMath.Lerp(tL, 118, m);
            xL = Math.Max(xL, 0.4 * m);
            gL = 1;
        }

        if (actK == "sway")
        {
            tR += 10 * Math.Sin(ap * CyviroMath.Tau * 1.5 + 0.8) * CyviroMath.Bump(ap);
            tL -= 10 * Math.Sin(ap * CyviroMath.Tau * 1.5 + 0.8) * CyviroMath.Bump(ap);
        }

        if (actK == "shy")
        {
            var m = CyviroMath.Smooth(0, 0.3, ap) * (1 - CyviroMath.Smooth(0.8, 1, ap));
            var cup = CupArms(32, 49, 5.5);
            tR = CyviroMath.Lerp(tR, cup.AR, m);
            tL = CyviroMath.Lerp(tL, cup.AL, m);
            xR = CyviroMath.Lerp(xR, cup.ER, m);
            xL = CyviroMath.Lerp(xL, cup.EL, m);
            gR = 0.2;
            gL = 0.2;
        }

        if ((actK == "flirt"))
        {
            var m = CyviroMath.Smooth(0, 0.12, ap) * (1 - CyviroMath.Smooth(0.85, 1, ap));
            tL = CyviroMath.Lerp(tL, 64, m);
            elL = 70 * m;
            wristLT = -30 * m;
            gL = CyviroMath.Lerp(gL, 1, m);
            if (!holding) tR = CyviroMath.Lerp(tR, 4, m);
        }

        if (actK == "proud")
        {
            var m = CyviroMath.Bump(ap);
            tL = CyviroMath.Lerp(tL, 35, m);
            if (!holding) tR = CyviroMath.Lerp(tR, 35, m);
        }

        if (actK == "plugLook")
        {
            var m = CyviroMath.Bump(ap);
            tR = CyviroMath.Lerp(tR, 40, m);
            xR = 0.1 * m;
        }

        // Hops raise both arms by up to 26 degrees as the hop height reaches 3.6 and pull them
        // down 8 degrees per unit of crouch. The right arm is skipped while it holds the plug.
        var hc = CyviroAnim.HopCurve(T - HopT);
        tL += 26 * CyviroMath.Smooth(0, 1, hc.Up / 3.6) - 8 * hc.Crouch;
        if (!holding) tR += 26 * CyviroMath.Smooth(0, 1, hc.Up / 3.6) - 8 * hc.Crouch;
        // Gait weight shift swings the left arm, and the right one only while the plug is in hand.
        var wv = GaitS.Shift;
        tL -= 8 * wv;
        if (PlugPh == PlugPhase.Hand) tR += 5 * wv;
        ElbowR.T = wristRT;
        ElbowL.T = elL;
        WristR.T = 0;
        WristL.T = wristLT;
        ArmR.T = CyviroAnim.NearDeg(tR, ArmR.X);
        ArmL.T = CyviroAnim.NearDeg(tL, ArmL.X);
        ExtR.T = xR;
        ExtL.T = xL;
        GripR.T = gR;
        GripL.T = gL;
        // Right arm response rate: slow when Calm, fast while aiming or pushing, medium while
        // pulling or in the first 0.5 s after returning to Hand.
        ArmR.W = Calm ? 5
            : PlugPh == PlugPhase.Aim || PlugPh == PlugPhase.Push ? 12
            : PlugPh == PlugPhase.Pull || PlugPh == PlugPhase.Hand && T - PlugT0 < 0.5 ? 6
            : s == App.Error ? 4.5 : 7.5;
        ArmL.W = Calm ? 5 : s == App.Error ? 4.5 : 7.5;
    }

    /// <summary>
    /// Raises feeling targets from state, plug click, welcome, relief and act. All start at 0 this
    /// tick, so each line only lifts what is active now.
    /// </summary>
    private void PlanFeelings(App s, double since, bool off, bool clicking, double sinceClick,
        bool proudNow, bool welcoming, double wel, string? actK, double ap)
    {
        if (off) WCalm.T = 1;
        if (welcoming && wel > 0.15 && wel < 1.6) WHappy.T = 1;
        if (clicking)
        {
            WHappy.T = Math.Max(WHappy.T, CyviroMath.Smooth(0.08, 0.2, sinceClick));
            // Surprise flashes at 0.5 for the first 0.16 s of the click.
            WSurprise.T = sinceClick < 0.16 ? 0.5 : 0;
            WCheeks.T = 0.8;
        }

        if (proudNow)
        {
            WProud.T = 1;
            WHappy.T = Math.Max(WHappy.T, 0.3);
        }

        if (s == App.Connected)
        {
            WCheeks.T = Math.Max(WCheeks.T, wel < 2.6 ? 0.9 : 0.3);
            if (since > RelaxAfter) WCalm.T = 0.3;
        }

        if (T < ReliefUntil)
        {
            // Relief runs 1.4 seconds after net loss recovers; u goes 0 to 1 across it and
            // happiness fades in between 35% and 60%.
            var u = 1 - (ReliefUntil - T) / 1.4;
            WRelief.T = 1;
            WHappy.T = CyviroMath.Smooth(0.35, 0.6, u);
        }

        if (actK == "hello") WHappy.T = 0.85;
        if (actK == "shy") WShy.T = ap > 0.08 && ap < 0.82 ? 1 : 0;
        if ((actK == "flirt")) { WFlirt.T = ap > 0.05 && ap < 0.86 ? 1 : 0; WHappy.T = Math.Max(WHappy.T, 0.25); }
        if (actK == "proud") WProud.T = CyviroMath.Bump(ap) > 0.30 ? 1 : 0;
        if (actK == "moon") WCalm.T = 0.6;
        // A boop while connected makes the figure laugh for SymOpenS seconds. Otherwise it squints
        // for 0.2 s.
        if (T - BoopT < SymOpenS && s == App.Connected) WLaugh.T = 1;
        if (T - SayT < 0.35 && ToastVisible) WSurprise.T = Math.Max(WSurprise.T, 0.6);
        if (s == App.NetLost) WWorry.T = 1;
        if (s == App.Error) WSad.T = 1;
        WSquint.T = T - BoopT < 0.2 && s != App.Connected ? 1 : 0;
        if (PlugPh == PlugPhase.Show) WFocus.T = 0.85;
        if (PlugPh == PlugPhase.Aim || PlugPh == PlugPhase.Push)
            WFocus.T = Math.Max(WFocus.T, s == App.Connected ? 0.6 : 0.4);
        var attaching = PlugPh == PlugPhase.In;
        // Squash for 0.11 s after a boop, and during the first DurPush after a click.
        Squash.T = T - BoopT < 0.11 || attaching && sinceClick < DurPush ? 1 : 0;
    }

    /// <summary>
    /// Steps the posture springs, gait, body height, heart, color and gear toward the targets set
    /// this tick. Feelings and scene springs are stepped by their planners instead. Injecting
    /// "freeze" skips it.
    /// </summary>
    private void StepAll(double dt)
    {
        if (Inject == "freeze") return;
        var s = AppState;
        var since = T - AppSince;
        foreach (var k in new Spring[] { Turn, Gx, Gy, Squash, HeartA, Lift, Curious, Zoom, Hide, Shift, Wink,
                     WinkL, ExtR, ExtL, GripR, GripL, Lean, LLx, LLy, LRx, LRy })
            k.Step(dt);
        // Its target is held at 0 every step.
        BumpH.T = 0;
        BumpH.Step(dt);
        Stand.Z = Calm ? 1 : 0.5;
        ArmR.Z = Calm ? 1 : 0.62;
        ArmL.Z = ArmR.Z;
        // The right arm is fully damped while pushing or pulling and for OutTau after the plug
        // phase returns to Hand.
        if (PlugPh == PlugPhase.Push || PlugPh == PlugPhase.Pull || PlugPh == PlugPhase.Hand && T - PlugT0 < OutTau)
            ArmR.Z = 1;
        foreach (var k in new Bouncy[] { Stand, ArmR, ArmL, Tilt, Neck, ElbowR, ElbowL, WristR, WristL })
            k.Step(dt);
        StepGait(dt);
        var hop = Calm ? CyviroAnim.Hop.None : CyviroAnim.HopCurve(T - HopT);
        // Body height combines standing, lift, hop height, crouch and gait bob. The hop is
        // suppressed when Calm.
        var ty = CyviroGeom.BodyTy(CyviroMath.Clamp(Stand.X, 0, 1), Lift.X, hop.Up, hop.Crouch, GaitS.Bob);
        LagY.T = ty;
        LagY.Z = Calm ? 1 : 0.28;
        LagY.Step(dt);
        // Body sway is the face shift plus gait shift scaled by 0.9, on top of the walk
        // position.
        LagX.T = (Shift.X + GaitS.Shift) * 0.9 + GaitS.X;
        LagX.Z = Calm ? 1 : 0.3;
        LagX.Step(dt);
        Hc = hop;
        TyNow = ty;
        Col.Set(StateColor(s));
        Col.Step(dt);
        // Heart visibility target per state.
        HeartA.T = s switch
        {
            App.Off => 0.25,
            App.Connecting => 0.95,
            App.Checking => 1.0,
            App.Switching => 0.95,
            App.Connected => 1.0,
            App.NetLost => 0.7,
            _ => 0.45,
        };
        // Heart glow pulse: 1 at HPulseT, decaying with DurPulse as the time constant, and 0
        // before it starts.
        var hpulse = Math.Exp(-Math.Max(0, T - HPulseT) / DurPulse) * (T >= HPulseT ? 1 : 0);
        HGlow.T = (s == App.Off ? 0.15 : s == App.Connecting ? 1.0 : s == App.Switching ? 0.9 :
                   s == App.Checking ? 0.8 : s == App.Connected ? 0.55 : s == App.NetLost ? 0.45 : 0.2) + 0.4 * hpulse;
        HfA.Step(dt);
        HOpen.Step(dt);
        HGlow.Step(dt);
        // Welcome boost: 1 at the later of planting or welcome, decaying over SymOpenS.
        var welAt = Math.Max(PlantT, WelcomeT);
        var welU = Math.Exp(-Math.Max(0, T - welAt) / SymOpenS) * (T >= welAt ? 1 : 0);
        // Seconds per heartbeat, first match wins. Connecting at 0.56 s is about 107 beats a
        // minute. Right after a welcome, the default 1 s beat shortens to 0.7 s.
        var iv = Calm ? 1.5
            : WSleep.X > 0.6 ? 1.7
            : s == App.Connecting ? 0.56
            : s == App.Switching ? 0.60
            : s == App.Checking ? 0.66
            : s == App.NetLost ? 0.82
            : s == App.Error ? 1.4
            : WCalm.X > 0.2 ? 1.30 : 1 - 0.3 * welU;
        BeatPh += dt / iv;
        var ph = BeatPh % 1.0;
        // Each beat is two Gaussian pulses of width 0.05 phase, at 0.04 and at 0.22.
        double Gauss(double r) { var d = (ph - r) / 0.05; return Math.Exp(-d * d); }
        // Beat scales with the heart's visibility and is 0 when Calm.
        Beat = Calm ? 0 : (Gauss(0.04) + 0.6 * Gauss(0.22)) * HeartA.X;
        BeatAmp = (s is App.Connecting or App.Switching ? 0.16 : 0.11) + 0.12 * welU;
        GearW.T = GearTarget(since);
        // On error the gear speed follows the random kicks quickly.
        GearW.W = s == App.Error ? 16 : 2.4;
        GearW.Step(dt);
        // GearW.X revolutions per second add 360·GearW.X·dt degrees per step.
        Gear += GearW.X * 360 * dt;
        // The period is 3.2 s awake and 4.8 s at full sleep, varied by ±15% noise.
        BrPh += dt / (CyviroMath.Lerp(3.2, 4.8, WSleep.X) * (1 + 0.15 * CyviroMath.Noise(T * 0.5, 13)));
    }

    /// <summary>
    /// The bubble shows only when off, not hidden by a recent boop, standing down at home with the
    /// plug in hand, and at least SymOpenS after the state changed. Injecting "bubalways" forces it
    /// on.
    /// </summary>
    private bool BubWanted()
    {
        if (Inject == "bubalways") return true;
        if (AppState != App.Off || T < BubHideUntil) return false;
        return Math.Abs(GaitS.X) < 0.6 && GaitS.St is null && PlugPh == PlugPhase.Hand &&
               Stand.X < 0.25 && T - AppSince > SymOpenS;
    }

    /// <summary>
    /// Horizontal offset of the head from the centre, limited to ±51, used for the bubble tail.
    /// </summary>
    private double BubTip() => CyviroMath.Clamp(Local(LastP.HeadX, 0).X - G.Cx, -51, 51);

    /// <summary>
    /// Fades the bubble in and out. On the first wanted tick the scale snaps to BubKIn and the tail
    /// to the head, and the show times are stamped. It then grows to 1 at BubWIn, or fades while
    /// shrinking toward BubKOut at BubWOut.
    /// </summary>
    private void StepBub(double dt)
    {
        var want = BubWanted();
        // Injecting "bubjump" drives the bubble with a separate bouncy scale that restarts from
        // 0.72 each time it appears.
        if (Inject == "bubjump")
        {
            var old = BubOld ??= new Bouncy(0.7, 16, 0.55);
            if (want && BubA.T == 0) { old.X = 0.72; old.V = 0; BubShownAt = T; }
            BubA.T = want ? 1 : 0;
            BubA.W = want ? 12 : 20;
            old.T = want ? 1 : 0.9;
            old.Step(dt);
            BubA.Step(dt);
            CyviroAnim.Snap(BubTx, BubTip());
            return;
        }

        // BubA.T is still 0 only on the first tick the bubble is wanted, so this setup runs once
        // per appearance.
        if (want && BubA.T == 0)
        {
            CyviroAnim.Snap(BubK, Calm ? 1 : BubKIn);
            CyviroAnim.Snap(BubTx, BubTip());
            BubShownAt = T;
            SayT2 = T;
        }

        BubA.T = want ? 1 : 0;
        BubA.W = want ? BubWIn : BubWOut;
        BubK.T = want ? 1 : BubKOut;
        BubK.W = want ? BubWIn : BubWOut;
        BubK.Step(dt);
        BubA.Step(dt);
        // When Calm, the scale holds at 1 while shown and freezes while hiding, so there is no
        // scale animation.
        if (Calm) CyviroAnim.Snap(BubK, want ? 1 : BubK.X);
        BubTx.T = BubTip();
        BubTx.Step(dt);
    }

    public sealed record BubGeom(double X, double Y, double TipY, double Cx, double Cy);
    /// <summary>
    /// Bubble box above the globe: the tail tip sits 0.235 R above centre, and the box sits BubTail
    /// plus its height above that. With the default geometry the tip is at y ≈ 83.0, the box top at
    /// ≈ 33.0 and its left edge at 127.5.
    /// </summary>
    public BubGeom BubGeomOf()
    {
        var tipY = G.Cy - 0.235 * G.R;
        var y = tipY - BubTail - BubH + 1;
        return new BubGeom(G.Cx - BubW / 2, y, tipY, G.Cx, y + BubH / 2);
    }

    public static string StateColor(App s) => s switch
    {
        App.Off => ColSleep,
        App.Connecting or App.Checking or App.Switching => ColBlue,
        App.Connected => ColGreen,
        _ => ColRed,
    };

    public const string ColSleep = "#5E8070", ColBlue = "#3B82F6", ColGreen = "#00FFA3", ColRed = "#EF4444";
    /// <summary>
    /// Destination scene target brightness and the time constant PlanScenes uses to approach it.
    /// </summary>
    public static (double Bulb, double Glow) Dev(App s) => s switch
    {
        App.Off => (0, 0.42),
        App.Connecting => (0.14, 0.42),
        App.Switching => (0.16, 0.35),
        App.Checking => (0.30, 0.60),
        App.Connected => (1, 0.07),
        App.NetLost => (1, 0.60),
        _ => (0, 0.60),
    };

    public static bool IsLive(App s) => s is App.Checking or App.Connecting or App.Connected or App.NetLost or App.Switching;
    public static bool IsWaiting(App s) => s is App.Connecting or App.Checking or App.Switching;
    /// <summary>
    /// Flag hoist: 0.45 at low scene weight, rising to 1 as the weight goes from 0.34 to 1.
    /// </summary>
    public static double HoistOf(double w) => 0.45 + 0.55 * CyviroMath.Smooth(0.34, 1, w);
    public double DestW()
    {
        var d = Dest;
        return d is null ? 0 : SceneW[d].X;
    }

    /// <summary>
    /// The flag's top moves from FlagStart (6) up to -39. At hoist 0.45 it sits at -14.25.
    /// </summary>
    public static FlagRect FlagRectOf(double hoist) =>
        new(PoleX, CyviroMath.Lerp(FlagStart, -39, hoist), FlagW, FlagH);

    /// <summary>
    /// Screen point 6 units right of the pole at the flag's mid height.
    /// </summary>
    private Pt FlagScreen(string id)
    {
        var r = FlagRectOf(HoistOf(SceneW[id].X));
        return new Pt(G.Cx + (r.X + 6) * G.U, G.Cy + (r.Y + r.H * 0.5) * G.U);
    }

    public sealed class Geo
    {
        public Geo(double w, double h, double b, double cx, double cy, double r, double rw, double sb, double botTop,
            bool fitSky = false)
        {
            W = w;
            H = h;
            B = b;
            Cx = cx;
            Cy = cy;
            R = r;
            Rw = rw;
            Sb = sb;
            BotTop = botTop;
            FitSky = fitSky;
        }
        public double W { get; }
        public double H { get; }
        public double B { get; }
        public double Cx { get; }
        public double Cy { get; }
        public double R { get; }
        public double Rw { get; }
        public double Sb { get; }
        public double BotTop { get; }
        public bool FitSky { get; }
        public double U => R / 100.0;
        public double Hy => Cy + 0.56 * R;
        public double SF => 0.8 * R / 52.0;
    }

    public sealed record FrameXf(double Sx, double Sy, double AnchorY, double X0, double Y0);

    public readonly record struct Pt(double X, double Y);

    public sealed record FlagRect(double X, double Y, double W, double H)
    {
        public double Cx => X + W / 2;
        public double Cy => Y + H / 2;
    }

    public sealed record BubOut(double A, double K, double X, double Y, double Cx, double Cy, double Tip);

    /// <summary>
    /// Until can change after creation: the edge act extends it while walking back and cuts it
    /// short after the peek. PeekT is set once.
    /// </summary>
    public sealed class Act
    {
        public Act(string k, double t0, double until, double side)
        {
            K = k;
            T0 = t0;
            Until = until;
            Side = side;
        }
        public string K { get; }
        public double T0 { get; }
        public double Until { get; set; }
        public double Side { get; }
        public double? PeekT { get; set; }
    }

    /// <summary>
    /// F holds the foot x positions (left, right), Up their lift and Rot their tilt. Last is the
    /// foot that moved last, and EndT and LandT are when the last step ended.
    /// </summary>
    public sealed class Gait
    {
        public double X;
        public Step? St;
        public double Shift;
        public double Bob;
        public double Dir;
        public readonly double[] F = { -8, 8 };
        public readonly double[] Up = new double[2];
        public readonly double[] Rot = new double[2];
        public int Last = 1;
        public double EndT = -9;
        public double LandT = -9;

        /// <summary>
        /// One step: foot index, from/to x, start time, duration, body x at start and end, and lift
        /// height.
        /// </summary>
        public sealed record Step(int I, double From, double To, double T0, double T, double Bx0, double Bx1, double Up);
    }

    public enum App
    {
        Off = 0,
        Connecting = 1,
        Checking = 2,
        Switching = 3,
        Connected = 4,
        NetLost = 5,
        Error = 6,
    }

    /// <summary>
    /// Phases run Hand → Aim → Push → In → Pull → Hand. Show is a detour from Hand back to Hand to
    /// swap the plug shape.
    /// </summary>
    public enum PlugPhase
    {
        Hand = 0,
        Show = 1,
        Aim = 2,
        Push = 3,
        In = 4,
        Pull = 5,
    }

    /// <summary>
    /// Lays the scene out for a stand-alone view of width w and height h, scaled against a 576-wide
    /// reference. For 576 × 1000: B = min(440, 338) = 338, Cy = 297 and R ≈ 122.1.
    /// </summary>
    public void LayoutStand(double w, double h)
    {
        var s = w / 576.0;
        var top = 58 * s;
        var bot = 530 * s;
        var topx = top + 64;
        var botTopV = h - bot - 6;
        var maxB = Math.Min(440 * s, botTopV - topx - 4);
        var cy = (topx + botTopV) / 2 + 4;
        var cx = w / 2;
        var R = 0.3613636363636364 * maxB;
        var rw = Math.Max(4, maxB * 0.022);
        G = new Geo(w, h, maxB, cx, cy, R, rw, top, h - bot);
    }

    /// <summary>
    /// Lays the scene out inside a host-supplied box, keeping the current FitSky setting.
    /// </summary>
    public void LayoutApp(double w, double h, double b, double cx, double cy, double sb, double botTop)
    {
        var r = 0.3613636363636364 * b;
        G = new Geo(w, h, b, cx, cy, r, Math.Max(4, b * 0.022), sb, botTop, FitSky);
    }

    /// <summary>
    /// Unknown ids fall back to "auto". Dest only picks up the new server on the next SetApp into a
    /// live state.
    /// </summary>
    public void SetServer(string id) { Server = Servers.Contains(id) ? id : "auto"; }
    /// <summary>
    /// Records a transition only while LogTransitions is on.
    /// </summary>
    private void Log(string s) { if (LogTransitions) Transitions.Add(new Transition(T, s)); }
    public sealed record Transition(double T, string S);

    /// <summary>
    /// Applies a new connection state. Repeating the same state is ignored unless forced. It
    /// cancels the current act, delays the next by 2.4 s, sets or clears Dest, starts relief after
    /// a network loss and shows the matching toast.
    /// </summary>
    public void SetApp(App s, bool serverChanged = false, bool force = false)
    {
        if (AppState == s && !force) return;
        var prev = AppState;
        AppState = s;
        AppSince = T;
        Log(Name(s));
        ActNow = null;
        NextActAt = T + 2.4;
        if (IsLive(s))
        {
            if (Dest != Server)
            {
                Dest = Server;
                SceneLast[Server] = T;
            }
        }
        else Dest = null;
        // Recovering from a lost network triggers the relief look for 1.4 seconds.
        if (s == App.Connected && prev == App.NetLost) ReliefUntil = T + 1.4;

        if (s == App.Connected)
        {
            PlugConnT = T;
            // Reconnecting with the plug still in but its current low replays the click so
            // planting and pulses fire again.
            if (PlugPh == PlugPhase.In && PlugCur.X < 0.5) PlugClick(PlugId);
        }

        if (s == App.Off) BubHideUntil = -9;
        // With Inject set to "teleport", every scene jumps to its final brightness and each arm
        // flips between 12 and 150 degrees.
        if (Inject == "teleport")
        {
            foreach (var c in Servers)
            {
                double v = c == Dest ? 1 : 0;
                SceneLag[c] = v;
                CyviroAnim.Snap(SceneW[c], v);
            }
            ArmR.Snap(ArmR.X > 80 ? 12 : 150);
            ArmL.Snap(ArmL.X > 80 ? 12 : 150);
        }
        ToastFor(s, serverChanged);
    }

    public static string Name(App s)
    {
        return s switch
        {
            App.Off => "OFF",
            App.Connecting => "CONNECTING",
            App.Checking => "CHECKING",
            App.Switching => "SWITCHING",
            App.Connected => "CONNECTED",
            App.NetLost => "NET_LOST",
            _ => "ERROR",
        };
    }

    public static string Name(PlugPhase p) => p.ToString().ToLowerInvariant();

    /// <summary>
    /// Toast key: "switch:" plus the server, "error" for both failure states, otherwise the state
    /// name. SayT restarts only when the key changes. The connected toast hides after
    /// ShowConnectedS.
    /// </summary>
    private void ToastFor(App s, bool serverChanged)
    {
        if (s == App.Off) { ToastVisible = false; _toastHideAt = null; return; }
        string key = s == App.Switching ? "switch:" + Server
            : s is App.Error or App.NetLost ? "error" : Name(s);
        if (ToastText != key) { ToastText = key; SayT = T; }
        ToastVisible = true;
        _toastHideAt = s == App.Connected ? T + ShowConnectedS : null;
    }

    /// <summary>Manual control from the UI: force the speech bubble on/off.</summary>
    public void SetToast(bool visible, string? textKey)
    {
        // Hiding clears the text, so any later show counts as new and restarts SayT. Either way
        // the automatic hide is cancelled.
        if (visible && textKey is not null && textKey != ToastText) { ToastText = textKey; SayT = T; }
        if (!visible) ToastText = null;
        ToastVisible = visible;
        _toastHideAt = null;
    }

    /// <summary>
    /// Hides the bubble for 2.6 s, and kicks the stand spring upward unless off or Calm.
    /// </summary>
    public void Boop()
    {
        BoopT = T;
        BubHideUntil = T + 2.6;
        if (AppState != App.Off && !Calm) Stand.V += 2.6;
    }

    /// <summary>
    /// Fades each server's scene toward its target. The destination uses the state's Dev pair.
    /// Other scenes fall to 0, quickly over OutTau while switching or while any destination exists.
    /// It then records arrivals, steps fog and home life, and finishes with the plug planner.
    /// </summary>
    private void PlanScenes(double dt)
    {
        var s = AppState;
        foreach (var c in Servers)
        {
            var flag = c == Dest;
            var (bulb, glow) = Dev(s);
            var targetB = flag ? bulb : 0;
            var glowTau = flag ? glow : s == App.Switching || Dest is not null ? OutTau : glow;
            // Until the plug is planted, the destination is capped at 0.34, the point where
            // HoistOf starts raising the flag.
            if (flag && !Planted.GetValueOrDefault(c)) targetB = Math.Min(targetB, 0.34);
            // First-order lag. At dt 1/120 with a 0.07 s time constant, each step closes about 11%
            // of the gap.
            SceneLag[c] = SceneLag[c] + (targetB - SceneLag[c]) * (1 - Math.Exp(-dt / glowTau));
            var w = SceneW[c];
            w.T = SceneLag[c];
            w.W = flag && s == App.Connected ? 9 : 7;
            w.Step(dt);
        }

        var arriveDest = Dest;
        // Arrival is recorded once per connection, when the destination scene passes 0.97. The
        // welcome starts at once if Calm or if the symbol already belongs to this server.
        if (arriveDest is not null && s == App.Connected && SceneW[arriveDest].X > 0.97 &&
            ArriveId != arriveDest + "@" + Num(AppSince))
        {
            ArriveId = arriveDest + "@" + Num(AppSince);
            ArriveT = T;
            if (Calm || SymId == arriveDest) WelcomeT = T;
            Log("arrive");
        }

        Fog.T = s == App.NetLost ? 1 : 0;
        Fog.Step(dt);
        if (T > _lifeAt)
        {
            var on2 = (int)Math.Floor(Rng.Next() * 6);
            // Flips exactly one of the six levels per draw.
            for (var k = 0; k < 6; k++) if (k == on2) _homeLife[k] = _homeLife[k] > 0.5 ? 0.15 : 1;
            _lifeAt = T + 3 + Rng.Next() * 4;
        }

        for (var k = 0; k < 6; k++)
        {
            LifeS[k].T = _homeLife[k];
            LifeS[k].Step(dt);
        }

        PlanPlug(dt);
    }

    /// <summary>
    /// Round-trip invariant formatting, so arrival keys do not depend on culture and distinct times
    /// give distinct keys.
    /// </summary>
    private static string Num(double x) => x.ToString("R", CultureInfo.InvariantCulture);
    /// <summary>
    /// Runs one fixed step. Scenes and plug update first so the later planners see this step's plug
    /// phase, arrival and planting. Springs are stepped after all targets are set, and the bubble
    /// goes last so it reads the new stand and pose.
    /// </summary>
    public void Tick(double dt = DT)
    {
        T += dt;
        DtLast = dt;
        PlanScenes(dt);
        PlanSym(dt);
        PlanCyviro(dt);
        StepAll(dt);
        StepToast();
        StepBub(dt);
    }

    /// <summary>
    /// Runs as many whole DT steps as the accumulated time allows. For example, 0.02 s runs two
    /// steps and carries about 0.0033 s.
    /// </summary>
    public void Advance(double dt)
    {
        _acc += dt;
        while (_acc >= DT)
        {
            Tick(DT);
            _acc -= DT;
        }
    }

    private void StepToast()
    {
        if (_toastHideAt is { } hide && T >= hide)
        {
            ToastVisible = false;
            _toastHideAt = null;
        }
    }

    public Pt SceneScr(double x, double y) => new(G.Cx + x * G.U, G.Cy + y * G.U);
    public Pt SockScr() => SceneScr(PoleX, SockY);
    public Pt HomeScr() => SceneScr(HomeSockX, HomeSockY);
    /// <summary>
    /// Body-to-screen frame. Horizontal scale is SF, vertical scale shrinks by up to 8% with
    /// squash, and both are anchored at the feet and at the walk position.
    /// </summary>
    public FrameXf XfNow()
    {
        var sq = Squash.X;
        var sy = G.SF * (1 - 0.08 * sq);
        return new FrameXf(G.SF, sy, CyviroGeom.FootY,
            G.Cx + GaitS.X * G.SF,
            G.Hy);
    }

    private FrameXf FrameOrNow() => FrameNow ?? XfNow();

    /// <summary>
    /// Maps body grid coordinates to the screen. Grid x 32 and y FootY land on the frame origin.
    /// ToGrid below is its inverse.
    /// </summary>
    public Pt Local(double lx, double ly)
    {
        var f = FrameOrNow();
        return new Pt(f.X0 + (lx - 32) * f.Sx, f.Y0 + (ly - f.AnchorY) * f.Sy);
    }

    private (double, double) ToGrid(Pt p)
    {
        var f = FrameOrNow();
        return (32 + (p.X - f.X0) / f.Sx, CyviroGeom.FootY + (p.Y - f.Y0) / f.Sy);
    }

    public Pt HeartPt() => Local(CyviroGeom.HeartCx, CyviroGeom.HeartCy);

    /// <summary>
    /// Uses the externally supplied hand points when present, otherwise the hand end of the arm
    /// geometry from the current arm springs.
    /// </summary>
    private Pt HandPt(double side)
    {
        if (HandsScr is { } hh)
            return side < 0 ? hh.Item2 : hh.Item1;
        var gs = side >= 0 ? 1 : -1;
        var a = CyviroGeom.ArmGeom(gs, gs > 0 ? ArmR.X : ArmL.X, gs > 0 ? ExtR.X : ExtL.X, LastP.Ty, 0);
        return Local(a.Hx, a.Hy);
    }

    public Pt PlugInHand()
    {
        var h = HandPt(1);
        return new Pt(h.X, h.Y + PlugHang * G.U);
    }

    /// <summary>
    /// Point just left of and above the socket where the plug is held before pushing in.
    /// </summary>
    private Pt AimPt()
    {
        var s = SockScr();
        var u = G.U;
        return new Pt(s.X - PlugK * u, s.Y - 0.80 * u);
    }

    /// <summary>
    /// Changes plug phase and restarts its clock, which the phase durations in PlanPlug measure
    /// from.
    /// </summary>
    private void PlugGo(PlugPhase ph)
    {
        PlugPh = ph;
        PlugT0 = T;
        Log("plug:" + Name(ph));
    }

    /// <summary>
    /// Registers a plug click: it starts the heart pulse and a spark one DurPulse later, and lights
    /// the server. It cancels any boop reaction, and records the delay since the last connect once.
    /// </summary>
    private void PlugClick(string? id)
    {
        PlugId = id;
        PlugClickT = T;
        PlugPulseT = T;
        PlugSparkT = T + DurPulse;
        if (id is not null) PlugLit[id] = 1;
        HPulseT = T;
        BoopT = -9;
        ClickT = T;
        if (PlugConnT > -9)
        {
            PlugDelays.Add(T - PlugConnT);
            PlugConnT = -9;
        }

        Log("click");
    }

    /// <summary>
    /// Walk goal, checked in order: home when Calm or not live, stay put while pulling or plugged
    /// in, XBack after a switch, else XAt.
    /// </summary>
    private double? WalkGoal()
    {
        var live = IsLive(AppState) && Dest is not null;
        if (Calm) return 0;
        if (PlugPh == PlugPhase.Pull) return null;
        if (!live) return 0;
        if (PlugPh == PlugPhase.In) return null;
        if (PlugBack) return XBack;
        return XAt;
    }

    /// <summary>
    /// Manages the arrival symbol. It starts leaving when the state goes off or error, or the
    /// destination changes, and is cleared once HfA has faded below 0.08. It appears on a recorded,
    /// planted arrival with a heart pulse and a bouncy pop, and the welcome follows 0.4 s later.
    /// </summary>
    private void PlanSym(double dt)
    {
        var s = AppState;
        var destNow = Dest;
        if (SymId is not null && (s == App.Off || s == App.Error || destNow != SymId)
            && !SymLeaving)
        {
            SymLeaving = true;
            SymK.T = 0;
            SymA.T = 0;
            SymOpen.T = 0;
        }

        if (SymLeaving)
        {
            SymK.Z = 1;
            SymK.W = 16;
            if (HfA.X < 0.08)
            {
                SymId = null;
                SymLeaving = false;
                SymK.Snap(0);
                CyviroAnim.Snap(SymA, 0);
                CyviroAnim.Snap(SymOpen, 0);
                HflagId = null;
            }
        }

        var arriveKey = destNow is null ? null : destNow + "@" + Num(AppSince);
        var arriveHere = destNow is not null && ArriveId == arriveKey;
        if (SymId is null && !SymLeaving && s == App.Connected && arriveHere &&
            destNow is { } dn && Planted.GetValueOrDefault(dn))
        {
            HPulseT = T;
            SymId = dn;
            SymLandT = T;
            HflagId = dn;
            if (Calm) { SymK.Snap(1); SymA.T = 1; }
            else
            {
                // The pop starts at scale 0.22 at rest and bounces up to 1.
                SymK.Z = 0.5; SymK.W = 15; SymK.X = 0.22; SymK.V = 0; SymK.T = 1; CyviroAnim.Snap(SymA, 1);
            }

            if (AppState == App.Connected) WelcomeT = T + 0.4;
        }

        // The symbol stays open for SymOpenS seconds after landing, and HOpen mirrors it.
        SymOpen.T = SymId is not null && !SymLeaving && T - SymLandT < SymOpenS ? 1 : 0;
        SymK.Step(dt);
        SymA.Step(dt);
        SymOpen.Step(dt);
        HOpen.T = SymOpen.X;
        HfA.T = SymId is not null && !SymLeaving ? 1 : 0;
    }

    /// <summary>
    /// Plug state machine. It pulls out when the destination changes or the connection ends, shows
    /// a new plug shape when needed, aims once standing at XAt, pushes once connected, and clicks
    /// in after DurPush. Calm skips the motions and snaps straight in or out. It then plants and
    /// unplants per server and steps the related springs.
    /// </summary>
    private void PlanPlug(double dt)
    {
        var s = AppState;
        var dest = Dest;
        var live = IsLive(s) && dest is not null;
        var type = dest is not null ? PlugOf[dest] : PlugType;
        var atFoot = Math.Abs(GaitS.X - XAt) < 0.6 && GaitS.St is null;
        // With the plug in the wrong place or no longer live, it is pulled. PlugBack is set only
        // when moving to another live server.
        if (PlugPh == PlugPhase.In && (PlugId != dest || !live))
        {
            if (Calm)
            {
                PlugPh = PlugPhase.Hand;
                PlugId = null;
            }
            else
            {
                PlugGo(PlugPhase.Pull);
                PlugBack = live && PlugId != dest;
            }
        }

        if (Calm)
        {
            if (live && s == App.Connected && PlugPh != PlugPhase.In)
            {
                PlugType = type;
                PlugPh = PlugPhase.In;
                PlugClick(dest);
            }

            PlugInA.T = PlugPh == PlugPhase.In ? 1 : 0;
        }
        else
        {
            // Leaving a live state during Show, Aim or Push drops straight back to Hand.
            if (PlugPh == PlugPhase.Aim || PlugPh == PlugPhase.Push || PlugPh == PlugPhase.Show)
                if (!live)
                    PlugGo(PlugPhase.Hand);
            if (s == App.Connected && PlugBack && PlugPh == PlugPhase.Hand) PlugBack = false;
            if (PlugPh == PlugPhase.Pull && T - PlugT0 >= DurPull) PlugGo(PlugPhase.Hand);
            // Only once live and nearly standing: the plug shape is swapped first, then a pending
            // walk back is finished, then aiming starts when the feet are at XAt.
            if (PlugPh == PlugPhase.Hand && live && Stand.X > 0.75)
            {
                if (PlugType != type)
                {
                    PlugType2 = type;
                    PlugGo(PlugPhase.Show);
                }
                else if (PlugBack)
                {
                    if (Math.Abs(GaitS.X - XBack) < 0.8) PlugBack = false;
                }
                else if (atFoot)
                {
                    PlugGo(PlugPhase.Aim);
                }
            }

            if (PlugPh == PlugPhase.Show && T - PlugT0 >= DurShow)
            {
                PlugType = PlugType2;
                PlugBack = false;
                PlugGo(PlugPhase.Hand);
            }

            // Aim waits for Connected and at least 0.06 s before pushing.
            if (PlugPh == PlugPhase.Aim && s == App.Connected && T - PlugT0 > 0.06) PlugGo(PlugPhase.Push);
            if (PlugPh == PlugPhase.Push && T - PlugT0 >= DurPush)
            {
                PlugGo(PlugPhase.In);
                PlugClick(dest);
            }

            // With Inject set to "nodrop", aiming jumps straight to In without a click.
            if (Inject == "nodrop" && PlugPh == PlugPhase.Aim)
            {
                PlugGo(PlugPhase.In);
                PlugId = dest;
            }

            PlugInA.T = PlugPh == PlugPhase.In ? 1 : 0;
            CyviroAnim.Snap(PlugInA, PlugInA.T);
        }

        PlugInA.Step(dt);
        var lit = PlugPh == PlugPhase.In && PlugId is not null;
        PlugCur.T = lit ? (s == App.Connected ? 1 : 0.12) : 0;
        PlugCur.W = lit ? 5 : 14;
        PlugCur.Step(dt);
        foreach (var c in Servers)
        {
            // A lit plug plants its server 0.412 s after the click (immediately when Calm), once
            // per plug-in.
            if (lit && PlugId == c && (Calm || T - PlugClickT > 0.412) && !Planted[c])
            {
                Planted[c] = true;
                Land[c] = 1;
                PlantT = T;
                Log("planted");
            }

            // Any server that is not the lit plug's is unplanted, so at most one server is
            // planted.
            if (!lit || PlugId != c)
                if (Planted[c])
                    Planted[c] = false;
            if (!PlugRise.TryGetValue(c, out var rise))
            {
                rise = new Bouncy(0, 9, 0.62);
                PlugRise[c] = rise;
            }

            rise.T = Planted[c] ? 1 : 0;
            rise.Step(dt);
            var inn = FlagIn[c];
            // The flag stays in while the rise spring is above 0.02 or the server is planted.
            inn.T = rise.X > 0.02 || Planted[c] ? 1 : 0;
            inn.W = 14;
            inn.Step(dt);
            // PlugLit fades over 0.5 s and Land over OutTau.
            PlugLit[c] = Math.Max(0, PlugLit.GetValueOrDefault(c) - dt / 0.5);
            Land[c] = Math.Max(0, Land[c] - dt / OutTau);
        }
    }

    /// <summary>
    /// Act pools by situation. Every name in them has an ActDur entry, which PickAct requires.
    /// </summary>
    private static readonly string[] PoolIslandWait = { "island", "curious", "wink", "cross" };
    private static readonly string[] PoolWait = { "you", "curious", "cross" };
    private static readonly string[] PoolAim = { "island", "curious" };
    private static readonly string[] PoolHello = { "hello", "edge" };
    private static readonly string[] PoolConnected =
        { "flag", "sky", "you", "wink", "cross", "sway", "hop", "edge", "shy", "flirt", "curious", "proud", "shuffle" };
    private static readonly string[] PoolOff = { "moon", "you", "plugLook", "wink", "flirt" };
    public static readonly IReadOnlyList<string> Servers =
        new[] { "auto", "fr", "it", "md", "ee", "lv", "at", "de", "nl", "fi", "us", "kz" };
    /// <summary>
    /// Plug shape per server. PlanPlug indexes it with Dest, so it must cover every entry of
    /// Servers.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> PlugOf = new Dictionary<string, string>
    {
        ["auto"] = "U", ["fr"] = "E", ["it"] = "L", ["md"] = "F", ["ee"] = "F", ["lv"] = "F",
        ["at"] = "F", ["de"] = "F", ["nl"] = "F", ["fi"] = "F", ["us"] = "B", ["kz"] = "C",
    };
    /// <summary>
    /// Length in seconds of each act, used for Until and for the gap before the next pick.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, double> ActDur = new Dictionary<string, double>
    {
        ["flag"] = 1.4, ["you"] = 1.6, ["island"] = 1.3, ["sky"] = 1.8, ["hello"] = 2.0, ["moon"] = 2.2,
        ["plugLook"] = 1.6,
        ["sway"] = 2.4, ["wink"] = 0.9, ["curious"] = 1.6, ["shuffle"] = 2.0, ["cross"] = 1.5, ["hop"] = 0.9,
        ["edge"] = 7.5, ["shy"] = 2.4, ["flirt"] = 2.0, ["proud"] = 1.4,
    };
}
