#!/usr/bin/env python3
"""Stand-in for ADB (adb.exe) and the Android phones behind it.

Laid as tools/platform-tools/adb.exe. Everything is real state in a folder: XPHONE_ADB_STATE, or else
<program folder>/stub-state/adb (the program folder is the parent of the nearest ancestor folder named "tools").
No network call is ever made: network phones live only in network.json.

State folder:
  attached/<serial>.json  one per transport adb sees: {"transport": usb|tcp|emulator, "state": device|unauthorized|
                          offline, "home": phone folder (relative to the state folder or absolute), "id": transport id,
                          emulators also "pid", "console" (their console port on 127.0.0.1) and "avd"}
  phones/<name>/          a phone: props.json, settings.json, packages.json, state.json (display, home activity,
                          foreground activity), input.log (one JSON line per input event), root/ (its files)
  network.json            host -> {"phone", "ports": {port: "tcpip" | "tls"}, "pairing": {"port", "code"}, "service"}
  paired.json             hosts this PC has paired with (wireless debugging)
The Android Emulator stand-in registers attached/emulator-PORT.json with a home inside its AVD folder.

Seed (written on first use):
  R58W31ABCDE  USB, authorized: Samsung SM-A546B (Galaxy A54), Android 14 (SDK 34). User apps org.example.notes
               (base.apk, minSdk 24) and org.example.camera (base.apk + split_config.xxhdpi.apk, minSdk 26); files
               DCIM/Camera/IMG_20240601_101500.png (a photo) and Documents/lista.txt in /storage/emulated/0.
  9A1B2C3D     USB, unauthorized (debugging not yet accepted on the phone).
  192.0.2.10   network phone (TEST-NET-1 address, exists only here): Google Pixel 7, Android 14. Port 5555 answers
               `adb connect` (tcpip, already trusted); wireless debugging: pairing port 37215 with code 482913,
               TLS connect port 41527 (needs pairing first); both announced by `adb mdns services`.

Stand-in APK format: a zip holding a plain-text AndroidManifest.xml, e.g.
  <manifest xmlns:android="http://schemas.android.com/apk/res/android" package="org.example.notes"
    android:versionCode="1" android:versionName="1.0" [split="config.xxhdpi"]>
    <uses-sdk android:minSdkVersion="24" android:targetSdkVersion="34"/></manifest>

Shell commands run for real with `sh -c` in the phone's root folder; /sdcard, /storage and /data in the command are
mapped into that folder (and back in the output). getprop, setprop, settings, input, wm, pm, cmd, am and dumpsys are
shell functions that call this script back (`adb.exe --device-tool HOME NAME ARGS`).
"""
import json, os, random, re, shutil, socket, string, subprocess, sys, time, zipfile, zlib, struct
import xml.etree.ElementTree as ET

ANDROID_NS = "{http://schemas.android.com/apk/res/android}"
SCRIPT = os.path.abspath(__file__)


def state_dir():
    if os.environ.get("XPHONE_ADB_STATE"):
        return os.environ["XPHONE_ADB_STATE"]
    d = os.path.dirname(SCRIPT)
    while os.path.dirname(d) != d:
        if os.path.basename(d) == "tools":
            return os.path.join(os.path.dirname(d), "stub-state", "adb")
        d = os.path.dirname(d)
    return os.path.join(os.path.dirname(SCRIPT), "stub-state", "adb")


STATE = state_dir()


def read_json(path, default):
    try:
        with open(path, encoding="utf-8") as f:
            return json.load(f)
    except (OSError, ValueError):
        return default


def write_json(path, value):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    tmp = "%s.%d.tmp" % (path, os.getpid())
    with open(tmp, "w", encoding="utf-8") as f:
        json.dump(value, f, indent=1)
    os.replace(tmp, path)


def fail(message, code=1):
    sys.stderr.write(message + "\n")
    sys.exit(code)


# ---------- APKs ----------

def make_apk(path, package, min_sdk=24, split=None, label=None):
    split_attr = ' split="%s"' % split if split else ""
    manifest = ('<?xml version="1.0" encoding="utf-8"?>\n<manifest xmlns:android="http://schemas.android.com/apk/res/android" '
                'package="%s" android:versionCode="1" android:versionName="1.0"%s>\n  <uses-sdk android:minSdkVersion="%d" '
                'android:targetSdkVersion="34"/>\n  <application android:label="%s"/>\n</manifest>\n'
                % (package, split_attr, min_sdk, label or package))
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with zipfile.ZipFile(path, "w", zipfile.ZIP_DEFLATED) as z:
        z.writestr("AndroidManifest.xml", manifest)
        z.writestr("classes.dex" if not split else "res/values.txt", "stand-in %s %s\n" % (package, split or "base"))


def read_manifest(apk):
    """(package, split, minSdk, versionCode) from a stand-in APK, or raises ValueError."""
    try:
        with zipfile.ZipFile(apk) as z:
            data = z.read("AndroidManifest.xml")
    except (OSError, KeyError, zipfile.BadZipFile) as e:
        raise ValueError("INSTALL_PARSE_FAILED_NOT_APK: Failed to parse %s: %s" % (apk, e))
    if not data.lstrip().startswith(b"<"):
        raise ValueError("INSTALL_PARSE_FAILED_UNEXPECTED_EXCEPTION: this stand-in reads plain-text manifests only")
    root = ET.fromstring(data)
    sdk = root.find("uses-sdk")
    min_sdk = int(sdk.get(ANDROID_NS + "minSdkVersion", "1")) if sdk is not None else 1
    return root.get("package"), root.get("split"), min_sdk, int(root.get(ANDROID_NS + "versionCode", "1"))


def png(width, height):
    rows = b"".join(b"\0" + b"".join(bytes((x * 4 % 256, y * 5 % 256, 160)) for x in range(width)) for y in range(height))

    def chunk(kind, body):
        return struct.pack(">I", len(body)) + kind + body + struct.pack(">I", zlib.crc32(kind + body))
    return (b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", width, height, 8, 2, 0, 0, 0)) +
            chunk(b"IDAT", zlib.compress(rows)) + chunk(b"IEND", b""))


# ---------- phones ----------

def new_phone(home, props, width, height, density):
    """A fresh phone folder: storage tree, /sdcard link, system packages."""
    root = os.path.join(home, "root")
    for sub in ("storage/emulated/0/DCIM", "storage/emulated/0/Download", "storage/emulated/0/Documents",
                "storage/emulated/0/Pictures", "storage/emulated/0/Movies", "storage/emulated/0/Music",
                "storage/emulated/0/Android/media", "data/app", "data/local/tmp"):
        os.makedirs(os.path.join(root, sub), exist_ok=True)
    if not os.path.lexists(os.path.join(root, "sdcard")):
        os.symlink("storage/emulated/0", os.path.join(root, "sdcard"))
    write_json(os.path.join(home, "props.json"), props)
    write_json(os.path.join(home, "settings.json"), {"global": {}, "secure": {}, "system": {}})
    system = {}
    for pkg in ("android", "com.android.settings", "com.android.systemui", "com.android.launcher3"):
        system[pkg] = {"codePath": "/system/app/" + pkg.split(".")[-1], "apks": ["base.apk"], "system": True,
                       "minSdk": 1, "versionCode": int(props.get("ro.build.version.sdk", "1"))}
    write_json(os.path.join(home, "packages.json"), system)
    write_json(os.path.join(home, "state.json"), {"display": {"width": width, "height": height, "density": density}})


def install_files(home, apks):
    """Installs stand-in APKs (base first) like the package manager: /data/app/~~X==/PKG-Y==/base.apk + split_*.apk."""
    parsed = [read_manifest(a) for a in apks]
    package = parsed[0][0]
    if not package or parsed[0][1]:
        raise ValueError("INSTALL_FAILED_INVALID_APK: Missing base APK")
    for p in parsed[1:]:
        if p[0] != package or not p[1]:
            raise ValueError("INSTALL_FAILED_INVALID_APK: Split is not part of " + package)
    sdk = int(read_json(os.path.join(home, "props.json"), {}).get("ro.build.version.sdk", "0") or 0)
    if parsed[0][2] > sdk:
        raise ValueError("INSTALL_FAILED_OLDER_SDK: Requires newer sdk version #%d (current version is #%d)" % (parsed[0][2], sdk))
    packages = read_json(os.path.join(home, "packages.json"), {})
    old = packages.get(package)
    if old and old.get("system"):
        raise ValueError("INSTALL_FAILED_UPDATE_INCOMPATIBLE: Package %s is a system package" % package)
    token = lambda: "".join(random.choice(string.ascii_letters + string.digits) for _ in range(22)) + "=="
    code_path = "/data/app/~~%s/%s-%s" % (token(), package, token())
    target = os.path.join(home, "root", code_path[1:])
    os.makedirs(target)
    names = []
    for apk, p in zip(apks, parsed):
        name = "base.apk" if not p[1] else "split_%s.apk" % p[1]
        shutil.copyfile(apk, os.path.join(target, name))
        names.append(name)
    if old:
        shutil.rmtree(os.path.join(home, "root", old["codePath"][1:]), ignore_errors=True)
        parent = os.path.dirname(os.path.join(home, "root", old["codePath"][1:]))
        if os.path.isdir(parent) and not os.listdir(parent):
            os.rmdir(parent)
    packages[package] = {"codePath": code_path, "apks": names, "system": False, "minSdk": parsed[0][2], "versionCode": parsed[0][3]}
    write_json(os.path.join(home, "packages.json"), packages)
    return package


def seed():
    if os.path.exists(os.path.join(STATE, ".seeded")):
        return
    os.makedirs(os.path.join(STATE, "attached"), exist_ok=True)
    phones = os.path.join(STATE, "phones")
    a54 = os.path.join(phones, "samsung-a54")
    new_phone(a54, {"ro.product.model": "SM-A546B", "ro.product.manufacturer": "samsung", "ro.product.brand": "samsung",
                    "ro.product.name": "a54xnseea", "ro.product.device": "a54x", "ro.build.version.release": "14",
                    "ro.build.version.sdk": "34", "ro.serialno": "R58W31ABCDE", "sys.boot_completed": "1"}, 1080, 2340, 450)
    work = os.path.join(STATE, "seed-apks")
    make_apk(os.path.join(work, "notes.apk"), "org.example.notes", 24, label="Notatki")
    make_apk(os.path.join(work, "camera.apk"), "org.example.camera", 26, label="Aparat Plus")
    make_apk(os.path.join(work, "camera-xxhdpi.apk"), "org.example.camera", 26, split="config.xxhdpi")
    install_files(a54, [os.path.join(work, "notes.apk")])
    install_files(a54, [os.path.join(work, "camera.apk"), os.path.join(work, "camera-xxhdpi.apk")])
    shutil.rmtree(work)
    storage = os.path.join(a54, "root", "storage", "emulated", "0")
    os.makedirs(os.path.join(storage, "DCIM", "Camera"), exist_ok=True)
    with open(os.path.join(storage, "DCIM", "Camera", "IMG_20240601_101500.png"), "wb") as f:
        f.write(png(64, 48))
    with open(os.path.join(storage, "Documents", "lista.txt"), "w", encoding="utf-8") as f:
        f.write("mleko\nchleb\n")
    unauthorized = os.path.join(phones, "usb-unauthorized")
    new_phone(unauthorized, {"ro.product.model": "2201117TY", "ro.product.manufacturer": "Xiaomi",
                             "ro.build.version.sdk": "33", "ro.build.version.release": "13", "sys.boot_completed": "1"}, 1080, 2400, 440)
    pixel = os.path.join(phones, "pixel-7")
    new_phone(pixel, {"ro.product.model": "Pixel 7", "ro.product.manufacturer": "Google", "ro.product.brand": "google",
                      "ro.product.name": "panther", "ro.product.device": "panther", "ro.build.version.release": "14",
                      "ro.build.version.sdk": "34", "ro.serialno": "28031FDH2000AB", "sys.boot_completed": "1"}, 1080, 2400, 420)
    write_json(os.path.join(STATE, "attached", "R58W31ABCDE.json"),
               {"transport": "usb", "state": "device", "home": "phones/samsung-a54", "id": 1, "usb": "1-1"})
    write_json(os.path.join(STATE, "attached", "9A1B2C3D.json"),
               {"transport": "usb", "state": "unauthorized", "home": "phones/usb-unauthorized", "id": 2, "usb": "1-2"})
    write_json(os.path.join(STATE, "network.json"),
               {"192.0.2.10": {"phone": "phones/pixel-7", "ports": {"5555": "tcpip", "41527": "tls"},
                               "pairing": {"port": 37215, "code": "482913"}, "service": "adb-28031FDH2000AB-xY7kQp"}})
    write_json(os.path.join(STATE, "paired.json"), [])
    open(os.path.join(STATE, ".seeded"), "w").close()


# ---------- transports ----------

def attached():
    """serial -> entry; emulators whose process is gone are dropped, as adb notices a dead transport."""
    result = {}
    folder = os.path.join(STATE, "attached")
    for name in sorted(os.listdir(folder)) if os.path.isdir(folder) else []:
        if not name.endswith(".json"):
            continue
        entry = read_json(os.path.join(folder, name), None)
        if entry is None:
            continue
        if entry.get("pid"):
            try:
                os.kill(entry["pid"], 0)
            except OSError:
                try:
                    os.remove(os.path.join(folder, name))
                except OSError:
                    pass
                continue
        result[name[:-5]] = entry
    return result


def home_of(entry):
    return os.path.join(STATE, entry["home"]) if not os.path.isabs(entry["home"]) else entry["home"]


def next_id():
    return max([e.get("id", 0) for e in attached().values()] + [0]) + 1


def device_fields(entry):
    props = read_json(os.path.join(home_of(entry), "props.json"), {})
    fields = []
    if entry["transport"] == "usb":
        fields.append("usb:" + entry.get("usb", "1-1"))
    if entry["state"] == "device":
        for key, prop in (("product", "ro.product.name"), ("model", "ro.product.model"), ("device", "ro.product.device")):
            if props.get(prop):
                fields.append(key + ":" + re.sub(r"[^A-Za-z0-9._-]", "_", props[prop]))
    fields.append("transport_id:%d" % entry.get("id", 0))
    return fields


def select(options):
    devices = attached()
    serial = options.get("serial") or os.environ.get("ANDROID_SERIAL")
    if serial:
        if serial not in devices:
            fail("adb: device '%s' not found" % serial)
        return serial, devices[serial]
    pool = devices
    if not pool:
        fail("adb: no devices/emulators found")
    if len(pool) > 1:
        fail("adb: more than one device/emulator")
    return next(iter(pool.items()))


def ready(serial, entry):
    if entry["state"] == "unauthorized":
        fail("adb: device unauthorized.\nThis adb server's $ADB_VENDOR_KEYS is not set\n"
             "Try 'adb kill-server' if that seems wrong.\nOtherwise check for a confirmation dialog on your device.")
    if entry["state"] != "device":
        fail("adb: device offline")
    return home_of(entry)


def split_endpoint(text):
    m = re.match(r"^\[([0-9A-Fa-f:.]+)\](?::(\d+))?$", text) or re.match(r"^([^:]+)(?::(\d+))?$", text)
    if not m:
        return None, None
    return m.group(1), int(m.group(2) or 5555)


def endpoint(host, port):
    return ("[%s]" % host if ":" in host else host) + ":%d" % port


# ---------- shell ----------

DEVICE_TOOLS = ("getprop", "setprop", "settings", "input", "wm", "pm", "cmd", "am", "dumpsys")
DEVICE_PATH = re.compile(r"(?<![\w.~/$-])/(?:sdcard|storage|data)(?=[/\s'\";|&)<>]|$)")


def run_shell(home, serial, script, stdin_data=None):
    root = os.path.join(home, "root")
    prelude = "".join('%s() { "$XPHONE_DEVICE_TOOL" --device-tool "$XPHONE_DEVICE_HOME" %s "$@"; }\n' % (t, t) for t in DEVICE_TOOLS)
    mapped = DEVICE_PATH.sub(lambda m: root + m.group(0), script)
    env = dict(os.environ, XPHONE_DEVICE_TOOL=SCRIPT, XPHONE_DEVICE_HOME=home, ANDROID_SERIAL=serial)
    p = subprocess.run(["sh", "-c", prelude + mapped], cwd=root, env=env, capture_output=True,
                       stdin=subprocess.DEVNULL if stdin_data is None else None, input=stdin_data)
    prefix = root.encode()
    sys.stdout.buffer.write(p.stdout.replace(prefix, b""))
    sys.stderr.buffer.write(p.stderr.replace(prefix, b""))
    return p.returncode


def device_path(home, remote):
    if not DEVICE_PATH.match(remote):
        raise ValueError("remote object '%s' is outside the stand-in's /sdcard, /storage and /data" % remote)
    return os.path.join(home, "root", remote.lstrip("/"))


def device_tool(home, name, args):
    """The phone's own commands, run from its shell."""
    def load(n, d):
        return read_json(os.path.join(home, n), d)

    def save(n, v):
        write_json(os.path.join(home, n), v)
    props, packages, state = load("props.json", {}), load("packages.json", {}), load("state.json", {})
    if name == "getprop":
        if args:
            print(props.get(args[0], ""))
        else:
            for k in sorted(props):
                print("[%s]: [%s]" % (k, props[k]))
        return 0
    if name == "setprop" and len(args) == 2:
        props[args[0]] = args[1]
        save("props.json", props)
        return 0
    if name == "settings" and len(args) >= 3 and args[1] in ("global", "secure", "system"):
        settings = load("settings.json", {"global": {}, "secure": {}, "system": {}})
        if args[0] == "put" and len(args) >= 4:
            settings[args[1]][args[2]] = " ".join(args[3:])
            save("settings.json", settings)
            return 0
        if args[0] == "get":
            print(settings[args[1]].get(args[2], "null"))
            return 0
        if args[0] == "delete":
            settings[args[1]].pop(args[2], None)
            save("settings.json", settings)
            return 0
    if name == "input" and args:
        kinds = {"keyevent": 1, "text": 1, "tap": 2, "swipe": 4}
        if args[0] in kinds and len(args) - 1 >= kinds[args[0]] and (args[0] in ("text", "keyevent") or
                                                                      all(a.isdigit() for a in args[1:])):
            with open(os.path.join(home, "input.log"), "a", encoding="utf-8") as f:
                f.write(json.dumps({"time": time.time(), "event": args[0], "args": args[1:]}) + "\n")
            return 0
        sys.stderr.write("Error: Unknown command: %s\nUsage: input [<source>] <command> [<arg>...]\n" % " ".join(args))
        return 1
    if name == "wm" and args and args[0] in ("size", "density"):
        display = state["display"]
        key = "width" if args[0] == "size" else "density"
        if len(args) == 1:
            physical = "%dx%d" % (display["width"], display["height"]) if key == "width" else str(display["density"])
            print("Physical %s: %s" % (args[0], physical))
            if display.get("override_" + args[0]):
                print("Override %s: %s" % (args[0], display["override_" + args[0]]))
        else:
            display["override_" + args[0]] = None if args[1] == "reset" else args[1]
            save("state.json", state)
        return 0
    if name in ("pm", "cmd") and args[:1] == ["package"] and name == "cmd":
        name, args = "pm", args[1:]
    if name == "pm" and args[:2] == ["list", "packages"]:
        flags = [a for a in args[2:] if a.startswith("-")]
        words = [a for a in args[2:] if not a.startswith("-")]
        for pkg in sorted(packages):
            info = packages[pkg]
            if ("-3" in flags and info["system"]) or ("-s" in flags and not info["system"]) or (words and words[0] not in pkg):
                continue
            print("package:" + pkg)
        return 0
    if name == "pm" and args[:1] == ["path"] and len(args) == 2:
        if args[1] not in packages:
            return 1
        for apk in packages[args[1]]["apks"]:
            print("package:%s/%s" % (packages[args[1]]["codePath"], apk))
        return 0
    if name == "pm" and args[:1] == ["set-home-activity"] and len(args) == 2:
        if args[1].split("/")[0] not in packages:
            sys.stderr.write("Error: Unknown package: %s\n" % args[1].split("/")[0])
            return 1
        state["home_activity"] = args[1]
        save("state.json", state)
        print("Success")
        return 0
    if name == "am" and args[:1] == ["start"] and "-n" in args:
        component = args[args.index("-n") + 1]
        print("Starting: Intent { cmp=%s }" % component)
        if component.split("/")[0] not in packages:
            print("Error type 3\nError: Activity class {%s} does not exist." % component)
            return 1
        state["foreground"] = component
        save("state.json", state)
        return 0
    if name == "dumpsys" and args[:1] == ["package"] and len(args) == 2:
        info = packages.get(args[1])
        if info:
            print("Packages:\n  Package [%s]:\n    codePath=%s\n    versionCode=%d minSdk=%d targetSdk=34\n    pkgFlags=[ %s]"
                  % (args[1], info["codePath"], info["versionCode"], info["minSdk"], "SYSTEM " if info["system"] else ""))
        else:
            print("Unable to find package: " + args[1])
        return 0
    sys.stderr.write("/system/bin/sh: %s %s: not supported by this stand-in\n" % (name, " ".join(args)))
    return 1


# ---------- commands ----------

def cmd_devices(options, args):
    print("List of devices attached")
    for serial, entry in attached().items():
        line = "%-22s %s" % (serial, entry["state"])
        if "-l" in args:
            line += " " + " ".join(device_fields(entry))
        print(line)
    print()
    return 0


def cmd_connect(options, args):
    if not args:
        fail("adb: usage: adb connect HOST[:PORT]")
    host, port = split_endpoint(args[0])
    if host is None:
        fail("failed to connect to '%s': invalid address" % args[0])
    serial = endpoint(host, port)
    network = read_json(os.path.join(STATE, "network.json"), {})
    if serial in attached():
        print("already connected to " + serial)
        return 0
    phone = network.get(host)
    if phone is None:
        print("failed to connect to '%s': No route to host" % serial)
        return 1
    kind = phone["ports"].get(str(port))
    if kind is None:
        print("failed to connect to '%s': Connection refused" % serial)
        return 1
    if kind == "tls" and host not in read_json(os.path.join(STATE, "paired.json"), []):
        print("failed to authenticate to " + serial)
        return 1
    write_json(os.path.join(STATE, "attached", serial + ".json"),
               {"transport": "tcp", "state": "device", "home": phone["phone"], "id": next_id()})
    print("connected to " + serial)
    return 0


def cmd_disconnect(options, args):
    devices = attached()
    targets = [s for s, e in devices.items() if e["transport"] == "tcp"] if not args else []
    for a in args:
        host, port = split_endpoint(a)
        serial = endpoint(host, port) if host else a
        if devices.get(serial, {}).get("transport") != "tcp":
            fail("error: no such device '%s'" % serial)
        targets.append(serial)
    for serial in targets:
        os.remove(os.path.join(STATE, "attached", serial + ".json"))
        print("disconnected " + serial)
    if not args and not targets:
        print("disconnected everything")
    return 0


def cmd_pair(options, args):
    if not args:
        fail("adb: usage: adb pair HOST[:PORT] [PAIRING CODE]")
    host, port = split_endpoint(args[0])
    code = args[1] if len(args) > 1 else None
    if code is None:
        sys.stdout.write("Enter pairing code: ")
        sys.stdout.flush()
        code = sys.stdin.readline().strip()
    phone = read_json(os.path.join(STATE, "network.json"), {}).get(host)
    if phone is None or phone["pairing"]["port"] != port:
        print("Failed: Unable to start pairing client.")
        return 1
    if code != phone["pairing"]["code"]:
        print("Failed: Wrong password or connection was dropped.")
        return 1
    paired = read_json(os.path.join(STATE, "paired.json"), [])
    if host not in paired:
        write_json(os.path.join(STATE, "paired.json"), paired + [host])
    print("Successfully paired to %s [guid=%s]" % (endpoint(host, port), phone["service"]))
    return 0


def cmd_mdns(options, args):
    if args[:1] != ["services"]:
        fail("adb: usage: adb mdns services")
    print("List of discovered mdns services")
    for host, phone in read_json(os.path.join(STATE, "network.json"), {}).items():
        print("%s\t_adb-tls-pairing._tcp.\t%s" % (phone["service"], endpoint(host, phone["pairing"]["port"])))
        for port, kind in phone["ports"].items():
            if kind == "tls":
                print("%s\t_adb-tls-connect._tcp.\t%s" % (phone["service"], endpoint(host, int(port))))
    return 0


def cmd_get_state(options, args):
    serial, entry = select(options)
    if entry["state"] == "unauthorized":
        ready(serial, entry)
    print(entry["state"])
    return 0


def cmd_shell(options, args):
    serial, entry = select(options)
    home = ready(serial, entry)
    while args and args[0] in ("-T", "-t", "-tt", "-x", "-n"):
        args = args[1:]
    if args:
        return run_shell(home, serial, " ".join(args))
    return run_shell(home, serial, sys.stdin.buffer.read().decode("utf-8", "replace"), b"")


def cmd_install(options, args, multiple=False):
    serial, entry = select(options)
    home = ready(serial, entry)
    apks = [a for a in args if not a.startswith("-")]
    if not apks or (not multiple and len(apks) != 1):
        fail("adb: usage: adb install [-r] PACKAGE" if not multiple else "adb: usage: adb install-multiple [-r] PACKAGE...")
    for apk in apks:
        if not os.path.isfile(apk):
            fail("adb: failed to stat %s: No such file or directory" % apk)
    if not multiple:
        print("Performing Streamed Install")
    try:
        install_files(home, apks)
    except ValueError as e:
        fail("adb: failed to install %s: Failure [%s]" % (apks[0], e))
    print("Success")
    return 0


def cmd_push(options, args):
    serial, entry = select(options)
    home = ready(serial, entry)
    files = [a for a in args if not a.startswith("-")]
    if len(files) < 2:
        fail("adb: usage: adb push LOCAL... REMOTE")
    remote = files[-1]
    try:
        target = device_path(home, remote)
    except ValueError as e:
        fail("adb: error: " + str(e))
    for local in files[:-1]:
        if not os.path.isfile(local):
            fail("adb: error: cannot stat '%s': No such file or directory" % local)
        dest = os.path.join(target, os.path.basename(local)) if os.path.isdir(target) else target
        if not os.path.isdir(os.path.dirname(dest)):
            fail("adb: error: failed to copy '%s' to '%s': remote couldn't create file: No such file or directory" % (local, remote))
        started = time.time()
        shutil.copyfile(local, dest)
        size = os.path.getsize(dest)
        print("%s: 1 file pushed, 0 skipped. (%d bytes in %.3fs)" % (local, size, time.time() - started))
    return 0


def cmd_pull(options, args):
    serial, entry = select(options)
    home = ready(serial, entry)
    files = [a for a in args if not a.startswith("-")]
    if len(files) != 2:
        fail("adb: usage: adb pull REMOTE LOCAL")
    try:
        source = device_path(home, files[0])
    except ValueError as e:
        fail("adb: error: " + str(e))
    if not os.path.isfile(source):
        fail("adb: error: failed to stat remote object '%s': No such file or directory" % files[0])
    local = os.path.join(files[1], os.path.basename(source)) if os.path.isdir(files[1]) else files[1]
    started = time.time()
    shutil.copyfile(source, local)
    print("%s: 1 file pulled, 0 skipped. (%d bytes in %.3fs)" % (files[0], os.path.getsize(local), time.time() - started))
    return 0


def cmd_emu(options, args):
    serial, entry = select(options)
    if entry["transport"] != "emulator":
        fail("adb: emu command is only supported for emulators")
    try:
        with socket.create_connection(("127.0.0.1", entry["console"]), timeout=10) as s:
            f = s.makefile("rwb")
            while f.readline().strip() != b"OK":
                pass
            f.write((" ".join(args) + "\n").encode())
            f.flush()
            reply = f.read().decode("utf-8", "replace")
    except OSError as e:
        fail("adb: error: cannot reach emulator console: %s" % e)
    sys.stdout.write(reply)
    if args[:1] == ["kill"]:
        for _ in range(100):
            if serial not in attached():
                break
            time.sleep(0.05)
    return 0 if "KO:" not in reply else 1


COMMANDS = {"devices": cmd_devices, "connect": cmd_connect, "disconnect": cmd_disconnect, "pair": cmd_pair,
            "mdns": cmd_mdns, "get-state": cmd_get_state, "shell": cmd_shell, "install": cmd_install,
            "install-multiple": lambda o, a: cmd_install(o, a, True), "push": cmd_push, "pull": cmd_pull, "emu": cmd_emu}


def main(argv):
    if argv[:1] == ["--device-tool"]:
        return device_tool(argv[1], argv[2], argv[3:])
    seed()
    options = {}
    while argv and argv[0].startswith("-"):
        flag = argv.pop(0)
        if flag == "-s" and argv:
            options["serial"] = argv.pop(0)
    if not argv or argv[0] not in COMMANDS:
        fail("adb: unknown command %s" % (argv[0] if argv else ""))
    return COMMANDS[argv[0]](options, argv[1:])


if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
