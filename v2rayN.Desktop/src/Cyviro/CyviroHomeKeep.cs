using ServiceLib.Handler;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using v2rayN.Desktop.Base;

namespace v2rayN.Desktop.Views.Cyviro
{
    /// Держит живой сон частицы, пока растёт статус-шар: кормит позу → движок,
    /// крутит sim, публикует кадр, чтобы шар экрана 1 был той же сценой.
    public sealed class CyviroHomeKeep
    {
        public static CyviroHomeKeep Shared { get; } = new();

        public CyviroEngine Engine { get; } = new CyviroEngine(20102026) { Calm = FennenorReduceMotion.IsReduced };
        public CyviroFrame Frame { get; private set; }

        /// <summary>Фоновая кожа островка — та же физика под статус-таблеткой главной.</summary>
        public IslandEngine Island { get; } = new IslandEngine { Calm = FennenorReduceMotion.IsReduced, UnderBar = true };
        public IslandEngine.Frame IslandFrame { get; private set; } = IslandEngine.Frame.Empty;

        private ServiceLib.Handler.FennenorTurbinePose _pose;
        private bool _wasCarrying;
        private double _islandAcc;
        /// <summary>
        /// A NaN sentinel keeps a stale green time from ever passing the 2 s check in Step, because
        /// any comparison with NaN is false.
        /// </summary>
        private double _greenAt = double.NaN; // Vt, когда показали «Подключено» (NaN — не было)
        private string _server = "auto";      // выбранный сервер
        private string _serverCode;           // код сервера сессии — бриф «Переключаем на …»

        /// <summary>Как долго додумываем сон в кадровом сценарии. Дольше этого закрепление
        /// не успевает — не висим стадией «подключается» на застрявшей сцене.</summary>
        public const double SettleMaxS = 15;
        public int Settled { get; private set; }

        /// <summary>Додумывать сон сразу, когда шаг пришёл с нулевым dt.</summary>
        public bool SettleOnLook { get; set; } = true;

        /// <summary>Поза турбины → желаемое состояние сцены.</summary>
        public void SetPose(ServiceLib.Handler.FennenorTurbinePose pose)
        {
            _pose = pose;
            // The mapping reads the flag before it is updated, so Park right after Carry or
            // Connected maps to Switching and not Connecting.
            Want = MapPose(pose, _wasCarrying);
            if (pose is ServiceLib.Handler.FennenorTurbinePose.Carry or ServiceLib.Handler.FennenorTurbinePose.Connected)
                _wasCarrying = true;
            else if (pose is ServiceLib.Handler.FennenorTurbinePose.Idle or ServiceLib.Handler.FennenorTurbinePose.Error)
                _wasCarrying = false;
        }

        public void SetServer(string code)
        {
            _server = IslandEngine.FlagIdOf(code);
            // A blank or whitespace code is stored as null, so the caption falls back to «Авто».
            _serverCode = string.IsNullOrWhiteSpace(code) ? null : code;
        }

        public static CyviroEngine.App MapPose(ServiceLib.Handler.FennenorTurbinePose pose, bool wasCarrying) => pose switch
        {
            ServiceLib.Handler.FennenorTurbinePose.Park
                => wasCarrying ? CyviroEngine.App.Switching : CyviroEngine.App.Connecting,
            ServiceLib.Handler.FennenorTurbinePose.Carry
                or ServiceLib.Handler.FennenorTurbinePose.Connected => CyviroEngine.App.Connected,
            ServiceLib.Handler.FennenorTurbinePose.Error => CyviroEngine.App.Error,
            ServiceLib.Handler.FennenorTurbinePose.ConnectError => CyviroEngine.App.NetLost,
            _ => CyviroEngine.App.Off,
        };

        public CyviroEngine.App Want { get; private set; }

        /// <summary>Бриф островка: словарь <see cref="IslandWords"/> и его правило:
        /// «Переключаем на …» → <c>Подключено</c> → тает.</summary>
        public IslandWords.Shown IslandShown { get; private set; }

        public string Server => _server;

        public void Step(double dt, StageLayout lay)
        {
            var eng = Engine;
            eng.LayoutApp(lay.W, lay.H, lay.B, lay.Cx, lay.Cy, 0, lay.BotTop);
            eng.SetServer(_server);
            eng.SetApp(Want, false, false);
            // A zero dt marks a look rather than a real frame, so the scene is settled straight
            // away and not played out live.
            if (dt == 0 && SettleOnLook) SettleIfCarrying();

            // Фон островка: шаг 1/120 с.
            var isl = Island;
            // The bubble is laid out again on every step, so a resized stage takes effect on the
            // next frame.
            isl.Width = lay.W; isl.Height = lay.H; isl.Sb = 0; isl.EdgeGap = lay.IslandGap;
            isl.BtnTop = lay.Cy - 0.46 * lay.B; isl.CamNow = IslandEngine.Cam.Center;
            // SetServer is called only when the server changes, which avoids resetting the bubble
            // on every frame.
            if (isl.AppServer != _server) isl.SetServer(_server);

            // Бриф: тот же словарь, что у левой площадки.
            var spec = IslandWords.Next(IslandShown,
                IslandWords.StageOf(_pose, _wasCarrying || Want == CyviroEngine.App.Switching, _serverCode));
            // The green time is stamped only on the entry into Connected, so a caption that stays
            // connected is not restarted on each frame.
            if (spec?.Stage == IslandEngine.Stage.Connected && IslandShown?.Stage != IslandEngine.Stage.Connected)
                _greenAt = isl.Vt;
            if (spec?.Stage != IslandEngine.Stage.Connected) _greenAt = double.NaN;
            IslandShown = spec;
            isl.AppStage = spec?.Stage;
            if (spec is not null) isl.AppText = spec.Text;
            // The lambda captures the previous frame and the current eye point, so it stays one
            // frame behind the bubble.
            var fr = IslandFrame;
            var eyes = eng.EyesPoint();
            isl.LookHook = () => fr.Shown ? (eyes.X - fr.IcoX, eyes.Y - (fr.Y + fr.H / 2)) : null;
            eng.ToastIcon = fr.Shown ? new(fr.IcoX, fr.Y + fr.H / 2) : null;
            // Caption text goes to the toast only while a stage is showing, and null hides it.
            eng.SetToast(fr.Shown, fr.StageNow.HasValue ? isl.AppText.A : null);

            eng.Advance(dt);
            _islandAcc += dt;
            // A fixed 1/120 s step keeps the bubble physics independent of frame rate, and any
            // remainder below one step carries over. For example, a dt of 0.02 runs two updates
            // and leaves about 0.0033 s.
            while (_islandAcc >= CyviroMath.Dt) { isl.Update(CyviroMath.Dt); _islandAcc -= CyviroMath.Dt; }
            // "Connected" melts away 2 s after it appears, counted in bubble time Vt.
            if (!double.IsNaN(_greenAt) && isl.Vt - _greenAt >= 2.0) { _greenAt = double.NaN; IslandShown = null; isl.AppStage = null; }

            Frame = CyviroRender.Render(eng);
            IslandFrame = isl.Render();
        }

        /// <summary>
        /// Кадровый сценарий шага — детерминированно: физику додумываем, только пока сцена
        /// в состоянии «Подключено» ещё не села в сон, но не дольше <see cref="SettleMaxS"/>.
        /// </summary>
        public void SettleIfCarrying()
        {
            var eng = Engine;
            // Nothing happens unless the target is Connected and the scene is not yet settled, so
            // repeated calls cost little.
            if (Want != CyviroEngine.App.Connected || IsSettled()) return;
            // 15 / (1/120) gives 1800 ticks as the hard cap, so a stuck scene never loops forever.
            int ticks = (int)(SettleMaxS / CyviroMath.Dt);
            for (int i = 0; i < ticks && !IsSettled(); i++)
            {
                eng.Tick(CyviroMath.Dt);
            }
            // The counter rises even when the cap is reached without settling.
            Settled++;
        }

        /// <summary>Сесть в сон: подключены, штекер вставлен, дом заселён, символ на месте,
        /// с посадки прошло больше 4 с.</summary>
        public bool IsSettled()
        {
            var eng = Engine;
            return eng.AppState == CyviroEngine.App.Connected && eng.Dest is { } d
                && eng.PlugPh == CyviroEngine.PlugPhase.In && eng.PlugId == d && eng.Planted[d]
                && eng.DestW() > 0.995 && eng.SymId == d && !eng.SymLeaving && eng.HOpen.X < 0.05
                && (eng.T - eng.PlantT) > 4.0;
        }

        public readonly record struct StageLayout(double W, double H, double B, double Cx, double Cy, double BotTop, double IslandGap);
    }

    /// <summary>
    /// Речь островка про VPN — единый словарь обеих площадок.
    /// </summary>
    public static class IslandWords
    {
        public const string Connecting = "Подключаемся к VPN…";
        public const string Connected = "Подключено";
        public const string SwitchingPrefix = "Переключаем на";
        public const string Auto = "«Авто»";

        /// <summary>Пара «Переключаем на …» с кодом сервера или «Авто».</summary>
        public static IslandEngine.TextSpec SwitchingTo(string code)
            => new(SwitchingPrefix, (code ?? Auto) + "…");

        /// <summary>Показанная запись островка: стадия и её текст.</summary>
        public sealed record Shown(IslandEngine.Stage Stage, IslandEngine.TextSpec Text);

        /// <summary>Park после Carry → «Переключаем …»; Park → «Подключаемся к VPN…»;
        /// Carry/Connected → «Подключено»; прочее — не речь островка.</summary>
        public static Shown? StageOf(FennenorTurbinePose pose, bool wasCarrying, string serverCode)
            => pose switch
            {
                FennenorTurbinePose.Park when wasCarrying => new(IslandEngine.Stage.Switching, SwitchingTo(serverCode)),
                FennenorTurbinePose.Park => new(IslandEngine.Stage.Connecting, new(Connecting)),
                FennenorTurbinePose.Carry or FennenorTurbinePose.Connected => new(IslandEngine.Stage.Connected, new(Connected)),
                _ => null,
            };

        /// <summary>«Подключено» показываем, только если до него уже была показана запись;
        /// прочее — как есть.</summary>
        public static Shown Next(Shown? shown, Shown? now) => now?.Stage switch
        {
            IslandEngine.Stage.Connected => shown is null ? null : now,
            _ => now,
        };
    }
}
