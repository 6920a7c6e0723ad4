using System;

namespace v2rayN.Desktop.Views.Cyviro;

/// <summary>
/// The status pill ("island") at the top of the stage: it grows out of the camera point when a
/// stage caption is set, widens to fit its text, and melts back when the caption is cleared. The
/// physics runs on <see cref="Update"/> steps and <see cref="Render"/> gives an immutable frame.
/// </summary>
public sealed class IslandEngine
{
    public enum Stage
    {
        Connecting,
        Switching,
        Connected,
    }

    /// <summary>Where the camera the pill grows from sits.</summary>
    public enum Cam
    {
        Center,
    }

    /// <summary>A caption: the first line and an optional second part shown after it.</summary>
    public sealed record TextSpec(string A, string? B = null);

    /// <summary>Pill sizes: its resting height, and the tallest it gets (two-part captions).</summary>
    public static class Normal
    {
        public const double H = 36;
        public const double HTall = 44;
        public const double Min = 36;
        public const double CharW = 8;
    }

    /// <summary>One drawn state of the pill; Empty when nothing shows.</summary>
    public sealed record Frame(bool Shown, double X, double Y, double W, double H, double A,
        double IcoX, double IcoY, double IcoH, Stage? StageNow, TextSpec? Text, string Server,
        double LookX, double LookY, double TextA)
    {
        public static readonly Frame Empty = new(false, 0, 0, 0, 0, 0, 0, 0, 0, null, null, "auto", 0, 0, 0);
    }

    public bool Calm;
    public bool UnderBar;
    public double Width = 393, Height = 852, Sb, EdgeGap = 10, BtnTop = double.MaxValue;
    public Cam CamNow = Cam.Center;
    public Stage? AppStage;
    public TextSpec AppText = new("");
    public Func<(double X, double Y)?>? LookHook;

    public string AppServer { get; private set; } = "";
    public double Vt { get; private set; }

    private readonly Spring _w = new(Normal.Min, 14);
    private readonly Spring _h = new(0, 16);
    private readonly Spring _a = new(0, 12);
    private readonly Spring _text = new(0, 10);
    private readonly Spring _lx = new(0, 9);
    private readonly Spring _ly = new(0, 9);
    private Stage? _shownStage;
    private TextSpec? _shownText;

    /// <summary>The flag id of a server code: a known country's two letters, else "auto".</summary>
    public static string FlagIdOf(string code)
    {
        if (string.IsNullOrWhiteSpace(code)) return "auto";
        var c = code.Trim().ToLowerInvariant();
        if (c == "usa") c = "us";
        if (c.Length > 2 && !char.IsLetter(c[2])) c = c[..2];
        return CyviroEngine.Servers.Contains(c) ? c : "auto";
    }

    public void SetServer(string id) => AppServer = id;

    private double TargetW(TextSpec t)
    {
        var chars = t.A.Length + (t.B?.Length ?? 0) + (t.B is null ? 0 : 1);
        // icon, padding and text, kept inside the stage with 16 px on either side
        var w = Normal.H + 24 + chars * Normal.CharW;
        return Math.Max(Normal.Min, Math.Min(Width - 32, w));
    }

    public void Update(double dt)
    {
        Vt += dt;
        var on = AppStage is not null;
        if (on)
        {
            // a new caption fades the old text out first, then swaps
            if (_shownText != AppText && _text.X < 0.05 || _shownText is null) { _shownText = AppText; _shownStage = AppStage; }
            if (_shownStage != AppStage && _shownText == AppText) _shownStage = AppStage;
        }
        var tall = _shownText?.B is not null;
        _a.T = on ? 1 : 0;
        _h.T = on ? (tall ? Normal.HTall : Normal.H) : 0;
        _w.T = on && _shownText is not null ? TargetW(_shownText) : Normal.Min;
        _text.T = on && _shownText == AppText ? 1 : 0;
        var look = LookHook?.Invoke();
        _lx.T = look is { } l ? Math.Clamp(l.X / 60, -1, 1) : 0;
        _ly.T = look is { } m ? Math.Clamp(m.Y / 60, -1, 1) : 0;
        foreach (var s in new[] { _w, _h, _a, _text, _lx, _ly })
        {
            if (Calm) s.Snap(s.T);
            else s.Step(dt);
        }
        if (!on && _a.X < 0.01) { _shownText = null; _shownStage = null; }
    }

    public Frame Render()
    {
        if (_a.X < 0.01 || _shownText is null) return Frame.Empty;
        var h = Math.Max(0, _h.X);
        var w = Math.Max(h, _w.X);
        // the pill hangs from the camera point at the top centre, under the status bar
        var x = Width / 2 - w / 2;
        var y = (UnderBar ? Sb : 0) + EdgeGap;
        // never reach down into the connect button
        if (y + h > BtnTop) h = Math.Max(0, BtnTop - y);
        var ico = h * 0.62;
        return new Frame(true, x, y, w, h, CyviroMath.Clamp01(_a.X), x + h / 2, y + h / 2, ico, _shownStage, _shownText,
            AppServer, _lx.X, _ly.X, CyviroMath.Clamp01(_text.X));
    }
}
