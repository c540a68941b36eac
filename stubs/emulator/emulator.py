#!/usr/bin/env python3
"""Stand-in for the Android Emulator (emulator.exe, a host program) and the virtual phone it runs.

Laid as tools/android-sdk/emulator/emulator.exe. `-accel-check` answers that no CPU acceleration is in use (this
stand-in runs no virtual CPU), so the program takes its path without VT-x. `-avd NAME -port PORT ...`:
- reads the AVD the program wrote: $ANDROID_AVD_HOME/NAME.ini (path=) and its config.ini (image.sysdir.1 under
  $ANDROID_SDK_ROOT must hold system.img; hw.lcd.* give the screen);
- system.img here is a tar holding system/build.prop and system/packages.list (the system apps);
- the phone's data partition is userdata-qemu.img in the AVD folder (a tar of the phone folder the ADB stand-in
  reads: props.json, settings.json, packages.json, state.json, root/); while running it is unpacked to
  AVD/running/, and packed back when the emulator stops;
- listens on its console port 127.0.0.1:PORT (answers `avd name`, `kill`; `adb emu ...` talks to it) and holds PORT+1;
- registers emulator-PORT with the ADB stand-in (its state folder: XPHONE_ADB_STATE, or <program folder>/stub-state/adb),
  and sets sys.boot_completed=1 after XPHONE_EMULATOR_BOOT_SECONDS (default 3) seconds;
- stops on `adb -s emulator-PORT emu kill` (console `kill`) or SIGTERM/SIGINT.
It re-executes itself under the "xphone-emulator" link to Python laid beside it, so the process the program started
is an executable whose own name says emulator (the program checks the process name).
"""
import json, os, select, signal, socket, sys, tarfile, time, shutil

HERE = os.path.dirname(os.path.abspath(__file__))
RUNNER = os.path.join(HERE, "xphone-emulator")
VALUED = ("-avd", "-port", "-gpu", "-netdelay", "-netspeed", "-camera-back", "-camera-front", "-accel")


def log(text):
    print("INFO    | " + text, flush=True)


def panic(text):
    print("PANIC: " + text, file=sys.stderr, flush=True)
    sys.exit(1)


def adb_state():
    if os.environ.get("XPHONE_ADB_STATE"):
        return os.environ["XPHONE_ADB_STATE"]
    d = HERE
    while os.path.dirname(d) != d:
        if os.path.basename(d) == "tools":
            return os.path.join(os.path.dirname(d), "stub-state", "adb")
        d = os.path.dirname(d)
    return os.path.join(HERE, "stub-state", "adb")


def write_json(path, value):
    tmp = "%s.%d.tmp" % (path, os.getpid())
    with open(tmp, "w", encoding="utf-8") as f:
        json.dump(value, f, indent=1)
    os.replace(tmp, path)


def read_ini(path):
    values = {}
    with open(path, encoding="utf-8") as f:
        for line in f:
            if "=" in line:
                key, value = line.split("=", 1)
                values[key.strip()] = value.strip()
    return values


def read_system(image):
    """build.prop and the system package list from the stand-in system.img (a tar)."""
    with tarfile.open(image) as tar:
        props = read_lines(tar.extractfile("system/build.prop"))
        packages = [p for p in tar.extractfile("system/packages.list").read().decode().split() if p]
    return dict(line.split("=", 1) for line in props if "=" in line and not line.startswith("#")), packages


def read_lines(stream):
    return [line.strip() for line in stream.read().decode("utf-8").splitlines()]


def fresh_data(running, build, packages):
    """A wiped data partition: the storage tree, /sdcard link, default settings, the system apps."""
    root = os.path.join(running, "root")
    for sub in ("storage/emulated/0/DCIM", "storage/emulated/0/Download", "storage/emulated/0/Documents",
                "storage/emulated/0/Pictures", "storage/emulated/0/Movies", "storage/emulated/0/Music",
                "storage/emulated/0/Android/media", "data/app", "data/local/tmp"):
        os.makedirs(os.path.join(root, sub), exist_ok=True)
    os.symlink("storage/emulated/0", os.path.join(root, "sdcard"))
    write_json(os.path.join(running, "settings.json"), {"global": {"device_provisioned": "0"}, "secure": {"user_setup_complete": "0"}, "system": {}})
    write_json(os.path.join(running, "packages.json"), {
        p: {"codePath": "/system/priv-app/" + p.split(".")[-1], "apks": ["base.apk"], "system": True, "minSdk": 1,
            "versionCode": int(build.get("ro.build.version.sdk", "1"))} for p in packages})
    write_json(os.path.join(running, "state.json"), {})


def pack(running, image):
    tmp = image + ".tmp"
    with tarfile.open(tmp, "w") as tar:
        for name in sorted(os.listdir(running)):
            if name != ".pid":
                tar.add(os.path.join(running, name), arcname=name)
    os.replace(tmp, image)


def main(argv):
    if argv[:1] == ["-accel-check"]:
        print("accel:\n9\nNo hypervisor in use: this stand-in runs no virtual CPU, so CPU acceleration is off.\naccel")
        return 9
    if os.path.exists(RUNNER) and not os.environ.get("XPHONE_EMULATOR_RUNNER"):
        os.environ["XPHONE_EMULATOR_RUNNER"] = "1"
        os.execv(RUNNER, [RUNNER, os.path.abspath(__file__)] + argv)
    options = {}
    i = 0
    while i < len(argv):
        if argv[i] in VALUED and i + 1 < len(argv):
            options[argv[i]] = argv[i + 1]
            i += 1
        i += 1
    name = options.get("-avd")
    if not name:
        panic("Missing -avd NAME.")
    avd_home = os.environ.get("ANDROID_AVD_HOME") or os.path.join(os.path.expanduser("~"), ".android", "avd")
    pointer = os.path.join(avd_home, name + ".ini")
    if not os.path.isfile(pointer):
        panic("Unknown AVD name [%s], use -list-avds to see valid list." % name)
    ini = read_ini(pointer)
    avd = ini.get("path", "")
    if not os.path.isdir(avd):
        avd = os.path.join(avd_home, ini.get("path.rel", ""))
    if not os.path.isfile(os.path.join(avd, "config.ini")):
        panic("Broken AVD system path. Check your ANDROID_AVD_HOME value [%s]" % avd_home)
    config = read_ini(os.path.join(avd, "config.ini"))
    sdk = os.environ.get("ANDROID_SDK_ROOT") or os.environ.get("ANDROID_HOME") or ""
    system_image = os.path.join(sdk, config.get("image.sysdir.1", ""), "system.img")
    if not os.path.isfile(system_image):
        panic("Cannot find AVD system path. Please define ANDROID_SDK_ROOT")
    build, system_packages = read_system(system_image)

    port = int(options.get("-port", "5554"))
    sockets = []
    for p in (port, port + 1):
        s = socket.socket()
        try:
            s.bind(("127.0.0.1", p))
        except OSError:
            print("ERROR   | Port %d is busy; choose another -port." % p, file=sys.stderr, flush=True)
            return 1
        s.listen(4)
        sockets.append(s)
    console = sockets[0]

    running = os.path.join(avd, "running")
    image = os.path.join(avd, "userdata-qemu.img")
    pid_file = os.path.join(running, ".pid")
    if os.path.isfile(pid_file):
        try:
            os.kill(int(open(pid_file).read()), 0)
            print("ERROR   | Another emulator instance is running with this AVD.", file=sys.stderr, flush=True)
            return 1
        except (OSError, ValueError):
            pass  # left by an instance that did not stop cleanly: its data is the newest
    if not os.path.isdir(running):
        os.makedirs(running)
        if os.path.isfile(image):
            with tarfile.open(image) as tar:
                tar.extractall(running)
            log("Data partition loaded from userdata-qemu.img")
        else:
            fresh_data(running, build, system_packages)
            pack(running, image)
            log("New data partition userdata-qemu.img")
    with open(pid_file, "w") as f:
        f.write(str(os.getpid()))
    props = dict(build)
    props.update({"ro.kernel.qemu": "1", "ro.boot.qemu.avd_name": name, "ro.serialno": "EMULATOR%d" % port,
                  "ro.sf.lcd_density": config.get("hw.lcd.density", "320")})
    write_json(os.path.join(running, "props.json"), props)
    state = json.load(open(os.path.join(running, "state.json"), encoding="utf-8"))
    state["display"] = {"width": int(config.get("hw.lcd.width", "720")), "height": int(config.get("hw.lcd.height", "1280")),
                        "density": int(config.get("hw.lcd.density", "320"))}
    write_json(os.path.join(running, "state.json"), state)

    serial = "emulator-%d" % port
    attached = os.path.join(adb_state(), "attached")
    os.makedirs(attached, exist_ok=True)
    entry_path = os.path.join(attached, serial + ".json")
    ids = [json.load(open(os.path.join(attached, f))).get("id", 0) for f in os.listdir(attached) if f.endswith(".json")]
    entry = {"transport": "emulator", "state": "device", "home": running, "id": max(ids + [0]) + 1,
             "pid": os.getpid(), "console": port, "avd": name}
    write_json(entry_path, entry)
    log("Android %s (API %s), AVD %s, adb serial %s, acceleration %s" % (
        build.get("ro.build.version.release"), build.get("ro.build.version.sdk"), name, serial, options.get("-accel", "auto")))

    stopping = []
    signal.signal(signal.SIGTERM, lambda *a: stopping.append("signal"))
    signal.signal(signal.SIGINT, lambda *a: stopping.append("signal"))
    boot_at = time.time() + float(os.environ.get("XPHONE_EMULATOR_BOOT_SECONDS", "3"))
    booted = False
    while not stopping:
        if not booted and time.time() >= boot_at:
            props["sys.boot_completed"] = "1"
            props["dev.bootcomplete"] = "1"
            write_json(os.path.join(running, "props.json"), props)
            booted = True
            log("Boot completed")
        try:
            readable = select.select([console], [], [], 0.2)[0]
        except InterruptedError:
            continue
        if readable:
            client, _ = console.accept()
            try:
                client.settimeout(5)
                with client, client.makefile("rwb") as f:
                    f.write(b"Android Console: type 'help' for a list of commands\r\nOK\r\n")
                    f.flush()
                    command = f.readline().decode("utf-8", "replace").strip()
                    if command == "avd name":
                        f.write(("%s\r\nOK\r\n" % name).encode())
                    elif command == "kill":
                        f.write(b"OK: killing emulator, bye bye\r\n")
                        stopping.append("console")
                    else:
                        f.write(("KO: unknown command '%s'\r\n" % command).encode())
                    f.flush()
            except OSError:
                pass  # the console client went away
    for s in sockets:
        s.close()
    pack(running, image)
    shutil.rmtree(running)
    os.remove(entry_path)
    log("Emulator stopped (%s); data saved to userdata-qemu.img" % stopping[0])
    return 0


if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
