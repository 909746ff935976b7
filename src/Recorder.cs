using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace Zennonex.Recorder
{
    public interface IClock { long MonoMs(); DateTime WallNowUtc(); }

    public interface IScreenshotProvider { Shot Capture(uint display, double scale); ulong? Fingerprint(uint display); }

    public interface IAXProvider { AXInfo ElementAt(double x, double y); AXInfo Focused(); void Prepare(int pid, string bundleId); }

    public interface IWorldProvider
    {
        AppInfo Frontmost(); AppInfo AppAt(double x, double y); List<DisplayInfo> Displays();
        uint DisplayIdAt(double x, double y); CursorPoint Cursor(); bool SecureInputActive();
    }

    public sealed class RecorderConfig
    {
        public readonly string OutDir;
        public int IdleMs = 2000, SettlePollMs = 50, SettleStableMs = 150, ShortcutFrameDelayMs = 250;
        public bool SkipUnchangedIdle = true;
        public double Scale = 0.5;
        public DisplayMode Display = DisplayMode.Active;
        public readonly HashSet<int> ExcludePids = new HashSet<int>();
        public readonly HashSet<string> ExcludeBundleIds = new HashSet<string>();
        public RecorderConfig(string outDir) { OutDir = outDir; }
    }

    public sealed class RawInput
    {
        public enum Kinds { MouseDown, MouseUp, Key, Scroll }
        public Kinds Kind;
        public string Button;
        public int Count;
        public double X, Y, Dx, Dy;
        public KeyStroke Key;

        public static RawInput MouseDown(string button, int count, double x, double y) { return new RawInput { Kind = Kinds.MouseDown, Button = button, Count = count, X = x, Y = y }; }
        public static RawInput MouseUp() { return new RawInput { Kind = Kinds.MouseUp }; }
        public static RawInput KeyDown(KeyStroke key) { return new RawInput { Kind = Kinds.Key, Key = key }; }
        public static RawInput Scroll(double x, double y, double dx, double dy) { return new RawInput { Kind = Kinds.Scroll, X = x, Y = y, Dx = dx, Dy = dy }; }
    }

    /// <summary>
    /// Input, commands and ticks come in from any thread and are decided at once, under one lock; what they ask for
    /// goes into one queue, which a worker thread captures and emits in order. A cut-off (pause, stop) raises the epoch:
    /// no frame of an earlier epoch is captured any more, and one in flight is thrown away.
    /// </summary>
    public sealed class Recorder
    {
        public const string HelperVersion = "1.0.0";
        public const string TrayLabel = "Zennonex recording";
        const long BatchMs = 500, PingTimeoutMs = 30000, SuppressWindowMs = 5000, MaxSettleMs = 1500;
        const int MaxPendingFrames = 50;
        static readonly AppInfo NoApp = new AppInfo(0, null, null, null, null, null);

        public Func<Permissions> PermissionsProbe = Permissions.Probe;
        public Action<int> OnExit = code => { };
        public Action<bool> OnPausedChanged = paused => { };

        enum State { Idle, Recording, Paused, Stopped }

        sealed class Frame
        {
            public string Reason; public DisplayInfo Display; public long Epoch, TCapture; public int DelayMs; public bool Settle, Done; public Shot Shot;
        }

        sealed class Item
        {
            public long T;
            public Frame[] Frames;
            public Func<string[], JsonObject> Build;    // null: the frames alone (idle)
            public bool Hold;                           // capture now, emit with a later item
            public int? ExitCode;
        }

        sealed class Batch
        {
            public long T; public string Text = ""; public int Count; public SecureState Secure; public AppInfo App; public AXInfo Ax;
        }

        readonly RecorderConfig config;
        readonly IClock clock;
        readonly IScreenshotProvider screens;
        readonly IAXProvider ax;
        readonly IWorldProvider world;
        readonly Action<string> emit;
        readonly object sync = new object();
        readonly Queue<Item> queue = new Queue<Item>();
        readonly Dictionary<string, long> suppressed = new Dictionary<string, long>();
        readonly long t0;
        State state;
        bool busy;
        long epoch, lastPing, lastTick, lastIdle, windowStart;
        string lastFingerprint;
        int pending;
        List<DisplayInfo> displays;
        AppInfo app;
        Batch batch;
        Item click;
        long seq, lastT, frames, events, bytes;     // the worker's own

        public Recorder(RecorderConfig config, IClock clock, IScreenshotProvider screens, IAXProvider ax, IWorldProvider world, Action<string> emit)
        {
            this.config = config; this.clock = clock; this.screens = screens; this.ax = ax; this.world = world; this.emit = emit;
            t0 = clock.MonoMs();
            new Thread(Work) { IsBackground = true, Name = "recorder" }.Start();
        }

        public int PendingFrameCount { get { lock (sync) return pending; } }

        // ------------------------------------------------------------ Deciding, under the lock

        public void HandleCommand(Command command)
        {
            lock (sync)
            {
                var now = clock.MonoMs();
                switch (command.Kind)
                {
                    case Command.Kinds.Start: Start(command.Arg, now); break;
                    case Command.Kinds.Stop: Stop("command", now); break;
                    case Command.Kinds.Pause: SetPaused(true, "command", now); break;
                    case Command.Kinds.Resume: SetPaused(false, "command", now); break;
                    case Command.Kinds.Mark:
                        Enqueue(now, f => Events.Marker(command.Arg), AtCursor("marker", 0));
                        break;
                    case Command.Kinds.Ping:
                        lastPing = now;
                        var paused = state == State.Paused;
                        Enqueue(now, f => Events.Heartbeat(paused, frames, events, bytes));
                        break;
                    default:
                        var what = command.Kind == Command.Kinds.Unknown ? "unknown command: " : "not a command line: ";
                        Enqueue(now, f => Events.Error("command", what + command.Arg, false));
                        break;
                }
            }
        }

        /// <summary>For the tray.</summary>
        public void TogglePause(string source)
        {
            lock (sync) SetPaused(state == State.Recording, source, clock.MonoMs());
        }

        /// <summary>The tray's Stop: asks the app to stop.</summary>
        public void RequestStop(string source)
        {
            lock (sync) Enqueue(clock.MonoMs(), f => Events.StopRequested(source));
        }

        public void Input(RawInput raw, long monoMs)
        {
            lock (sync)
            {
                if (state != State.Recording && state != State.Paused) return;
                KeyClass key = null;
                if (raw.Kind == RawInput.Kinds.Key)
                {
                    key = KeyClassifier.Classify(raw.Key);
                    if (key.Equals(KeyClass.PauseHotkey)) { SetPaused(state == State.Recording, "hotkey", monoMs); return; }
                    if (key.Equals(KeyClass.Ignored)) return;
                }
                if (state == State.Paused) return;
                if (raw.Kind == RawInput.Kinds.MouseUp)
                {
                    if (click == null) return;
                    click.Frames[1] = Want("after", click.Frames[0].Display, 0, true);
                    CloseClick(monoMs);
                    return;
                }
                var front = (raw.Kind == RawInput.Kinds.Key ? null : world.AppAt(raw.X, raw.Y)) ?? world.Frontmost() ?? NoApp;
                var element = raw.Kind == RawInput.Kinds.MouseDown ? ax.ElementAt(raw.X, raw.Y) : null;
                if (IsSelf(front) || (element != null && element.Title != null && element.Title.StartsWith(TrayLabel)))
                {
                    Suppress("zennonexSelf", 1);
                    return;
                }
                CheckApp(front, monoMs);
                if (raw.Kind == RawInput.Kinds.Scroll)
                    Enqueue(monoMs, f => Events.Scroll(raw.X, raw.Y, raw.Dx, raw.Dy, front.BundleId));
                else if (raw.Kind == RawInput.Kinds.MouseDown)
                    MouseDown(raw, front, element, monoMs);
                else if (key.Kind == KeyClass.Kinds.Char)
                    TypeChar(key.Text, front, monoMs);
                else
                {
                    FlushBatch(monoMs);
                    var focused = ax.Focused();
                    var kind = key.Kind == KeyClass.Kinds.Combo ? "combo" : "special";
                    var secure = SecureOf(focused);
                    Enqueue(monoMs, f => Events.Key(kind, null, key.Text, front.BundleId, front.WindowTitle, focused, secure, null),
                        AtCursor("key", config.ShortcutFrameDelayMs));
                }
            }
        }

        public void TickNow()
        {
            lock (sync)
            {
                if (state != State.Recording && state != State.Paused) return;
                var now = clock.MonoMs();
                if (now - lastTick > PingTimeoutMs) lastPing = now;      // a sleep, not a silent app
                lastTick = now;
                if (now - lastPing >= PingTimeoutMs) { Stop("timeout", now); return; }
                if (batch != null && now - batch.T >= BatchMs) FlushBatch(now);
                if (state == State.Recording)
                {
                    CheckApp(world.Frontmost() ?? NoApp, now);
                    Idle(now);
                }
                if (now - windowStart < SuppressWindowMs) return;
                windowStart = now;
                foreach (var s in suppressed.ToList()) Enqueue(now, f => Events.Suppressed(s.Value, s.Key));
                suppressed.Clear();
            }
        }

        void Start(string sessionId, long now)
        {
            if (state != State.Idle) return;
            var permissions = PermissionsProbe();
            displays = world.Displays();
            Enqueue(now, f => Events.Started(sessionId, HelperVersion, permissions, displays));
            if (!permissions.Sufficient)
            {
                Enqueue(now, f => Events.Error("permission", "screen recording, accessibility and input monitoring are needed", true));
                Finish("permission", 2, now);
                return;
            }
            state = State.Recording;
            lastPing = lastTick = lastIdle = windowStart = now;
            if (config.IdleMs > 0 && config.SkipUnchangedIdle) lastFingerprint = Fingerprint(IdleDisplays());
            CheckApp(world.Frontmost() ?? NoApp, now);
        }

        void Stop(string reason, long now)
        {
            if (state == State.Stopped) return;
            state = State.Stopped;
            Cut(now);
            Finish(reason, 0, now);
        }

        /// <summary>What is pending comes out without the frames it would have had; no frame asked for before is taken.</summary>
        void Cut(long now)
        {
            CloseClick(now);
            FlushBatch(now);
            epoch++;
        }

        void Finish(string reason, int exitCode, long now)
        {
            state = State.Stopped;
            Enqueue(new Item { T = now, Frames = new Frame[0], Build = f => Events.Stopped(reason, frames, events), ExitCode = exitCode });
        }

        void SetPaused(bool paused, string source, long now)
        {
            if (state != (paused ? State.Recording : State.Paused)) return;
            state = paused ? State.Paused : State.Recording;
            if (paused) Cut(now);
            OnPausedChanged(paused);
            Enqueue(now, f => paused ? Events.Paused(source) : Events.Resumed(source));
        }

        void MouseDown(RawInput raw, AppInfo front, AXInfo element, long monoMs)
        {
            FlushBatch(monoMs);
            CloseClick(monoMs);
            var before = Want("before", DisplayAt(raw.X, raw.Y), 0, false);
            Enqueue(new Item { Frames = new[] { before }, Hold = true });
            click = new Item
            {
                T = monoMs, Frames = new[] { before, null },
                Build = f => Events.Click(raw.Button, raw.Count, raw.X, raw.Y, before.Display.Id, front, element, f[0], f[1]),
            };
        }

        void CloseClick(long now)
        {
            if (click == null) return;
            Enqueue(click);
            click = null;
        }

        void TypeChar(string text, AppInfo front, long monoMs)
        {
            if (batch != null && monoMs - batch.T >= BatchMs) FlushBatch(monoMs);
            var focused = ax.Focused();
            if (batch == null) batch = new Batch { T = monoMs, App = front, Ax = focused };
            batch.Text += text;
            batch.Count++;
            var secure = SecureOf(focused);
            if (secure > batch.Secure) batch.Secure = secure;
        }

        /// <summary>The secure state of a batch is never lowered by a later read; the value is read once typing is done.</summary>
        void FlushBatch(long now)
        {
            if (batch == null) return;
            var b = batch;
            batch = null;
            var focused = ax.Focused();
            var secure = focused != null && focused.Secure ? SecureState.Yes : b.Secure;
            if (secure == SecureState.Yes) Suppress("secure", b.Count);
            var value = focused == null ? null : focused.Value;
            Enqueue(b.T, f => Events.Key("char", b.Text, null, b.App.BundleId, b.App.WindowTitle, b.Ax, secure, value), AtCursor("key", 0));
        }

        SecureState SecureOf(AXInfo focused)
        {
            if (focused == null) return SecureState.Unknown;
            return focused.Secure || world.SecureInputActive() ? SecureState.Yes : SecureState.No;
        }

        void CheckApp(AppInfo front, long now)
        {
            if (front == NoApp || IsSelf(front) || (app != null && app.Pid == front.Pid && app.WindowId == front.WindowId)) return;
            app = front;
            ax.Prepare(front.Pid, front.BundleId);
            Enqueue(now, f => Events.App(front), AtCursor("app", 0));
        }

        bool IsSelf(AppInfo a)
        {
            return config.ExcludePids.Contains(a.Pid) || (a.BundleId != null && config.ExcludeBundleIds.Contains(a.BundleId));
        }

        void Suppress(string reason, long count)
        {
            long before;
            suppressed.TryGetValue(reason, out before);
            suppressed[reason] = before + count;
        }

        void Idle(long now)
        {
            if (config.IdleMs <= 0 || now - lastIdle < config.IdleMs) return;
            lastIdle = now;
            if (pending > MaxPendingFrames) { Suppress("backpressure", 1); return; }
            var targets = IdleDisplays();
            if (config.SkipUnchangedIdle)
            {
                var fingerprint = Fingerprint(targets);
                if (fingerprint == lastFingerprint) return;
                lastFingerprint = fingerprint;
            }
            Enqueue(now, null, targets.Select(d => Want("idle", d, 0, false)).ToArray());
        }

        List<DisplayInfo> IdleDisplays()
        {
            var p = world.Cursor();
            return config.Display == DisplayMode.All ? displays : new List<DisplayInfo> { DisplayAt(p.X, p.Y) };
        }

        string Fingerprint(List<DisplayInfo> targets) { return string.Join(",", targets.Select(d => screens.Fingerprint(d.Id))); }

        DisplayInfo DisplayAt(double x, double y)
        {
            var id = world.DisplayIdAt(x, y);
            return displays.FirstOrDefault(d => d.Id == id) ?? displays[0];
        }

        Frame AtCursor(string reason, int delayMs)
        {
            if (state != State.Recording) return null;
            var p = world.Cursor();
            return Want(reason, DisplayAt(p.X, p.Y), delayMs, false);
        }

        /// <summary>A frame to capture, or null when nothing may be captured now.</summary>
        Frame Want(string reason, DisplayInfo display, int delayMs, bool settle)
        {
            if (state != State.Recording) return null;
            pending++;
            return new Frame { Reason = reason, Display = display, Epoch = epoch, DelayMs = delayMs, Settle = settle };
        }

        void Enqueue(long t, Func<string[], JsonObject> build, params Frame[] frames)
        {
            Enqueue(new Item { T = t, Build = build, Frames = frames });
        }

        void Enqueue(Item item)
        {
            queue.Enqueue(item);
            Monitor.PulseAll(sync);
        }

        /// <summary>Waits, bounded, until everything asked for has come out.</summary>
        public void Drain()
        {
            var sw = Stopwatch.StartNew();
            lock (sync)
                while ((queue.Count > 0 || busy) && sw.ElapsedMilliseconds < 10000) Monitor.Wait(sync, 50);
        }

        // ------------------------------------------------------------ Capturing and emitting, on the worker

        void Work()
        {
            while (true)
            {
                Item item;
                lock (sync)
                {
                    busy = false;
                    Monitor.PulseAll(sync);
                    while (queue.Count == 0) Monitor.Wait(sync);
                    item = queue.Dequeue();
                    busy = true;
                }
                foreach (var f in item.Frames) if (f != null && !f.Done) Take(f);
                if (item.Hold) continue;
                var shots = item.Frames.Where(f => f != null && f.Shot != null).ToList();
                var files = item.Frames.Select(f => f == null || f.Shot == null ? null : FileName(seq + 1 + shots.IndexOf(f))).ToArray();
                var forSeq = item.Build == null ? (long?)null : seq + shots.Count + 1;
                foreach (var f in shots)
                {
                    File.WriteAllBytes(Path.Combine(config.OutDir, FileName(seq + 1)), f.Shot.Png);
                    frames++;
                    bytes += f.Shot.Png.Length;
                    Emit(Events.Frame(FileName(seq + 1), f.Reason, forSeq, f.TCapture - t0, f.Display, f.Shot.W, f.Shot.H), item.T);
                }
                if (item.Build != null) Emit(item.Build(files), item.T);
                if (item.ExitCode.HasValue) OnExit(item.ExitCode.Value);
            }
        }

        static string FileName(long frameSeq) { return frameSeq.ToString("D6") + ".png"; }

        void Take(Frame f)
        {
            if (f.DelayMs > 0) Thread.Sleep(f.DelayMs);
            if (f.Settle) Settle(f.Display.Id);
            lock (sync)
            {
                if (f.Epoch != epoch) { f.Done = true; pending--; return; }
            }
            Shot shot = null;
            var tCapture = clock.MonoMs();
            try { shot = screens.Capture(f.Display.Id, config.Scale); }
            catch (Exception e) { Emit(Events.Error("capture", e.Message, false), tCapture); }
            lock (sync)
            {
                f.Done = true;
                pending--;
                if (f.Epoch == epoch) { f.Shot = shot; f.TCapture = tCapture; }
            }
        }

        /// <summary>Waits until the screen's fingerprint has not changed for SettleStableMs (bounded).</summary>
        void Settle(uint display)
        {
            var sw = Stopwatch.StartNew();
            var last = screens.Fingerprint(display);
            long stableSince = 0;
            while (sw.ElapsedMilliseconds - stableSince < config.SettleStableMs && sw.ElapsedMilliseconds < MaxSettleMs)
            {
                Thread.Sleep(config.SettlePollMs);
                var now = screens.Fingerprint(display);
                if (now != last) { last = now; stableSince = sw.ElapsedMilliseconds; }
            }
        }

        void Emit(JsonObject e, long monoMs)
        {
            lastT = Math.Max(lastT, monoMs - t0);
            events++;
            emit(Events.Stamp(e, ++seq, lastT, clock.WallNowUtc()).Serialized());
        }
    }
}
