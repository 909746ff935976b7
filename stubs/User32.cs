// Stand-in for the Windows desktop, compiled off Windows in place of src/User32.cs (see README.md): it answers the
// user32 calls from the script named by ZENNONEX_DESKTOP_SCRIPT, read as it grows, and calls the installed hooks.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Automation;

namespace Zennonex.Recorder
{
    static class User32
    {
        public delegate IntPtr HookProc(int code, IntPtr message, IntPtr data);

        static readonly HookProc[] hooks = new HookProc[2];
        static volatile int frontPid;
        static volatile string frontTitle = "";
        public static volatile AutomationElement Pointed, Focused;

        public static IntPtr SetWindowsHookEx(int hook, HookProc proc, IntPtr module, uint thread)
        {
            hooks[hook - 13] = proc;
            var path = Environment.GetEnvironmentVariable("ZENNONEX_DESKTOP_SCRIPT");
            if (hook == 14 && path != null) new Thread(() => Read(path)) { IsBackground = true, Name = "desktop script" }.Start();
            return new IntPtr(hook);
        }

        static void Read(string path)
        {
            using (var script = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                while (true)
                {
                    var line = script.ReadLine();
                    if (line == null) Thread.Sleep(50);
                    else Run(line.Split('|'));
                }
        }

        static void Run(string[] f)
        {
            switch (f[0])
            {
                case "front": frontPid = int.Parse(f[1]); frontTitle = f[2]; break;
                case "point": Pointed = Element(f); break;
                case "focus": Focused = Element(f); break;
                case "type":
                    foreach (var c in f[1]) { Call(0, 0x100, 0xE7, c, 0); Call(0, 0x101, 0xE7, c, 0); }
                    break;
                case "key":
                    var vks = f[1].Split('+').Select(Vk).ToList();
                    foreach (var vk in vks) Call(0, 0x100, vk, 0, 0);
                    foreach (var vk in Enumerable.Reverse(vks)) Call(0, 0x101, vk, 0, 0);
                    break;
                case "click":
                    var right = f.Length > 3 && f[3] == "right";
                    Call(1, right ? 0x204 : 0x201, int.Parse(f[1]), int.Parse(f[2]), 0);
                    Call(1, right ? 0x205 : 0x202, int.Parse(f[1]), int.Parse(f[2]), 0);
                    break;
                case "wheel": Call(1, 0x20A, int.Parse(f[1]), int.Parse(f[2]), int.Parse(f[3]) << 16); break;
            }
        }

        static AutomationElement Element(string[] f)
        {
            var window = new AutomationElement(null, "Window", frontTitle, null, false);
            return new AutomationElement(window, f[1], f[2], f.Length > 3 ? f[3] : null, f.Length > 4 && f[4] == "password");
        }

        static int Vk(string name)
        {
            switch (name)
            {
                case "ctrl": return 0xA2;
                case "alt": return 0xA4;
                case "shift": return 0xA0;
                case "win": return 0x5B;
            }
            return name.StartsWith("0x") ? Convert.ToInt32(name, 16) : char.ToUpperInvariant(name[0]);
        }

        /// <summary>A KBDLLHOOKSTRUCT (vk, scan) or an MSLLHOOKSTRUCT (x, y, mouseData) to the hook.</summary>
        static void Call(int hook, int message, int a, int b, int c)
        {
            var data = Marshal.AllocHGlobal(24);
            for (var i = 0; i < 24; i += 4) Marshal.WriteInt32(data, i, 0);
            Marshal.WriteInt32(data, a);
            Marshal.WriteInt32(data, 4, b);
            Marshal.WriteInt32(data, 8, c);
            try { hooks[hook](0, new IntPtr(message), data); }
            finally { Marshal.FreeHGlobal(data); }
        }

        public static IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, IntPtr data) { return IntPtr.Zero; }
        public static bool SetProcessDPIAware() { return true; }
        public static IntPtr GetForegroundWindow() { return new IntPtr(frontPid); }
        public static IntPtr WindowFromPoint(long point) { return new IntPtr(frontPid); }
        public static IntPtr GetAncestor(IntPtr window, uint flags) { return window; }
        public static uint GetWindowThreadProcessId(IntPtr window, out uint pid) { pid = (uint)window.ToInt32(); return 1; }
        public static int GetWindowText(IntPtr window, StringBuilder text, int max) { text.Append(frontTitle); return frontTitle.Length; }
        public static bool GetWindowRect(IntPtr window, int[] rect) { rect[2] = 800; rect[3] = 600; return true; }
        public static short GetKeyState(int vk) { return 0; }
        public static IntPtr GetKeyboardLayout(uint thread) { return IntPtr.Zero; }

        /// <summary>A US layout's letters, digits and space; Ctrl makes control characters of the letters.</summary>
        public static int ToUnicodeEx(uint vk, uint scan, byte[] state, StringBuilder text, int max, uint flags, IntPtr layout)
        {
            bool ctrl = state[0x11] >= 0x80, shift = state[0x10] >= 0x80;
            char c;
            if (vk >= 0x41 && vk <= 0x5A) c = ctrl ? (char)(vk - 0x40) : shift ? (char)vk : char.ToLowerInvariant((char)vk);
            else if ((vk >= 0x30 && vk <= 0x39) || vk == 0x20) c = (char)vk;
            else return 0;
            text.Append(c);
            return 1;
        }
    }
}
