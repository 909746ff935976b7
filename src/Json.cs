using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Zennonex.Recorder
{
    /// <summary>One whole line at a time to a TextWriter, flushed, safe from any thread.</summary>
    public sealed class LineWriter
    {
        readonly TextWriter writer;
        public LineWriter(TextWriter writer) { this.writer = writer; }
        public void Write(string line)
        {
            lock (writer) { writer.Write(line + "\n"); writer.Flush(); }
        }
    }

    /// <summary>A JSON value, kept serialized; equal when the text is equal.</summary>
    public class JsonValue
    {
        readonly string text;
        protected JsonValue(string text) { this.text = text; }

        public static readonly JsonValue Null = new JsonValue("null");
        public static JsonValue Of(string s) { return s == null ? Null : new JsonValue(Quote(s)); }
        public static JsonValue Of(bool b) { return new JsonValue(b ? "true" : "false"); }
        public static JsonValue Of(long n) { return new JsonValue(n.ToString(CultureInfo.InvariantCulture)); }
        public static JsonValue Of(double d) { return new JsonValue(FormatDouble(d)); }
        public static JsonValue Array(IEnumerable<JsonValue> items) { return new JsonValue("[" + string.Join(",", items.Select(i => i.Serialized())) + "]"); }

        public bool IsNull { get { return Serialized() == "null"; } }
        public virtual string Serialized() { return text; }
        public override bool Equals(object other) { var v = other as JsonValue; return v != null && v.Serialized() == Serialized(); }
        public override int GetHashCode() { return Serialized().GetHashCode(); }
        public override string ToString() { return Serialized(); }

        public static string FormatDouble(double d)
        {
            var s = d.ToString("R", CultureInfo.InvariantCulture);
            return s.IndexOfAny(new[] { '.', 'E', 'N', 'I' }) < 0 ? s + ".0" : s;
        }

        static string Quote(string s)
        {
            var b = new StringBuilder("\"");
            foreach (var c in s)
            {
                switch (c)
                {
                    case '"': b.Append("\\\""); break;
                    case '\\': b.Append("\\\\"); break;
                    case '\n': b.Append("\\n"); break;
                    case '\r': b.Append("\\r"); break;
                    case '\t': b.Append("\\t"); break;
                    default:
                        if (c < ' ') b.Append("\\u").Append(((int)c).ToString("x4")); else b.Append(c);
                        break;
                }
            }
            return b.Append('"').ToString();
        }
    }

    /// <summary>A JSON object whose keys keep the order they were set in.</summary>
    public sealed class JsonObject : JsonValue
    {
        readonly List<KeyValuePair<string, JsonValue>> members = new List<KeyValuePair<string, JsonValue>>();
        public JsonObject() : base(null) { }

        public JsonObject Set(string key, JsonValue value)
        {
            var pair = new KeyValuePair<string, JsonValue>(key, value ?? Null);
            var i = members.FindIndex(m => m.Key == key);
            if (i < 0) members.Add(pair); else members[i] = pair;
            return this;
        }

        public JsonObject Remove(string key)
        {
            members.RemoveAll(m => m.Key == key);
            return this;
        }

        public JsonValue this[string key] { get { return members.Where(m => m.Key == key).Select(m => m.Value).FirstOrDefault(); } }

        public override string Serialized()
        {
            return "{" + string.Join(",", members.Select(m => Of(m.Key).Serialized() + ":" + m.Value.Serialized())) + "}";
        }
    }
}
