using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Zennonex.Recorder
{
    public sealed class Rect
    {
        public readonly int X, Y, W, H;
        public Rect(int x, int y, int w, int h) { X = x; Y = y; W = w; H = h; }

        /// <summary>NaN and infinities become 0; everything is clamped to ±1,000,000.</summary>
        public static Rect FromDoubles(double x, double y, double w, double h) { return new Rect(Clamp(x), Clamp(y), Clamp(w), Clamp(h)); }
        static int Clamp(double v) { return double.IsNaN(v) || double.IsInfinity(v) ? 0 : (int)Math.Max(-1000000, Math.Min(1000000, v)); }

        public JsonObject Json
        {
            get { return Events.Obj("x", X, "y", Y, "w", W, "h", H); }
        }
    }

    public sealed class AppInfo
    {
        public readonly int Pid;
        public readonly string BundleId, AppName, WindowTitle;
        public readonly long? WindowId;
        public readonly Rect WindowBounds;
        public AppInfo(int pid, string bundleId, string appName, string windowTitle, long? windowId, Rect windowBounds)
        {
            Pid = pid; BundleId = bundleId; AppName = appName; WindowTitle = windowTitle; WindowId = windowId; WindowBounds = windowBounds;
        }
    }

    public sealed class DisplayInfo
    {
        public readonly uint Id;
        public readonly Rect Bounds;
        public readonly double Scale;
        public DisplayInfo(uint id, Rect bounds, double scale) { Id = id; Bounds = bounds; Scale = scale; }
    }

    public sealed class CursorPoint
    {
        public readonly double X, Y;
        public CursorPoint(double x, double y) { X = x; Y = y; }
    }

    public sealed class Shot
    {
        public readonly byte[] Png;
        public readonly int W, H;
        public Shot(byte[] png, int w, int h) { Png = png; W = w; H = h; }
    }

    public sealed partial class Permissions
    {
        public readonly bool ScreenRecording, Accessibility, InputMonitoring;
        public readonly string Microphone;
        public Permissions(bool screenRecording, bool accessibility, bool inputMonitoring, string microphone)
        {
            ScreenRecording = screenRecording; Accessibility = accessibility; InputMonitoring = inputMonitoring; Microphone = microphone;
        }
        public bool Sufficient { get { return ScreenRecording && Accessibility && InputMonitoring; } }
    }

    /// <summary>In rising order: a batch takes the highest state of the fields typed in.</summary>
    public enum SecureState { No, Unknown, Yes }

    /// <summary>One builder for each type of the recorder-event contract; seq, t and ts come from Stamp.</summary>
    public static class Events
    {
        /// <summary>An object of key, value pairs: strings, bools, whole numbers, doubles, JSON values or null.</summary>
        internal static JsonObject Obj(params object[] pairs)
        {
            var o = new JsonObject();
            for (var i = 0; i < pairs.Length; i += 2)
            {
                var v = pairs[i + 1];
                o.Set((string)pairs[i], v == null ? JsonValue.Null : v is JsonValue ? (JsonValue)v : v is string ? JsonValue.Of((string)v)
                    : v is bool ? JsonValue.Of((bool)v) : v is double ? JsonValue.Of((double)v) : JsonValue.Of(Convert.ToInt64(v)));
            }
            return o;
        }

        static JsonObject E(string type, params object[] pairs) { return Obj(new object[] { "type", type }.Concat(pairs).ToArray()); }
        static JsonValue Json(AXInfo ax) { return ax == null ? null : ax.Json; }

        public static JsonObject Stamp(JsonObject e, long seq, long t, DateTime ts)
        {
            return e.Set("seq", JsonValue.Of(seq)).Set("t", JsonValue.Of(t)).Set("ts", JsonValue.Of(ts.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture)));
        }

        public static JsonObject Permissions(Permissions p)
        {
            return E("permissions", Pairs(p));
        }

        static object[] Pairs(Permissions p)
        {
            return new object[] { "screenRecording", p.ScreenRecording, "accessibility", p.Accessibility, "inputMonitoring", p.InputMonitoring, "microphone", p.Microphone };
        }

        public static JsonObject Started(string sessionId, string helperVersion, Permissions p, IEnumerable<DisplayInfo> displays)
        {
            return E("started", "sessionId", sessionId, "helperVersion", helperVersion, "permissions", Obj(Pairs(p)),
                "displays", JsonValue.Array(displays.Select(d => d.Bounds.Json.Set("id", JsonValue.Of(d.Id)).Set("scale", JsonValue.Of(d.Scale)))));
        }

        public static JsonObject App(AppInfo a)
        {
            return E("app", "bundleId", a.BundleId, "appName", a.AppName, "pid", a.Pid, "windowTitle", a.WindowTitle, "windowId", a.WindowId,
                "windowBounds", a.WindowBounds == null ? null : a.WindowBounds.Json);
        }

        public static JsonObject Click(string button, int count, double x, double y, uint displayId, AppInfo app, AXInfo ax, string frameBefore, string frameAfter)
        {
            return E("click", "button", button, "count", count, "x", x, "y", y, "displayId", displayId, "bundleId", app.BundleId,
                "windowTitle", app.WindowTitle, "ax", Json(ax), "frameBefore", frameBefore, "frameAfter", frameAfter);
        }

        public static JsonObject Scroll(double x, double y, double dx, double dy, string bundleId)
        {
            return E("scroll", "x", x, "y", y, "dx", dx, "dy", dy, "bundleId", bundleId);
        }

        /// <summary>A secure key has no text key at all and no value; an unknown state keeps the text and says so.</summary>
        public static JsonObject Key(string kind, string text, string combo, string bundleId, string windowTitle, AXInfo ax, SecureState secure, string valueAfter)
        {
            var e = E("key", "kind", kind, "text", text, "combo", combo, "bundleId", bundleId, "windowTitle", windowTitle, "ax", Json(ax),
                "secure", secure == SecureState.Unknown ? (object)"unknown" : secure == SecureState.Yes, "valueAfter", secure == SecureState.Yes ? null : valueAfter);
            return secure == SecureState.Yes ? e.Remove("text") : e;
        }

        public static JsonObject Frame(string file, string reason, long? forSeq, long tCapture, DisplayInfo display, int w, int h)
        {
            return E("frame", "file", file, "reason", reason, "forSeq", forSeq, "tCapture", tCapture, "x", display.Bounds.X, "y", display.Bounds.Y,
                "displayId", display.Id, "w", w, "h", h, "scale", (double)w / Math.Max(1, display.Bounds.W));
        }

        public static JsonObject Paused(string source) { return E("paused", "source", source); }
        public static JsonObject Resumed(string source) { return E("resumed", "source", source); }
        public static JsonObject Marker(string label) { return E("marker", "label", label); }
        public static JsonObject StopRequested(string source) { return E("stopRequested", "source", source); }
        public static JsonObject Suppressed(long count, string reason) { return E("suppressed", "count", count, "reason", reason); }

        public static JsonObject Heartbeat(bool paused, long frames, long events, long bytes)
        {
            return E("heartbeat", "paused", paused, "frames", frames, "events", events, "bytes", bytes);
        }

        public static JsonObject Error(string code, string message, bool fatal) { return E("error", "code", code, "message", message, "fatal", fatal); }
        public static JsonObject Stopped(string reason, long frames, long events) { return E("stopped", "reason", reason, "frames", frames, "events", events); }
    }

    /// <summary>One line of each event type, built with the builders above.</summary>
    public static class Samples
    {
        public static List<string> Lines()
        {
            var display = new DisplayInfo(1, new Rect(0, 0, 1920, 1080), 1.0);
            var app = new AppInfo(100, "notepad.exe", "Notepad", "Untitled - Notepad", 7, new Rect(10, 10, 800, 600));
            var ax = AXInfo.Make("AXButton", null, "Save", null, "button", "save", null, new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("AXButton", "Save") });
            var permissions = new Permissions(true, true, true, "granted");
            var events = new[]
            {
                Events.Permissions(permissions),
                Events.Started("s1", Recorder.HelperVersion, permissions, new[] { display }),
                Events.App(app),
                Events.Click("left", 1, 5, 5, 1, app, ax, "000004.png", "000005.png"),
                Events.Scroll(5, 5, 0, -120, app.BundleId),
                Events.Key("char", "hi", null, app.BundleId, app.WindowTitle, ax, SecureState.No, "hi"),
                Events.Frame("000004.png", "before", 6, 0, display, 960, 540),
                Events.Paused("command"),
                Events.Resumed("command"),
                Events.Marker("here"),
                Events.Suppressed(2, "secure"),
                Events.Heartbeat(false, 3, 12, 40000),
                Events.Error("capture", "no screen", false),
                Events.Stopped("command", 3, 14),
                Events.StopRequested("tray"),
            };
            return events.Select((e, i) => Events.Stamp(e, i + 1, i * 10, new DateTime(2026, 9, 23, 10, 0, 0, DateTimeKind.Utc)).Serialized()).ToList();
        }
    }
}
