using Avalonia;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using ServiceLib.Handler;
using v2rayN.Desktop.Views;
using v2rayN.Desktop.Views.Cyviro;

namespace DorbeTec.Tests;

public class CyviroTests
{
    /// <summary>
    /// One 800×500 layout shared by every stepped test, so Run always steps the keep against the
    /// same stage size.
    /// </summary>
    private static readonly CyviroHomeKeep.StageLayout Lay = CyviroStage.LayoutOf(new Size(800, 500));

    private static void Run(CyviroHomeKeep keep, double seconds, Func<bool>? until = null)
    {
        // Fixed 1/60 s steps: 3 seconds is about 180 steps. A null until never stops the loop
        // early; otherwise the loop stops on the first step where it returns true.
        for (var s = 0.0; s < seconds && until?.Invoke() != true; s += 1.0 / 60) keep.Step(1.0 / 60, Lay);
    }

    private static int[] Pixels(Bitmap bmp)
    {
        var (w, h) = (bmp.PixelSize.Width, bmp.PixelSize.Height);
        var px = new int[w * h];
        // The array is pinned so CopyPixels can write through a raw pointer, and it is freed even
        // if the copy throws. For 200×200 that is 40000 ints, 160000 bytes and a stride of 800.
        var pin = System.Runtime.InteropServices.GCHandle.Alloc(px, System.Runtime.InteropServices.GCHandleType.Pinned);
        try { bmp.CopyPixels(new PixelRect(0, 0, w, h), pin.AddrOfPinnedObject(), px.Length * 4, w * 4); }
        finally { pin.Free(); }
        return px;
    }

    /// <summary>
    /// A cleared bitmap has a single distinct value, so a count above a small bound shows that
    /// something was drawn.
    /// </summary>
    private static int Spread(Bitmap bmp) => Pixels(bmp).Distinct().Count();

    /// <summary>The pixels a drawing leaves on a clear bitmap.</summary>
    private static int[] Paint(Action<DrawingContext> draw, int w = 200, int h = 200, Matrix? at = null)
    {
        using var rtb = new RenderTargetBitmap(new PixelSize(w, h));
        using (var dc = rtb.CreateDrawingContext())
        using (dc.PushTransform(at ?? Mx.Chain(Mx.T(100, 100), Mx.S(0.4))))
            draw(dc);
        return Pixels(rtb);
    }

    [Fact]
    public void ConnectCarriesThePlugToTheSocketAndDisconnectTakesItBack()
    {
        var keep = new CyviroHomeKeep();
        var e = keep.Engine;
        keep.SetServer("NL");
        keep.SetPose(FennenorTurbinePose.Park);
        Run(keep, 3);
        Assert.Equal(CyviroEngine.App.Connecting, e.AppState);
        Assert.NotEqual(CyviroEngine.PlugPhase.In, e.PlugPh);

        keep.SetPose(FennenorTurbinePose.Connected);
        // Stops as soon as the keep settles. The assert after it catches the case where 20 s ran
        // out first.
        Run(keep, 20, keep.IsSettled);
        Assert.True(keep.IsSettled());
        Assert.Equal("nl", e.PlugId);
        Assert.True(e.Planted["nl"]);
        var sock = e.SockScr();
        // The plug must rest within half a unit of the socket on each axis.
        Assert.InRange(e.PlugPos!.Value.X - sock.X, -0.5, 0.5);
        Assert.InRange(e.PlugPos!.Value.Y - sock.Y, -0.5, 0.5);

        // a server change while connected goes through Switching, not Connecting
        keep.SetPose(FennenorTurbinePose.Park);
        Assert.Equal(CyviroEngine.App.Switching, keep.Want);

        keep.SetPose(FennenorTurbinePose.Idle);
        // This stop condition matches the asserts below, so the run ends at the first frame where
        // they can all hold.
        Run(keep, 6, () => e.PlugPh == CyviroEngine.PlugPhase.Hand && e.GaitS.St is null && Math.Abs(e.GaitS.X) < 0.6);
        Assert.Equal(CyviroEngine.App.Off, e.AppState);
        Assert.Equal(CyviroEngine.PlugPhase.Hand, e.PlugPh);
        Assert.Null(e.Dest);
        Assert.False(e.Planted["nl"]);
        Assert.InRange(e.GaitS.X, -0.6, 0.6);
    }

    [Fact]
    public void TheIslandSaysConnectingThenConnectedAndMeltsTwoSecondsLater()
    {
        var keep = new CyviroHomeKeep();
        keep.SetPose(FennenorTurbinePose.Park);
        Run(keep, 1);
        Assert.True(keep.IslandFrame.Shown);
        Assert.Equal(IslandEngine.Stage.Connecting, keep.IslandFrame.StageNow);
        Assert.Equal(IslandWords.Connecting, keep.IslandFrame.Text!.A);

        keep.SetPose(FennenorTurbinePose.Connected);
        Run(keep, 1);
        Assert.Equal(IslandEngine.Stage.Connected, keep.IslandShown!.Stage);
        Assert.Equal(IslandEngine.Stage.Connected, keep.IslandFrame.StageNow);
        Run(keep, 1.5);
        Assert.Null(keep.IslandShown);
        Run(keep, 1.5);
        Assert.False(keep.IslandFrame.Shown);
    }

    [AvaloniaFact]
    public void TheStageShowsTheFigureOverTheWorld()
    {
        var keep = new CyviroHomeKeep();
        keep.SetServer("fi");
        keep.SetPose(FennenorTurbinePose.Connected);
        // 240 steps at 1/60 s is 4 s, with the same 400×300 size as the paint below.
        for (var i = 0; i < 240; i++) keep.Step(1.0 / 60, CyviroStage.LayoutOf(new Size(400, 300)));
        // Identity, because the stage places everything itself on the bitmap.
        var shown = Paint(new CyviroStage { Keep = keep }.Render, 400, 300, Matrix.Identity);
        Assert.True(shown.Distinct().Count() > 200, "the stage paints nothing");

        // The figure drawn alone where the stage stands it: the stage shows most of its solid pixels.
        var (f, xf) = (keep.Frame!, keep.Frame!.Frame);
        var figure = Paint(dc => CyviroFigure.Draw(dc, f.Pose, f.Col, new CyviroArt(), new FxArt(),
            new FxHooks { Flag = f.Flag, FlagDrawer = (dc, id) => Flags.Island(dc, id) }), 400, 300,
            Mx.Chain(Mx.T(xf.X0, xf.Y0), Mx.S(xf.Sx, xf.Sy), Mx.T(-32, -xf.AnchorY)));
        // Alpha 255 means fully opaque. The value is cast to uint first because an opaque pixel is
        // a negative int, and a signed shift would never give 255.
        var solid = Enumerable.Range(0, figure.Length).Where(i => (uint)figure[i] >> 24 == 255).ToList();
        Assert.True(solid.Count > 500, "the figure paints nothing");
        // Only more than half must match, since world and effects drawn over the figure may change
        // some of its pixels.
        Assert.True(solid.Count(i => shown[i] == figure[i]) > solid.Count / 2, "the stage does not show the figure");
    }

    [AvaloniaFact]
    public void EveryWorldSceneFlagAndPlugPaints()
    {
        var one = CyviroEngine.Servers.ToDictionary(id => id, _ => 1.0);
        int[] World(params SceneOut[] scenes) => Paint(dc => WorldPaint.DrawWorld(dc,
            new WorldFrame(scenes, 3, false, 0.5, "fi", 0.5, [1, 1, 1, 1, 1, 1], one, one, one, one, one, "fi"), new PlugArt()));
        var home = World();
        Assert.True(home.Distinct().Count() > 50, "the home world paints nothing");
        foreach (var id in CyviroEngine.Servers)
        {
            // Compared with the bare home world, so a scene that draws nothing new fails.
            Assert.False(home.SequenceEqual(World(new SceneOut(id, 1))), id + "'s scene paints nothing over home");
            // More than two distinct values means the clear background plus at least two colours.
            Assert.True(Paint(dc => Flags.World(dc, id)).Distinct().Count() > 2, id + "'s pole flag paints nothing");
            Assert.True(Paint(dc => Flags.Island(dc, id)).Distinct().Count() > 2, id + "'s island flag paints nothing");
        }
        foreach (var type in new[] { "F", "B", "C", "E", "L", "U" })
        {
            Assert.True(Paint(dc => PlugDraw.DrawSocket(dc, new PlugArt(), type, Colors.Lime, 1)).Distinct().Count() > 2, type + " socket paints nothing");
            Assert.True(Paint(dc => PlugDraw.DrawPlugHouse(dc, new PlugArt(), Colors.Lime, 1, 1, type, "F", 0.3)).Distinct().Count() > 2,
                type + " plug paints nothing");
        }
    }

    [AvaloniaFact]
    public void EveryCataloguedFxVariantPlaysToItsEnd()
    {
        var variants = CamVariant.All.Select(c => new FxVariant(Cam: c))
            .Concat(FxEdgeVariants.All.Select(v => new FxVariant(Edge: v))).ToList();
        // Ten distinct ids; a duplicate or missing catalogue entry changes this count.
        Assert.Equal(10, variants.Select(v => v.Id).Distinct().Count());
        // the chat's effect kinds name the variants by their ids
        Assert.All(variants, v => Assert.Equal(v.Id, FennenorSupportFxOverlay.VariantOf(v.Id)!.Id));
        Assert.Null(FennenorSupportFxOverlay.VariantOf("confetti"));
        var scene = new FxScene(360, 640);
        foreach (var v in variants)
        {
            using var rtb = new RenderTargetBitmap(new PixelSize(360, 640));
            // Each variant plays both with calm off and with calm on. The loop runs 0.05 s past
            // Dur so the last frame at or after the end is drawn.
            foreach (var calm in new[] { false, true })
                for (var t = 0.0; t <= v.Dur + 0.05; t += 1.0 / 30)
                {
                    using var dc = rtb.CreateDrawingContext();
                    FxDraw.Frame(dc, scene, v, t, 1, calm);
                }
            using (var dc = rtb.CreateDrawingContext())
                FxDraw.Frame(dc, scene, v, v.Cam?.Hero ?? v.Edge!.Hero, 1, false);
            Assert.True(Spread(rtb) > 50, v.Id + " draws nothing at its hero frame");
        }
    }
}
