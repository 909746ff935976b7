using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Automation;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Zennonex.Recorder
{
    public sealed class SystemClock : IClock
    {
        readonly Stopwatch watch = Stopwatch.StartNew();
        public long MonoMs() { return watch.ElapsedMilliseconds; }
        public DateTime WallNowUtc() { return DateTime.UtcNow; }
    }

    public sealed class WinScreenshots : IScreenshotProvider
    {
        const double MaxPixels = 2560 * 1440;

        /// <summary>One pixel per logical pixel at the default scale 0.5, never above native.</summary>
        public static double CaptureFactor(double scale, double dpiScale) { return Math.Min(1.0, scale * 2 / dpiScale); }

        /// <summary>The frame's pixels for a display of w × h native pixels, capped at the pixel count of 2560 × 1440.</summary>
        public static int[] FrameSize(int w, int h, double scale, double dpiScale)
        {
            var f = Math.Min(CaptureFactor(scale, dpiScale), Math.Sqrt(MaxPixels / ((double)w * h)));
            return new[] { Math.Max(1, (int)Math.Round(w * f)), Math.Max(1, (int)Math.Round(h * f)) };
        }

        public Shot Capture(uint display, double scale)
        {
            var bounds = WinWorld.Screen(display).Bounds;
            var size = FrameSize(bounds.Width, bounds.Height, scale, WinWorld.DpiScale);
            using (var bitmap = Grab(bounds, size[0], size[1]))
            using (var png = new MemoryStream())
            {
                bitmap.Save(png, ImageFormat.Png);
                return new Shot(png.ToArray(), size[0], size[1]);
            }
        }

        /// <summary>FNV-1a over a 32 × 18 thumbnail: an unchanged screen keeps its fingerprint.</summary>
        public ulong? Fingerprint(uint display)
        {
            using (var thumb = Grab(WinWorld.Screen(display).Bounds, 32, 18))
            {
                var hash = 14695981039346656037UL;
                for (var y = 0; y < 18; y++)
                    for (var x = 0; x < 32; x++) hash = (hash ^ (uint)thumb.GetPixel(x, y).ToArgb()) * 1099511628211UL;
                return hash;
            }
        }

        static Bitmap Grab(Rectangle bounds, int w, int h)
        {
            var full = new Bitmap(bounds.Width, bounds.Height);
            using (var g = Graphics.FromImage(full)) g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
            if (w == bounds.Width && h == bounds.Height) return full;
            using (full)
            {
                var scaled = new Bitmap(w, h);
                using (var g = Graphics.FromImage(scaled))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                    g.DrawImage(full, 0, 0, w, h);
                }
                return scaled;
            }
        }
    }

    /// <summary>The window in front and its process through user32; displays and the cursor through WinForms.</summary>
    public sealed class WinWorld : IWorldProvider
    {
        public static double DpiScale { get { using (var g = Graphics.FromHwnd(IntPtr.Zero)) return g.DpiX / 96.0; } }

        public static Screen Screen(uint id)
        {
            var all = System.Windows.Forms.Screen.AllScreens;
            return id >= 1 && id <= all.Length ? all[id - 1] : System.Windows.Forms.Screen.PrimaryScreen;
        }

        public AppInfo Frontmost() { return App(User32.GetForegroundWindow()); }

        public AppInfo AppAt(double x, double y)
        {
            return App(User32.GetAncestor(User32.WindowFromPoint(((long)(int)y << 32) | (uint)(int)x), 2));   // GA_ROOT
        }

        uint namesPid;
        string[] names;

        AppInfo App(IntPtr window)
        {
            if (window == IntPtr.Zero) return null;
            uint pid;
            User32.GetWindowThreadProcessId(window, out pid);
            var title = new StringBuilder(512);
            User32.GetWindowText(window, title, title.Capacity);
            var r = new int[4];
            User32.GetWindowRect(window, r);
            if (pid != namesPid)        // the process is opened once, not at every tick
            {
                namesPid = pid;
                names = new string[2];
                try
                {
                    using (var p = Process.GetProcessById((int)pid))
                    {
                        names[0] = p.ProcessName;
                        names[1] = names[0] + ".exe";
                        names[1] = p.MainModule.ModuleName;
                    }
                }
                catch (Exception) { }       // gone, or not ours to open: what we have
            }
            return new AppInfo((int)pid, names[1], names[0], title.ToString(), window.ToInt64(), new Rect(r[0], r[1], r[2] - r[0], r[3] - r[1]));
        }

        public List<DisplayInfo> Displays()
        {
            var dpi = DpiScale;
            return System.Windows.Forms.Screen.AllScreens
                .Select((s, i) => new DisplayInfo((uint)i + 1, new Rect(s.Bounds.X, s.Bounds.Y, s.Bounds.Width, s.Bounds.Height), dpi)).ToList();
        }

        public uint DisplayIdAt(double x, double y)
        {
            var all = System.Windows.Forms.Screen.AllScreens;
            return (uint)(Array.IndexOf(all, System.Windows.Forms.Screen.FromPoint(new Point((int)x, (int)y))) + 1);
        }

        public CursorPoint Cursor() { var p = System.Windows.Forms.Cursor.Position; return new CursorPoint(p.X, p.Y); }

        /// <summary>Windows has no secure input mode; the low-level hooks see nothing of the secure desktop.</summary>
        public bool SecureInputActive() { return false; }
    }

    /// <summary>The element at a point or in focus through UI Automation, as AXInfo.</summary>
    public sealed class UiaAX : IAXProvider
    {
        public AXInfo ElementAt(double x, double y) { return Describe(() => AutomationElement.FromPoint(new System.Windows.Point(x, y))); }
        public AXInfo Focused() { return Describe(() => AutomationElement.FocusedElement); }

        /// <summary>Asks for the app's window, so that apps which build their tree only once asked (Chromium, Electron) have it ready.</summary>
        public void Prepare(int pid, string bundleId)
        {
            Describe(() => { using (var p = Process.GetProcessById(pid)) return AutomationElement.FromHandle(p.MainWindowHandle); });
        }

        static AXInfo Describe(Func<AutomationElement> find)
        {
            try
            {
                var element = find();
                if (element == null) return null;
                var line = new List<AutomationElement>();
                for (var a = element; a != null && line.Count < 8; a = TreeWalker.ControlViewWalker.GetParent(a)) line.Add(a);
                var types = line.Select(a => a.Current.ControlType.ProgrammaticName).ToList();
                var chain = line.Take(7).Select((a, i) => new KeyValuePair<string, string>(
                    UiaRoles.Role(types[i], i + 1 < types.Count ? types[i + 1] : null), a.Current.Name)).ToList();
                object pattern;
                var value = element.TryGetCurrentPattern(ValuePattern.Pattern, out pattern) ? ((ValuePattern)pattern).Current.Value : null;
                var c = element.Current;
                return AXInfo.Make(chain[0].Key, c.IsPassword ? "AXSecureTextField" : null, c.Name, value,
                    c.LocalizedControlType, c.AutomationId, c.HelpText, chain);
            }
            catch (Exception) { return null; }      // the element went away while we asked: unknown
        }
    }

    public sealed partial class Permissions
    {
        /// <summary>Windows grants screen capture, accessibility and input to a desktop program; the microphone's state is in the privacy consent store.</summary>
        public static Permissions Probe()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone"))
            {
                var value = key == null ? null : key.GetValue("Value") as string;
                return new Permissions(true, true, true, value == "Allow" ? "granted" : value == "Deny" ? "denied" : "notDetermined");
            }
        }

        /// <summary>Only the microphone can be asked for, and only the user can grant it: its settings page is opened.</summary>
        public static void Request(string name)
        {
            if (name != "microphone") return;
            try { Process.Start("ms-settings:privacy-microphone"); }
            catch (Win32Exception) { }      // no settings app here
        }
    }
}
