using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace Zennonex.Recorder
{
    /// <summary>One stdin line of the desktop app: {"cmd":"start","sessionId":…}, {"cmd":"mark","label":…}, stop, pause, resume, ping.</summary>
    public sealed class Command
    {
        public enum Kinds { Start, Stop, Pause, Resume, Mark, Ping, Unknown, Invalid }
        static readonly string[] Names = { "start", "stop", "pause", "resume", "mark", "ping" };

        public readonly Kinds Kind;
        public readonly string Arg;
        public Command(Kinds kind, string arg = null) { Kind = kind; Arg = arg; }

        public override bool Equals(object other) { var c = other as Command; return c != null && c.Kind == Kind && c.Arg == Arg; }
        public override int GetHashCode() { return Kind.GetHashCode() ^ (Arg ?? "").GetHashCode(); }
        public override string ToString() { return Kind + "(" + Arg + ")"; }

        /// <summary>Blank → null; not a JSON object → Invalid(line); an unknown cmd → Unknown(name).</summary>
        public static Command Parse(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return null;
            Dictionary<string, object> o;
            try { o = new JavaScriptSerializer().DeserializeObject(line) as Dictionary<string, object>; }
            catch (ArgumentException) { o = null; }
            if (o == null) return new Command(Kinds.Invalid, line);
            object name, arg;
            o.TryGetValue("cmd", out name);
            var i = Array.IndexOf(Names, name as string);
            if (i < 0) return new Command(Kinds.Unknown, name as string);
            o.TryGetValue((Kinds)i == Kinds.Mark ? "label" : "sessionId", out arg);
            return new Command((Kinds)i, arg as string);
        }
    }

    public enum DisplayMode { Active, All }

    public sealed class ArgException : Exception
    {
        public ArgException(string message) : base(message) { }
    }

    public sealed class Options
    {
        public string OutDir, RequestPermission;
        public int IdleMs = 2000;
        public double Scale = 0.5;
        public DisplayMode Display = DisplayMode.Active;
        public bool CheckPermissions;
        public readonly List<int> ExcludePids = new List<int>();
        public readonly List<string> ExcludeBundleIds = new List<string>();
    }

    public static class Args
    {
        public const string Usage = "usage: Zennonex.Recorder --out DIR [--idle-ms N] [--scale S] [--display active|all] [--exclude-pid PID]"
            + " [--exclude-bundle-id ID] | --check-permissions | --request-permission NAME | --self-test";
        static readonly string[] PermissionNames = { "screen", "accessibility", "input", "microphone" };

        public static Options Parse(string[] args)
        {
            var o = new Options();
            for (var i = 0; i < args.Length; i++)
            {
                var name = args[i];
                if (name == "--check-permissions") { o.CheckPermissions = true; continue; }
                if (i + 1 == args.Length) throw new ArgException(name + " needs a value");
                var v = args[++i];
                DisplayMode display;
                switch (name)
                {
                    case "--out": o.OutDir = v; break;
                    case "--idle-ms": o.IdleMs = (int)Number(name, v, 0, int.MaxValue); break;
                    case "--scale": o.Scale = Number(name, v, double.Epsilon, 1); break;     // (0, 1]
                    case "--exclude-pid": o.ExcludePids.Add((int)Number(name, v, 0, int.MaxValue)); break;
                    case "--exclude-bundle-id": o.ExcludeBundleIds.Add(v); break;
                    case "--display":
                        if (!Enum.TryParse(v, true, out display) || char.IsDigit(v[0])) throw new ArgException("--display is active or all");
                        o.Display = display;
                        break;
                    case "--request-permission":
                        if (Array.IndexOf(PermissionNames, v) < 0) throw new ArgException("unknown permission " + v);
                        o.RequestPermission = v;
                        break;
                    default: throw new ArgException("unknown option " + name);
                }
            }
            if (o.ExcludeBundleIds.Count == 0) o.ExcludeBundleIds.Add("com.zennonex.desktop");
            if (o.OutDir == null && !o.CheckPermissions && o.RequestPermission == null) throw new ArgException("--out is needed");
            return o;
        }

        static double Number(string name, string v, double min, double max)
        {
            double d;
            if (!double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d) || d < min || d > max)
                throw new ArgException(name + " does not take " + v);
            return d;
        }
    }
}
