#!/usr/bin/env python3
"""Builds, runs the self-test, then records a scripted session under Xvfb with the stand-in for the Windows desktop."""
import json, os, signal, subprocess, sys, tempfile, threading

root = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
subprocess.run(["dotnet", "build", "-c", "Release", "-nologo", "-v", "q", root], check=True)
exe = os.path.join(root, "bin", "Release", "net48", "Zennonex.Recorder.exe")
if subprocess.run(["mono", exe, "--self-test"]).returncode:
    sys.exit(1)

work = tempfile.mkdtemp()
script, out = os.path.join(work, "desktop"), os.path.join(work, "frames")
open(script, "w").close()
p = subprocess.Popen(["xvfb-run", "-a", "mono", exe, "--out", out], stdin=subprocess.PIPE, stdout=subprocess.PIPE, text=True,
                     env=dict(os.environ, ZENNONEX_DESKTOP_SCRIPT=script), start_new_session=True)
watchdog = threading.Timer(60, lambda: os.killpg(p.pid, signal.SIGKILL))
watchdog.daemon = True
watchdog.start()
lines = []


def send(cmd):
    p.stdin.write(json.dumps(cmd) + "\n")
    p.stdin.flush()


def desktop(*steps):
    with open(script, "a") as f:
        f.write("".join(s + "\n" for s in steps))


def until(kind):
    for line in p.stdout:
        lines.append(line)
        if json.loads(line)["type"] == kind:
            return json.loads(line)
    sys.exit("FAIL endToEnd: no %s event in:\n%s" % (kind, "".join(lines)))


send({"cmd": "start", "sessionId": "e2e"})
until("started")
desktop("front|%d|Form - Editor" % os.getpid(), "point|Button|Save", "click|40|50")
click = until("click")
desktop("focus|Edit|Name|hello", "type|hello")
typed = until("key")
desktop("focus|Edit|Password|hunter2|password", "type|hunter2")
secret = until("key")
send({"cmd": "mark", "label": "done"})
send({"cmd": "ping"})
send({"cmd": "stop"})
until("stopped")
code = p.wait()
types = [json.loads(l)["type"] for l in lines]
failed = [what for ok, what in [
    ([t for t in types if t not in ("frame", "suppressed")] == ["started", "app", "click", "key", "key", "marker", "heartbeat", "stopped"], "event types"),
    (click["ax"]["title"] == "Save" and all(os.path.isfile(os.path.join(out, click[k])) for k in ("frameBefore", "frameAfter")), "click"),
    (typed["text"] == "hello" and typed["valueAfter"] == "hello", "typed text"),
    (secret["secure"] is True and "text" not in secret and "hunter2" not in "".join(lines), "password"),
    (code == 0, "exit code %d" % code)] if not ok]
print("FAIL endToEnd: %s in:\n%s" % (failed, "".join(lines)) if failed else "PASS endToEnd")
sys.exit(1 if failed else 0)
