// Stand-in for the Windows desktop: the UI Automation types that src/Windows.cs calls, answered from the
// script that stubs/User32.cs reads. Compiled off Windows in place of the UIAutomationClient assemblies.
using Zennonex.Recorder;

namespace System.Windows
{
    public struct Point
    {
        public readonly double X, Y;
        public Point(double x, double y) { X = x; Y = y; }
    }
}

namespace System.Windows.Automation
{
    public sealed class ControlType
    {
        public string ProgrammaticName;
    }

    public sealed class AutomationPattern { }

    public sealed class ValuePattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern();
        public AutomationElement.Information Current;
    }

    public sealed class TreeWalker
    {
        public static readonly TreeWalker ControlViewWalker = new TreeWalker();
        public AutomationElement GetParent(AutomationElement element) { return element.Parent; }
    }

    public sealed class AutomationElement
    {
        public sealed class Information
        {
            public string Name, Value, AutomationId, HelpText, LocalizedControlType;
            public ControlType ControlType;
            public bool IsPassword;
        }

        public readonly AutomationElement Parent;
        public readonly Information Current;

        public AutomationElement(AutomationElement parent, string type, string name, string value, bool password)
        {
            Parent = parent;
            Current = new Information
            {
                Name = name, Value = value, IsPassword = password, LocalizedControlType = type.ToLowerInvariant(),
                ControlType = new ControlType { ProgrammaticName = "ControlType." + type },
            };
        }

        public static AutomationElement FocusedElement { get { return User32.Focused; } }
        public static AutomationElement FromPoint(Point point) { return User32.Pointed; }
        public static AutomationElement FromHandle(IntPtr window) { return null; }

        public bool TryGetCurrentPattern(AutomationPattern pattern, out object value)
        {
            value = Current.Value == null ? null : new ValuePattern { Current = Current };
            return value != null;
        }
    }
}
