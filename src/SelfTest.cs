using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;

namespace Zennonex.Recorder
{
    /// <summary>
    /// Own runner: plain static methods, counter, exit code. Uses the fake world below.
    /// </summary>
    public static class SelfTest
    {
        public static int Run(LineWriter writer)
        {
            var tests = new List<KeyValuePair<string, Action>>
            {
                T("seqIsContiguousAndClickFramesPrecedeClick", SeqIsContiguousAndClickFramesPrecedeClick),
                T("charsBatchPer500msAndCarryValueAfter", CharsBatchPer500msAndCarryValueAfter),
                T("batchFlushedByTickAfterQuietPeriod", BatchFlushedByTickAfterQuietPeriod),
                T("secureFieldOmitsTextAndCountsSuppressed", SecureFieldOmitsTextAndCountsSuppressed),
                T("zennonexSelfIsSuppressedAndPauseHotkeyIsNotAKey", ZennonexSelfIsSuppressedAndPauseHotkeyIsNotAKey),
                T("backpressureSkipsIdleSamples", BackpressureSkipsIdleSamples),
                T("missingPermissionEmitsStartedErrorStoppedAndExits2", MissingPermissionEmitsStartedErrorStoppedAndExits2),
                T("stopDrainsAndReportsCounts", StopDrainsAndReportsCounts),
                T("pingTimeoutStops", PingTimeoutStops),
                T("sleepDoesNotEndTheRecording", SleepDoesNotEndTheRecording),
                T("unchangedIdleFramesAreSkipped", UnchangedIdleFramesAreSkipped),
                T("noScreenshotIsTakenAfterPause", NoScreenshotIsTakenAfterPause),
                T("noScreenshotIsTakenAfterStop", NoScreenshotIsTakenAfterStop),
                T("typingAndClickFramesPendingAtPauseAreDropped", TypingAndClickFramesPendingAtPauseAreDropped),
                T("heldPauseHotkeyTogglesOnce", HeldPauseHotkeyTogglesOnce),
                T("deadKeyIsNotAShortcut", DeadKeyIsNotAShortcut),
                T("nonFiniteGeometryDoesNotTrap", NonFiniteGeometryDoesNotTrap),
                T("unknownSecureStateIsNotDowngradedByTheNextField", UnknownSecureStateIsNotDowngradedByTheNextField),
                T("timeNeverGoesBackwardsInSeqOrder", TimeNeverGoesBackwardsInSeqOrder),
                T("everySampleHasContractFields", EverySampleHasContractFields),
                T("secureKeyOmitsTextAndValue", SecureKeyOmitsTextAndValue),
                T("stringEscapingAndNumbers", StringEscapingAndNumbers),
                T("commandParsing", CommandParsing),
                T("args", ArgsParsing),
                T("axValueTruncatedTo200AndPathTitlesTo80", AxValueTruncated),
                T("axPathKeepsElementPlusSixNearestAncestorsRootFirst", AxPathKeepsSixAncestors),
                T("axSecureFieldNeverCarriesValue", AxSecureFieldNeverCarriesValue),
                T("windowsKeyClasses", WindowsKeyClasses),
                T("uiaRolesMapOntoAxNames", UiaRolesMapOntoAxNames),
                T("captureFactorGivesOnePixelPerLogicalPixel", CaptureFactorGivesOnePixelPerLogicalPixel),
                T("trayIconClickIsZennonexSelf", TrayIconClickIsZennonexSelf),
            };
            int failures = 0;
            foreach (var test in tests)
            {
                string line;
                try { test.Value(); line = "PASS " + test.Key; }
                catch (Exception e)
                {
                    failures++;
                    line = "FAIL " + test.Key + ": " + (e is Failure ? e.Message : e.ToString());
                }
                writer.Write(line);
            }
            foreach (var dir in OutDirs) try { System.IO.Directory.Delete(dir, true); } catch (System.IO.IOException) { }
            writer.Write(failures == 0 ? "OK " + tests.Count + " tests" : "FAILED " + failures + " of " + tests.Count + " tests");
            return failures == 0 ? 0 : 1;
        }

        static KeyValuePair<string, Action> T(string name, Action body) { return new KeyValuePair<string, Action>(name, body); }

        // ------------------------------------------------------------ Asserts
        sealed class Failure : Exception
        {
            public Failure(string message) : base(message) { }
        }

        static void Check(bool condition, string message) { if (!condition) throw new Failure(message); }
        static void Eq<T>(T expected, T actual, string what)
        {
            if (!EqualityComparer<T>.Default.Equals(expected, actual))
                throw new Failure(what + ": expected <" + expected + "> but was <" + actual + ">");
        }
        static void SeqEq<T>(IEnumerable<T> expected, IEnumerable<T> actual, string what)
        {
            var a = expected.ToList(); var b = actual.ToList();
            if (!a.SequenceEqual(b))
                throw new Failure(what + ": expected [" + string.Join(", ", a) + "] but was [" + string.Join(", ", b) + "]");
        }

        // ------------------------------------------- The event contract, serialized

        static string Str(Dictionary<string, object> e, string key) { object v; return e.TryGetValue(key, out v) ? v as string : null; }
        static long? Num(Dictionary<string, object> e, string key) { object v; return e.TryGetValue(key, out v) && v != null ? (long?)Convert.ToInt64(v) : null; }
        static bool IsNull(Dictionary<string, object> e, string key) { object v; return e.TryGetValue(key, out v) && v == null; }

        /// <summary>The fields of the recorder-event contract: name → list of property names.</summary>
        static readonly Dictionary<string, string[]> Required = new Dictionary<string, string[]>
        {
            { "permissions", new[] { "screenRecording", "accessibility", "inputMonitoring", "microphone" } },
            { "started", new[] { "sessionId", "helperVersion", "permissions", "displays" } },
            { "app", new[] { "bundleId", "appName", "pid", "windowTitle", "windowId", "windowBounds" } },
            { "click", new[] { "button", "count", "x", "y", "displayId", "bundleId", "windowTitle", "ax", "frameBefore", "frameAfter" } },
            { "scroll", new[] { "x", "y", "dx", "dy", "bundleId" } },
            { "key", new[] { "kind", "combo", "bundleId", "windowTitle", "ax", "secure", "valueAfter" } },
            { "frame", new[] { "file", "reason", "forSeq", "tCapture", "x", "y", "displayId", "w", "h", "scale" } },
            { "paused", new[] { "source" } },
            { "resumed", new[] { "source" } },
            { "marker", new[] { "label" } },
            { "suppressed", new[] { "count", "reason" } },
            { "heartbeat", new[] { "paused", "frames", "events", "bytes" } },
            { "error", new[] { "code", "message", "fatal" } },
            { "stopped", new[] { "reason", "frames", "events" } },
            { "stopRequested", new[] { "source" } },
        };

        static AXInfo Field(string role, string subrole, string title, string value)
        {
            return AXInfo.Make(role, subrole, title, value, null, null, null, new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>(role, title) });
        }

        // ------------------------------------------------------------ Recorder

        /// <summary>Three things in one place: the clicks, the contiguous seqs and the two frames around a click.</summary>
        static void SeqIsContiguousAndClickFramesPrecedeClick()
        {
            var h = new Harness();
            h.Start();
            h.Recorder.Input(RawInput.MouseDown("left", 1, 100, 50), h.At(100));
            h.Recorder.Input(RawInput.MouseUp(), h.At(150));
            h.Recorder.Drain();

            var events = h.Events;
            SeqEq(new[] { "started", "frame", "app", "frame", "frame", "click" }, events.Select(e => Str(e, "type")), "types");
            SeqEq(Enumerable.Range(1, 6).Select(i => (long?)i), events.Select(e => Num(e, "seq")), "seqs");

            var click = events[5]; var before = events[3]; var after = events[4];
            Eq("before", Str(before, "reason"), "before reason");
            Eq("after", Str(after, "reason"), "after reason");
            Eq(6L, Num(before, "forSeq"), "before forSeq");
            Eq(6L, Num(after, "forSeq"), "after forSeq");
            Eq("000004.png", Str(click, "frameBefore"), "frameBefore");
            Eq("000005.png", Str(click, "frameAfter"), "frameAfter");
            Eq("000004.png", Str(before, "file"), "before file");
            Eq(100L, Num(click, "t"), "click t");
            Eq(500.0 / 1000.0, Convert.ToDouble(before["scale"]), "scale: 500 px PNG over a 1000-unit display");
            foreach (var f in new[] { "000002.png", "000004.png", "000005.png" })
                Check(System.IO.File.Exists(System.IO.Path.Combine(h.OutDir, f)), f + " written");
        }

        /// <summary>500 ms batching, and the value of the field carried after a batch.</summary>
        static void CharsBatchPer500msAndCarryValueAfter()
        {
            var h = new Harness();
            h.Ax.FocusedInfo = Field("AXTextField", null, null, "abc");
            h.Start();
            h.Key("a");
            h.Clock.Advance(200);
            h.Key("b");
            h.Clock.Advance(400);
            h.Key("c");
            h.Clock.Advance(100);
            h.Combo();
            h.Recorder.Drain();

            var keys = h.Of("key");
            SeqEq(new[] { "char", "char", "combo" }, keys.Select(k => Str(k, "kind")), "kinds");
            SeqEq(new[] { "ab", "c", null }, keys.Select(k => Str(k, "text")), "texts");
            Eq("ctrl+x", Str(keys[2], "combo"), "combo");
            Eq("abc", Str(keys[0], "valueAfter"), "valueAfter");
            Eq(false, (bool)keys[0]["secure"], "secure");

            var frames = h.Of("frame").Where(f => Str(f, "reason") == "key").ToList();
            SeqEq(keys.Select(k => Num(k, "seq")), frames.Select(f => Num(f, "forSeq")), "one frame per batch, pointing at its key");
        }

        /// <summary>A pending batch is flushed by a tick once the quiet period has passed.</summary>
        static void BatchFlushedByTickAfterQuietPeriod()
        {
            var h = new Harness();
            h.Start();
            h.Key("h");
            h.Key("i");
            h.Recorder.Drain();
            Check(h.Of("key").Count == 0, "no key before the quiet period");
            h.Clock.Advance(500);
            h.Recorder.TickNow();
            h.Recorder.Drain();
            Eq("hi", Str(h.Of("key").First(), "text"), "flushed text");
        }

        static void SecureFieldOmitsTextAndCountsSuppressed()
        {
            var h = new Harness();
            h.Ax.FocusedInfo = Field("AXTextField", "AXSecureTextField", "Password", "pw");
            h.Start();
            h.Key("p");
            h.Key("w");
            h.Clock.Advance(600);
            h.Recorder.TickNow();
            h.Clock.Advance(5000);
            h.Recorder.TickNow();
            h.Recorder.Drain();

            var key = h.Of("key").First();
            Check(!key.ContainsKey("text"), "text must be absent");
            Eq(true, (bool)key["secure"], "secure");
            Check(IsNull(key, "valueAfter"), "valueAfter null");
            Check(!string.Join("", h.Lines).Contains("\"pw\""), "the password never appears");

            var sup = h.Of("suppressed").First();
            Eq("secure", Str(sup, "reason"), "suppressed reason");
            Eq(2L, Num(sup, "count"), "suppressed count");
        }

        static void ZennonexSelfIsSuppressedAndPauseHotkeyIsNotAKey()
        {
            var h = new Harness(c => c.ExcludePids.Add(555));
            h.Start();
            // Zennonex in front (own window, or its tray icon).
            h.World.Front = new AppInfo(555, null, "java", null, null, null);
            h.Key("s");
            // The pause hotkey is not a key event.
            h.Recorder.Input(RawInput.KeyDown(new KeyStroke(0x52, "\x12", "R", true, false, true, false, false, false)), h.At(0));
            h.Recorder.HandleCommand(new Command(Command.Kinds.Pause));
            h.Recorder.HandleCommand(new Command(Command.Kinds.Resume));
            h.Clock.Advance(5000); h.Recorder.TickNow();
            h.Recorder.Drain();

            Check(h.Of("key").Count == 0, "no key events");
            SeqEq(new[] { "hotkey" }, h.Of("paused").Select(e => Str(e, "source")), "paused sources");
            SeqEq(new[] { "command" }, h.Of("resumed").Select(e => Str(e, "source")), "resumed sources");
            Eq("zennonexSelf", Str(h.Of("suppressed").First(), "reason"), "suppressed reason");
        }

        /// <summary>The helper must not stall. Above 50 pending frames it stops requesting idle frames, and the skipped ones are reported as suppressed.</summary>
        static void BackpressureSkipsIdleSamples()
        {
            var h = new Harness(c => { c.IdleMs = 10; c.SkipUnchangedIdle = false; });
            h.Screens.Block();
            h.Recorder.HandleCommand(new Command(Command.Kinds.Start, "s1"));
            h.Recorder.TickNow();                       // start frame; the writer grabs it and stops
            for (var i = 0; i < 60; i++) { h.Clock.Advance(10); h.Recorder.TickNow(); }
            Eq(51, h.Recorder.PendingFrameCount, "stops requesting once more than 50 frames are pending");
            h.Clock.Advance(5000); h.Recorder.TickNow();
            h.Screens.Release();
            h.Recorder.Drain();

            var sup = h.Of("suppressed").First(e => Str(e, "reason") == "backpressure");
            Eq(11L, Num(sup, "count"), "ticks 51...60 plus the one that closes the window");
            Eq(50, h.Of("frame").Count(e => Str(e, "reason") == "idle"), "idle frames");
            var seqs = h.Events.Select(e => Num(e, "seq")).ToList();
            SeqEq(Enumerable.Range(1, seqs.Count).Select(i => (long?)i), seqs, "contiguous seqs");
        }

        static void MissingPermissionEmitsStartedErrorStoppedAndExits2()
        {
            var h = new Harness();
            h.Recorder.PermissionsProbe = () => new Permissions(false, false, false, "denied");
            h.Start();
            h.Recorder.Drain();
            var events = h.Events;
            SeqEq(new[] { "started", "error", "stopped" }, events.Select(e => Str(e, "type")), "types");
            Eq("permission", Str(events[1], "code"), "code");
            Eq(true, (bool)events[1]["fatal"], "fatal");
            Eq("permission", Str(events[2], "reason"), "reason");
            Eq(2, h.ExitCode, "exit code");
        }

        static void StopDrainsAndReportsCounts()
        {
            var h = new Harness();
            h.Start();
            h.Recorder.HandleCommand(new Command(Command.Kinds.Mark, "here"));
            h.Recorder.HandleCommand(new Command(Command.Kinds.Ping));
            h.Recorder.Drain();
            h.Recorder.HandleCommand(new Command(Command.Kinds.Stop));
            h.Recorder.Drain();
            SeqEq(new[] { "started", "frame", "app", "frame", "marker", "heartbeat", "stopped" }, h.Events.Select(e => Str(e, "type")), "types");
            var stopped = h.Events.Last();
            Eq("command", Str(stopped, "reason"), "reason");
            Eq(2L, Num(stopped, "frames"), "frames");
            Eq(6L, Num(stopped, "events"), "events");
            Eq(0, h.ExitCode, "exit code");
        }

        static void PingTimeoutStops()
        {
            var h = new Harness();
            h.Start();
            h.Clock.Advance(30000);
            h.Recorder.TickNow();
            h.Recorder.Drain();
            Eq("timeout", Str(h.Of("stopped").First(), "reason"), "reason");
        }

        static void SleepDoesNotEndTheRecording()
        {
            var h = new Harness();
            h.Start();
            h.Recorder.HandleCommand(new Command(Command.Kinds.Ping));
            h.Recorder.TickNow();
            h.Clock.Advance(3600000);                   // a one-hour monotonic gap
            h.Recorder.TickNow();
            h.Recorder.Drain();
            Eq(0, h.Of("stopped").Count, "still recording after resume");
            for (var i = 0; i < 301; i++) { h.Clock.Advance(100); h.Recorder.TickNow(); }
            h.Recorder.Drain();
            Eq("timeout", Str(h.Of("stopped").First(), "reason"), "reason");
        }

        static void UnchangedIdleFramesAreSkipped()
        {
            var h = new Harness(c => c.IdleMs = 10);
            h.Start();
            for (var i = 0; i < 5; i++) { h.Clock.Advance(10); h.Recorder.TickNow(); h.Recorder.Drain(); }
            Eq(1, h.Of("frame").Count(e => Str(e, "reason") == "app"), "start frame");
            Eq(0, h.Of("frame").Count(e => Str(e, "reason") == "idle"), "no idle frame while nothing changes");
            h.Screens.Fp = 7;
            h.Clock.Advance(10);
            h.Recorder.TickNow();
            h.Recorder.Drain();
            Eq(1, h.Of("frame").Count(e => Str(e, "reason") == "idle"), "a changed screen is captured again");
        }

        /// <summary>Fills up the writer queue behind a blocked capture, so that there is work pending at a state cut-off.</summary>
        static int QueueFramesBehindAHungCapture(Harness h)
        {
            h.Start();
            h.Screens.Block();
            for (var i = 0; i < 5; i++) h.Combo();
            h.Recorder.TickNow();
            var sw = System.Diagnostics.Stopwatch.StartNew();
            while (h.Screens.Started < 2 && sw.ElapsedMilliseconds < FakeTimeoutMs) Thread.Sleep(1);
            Eq(2, h.Screens.Started, "captures started before the boundary");
            return h.Screens.Started;
        }

        static void NoScreenshotIsTakenAfterPause()
        {
            var h = new Harness();
            var startedAtPause = QueueFramesBehindAHungCapture(h);
            int? startedAtPauseCallback = null;
            h.Recorder.OnPausedChanged = p => { if (p) startedAtPauseCallback = h.Screens.Started; };
            h.Recorder.HandleCommand(new Command(Command.Kinds.Pause));
            h.Recorder.TickNow();
            h.Screens.Release();           // the blocked capture comes in after the pause
            h.Recorder.Drain();
            Eq(startedAtPause, startedAtPauseCallback, "captures when the pause callback ran");
            Eq(startedAtPause, h.Screens.Started, "no capture may start after the pause");
            Eq(5, h.Of("key").Count, "the events still come out");
            Check(!h.Of("frame").Any(f => Str(f, "reason") == "key"), "without frames");
            Check(h.Of("error").Count == 0, "a dropped frame is not a capture failure");
            Eq("paused", Str(h.Events.Last(), "type"), "last event");
            var seqs = h.Events.Select(e => Num(e, "seq")).ToList();
            SeqEq(Enumerable.Range(1, seqs.Count).Select(i => (long?)i), seqs, "contiguous seqs");

            h.Recorder.HandleCommand(new Command(Command.Kinds.Resume));
            h.Combo();
            h.Recorder.Drain();
            Eq(1, h.Of("frame").Count(f => Str(f, "reason") == "key"), "key frames after resume");
        }

        /// <summary>What is already pending at Stop comes out without frames, and `stopped` is the last event.</summary>
        static void NoScreenshotIsTakenAfterStop()
        {
            var h = new Harness();
            var startedAtStop = QueueFramesBehindAHungCapture(h);
            h.Recorder.HandleCommand(new Command(Command.Kinds.Stop));
            h.Recorder.TickNow();
            h.Screens.Release();
            h.Recorder.Drain();
            Eq(startedAtStop, h.Screens.Started, "no capture may start after Stop");
            Eq(5, h.Of("key").Count, "key events");
            Check(!h.Of("frame").Any(f => Str(f, "reason") == "key"), "no key frames");
            var stopped = h.Events.Last();
            Eq("stopped", Str(stopped, "type"), "last event");
            Eq(1L, Num(stopped, "frames"), "only the app frame taken before Stop");
            Eq(0, h.ExitCode, "exit code");
        }

        /// <summary>Frames still pending at a pause are dropped: typing loses its key frame, a click its after-frame.</summary>
        static void TypingAndClickFramesPendingAtPauseAreDropped()
        {
            var h = new Harness();
            h.Start();
            h.Recorder.Input(RawInput.MouseDown("left", 1, 5, 5), h.At(0));
            h.Key("h");
            h.Key("i");
            h.Recorder.Drain();
            var before = h.Screens.Started;
            h.Recorder.HandleCommand(new Command(Command.Kinds.Pause));
            h.Recorder.Drain();
            Eq(before, h.Screens.Started, "the frames Pause itself asks for are not taken either");
            var click = h.Of("click").First();
            Check(Str(click, "frameBefore") != null, "before-frame kept");
            Check(IsNull(click, "frameAfter"), "the after-frame would show the screen after the pause");
            Eq("hi", Str(h.Of("key").First(), "text"), "typed text");
            Check(!h.Of("frame").Any(f => Str(f, "reason") == "key"), "no key frame");
            Eq(1, h.Of("paused").Count, "paused events");
        }

        static void HeldPauseHotkeyTogglesOnce()
        {
            Eq(KeyClass.Ignored, KeyClassifier.Classify(new KeyStroke(0x52, "\x12", "R", true, false, true, false, true, false)), "held");
            Eq(KeyClass.PauseHotkey, KeyClassifier.Classify(new KeyStroke(0x52, "\x12", "R", true, false, true, false, false, false)), "pressed");
        }

        /// <summary>Dead keys produce no text and do not become "Ctrl+^".</summary>
        static void DeadKeyIsNotAShortcut()
        {
            Eq(KeyClass.Ignored, KeyClassifier.Classify(new KeyStroke(0xDD, "", "", false, false, false, false, false, false)), "dead key");
            Eq(KeyClass.Char("é"), KeyClassifier.Classify(new KeyStroke(0x45, "é", null, false, false, false, false, false, false)), "composed char");
        }

        static void NonFiniteGeometryDoesNotTrap()
        {
            var r = Rect.FromDoubles(double.NaN, double.PositiveInfinity, 1e30, 5);
            Check(r.X == 0 && r.Y == 0 && r.W == 1000000 && r.H == 5, "clamped rect was " + r.X + "," + r.Y + "," + r.W + "," + r.H);
        }

        /// <summary>A failed read about the *next* field must not overwrite the outcome of the field just typed in.</summary>
        static void UnknownSecureStateIsNotDowngradedByTheNextField()
        {
            var h = new Harness();
            h.Start();
            h.Ax.FocusedInfo = null;        // AXUnknown
            h.Key("h");
            h.Key("u");
            h.Recorder.Drain();
            h.Ax.FocusedInfo = Field("AXTextField", null, null, "");
            h.Recorder.Input(RawInput.MouseDown("left", 1, 5, 5), h.At(0));   // focus moves on — says nothing about what was typed
            h.Recorder.Input(RawInput.MouseUp(), h.At(0));
            h.Recorder.Drain();
            var key = h.Of("key").First();
            Check(!(key["secure"] is bool) || (bool)key["secure"], "focus moved on; that says nothing about what was typed");
        }

        /// <summary>Emission order = seq order, on the producer *and* the consumer side — which is why Ping cannot be answered on the reader thread.</summary>
        static void TimeNeverGoesBackwardsInSeqOrder()
        {
            var h = new Harness();
            h.Start();
            h.Key("a");
            h.Clock.Advance(400);
            h.Recorder.HandleCommand(new Command(Command.Kinds.Ping));
            h.Clock.Advance(200);
            h.Recorder.TickNow();
            h.Recorder.Drain();
            var ts = h.Events.Select(e => Num(e, "t")).ToList();
            SeqEq(ts.OrderBy(t => t), ts, "t in seq order");
            Check(h.Of("key").Count > 0, "the key was emitted");
        }

        static void EverySampleHasContractFields()
        {
            var js = new JavaScriptSerializer();
            var seen = new HashSet<string>();
            foreach (var line in Samples.Lines())
            {
                var e = (Dictionary<string, object>)js.DeserializeObject(line);
                var type = Str(e, "type");
                seen.Add(type);
                foreach (var k in new[] { "seq", "t", "ts" })
                    Check(e.ContainsKey(k), type + " lacks " + k);
                Check(Required.ContainsKey(type), "unexpected type " + type);
                foreach (var k in Required[type])
                    Check(e.ContainsKey(k), type + " lacks " + k);
            }
            Check(seen.SetEquals(Required.Keys), "every type appears once");
        }

        static void SecureKeyOmitsTextAndValue()
        {
            var keyJson = Events.Key("char", "hunter2", null, null, null, null, SecureState.Yes, "hunter2");
            Check(keyJson["text"] == null, "text must be absent, not null");
            Check(keyJson["valueAfter"].IsNull, "valueAfter null");
            Check(!keyJson.Serialized().Contains("hunter2"), "no secret in the line");
            Eq(JsonValue.Of(true), keyJson["secure"], "secure");
            var plain = Events.Key("char", "ab", null, null, null, null, SecureState.Unknown, null);
            Eq(JsonValue.Of("ab"), plain["text"], "text when unknown");
            Eq(JsonValue.Of("unknown"), plain["secure"], "secure when unknown");
        }

        static void StringEscapingAndNumbers()
        {
            var escaped = new JsonObject().Set("s", JsonValue.Of("a\"b\\c\nd\x01é✓")).Set("n", JsonValue.Null).Set("d", JsonValue.Of(0.5));
            Eq("{\"s\":\"a\\\"b\\\\c\\nd\\u0001é✓\",\"n\":null,\"d\":0.5}", escaped.Serialized(), "escaping");
            Eq("2.0", JsonValue.FormatDouble(2.0), "integral double");
            Eq("0.6667", JsonValue.FormatDouble(0.6667), "fraction");
            Eq("-120", new JsonObject().Set("v", JsonValue.Of(-120L)).Serialized().Substring(5, 4), "negative int");
        }

        static void CommandParsing()
        {
            Eq(new Command(Command.Kinds.Start, "abc"), Command.Parse("{\"cmd\":\"start\",\"sessionId\":\"abc\"}"), "start");
            Eq(new Command(Command.Kinds.Mark, "x"), Command.Parse("{\"cmd\":\"mark\",\"label\":\"x\"}"), "mark");
            Eq(new Command(Command.Kinds.Unknown, "dance"), Command.Parse("{\"cmd\":\"dance\"}"), "unknown");
            Eq(new Command(Command.Kinds.Invalid, "not json"), Command.Parse("not json"), "invalid");
            Check(Command.Parse("   ") == null, "blank is ignored");
        }

        static void ArgsParsing()
        {
            var options = Args.Parse(new[] { "--out", "C:\\tmp\\x", "--idle-ms", "0", "--scale", "1", "--display", "all", "--exclude-pid", "123", "--exclude-bundle-id", "a.b" });
            Eq("C:\\tmp\\x", options.OutDir, "out");
            Eq(0, options.IdleMs, "idle");
            Eq(DisplayMode.All, options.Display, "display");
            SeqEq(new[] { 123 }, options.ExcludePids, "pids");
            SeqEq(new[] { "a.b" }, options.ExcludeBundleIds, "bundle ids");
            SeqEq(new[] { "com.zennonex.desktop" }, Args.Parse(new[] { "--out", "x" }).ExcludeBundleIds, "default bundle ids");
            Throws(() => Args.Parse(new string[0]), "no args");
            Throws(() => Args.Parse(new[] { "--out", "x", "--scale", "7" }), "scale 7");
            Args.Parse(new[] { "--check-permissions" });
            foreach (var p in new[] { "screen", "accessibility", "input", "microphone" })
                Eq(p, Args.Parse(new[] { "--request-permission", p }).RequestPermission, "request " + p);
            Throws(() => Args.Parse(new[] { "--request-permission", "unknown" }), "unknown permission");
            Throws(() => Args.Parse(new[] { "--request-permission" }), "missing permission");
        }

        static void Throws(Action a, string what)
        {
            try { a(); }
            catch (ArgException) { return; }
            throw new Failure(what + ": expected an ArgException");
        }

        /// <summary>A text value is cut off at 200 characters, path titles at 80.</summary>
        static void AxValueTruncated()
        {
            var tooLong = new string('x', 500);
            var info = AXInfo.Make("AXTextArea", null, tooLong, tooLong, null, null, null,
                new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("AXTextArea", tooLong), new KeyValuePair<string, string>("AXWindow", tooLong) });
            Eq(200, info.Value.Length, "value");
            Eq(200, info.Title.Length, "title");
            SeqEq(new[] { "AXWindow:" + new string('x', 80), "AXTextArea:" + new string('x', 80) }, info.Path, "path");
        }

        /// <summary>The path keeps the element and its six nearest ancestors, root first.</summary>
        static void AxPathKeepsSixAncestors()
        {
            var chain = Enumerable.Range(0, 10).Select(i => new KeyValuePair<string, string>("AXGroup" + i, null)).ToList();
            var info = AXInfo.Make("AXGroup0", null, null, null, null, null, null, chain);
            SeqEq(new[] { "AXGroup6", "AXGroup5", "AXGroup4", "AXGroup3", "AXGroup2", "AXGroup1", "AXGroup0" }, info.Path, "path");
        }

        static void AxSecureFieldNeverCarriesValue()
        {
            foreach (var p in new[] { new[] { "AXSecureTextField" }, new[] { "AXTextField", "AXSecureTextField" } })
            {
                var info = Field(p[0], p.Length > 1 ? p[1] : null, "Password", "hunter2");
                Check(info.Secure, "secure");
                Check(info.Value == null, "no value");
                Check(!new JsonObject().Set("ax", info.Json).Serialized().Contains("hunter2"), "no secret");
            }
        }

        /// <summary>The key classification by VK with macOS vocabulary.</summary>
        static void WindowsKeyClasses()
        {
            Eq(KeyClass.Char("a"), KeyClassifier.Classify(new KeyStroke(0x41, "a", null, false, false, false, false, false, false)), "a");
            Eq(KeyClass.Combo("ctrl+c"), KeyClassifier.Classify(new KeyStroke(0x43, "\x03", "c", true, false, false, false, false, false)), "ctrl+c");
            Eq(KeyClass.Combo("ctrl+shift+s"), KeyClassifier.Classify(new KeyStroke(0x53, "\x13", "S", true, false, true, false, false, false)), "ctrl+shift+s");
            Eq(KeyClass.Special("return"), KeyClassifier.Classify(new KeyStroke(0x0D, "\r", null, false, false, false, false, false, false)), "return");
            Eq(KeyClass.Special("enter"), KeyClassifier.Classify(new KeyStroke(0x0D, "\r", null, false, false, false, false, false, true)), "keypad enter");
            Eq(KeyClass.Special("shift+tab"), KeyClassifier.Classify(new KeyStroke(0x09, "\t", null, false, false, true, false, false, false)), "shift+tab");
            Eq(KeyClass.Combo("ctrl+left"), KeyClassifier.Classify(new KeyStroke(0x25, "", "", true, false, false, false, false, false)), "ctrl+left");
            // AltGr: Ctrl+Alt combined with a text character — the channel wins, and what arrives is the character.
            Eq(KeyClass.Char("@"), KeyClassifier.Classify(new KeyStroke(0x51, "@", "q", true, true, false, false, false, false)), "AltGr+Q on a German layout");
            Eq(KeyClass.Combo("alt+f"), KeyClassifier.Classify(new KeyStroke(0x46, "", "f", false, true, false, false, false, false)), "alt+f");
            Eq(KeyClass.Special("alt+f4"), KeyClassifier.Classify(new KeyStroke(0x73, "", "", false, true, false, false, false, false)), "alt+f4");
            Eq(KeyClass.Combo("win+e"), KeyClassifier.Classify(new KeyStroke(0x45, "e", "e", false, false, false, true, false, false)), "win+e");
            Eq(KeyClass.Combo("ctrl+space"), KeyClassifier.Classify(new KeyStroke(0x20, " ", " ", true, false, false, false, false, false)), "ctrl+space");
            Eq(KeyClass.Combo("ctrl+5"), KeyClassifier.Classify(new KeyStroke(0x35, "", "", true, false, false, false, false, false)), "ctrl+5 without a layout mapping");
            Eq(KeyClass.PauseHotkey, KeyClassifier.Classify(new KeyStroke(0x52, "\x12", "R", true, false, true, false, false, false)), "ctrl+shift+r");
            Eq(KeyClass.Ignored, KeyClassifier.Classify(new KeyStroke(0x28, "", "", false, false, false, false, true, false)), "held down arrow");
            Eq(KeyClass.Ignored, KeyClassifier.Classify(new KeyStroke(0xA0, "", "", false, false, true, false, false, false)), "shift alone");
            Eq(KeyClass.Char("A"), KeyClassifier.Classify(new KeyStroke(0x41, "A", "A", false, false, true, false, false, false)), "shift+a types A");
        }

        /// <summary>The canonical AX names match the Mac streams, so that analyze.js works over both.</summary>
        static void UiaRolesMapOntoAxNames()
        {
            Eq("AXButton", UiaRoles.Role("ControlType.Button", null), "button");
            Eq("AXTextField", UiaRoles.Role("ControlType.Edit", null), "edit");
            Eq("AXMenuItem", UiaRoles.Role("ControlType.MenuItem", "ControlType.Menu"), "menu item");
            Eq("AXMenuBarItem", UiaRoles.Role("ControlType.MenuItem", "ControlType.MenuBar"), "menu bar item");
            Eq("AXComboBox", UiaRoles.Role("ControlType.ComboBox", null), "combo box");
            Eq("AXFoo", UiaRoles.Role("ControlType.Foo", null), "unknown type keeps its name");
            Check(UiaRoles.Role(null, null) == null, "no type, no role");
        }

        /// <summary>The factor is there for the pixel count — one pixel per logical pixel, so that scale keeps its meaning everywhere. No swapping arguments: FrameSize(w, h, scale, dpiScale).</summary>
        static void CaptureFactorGivesOnePixelPerLogicalPixel()
        {
            Eq(1.0, WinScreenshots.CaptureFactor(0.5, 1.0), "100 %");
            Eq(0.5, WinScreenshots.CaptureFactor(0.5, 2.0), "200 %");
            Check(Math.Abs(WinScreenshots.CaptureFactor(0.5, 1.5) - 2.0 / 3.0) < 1e-9, "150 %");
            Eq(1.0, WinScreenshots.CaptureFactor(1.0, 1.0), "never above native");
            SeqEq(new[] { 1920, 1080 }, WinScreenshots.FrameSize(1920, 1080, 0.5, 1.0), "1080p at 100 %: native");
            SeqEq(new[] { 1920, 1080 }, WinScreenshots.FrameSize(2880, 1620, 0.5, 1.5), "2880×1620 at 150 %: logical size");
            SeqEq(new[] { 2560, 1440 }, WinScreenshots.FrameSize(3840, 2160, 0.5, 1.0), "4K at 100 %: capped");
            SeqEq(new[] { 2560, 1440 }, WinScreenshots.FrameSize(3840, 2160, 0.5, 1.25), "4K at 125 %: capped");
            SeqEq(new[] { 1920, 1080 }, WinScreenshots.FrameSize(3840, 2160, 0.5, 2.0), "4K at 200 %: logical size");
        }

        /// <summary>The tray icon is us — found by its label, not only by Zennonex's window.</summary>
        static void TrayIconClickIsZennonexSelf()
        {
            var h = new Harness();
            // The element under the pointer carries the tray icon's label.
            h.Ax.PointInfo = AXInfo.Make("AXButton", null, "Zennonex recording 00:12", null, null, null, null,
                new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("AXButton", "Zennonex recording") });
            h.Start();
            h.Recorder.Input(RawInput.MouseDown("right", 1, 900, 790), h.At(10));
            h.Recorder.Input(RawInput.MouseUp(), h.At(20));
            h.Clock.Advance(5000); h.Recorder.TickNow();
            h.Recorder.Drain();
            Check(h.Of("click").Count == 0, "a click on our tray icon is not a step");
            Eq("zennonexSelf", Str(h.Of("suppressed").First(), "reason"), "counted as zennonexSelf");
        }

        // ------------------------------------------------------------ Harness

        sealed class FakeClock : IClock
        {
            readonly object sync = new object();
            long ms = 10000;
            public long MonoMs() { lock (sync) return ms; }
            public DateTime WallNowUtc() { return new DateTime(2026, 9, 23, 10, 0, 0, DateTimeKind.Utc); }
            public void Advance(long d) { lock (sync) ms += d; }
        }

        sealed class FakeScreens : IScreenshotProvider
        {
            readonly object sync = new object();
            readonly SemaphoreSlim gate = new SemaphoreSlim(0);
            bool blocked;
            int captures;
            ulong fingerprint = 42;
            public int Started { get { lock (sync) return captures; } }
            public void Block() { lock (sync) blocked = true; }
            public void Release() { lock (sync) blocked = false; gate.Release(1000); }
            public Shot Capture(uint display, double scale)
            {
                bool wait;
                lock (sync) { wait = blocked; captures++; }
                if (wait) gate.Wait();
                return new Shot(new byte[] { 137, 80, 78, 71 }, 500, 400);
            }
            public ulong Fp { get { lock (sync) return fingerprint; } set { lock (sync) fingerprint = value; } }
            public ulong? Fingerprint(uint display) { return Fp; }
        }

        sealed class FakeAX : IAXProvider
        {
            public volatile AXInfo FocusedInfo;
            public volatile AXInfo PointInfo;
            public AXInfo ElementAt(double x, double y) { return PointInfo; }
            public AXInfo Focused() { return FocusedInfo; }
            public void Prepare(int pid, string bundleId) { }
        }

        sealed class FakeWorld : IWorldProvider
        {
            public volatile AppInfo Front = new AppInfo(100, "notepad.exe", "Notepad", "Untitled - Notepad", 7, null);
            public AppInfo Frontmost() { return Front; }
            public AppInfo AppAt(double x, double y) { return null; }
            public List<DisplayInfo> Displays() { return new List<DisplayInfo> { new DisplayInfo(1, new Rect(0, 0, 1000, 800), 2.0) }; }
            public uint DisplayIdAt(double x, double y) { return 1; }
            public CursorPoint Cursor() { return new CursorPoint(10, 20); }
            public bool SecureInputActive() { return false; }
        }

        /// <summary>No test may stay hanging — if one fails, the whole suite must still finish.</summary>
        const int FakeTimeoutMs = 5000;

        /// <summary>Every harness's output folder, deleted when the run ends.</summary>
        static readonly List<string> OutDirs = new List<string>();

        sealed class Harness
        {
            public readonly string OutDir;
            public readonly Recorder Recorder;
            public readonly FakeClock Clock = new FakeClock();
            public readonly FakeScreens Screens = new FakeScreens();
            public readonly FakeAX Ax = new FakeAX();
            public readonly FakeWorld World = new FakeWorld();
            public volatile object ExitCode;
            readonly object sync = new object();
            readonly List<string> lines = new List<string>();

            public Harness(Action<RecorderConfig> configure = null)
            {
                OutDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "zennonex-rec-test-" + Guid.NewGuid().ToString("N"));
                System.IO.Directory.CreateDirectory(OutDir);
                OutDirs.Add(OutDir);
                var config = new RecorderConfig(OutDir) { IdleMs = 0, SettlePollMs = 1, SettleStableMs = 0, ShortcutFrameDelayMs = 0 };
                if (configure != null) configure(config);
                Recorder = new Recorder(config, Clock, Screens, Ax, World, l => { lock (sync) lines.Add(l); });
                Recorder.OnExit = code => ExitCode = code;
            }

            public List<string> Lines { get { lock (sync) return lines.ToList(); } }
            public List<Dictionary<string, object>> Events
            {
                get
                {
                    var js = new JavaScriptSerializer();
                    return Lines.Select(l => (Dictionary<string, object>)js.DeserializeObject(l)).ToList();
                }
            }
            public List<Dictionary<string, object>> Of(string type) { return Events.Where(e => Str(e, "type") == type).ToList(); }
            public void Start() { Recorder.HandleCommand(new Command(Command.Kinds.Start, "s1")); Recorder.Drain(); }

            public long At(long offset) { return Clock.MonoMs() + offset; }
            public void Key(string chars, bool ctrl = false, int vk = 0)
            {
                Recorder.Input(RawInput.KeyDown(new KeyStroke(vk, chars, null, ctrl, false, false, false, false, false)), Clock.MonoMs());
            }
            public void Combo() { Key("x", true, 0x58); }
        }
    }
}
