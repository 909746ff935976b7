using System;
using System.Collections.Generic;
using System.Linq;

namespace Zennonex.Recorder
{
    /// <summary>What the events say of a UI element, in macOS accessibility vocabulary.</summary>
    public sealed class AXInfo
    {
        public string Role, Subrole, Title, Value, RoleDescription, Identifier, Help;
        public List<string> Path;
        public bool Secure;

        /// <summary>chain: (role, title) from the element up to the root. Path keeps the element and its six nearest ancestors, root first;
        /// titles are cut to 200 (80 in the path); a secure text field carries no value.</summary>
        public static AXInfo Make(string role, string subrole, string title, string value, string roleDescription, string identifier, string help,
            IEnumerable<KeyValuePair<string, string>> chain)
        {
            var secure = role == "AXSecureTextField" || subrole == "AXSecureTextField";
            return new AXInfo
            {
                Role = role, Subrole = subrole, Title = Cut(title, 200), Value = secure ? null : Cut(value, 200),
                RoleDescription = roleDescription, Identifier = identifier, Help = help, Secure = secure,
                Path = chain.Take(7).Reverse().Select(p => string.IsNullOrEmpty(p.Value) ? p.Key : p.Key + ":" + Cut(p.Value, 80)).ToList(),
            };
        }

        static string Cut(string s, int max) { return s != null && s.Length > max ? s.Substring(0, max) : s; }

        public JsonObject Json
        {
            get
            {
                return Events.Obj("role", Role, "subrole", Subrole, "title", Title, "value", Value, "roleDescription", RoleDescription,
                    "identifier", Identifier, "help", Help, "path", JsonValue.Array(Path.Select(p => JsonValue.Of(p))));
            }
        }
    }

    /// <summary>UI Automation control types (programmatic names) to the AX roles of the Mac streams.</summary>
    public static class UiaRoles
    {
        static readonly Dictionary<string, string> Roles = new Dictionary<string, string>
        {
            { "Edit", "AXTextField" }, { "Document", "AXTextArea" }, { "Hyperlink", "AXLink" }, { "Text", "AXStaticText" },
            { "Pane", "AXGroup" }, { "Custom", "AXGroup" }, { "Tab", "AXTabGroup" }, { "TabItem", "AXRadioButton" },
            { "Tree", "AXOutline" }, { "TreeItem", "AXRow" }, { "DataGrid", "AXTable" }, { "DataItem", "AXRow" }, { "ListItem", "AXRow" },
        };

        public static string Role(string controlType, string parentControlType)
        {
            if (controlType == null) return null;
            var name = controlType.Replace("ControlType.", "");
            if (name == "MenuItem" && parentControlType == "ControlType.MenuBar") return "AXMenuBarItem";
            string role;
            return Roles.TryGetValue(name, out role) ? role : "AX" + name;
        }
    }
}
