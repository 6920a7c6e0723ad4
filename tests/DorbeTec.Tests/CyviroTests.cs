using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using ServiceLib.Handler;
using v2rayN.Desktop.Views;
using v2rayN.Desktop.Views.Cyviro;

namespace DorbeTec.Tests;

public class CyviroTests
{
    private static readonly CyviroHomeKeep.StageLayout Lay = CyviroStage.LayoutOf(new Size(800, 500));

    private static void Run(CyviroHomeKeep keep, double seconds, Func<bool>? until = null)
    {
        for (var s = 0.0; s < seconds && until?.Invoke() != true; s += 1.0 / 60) keep.Step(1.0 / 60, Lay);
    }

    private static int Spread(Bitmap bmp)
    {
        var (w, h) = (bmp.PixelSize.Width, bmp.PixelSize.Height);
        var px = new int[w * h];
        var pin = System.Runtime.InteropServices.GCHandle.Alloc(px, System.Runtime.InteropServices.GCHandleType.Pinned);
        try { bmp.CopyPixels(new PixelRect(0, 0, w, h), pin.AddrOfPinnedObject(), px.Length * 4, w * 4); }
        finally { pin.Free(); }
        return px.Distinct().Count();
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
        Run(keep, 20, keep.IsSettled);
        Assert.True(keep.IsSettled());
        Assert.Equal("nl", e.PlugId);
        Assert.True(e.Planted["nl"]);
        var sock = e.SockScr();
        Assert.InRange(e.PlugPos!.Value.X - sock.X, -0.5, 0.5);
        Assert.InRange(e.PlugPos!.Value.Y - sock.Y, -0.5, 0.5);

        // a server change while connected goes through Switching, not Connecting
        keep.SetPose(FennenorTurbinePose.Park);
        Assert.Equal(CyviroEngine.App.Switching, keep.Want);

        keep.SetPose(FennenorTurbinePose.Idle);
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
    public void TheStageRendersTheWorldAndFigureIntoABitmap()
    {
        var keep = new CyviroHomeKeep();
        keep.SetServer("fi");
        keep.SetPose(FennenorTurbinePose.Connected);
        var stage = new CyviroStage { Keep = keep };
        var win = new Window { Width = 400, Height = 300, Content = stage };
        win.Show();
        Dispatcher.UIThread.RunJobs();
        for (var i = 0; i < 240; i++) keep.Step(1.0 / 60, CyviroStage.LayoutOf(stage.Bounds.Size));
        stage.InvalidateVisual();
        var frame = win.CaptureRenderedFrame();
        Assert.NotNull(frame);
        Assert.True(Spread(frame!) > 200, "the rendered stage is blank");
        win.Close();
    }

    [AvaloniaFact]
    public void EveryWorldSceneAndFlagPaints()
    {
        var ids = CyviroEngine.Servers.ToList();
        var one = ids.ToDictionary(id => id, _ => 1.0);
        var w = new WorldFrame(ids.Select(id => new SceneOut(id, 1)).ToList(), 3, false, 0.5, "fi", 0.5,
            new double[] { 1, 1, 1, 1, 1, 1 }, one, one, one, one, one, "fi");
        using var rtb = new RenderTargetBitmap(new PixelSize(200, 200));
        using (var dc = rtb.CreateDrawingContext())
        using (dc.PushTransform(Mx.Chain(Mx.T(100, 100), Mx.S(0.4))))
        {
            WorldPaint.DrawWorld(dc, w, new PlugArt());
            foreach (var id in ids)
            {
                Flags.World(dc, id);
                Flags.Island(dc, id);
                foreach (var type in new[] { "F", "B", "C", "E", "L", "U" })
                {
                    PlugDraw.DrawSocket(dc, new PlugArt(), type, Colors.Lime, 1);
                    PlugDraw.DrawPlugHouse(dc, new PlugArt(), Colors.Lime, 1, 1, type, "F", 0.3);
                }
            }
        }
        Assert.True(Spread(rtb) > 50);
    }

    [AvaloniaFact]
    public void EveryCataloguedFxVariantPlaysToItsEnd()
    {
        var variants = CamVariant.All.Select(c => new FxVariant(Cam: c))
            .Concat(FxEdgeVariants.All.Select(v => new FxVariant(Edge: v))).ToList();
        Assert.Equal(10, variants.Select(v => v.Id).Distinct().Count());
        // the chat's effect kinds name the variants by their ids
        Assert.All(variants, v => Assert.Equal(v.Id, FennenorSupportFxOverlay.VariantOf(v.Id)!.Id));
        Assert.Null(FennenorSupportFxOverlay.VariantOf("confetti"));
        var scene = new FxScene(360, 640);
        foreach (var v in variants)
        {
            using var rtb = new RenderTargetBitmap(new PixelSize(360, 640));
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
