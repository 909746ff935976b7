using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Zennonex.Recorder
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length == 1 && args[0] == "--self-test") return SelfTest.Run(new LineWriter(Console.Out));
            Options options;
            try { options = Args.Parse(args); }
            catch (ArgException e)
            {
                Console.Error.WriteLine(e.Message + "\n" + Args.Usage);
                return 64;
            }
            var output = new LineWriter(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)));
            if (options.CheckPermissions || options.RequestPermission != null)
            {
                if (options.RequestPermission != null) Permissions.Request(options.RequestPermission);
                output.Write(Events.Stamp(Events.Permissions(Permissions.Probe()), 1, 0, DateTime.UtcNow).Serialized());
                return 0;
            }

            User32.SetProcessDPIAware();
            Directory.CreateDirectory(options.OutDir);
            var clock = new SystemClock();
            var config = new RecorderConfig(options.OutDir) { IdleMs = options.IdleMs, Scale = options.Scale, Display = options.Display };
            config.ExcludePids.UnionWith(options.ExcludePids);
            config.ExcludeBundleIds.UnionWith(options.ExcludeBundleIds);
            var recorder = new Recorder(config, clock, new WinScreenshots(), new UiaAX(), new WinWorld(), output.Write);
            recorder.OnExit = Environment.Exit;
            var tray = new Tray(recorder);
            recorder.OnPausedChanged = tray.SetPaused;
            var input = new WinInput(recorder, clock);
            new Thread(() =>
            {
                var stdin = new StreamReader(Console.OpenStandardInput(), Encoding.UTF8);
                string line;
                while ((line = stdin.ReadLine()) != null)
                {
                    var command = Command.Parse(line);
                    if (command != null) recorder.HandleCommand(command);
                }
            }) { IsBackground = true, Name = "stdin" }.Start();
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) => { recorder.TickNow(); tray.Update(); };
            timer.Start();
            Application.Run();
            GC.KeepAlive(input);
            return 0;
        }
    }

    /// <summary>The tray icon: the recording's elapsed time under the label the recorder knows as its own, Pause/Resume and Stop.</summary>
    sealed class Tray
    {
        readonly NotifyIcon icon;
        readonly MenuItem pause;
        readonly Stopwatch elapsed = Stopwatch.StartNew();
        volatile bool paused;

        public Tray(Recorder recorder)
        {
            pause = new MenuItem("Pause", (s, e) => recorder.TogglePause("tray"));
            var stop = new MenuItem("Stop", (s, e) => recorder.RequestStop("tray"));
            icon = new NotifyIcon { Icon = SystemIcons.Application, Text = Recorder.TrayLabel, ContextMenu = new ContextMenu(new[] { pause, stop }), Visible = true };
        }

        /// <summary>From any thread; the UI thread catches up in Update.</summary>
        public void SetPaused(bool value) { paused = value; }

        public void Update()
        {
            if (paused == elapsed.IsRunning)
            {
                if (paused) elapsed.Stop(); else elapsed.Start();
                pause.Text = paused ? "Resume" : "Pause";
            }
            var s = (long)elapsed.Elapsed.TotalSeconds;
            var text = Recorder.TrayLabel + " " + (s / 60).ToString("00") + ":" + (s % 60).ToString("00");
            if (icon.Text != text) icon.Text = text;
        }
    }

    /// <summary>Low-level keyboard and mouse hooks on the UI thread, turned into RawInput and handed to the recorder on a thread of its own.</summary>
    sealed class WinInput
    {
        readonly Recorder recorder;
        readonly IClock clock;
        readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        readonly User32.HookProc keyboard, mouse;       // held, so that the collector leaves them to user32
        readonly HashSet<int> down = new HashSet<int>();
        string lastButton;
        long lastDownMs;
        int lastX, lastY, clicks;

        public WinInput(Recorder recorder, IClock clock)
        {
            this.recorder = recorder;
            this.clock = clock;
            keyboard = OnKeyboard;
            mouse = OnMouse;
            var module = Marshal.GetHINSTANCE(typeof(WinInput).Module);
            User32.SetWindowsHookEx(13, keyboard, module, 0);      // WH_KEYBOARD_LL
            User32.SetWindowsHookEx(14, mouse, module, 0);         // WH_MOUSE_LL
            new Thread(() => { foreach (var a in work.GetConsumingEnumerable()) a(); }) { IsBackground = true, Name = "input" }.Start();
        }

        IntPtr OnKeyboard(int code, IntPtr message, IntPtr data)
        {
            if (code >= 0)
            {
                int vk = Marshal.ReadInt32(data), scan = Marshal.ReadInt32(data, 4), flags = Marshal.ReadInt32(data, 8), m = message.ToInt32();
                if (m == 0x101 || m == 0x105) down.Remove(vk);      // WM_KEYUP, WM_SYSKEYUP
                else
                {
                    var repeat = !down.Add(vk);
                    var stroke = new KeyStroke(vk, Chars(vk, scan, false), Chars(vk, scan, true), Held(0xA2, 0xA3), Held(0xA4, 0xA5), Held(0xA0, 0xA1),
                        Held(0x5B, 0x5C), repeat, (flags & 1) != 0);
                    Hand(RawInput.KeyDown(stroke));
                }
            }
            return User32.CallNextHookEx(IntPtr.Zero, code, message, data);
        }

        IntPtr OnMouse(int code, IntPtr message, IntPtr data)
        {
            if (code >= 0)
            {
                int x = Marshal.ReadInt32(data), y = Marshal.ReadInt32(data, 4), delta = Marshal.ReadInt32(data, 8) >> 16;
                switch (message.ToInt32())
                {
                    case 0x201: Hand(Down("left", x, y)); break;
                    case 0x204: Hand(Down("right", x, y)); break;
                    case 0x207: Hand(Down("middle", x, y)); break;
                    case 0x202: case 0x205: case 0x208: Hand(RawInput.MouseUp()); break;
                    case 0x20A: Hand(RawInput.Scroll(x, y, 0, delta)); break;        // WM_MOUSEWHEEL
                    case 0x20E: Hand(RawInput.Scroll(x, y, delta, 0)); break;        // WM_MOUSEHWHEEL
                }
            }
            return User32.CallNextHookEx(IntPtr.Zero, code, message, data);
        }

        void Hand(RawInput raw)
        {
            var ms = clock.MonoMs();
            work.Add(() => recorder.Input(raw, ms));
        }

        /// <summary>Click counts after the system's double-click time and size.</summary>
        RawInput Down(string button, int x, int y)
        {
            var now = clock.MonoMs();
            var size = SystemInformation.DoubleClickSize;
            var again = button == lastButton && now - lastDownMs <= SystemInformation.DoubleClickTime
                && Math.Abs(x - lastX) <= size.Width / 2 && Math.Abs(y - lastY) <= size.Height / 2;
            clicks = again ? clicks + 1 : 1;
            lastButton = button; lastDownMs = now; lastX = x; lastY = y;
            return RawInput.MouseDown(button, clicks, x, y);
        }

        bool Held(params int[] vks) { return vks.Any(down.Contains); }

        /// <summary>What the active layout types for the key, with the modifiers held or with only Shift.</summary>
        string Chars(int vk, int scan, bool ignoringModifiers)
        {
            if (vk == 0xE7) return ((char)scan).ToString();        // VK_PACKET: Unicode text sent as input
            var state = new byte[256];
            foreach (var k in down) if (!ignoringModifiers || k < 0xA2 || k > 0xA5) state[k] = 0x80;
            state[0x10] = (byte)(Held(0xA0, 0xA1) ? 0x80 : 0);
            if (!ignoringModifiers)
            {
                state[0x11] = (byte)(Held(0xA2, 0xA3) ? 0x80 : 0);
                state[0x12] = (byte)(Held(0xA4, 0xA5) ? 0x80 : 0);
            }
            state[0x14] = (byte)(User32.GetKeyState(0x14) & 1);    // caps lock
            uint pid;
            var layout = User32.GetKeyboardLayout(User32.GetWindowThreadProcessId(User32.GetForegroundWindow(), out pid));
            var text = new StringBuilder(8);
            var n = User32.ToUnicodeEx((uint)vk, (uint)scan, state, text, text.Capacity, 4, layout);     // 4: keep the layout's dead-key state
            return n > 0 ? text.ToString(0, n) : "";
        }
    }
}
