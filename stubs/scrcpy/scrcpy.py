#!/usr/bin/env python3
"""Stand-in for scrcpy (scrcpy.exe, renders an Android device's screen in a window).

Laid as tools/scrcpy-tmp/scrcpy-win64-v5.0.1/scrcpy.exe. Like scrcpy it takes -s SERIAL (plus --window-title,
--max-size=N, other options ignored), finds adb (ADB variable, then PATH entries split on ';' or ':', then
tools/platform-tools), checks the device with `adb -s SERIAL get-state` and reads its model and screen size.
Instead of opening a window it records the mirroring as one JSON line in scrcpy.log in the ADB stand-in's state
folder (XPHONE_ADB_STATE, or <program folder>/stub-state/adb) and exits.
"""
import json, os, re, subprocess, sys, time

HERE = os.path.dirname(os.path.abspath(__file__))


def program_folder():
    d = HERE
    while os.path.dirname(d) != d:
        if os.path.basename(d) == "tools":
            return os.path.dirname(d)
        d = os.path.dirname(d)
    return HERE


def find_adb():
    if os.environ.get("ADB"):
        return os.environ["ADB"]
    for folder in re.split(r"[;%s]" % os.pathsep, os.environ.get("PATH", "")):
        for name in ("adb.exe", "adb"):
            if folder and os.access(os.path.join(folder, name), os.X_OK):
                return os.path.join(folder, name)
    return os.path.join(program_folder(), "tools", "platform-tools", "adb.exe")


def main(argv):
    serial, title, max_size = os.environ.get("ANDROID_SERIAL"), None, 0
    i = 0
    while i < len(argv):
        a = argv[i]
        if a in ("-s", "--serial") and i + 1 < len(argv):
            serial = argv[i + 1]; i += 1
        elif a == "--window-title" and i + 1 < len(argv):
            title = argv[i + 1]; i += 1
        elif a.startswith("--max-size="):
            max_size = int(a.split("=", 1)[1])
        i += 1
    print("scrcpy 5.0.1 (stand-in) <https://github.com/Genymobile/scrcpy>", flush=True)
    adb = find_adb()
    if not serial:
        print("ERROR: No device serial given (-s)", file=sys.stderr)
        return 1
    prefix = [adb, "-s", serial]
    state = subprocess.run(prefix + ["get-state"], capture_output=True, text=True)
    if state.returncode != 0 or state.stdout.strip() != "device":
        print("ERROR: Could not find ADB device %s:\n%s" % (serial, state.stderr.strip()), file=sys.stderr)
        return 1
    shell = lambda command: subprocess.run(prefix + ["shell", command], capture_output=True, text=True).stdout.strip()
    model, brand, release = shell("getprop ro.product.model"), shell("getprop ro.product.manufacturer"), shell("getprop ro.build.version.release")
    size = re.findall(r"(\d+)x(\d+)", shell("wm size"))
    print("INFO: Device: [%s] %s (Android %s)" % (brand, model, release), flush=True)
    state_folder = os.environ.get("XPHONE_ADB_STATE") or os.path.join(program_folder(), "stub-state", "adb")
    os.makedirs(state_folder, exist_ok=True)
    with open(os.path.join(state_folder, "scrcpy.log"), "a", encoding="utf-8") as f:
        f.write(json.dumps({"time": time.time(), "serial": serial, "title": title, "max_size": max_size,
                            "model": model, "screen": "x".join(size[-1]) if size else ""}) + "\n")
    print("INFO: Renderer: none (stand-in); mirroring of %s recorded" % serial, flush=True)
    return 0


if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
