using System;
using System.Collections.Generic;
using System.Linq;

namespace Zennonex.Recorder
{
    /// <summary>A key press as the keyboard hook sees it: the VK, what the layout types with and without the modifiers, the modifiers and flags.</summary>
    public sealed class KeyStroke
    {
        public readonly int Vk;
        public readonly string Chars, CharsIgnoringModifiers;
        public readonly bool Ctrl, Alt, Shift, Win, IsRepeat, Extended;
        public KeyStroke(int vk, string chars, string charsIgnoringModifiers, bool ctrl, bool alt, bool shift, bool win, bool isRepeat, bool extended)
        {
            Vk = vk; Chars = chars; CharsIgnoringModifiers = charsIgnoringModifiers;
            Ctrl = ctrl; Alt = alt; Shift = shift; Win = win; IsRepeat = isRepeat; Extended = extended;
        }
    }

    public sealed class KeyClass
    {
        public enum Kinds { Char, Combo, Special, PauseHotkey, Ignored }
        public readonly Kinds Kind;
        public readonly string Text;
        KeyClass(Kinds kind, string text) { Kind = kind; Text = text; }

        public static KeyClass Char(string text) { return new KeyClass(Kinds.Char, text); }
        public static KeyClass Combo(string text) { return new KeyClass(Kinds.Combo, text); }
        public static KeyClass Special(string text) { return new KeyClass(Kinds.Special, text); }
        public static readonly KeyClass PauseHotkey = new KeyClass(Kinds.PauseHotkey, null);
        public static readonly KeyClass Ignored = new KeyClass(Kinds.Ignored, null);

        public override bool Equals(object other) { var k = other as KeyClass; return k != null && k.Kind == Kind && k.Text == Text; }
        public override int GetHashCode() { return Kind.GetHashCode() ^ (Text ?? "").GetHashCode(); }
        public override string ToString() { return Kind + (Text == null ? "" : ":" + Text); }
    }

    /// <summary>Key presses in macOS vocabulary: ctrl+alt+shift+win+key, lower case.</summary>
    public static class KeyClassifier
    {
        static readonly int[] Modifiers = { 0x10, 0x11, 0x12, 0x14, 0x5B, 0x5C, 0xA0, 0xA1, 0xA2, 0xA3, 0xA4, 0xA5 };
        static readonly Dictionary<int, string> Named = new Dictionary<int, string>
        {
            { 0x08, "delete" }, { 0x09, "tab" }, { 0x0D, "return" }, { 0x1B, "escape" }, { 0x21, "pageup" }, { 0x22, "pagedown" },
            { 0x23, "end" }, { 0x24, "home" }, { 0x25, "left" }, { 0x26, "up" }, { 0x27, "right" }, { 0x28, "down" },
            { 0x2D, "help" }, { 0x2E, "forwarddelete" },
        };

        public static KeyClass Classify(KeyStroke k)
        {
            if (k.IsRepeat || Modifiers.Contains(k.Vk)) return KeyClass.Ignored;
            if (k.Vk == 0x52 && k.Ctrl && k.Shift && !k.Alt && !k.Win) return KeyClass.PauseHotkey;
            var text = IsText(k.Chars);
            if (k.Ctrl && k.Alt && text) return KeyClass.Char(k.Chars);     // AltGr
            var special = SpecialName(k);
            var name = special ?? KeyName(k);
            if ((k.Ctrl || k.Win) && name != null) return KeyClass.Combo(Mods(k) + name);
            if (special != null) return KeyClass.Special(Mods(k) + special);
            if (k.Alt && name != null) return KeyClass.Combo(Mods(k) + name);
            return text ? KeyClass.Char(k.Chars) : KeyClass.Ignored;
        }

        static bool IsText(string s) { return !string.IsNullOrEmpty(s) && s.All(c => c >= ' ' && c != '\x7f'); }

        static string Mods(KeyStroke k)
        {
            return (k.Ctrl ? "ctrl+" : "") + (k.Alt ? "alt+" : "") + (k.Shift ? "shift+" : "") + (k.Win ? "win+" : "");
        }

        static string SpecialName(KeyStroke k)
        {
            if (k.Vk == 0x0D && k.Extended) return "enter";
            if (k.Vk >= 0x70 && k.Vk <= 0x87) return "f" + (k.Vk - 0x6F);
            string name;
            return Named.TryGetValue(k.Vk, out name) ? name : null;
        }

        /// <summary>The key's own name: space, what the layout puts on it, or, without a mapping, its VK.</summary>
        static string KeyName(KeyStroke k)
        {
            if (k.Vk == 0x20) return "space";
            if (IsText(k.CharsIgnoringModifiers)) return k.CharsIgnoringModifiers.ToLowerInvariant();
            if ((k.Vk >= 0x30 && k.Vk <= 0x39) || (k.Vk >= 0x41 && k.Vk <= 0x5A)) return ((char)k.Vk).ToString().ToLowerInvariant();
            return null;
        }
    }
}
