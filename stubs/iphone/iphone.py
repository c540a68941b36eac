#!/usr/bin/env python3
# Stand-in for an iPhone on USB and libimobiledevice's tools that talk to it: answers, by the name it is invoked
# under (laid as tools/libimobiledevice/NAME.exe), as idevice_id (-l), ideviceinfo (-u UDID), idevicepair
# (pair/validate/unpair/list), idevicescreenshot (-u UDID FILE), ideviceinstaller (-u UDID -i IPA | -l),
# idevicebackup2 (-u UDID backup DIR) and idevicesyslog (-u UDID, lines until stopped).
# The iPhones are folders in the state folder (XPHONE_IPHONE_STATE, else stub-state/iphone beside the program that
# holds tools/libimobiledevice): devices/UDID/device.json (lockdown values, passcode, pairing with this computer,
# lock screen), apps/BUNDLE/ (installed .app folders), files/DOMAIN/... (what a backup copies), syslog.log.
# A first use seeds one iPhone "iPhone testowy" (iOS 17.5.1, passcode 482916, not paired, locked).
# Before pairing, lockdown refuses everything but pairing (as a real iPhone does); pairing accepts at once (the
# trust prompt counts as accepted). The screen is 390x844 at scale 1: screenshot pixels are WDA points here (a real
# iPhone 13 has 1170x2532 pixels at scale 3). wda.py (the WebDriverAgent stand-in) drives the same screen state.
import datetime, fcntl, hashlib, json, math, os, plistlib, re, shutil, sqlite3, struct, sys, time, zipfile, zlib
from contextlib import contextmanager

W, H = 390, 844
SEED_UDID = "00008110-001A2B3C4D5E801E"
# Passcode keypad, as IphoneClient taps it: 3 columns of W/3; 4 rows of 0.145*H from 0.42*H down to the bottom.
KEYPAD = ["123", "456", "789", " 0 "]
KEYPAD_TOP, KEYPAD_ROW = 0.42, 0.58 / 4


def state_dir():
    return os.environ.get("XPHONE_IPHONE_STATE") or os.path.join(
        os.path.dirname(os.path.abspath(sys.argv[0])), "..", "..", "stub-state", "iphone")


def devices_dir():
    root = os.path.join(state_dir(), "devices")
    if not os.path.isdir(root): seed(os.path.join(root, SEED_UDID))
    return root


def seed(folder):
    os.makedirs(os.path.join(folder, "apps"))
    lockdown = {"DeviceName": "iPhone testowy", "DeviceClass": "iPhone", "ProductName": "iPhone OS",
                "ProductType": "iPhone14,5", "ProductVersion": "17.5.1", "BuildVersion": "21F90",
                "ModelNumber": "MLPF3", "HardwareModel": "D17AP", "CPUArchitecture": "arm64e",
                "SerialNumber": "F17XPHONE0SB", "UniqueDeviceID": os.path.basename(folder),
                "TimeZone": "Europe/Warsaw", "ActivationState": "Activated"}
    device = {"lockdown": lockdown, "passcode": "482916", "paired": False, "locked": True, "awake": False,
              "entry": "", "wrong": False, "failed": 0, "battery": 87, "auto_lock": 120, "last_activity": 0}
    save(folder, device)
    write(os.path.join(folder, "files", "HomeDomain", "Library", "Preferences", "com.apple.springboard.plist"),
          plistlib.dumps({"SBAutoLockTime": 120, "SBDeviceName": lockdown["DeviceName"]}))
    write(os.path.join(folder, "files", "CameraRollDomain", "Media", "DCIM", "100APPLE", "IMG_0001.PNG"),
          render(folder, device))
    log(folder, device, "kernel[0]", "<Notice>: iPhone booted, iOS " + lockdown["ProductVersion"])


def write(path, data):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "wb") as f: f.write(data)


def load(folder):
    with open(os.path.join(folder, "device.json"), encoding="utf-8") as f: device = json.load(f)
    if not device["locked"] and time.time() - device["last_activity"] > device["auto_lock"]:
        device.update(locked=True, awake=False, entry="")  # auto-lock after the idle time
    return device


def save(folder, device):
    with open(os.path.join(folder, "device.json.tmp"), "w", encoding="utf-8") as f: json.dump(device, f, indent=1)
    os.replace(os.path.join(folder, "device.json.tmp"), os.path.join(folder, "device.json"))


@contextmanager
def device_state(folder):
    """The iPhone's state, locked against the other tools and WDA while it changes."""
    with open(os.path.join(folder, ".lock"), "w") as lock:
        fcntl.flock(lock, fcntl.LOCK_EX)
        device = load(folder)
        yield device
        save(folder, device)


def log(folder, device, process, message):
    host = device["lockdown"]["DeviceName"].replace(" ", "-")
    with open(os.path.join(folder, "syslog.log"), "a", encoding="utf-8") as f:
        f.write("%s %s %s %s\n" % (time.strftime("%b %d %H:%M:%S"), host, process, message))


def apps(folder):
    found = []
    for bundle in sorted(os.listdir(os.path.join(folder, "apps"))):
        with open(os.path.join(folder, "apps", bundle, "Info.plist"), "rb") as f: found.append(plistlib.load(f))
    return found


# --- the screen (lock screen, passcode keypad, home screen) as a PNG ---

DIGITS = {"0": "01110100011001110101110011000101110", "1": "00100011000010000100001000010001110",
          "2": "01110100010000100010001000100011111", "3": "11111000100010000010000011000101110",
          "4": "00010001100101010010111110001000010", "5": "11111100001111000001000011000101110",
          "6": "00110010001000011110100011000101110", "7": "11111000010001000100010000100001000",
          "8": "01110100011000101110100011000101110", "9": "01110100011000101111000010001001100",
          ":": "00000011000110000000011000110000000"}


class Canvas:
    def __init__(self, top, bottom):
        self.buf = bytearray()
        for y in range(H):
            self.buf += bytes(int(a + (b - a) * y / H) for a, b in zip(top, bottom)) * W

    def rect(self, x0, y0, x1, y1, color):
        x0, x1 = max(0, int(x0)), min(W, int(x1))
        for y in range(max(0, int(y0)), min(H, int(y1))):
            self.buf[(y * W + x0) * 3:(y * W + x1) * 3] = bytes(color) * (x1 - x0)

    def circle(self, cx, cy, r, color):
        for dy in range(-r, r + 1):
            half = int(math.sqrt(r * r - dy * dy))
            self.rect(cx - half, cy + dy, cx + half + 1, cy + dy + 1, color)

    def rounded(self, x, y, size, r, color):
        self.rect(x + r, y, x + size - r, y + size, color)
        self.rect(x, y + r, x + size, y + size - r, color)
        for cx, cy in ((x + r, y + r), (x + size - r - 1, y + r), (x + r, y + size - r - 1), (x + size - r - 1, y + size - r - 1)):
            self.circle(cx, cy, r, color)

    def text(self, cx, y, text, scale, color):
        x = cx - (len(text) * 6 - 1) * scale // 2
        for ch in text:
            for i, bit in enumerate(DIGITS[ch]):
                if bit == "1": self.rect(x + i % 5 * scale, y + i // 5 * scale, x + (i % 5 + 1) * scale, y + (i // 5 + 1) * scale, color)
            x += 6 * scale

    def png(self):
        raw = b"".join(b"\0" + bytes(self.buf[y * W * 3:(y + 1) * W * 3]) for y in range(H))
        chunk = lambda kind, data: struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data))
        return b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", W, H, 8, 2, 0, 0, 0)) + \
            chunk(b"IDAT", zlib.compress(raw, 6)) + chunk(b"IEND", b"")


def render(folder, device):
    white = (255, 255, 255)
    if not device["locked"]:  # home screen: one icon per installed app
        c = Canvas((24, 70, 96), (36, 128, 112))
        c.text(50, 16, time.strftime("%H:%M"), 2, white)
        for i, app in enumerate(apps(folder)):
            rgb = hashlib.md5(app["CFBundleIdentifier"].encode()).digest()[:3]
            c.rounded(i % 4 * W // 4 + (W // 4 - 64) // 2, 70 + i // 4 * 96, 64, 14, tuple(60 + v * 3 // 4 for v in rgb))
        c.rect(W // 2 - 67, H - 14, W // 2 + 67, H - 9, white)
        return c.png()
    if not device["awake"]:  # lock screen
        c = Canvas((16, 24, 48), (58, 30, 78))
        c.text(W // 2, 110, time.strftime("%H:%M"), 9, white)
        c.rect(W // 2 - 67, H - 14, W // 2 + 67, H - 9, white)
        return c.png()
    c = Canvas((10, 14, 28), (30, 18, 44))  # passcode keypad
    pin, entry = device["passcode"], device["entry"]
    for i in range(len(pin)):
        color = (220, 60, 60) if device["wrong"] else white if i < len(entry) else (80, 84, 104)
        c.circle(W // 2 + (2 * i - len(pin) + 1) * 15, int(0.30 * H), 7, color)
    for row, keys in enumerate(KEYPAD):
        for col, key in enumerate(keys):
            if key == " ": continue
            cx, cy = int(W * (col + 0.5) / 3), int(H * (KEYPAD_TOP + (row + 0.5) * KEYPAD_ROW))
            c.circle(cx, cy, 44, (72, 78, 100))
            c.text(cx, cy - 14, key, 4, white)
    return c.png()


# --- what WDA does on the screen (wda.py calls these) ---

def keypad_key(x, y):
    col, row = int(x * 3 // W), math.floor((y / H - KEYPAD_TOP) / KEYPAD_ROW)
    return KEYPAD[row][col].strip() if 0 <= col < 3 and 0 <= row < 4 else ""


def press_home(folder, device, how="Home button pressed"):
    if device["locked"]:
        device.update(awake=True, entry="", wrong=False)
    device["last_activity"] = time.time()
    log(folder, device, "SpringBoard[58]", "<Notice>: " + how + ", " + ("passcode keypad shown" if device["locked"] else "home screen"))


def enter(folder, device, key):
    if not (device["locked"] and device["awake"]) or not key: return
    device["entry"] += key
    device["wrong"] = False
    if len(device["entry"]) < len(device["passcode"]): return
    if device["entry"] == device["passcode"]:
        device.update(locked=False, entry="", failed=0, last_activity=time.time())
        log(folder, device, "SpringBoard[58]", "<Notice>: Device unlocked with passcode")
    else:
        device.update(entry="", wrong=True, failed=device["failed"] + 1)
        log(folder, device, "SpringBoard[58]", "<Notice>: Passcode attempt failed (%d)" % device["failed"])


# --- libimobiledevice's tools ---

def fail(message):
    sys.stderr.write(message + "\n")
    sys.exit(1)


def lockdown(udid_given, need_pairing=True):
    root = devices_dir()
    udids = sorted(os.listdir(root))
    if udid_given and udid_given not in udids: fail("No device found with udid %s." % udid_given)
    if not udids: fail("No device found.")
    folder = os.path.join(root, udid_given or udids[0])
    if need_pairing and not load(folder)["paired"]: fail("ERROR: Could not connect to lockdownd: Invalid HostID (-21)")
    return folder


def main():
    tool = os.path.basename(sys.argv[0]).split(".")[0]
    args, udid = [], None
    argv = iter(sys.argv[1:])
    for a in argv:
        if a in ("-u", "--udid"): udid = next(argv, None)
        else: args.append(a)

    if tool == "idevice_id":
        for u in sorted(os.listdir(devices_dir())): print(u if "-l" in args else u + " (USB)")
    elif tool == "ideviceinfo":
        folder = lockdown(udid)
        device = load(folder)
        for key, value in dict(device["lockdown"], PasswordProtected=bool(device["passcode"])).items():
            print("%s: %s" % (key, str(value).lower() if isinstance(value, bool) else value))
    elif tool == "idevicepair":
        folder = lockdown(udid, need_pairing=False)
        name = os.path.basename(folder)
        with device_state(folder) as device:
            command = args[0] if args else ""
            if command == "pair":
                device["paired"] = True
                log(folder, device, "lockdownd[62]", "<Notice>: Paired with host, trust accepted")
                print("SUCCESS: Paired with device " + name)
            elif command == "unpair":
                device["paired"] = False
                print("SUCCESS: Unpaired with device " + name)
            elif command == "validate":
                print("SUCCESS: Validated pairing with device " + name if device["paired"]
                      else "ERROR: Device %s is not paired with this host" % name)
            elif command == "list":
                if device["paired"]: print(name)
            else:
                fail("ERROR: Invalid command.")
        if command == "validate" and not device["paired"]: sys.exit(1)
    elif tool == "idevicescreenshot":
        folder = lockdown(udid)
        path = args[0] if args else time.strftime("screenshot-%Y-%m-%d-%H-%M-%S.png")
        with device_state(folder) as device:
            write(os.path.abspath(path), render(folder, device))
        print("Screenshot saved to " + path)
    elif tool == "ideviceinstaller":
        folder = lockdown(udid)
        if "-l" in args:
            print("CFBundleIdentifier, CFBundleVersion, CFBundleDisplayName")
            for app in apps(folder):
                print('%s, "%s", "%s"' % (app["CFBundleIdentifier"], app.get("CFBundleVersion", ""),
                                          app.get("CFBundleDisplayName") or app.get("CFBundleName", "")))
        elif "-i" in args and args.index("-i") + 1 < len(args):
            install(folder, args[args.index("-i") + 1])
        else:
            fail("ERROR: No mode/command was supplied.")
    elif tool == "idevicebackup2":
        folder = lockdown(udid)
        if len(args) < 2 or args[0] != "backup": fail("ERROR: No command specified.")
        backup(folder, args[1])
    elif tool == "idevicesyslog":
        syslog(lockdown(udid))
    else:
        fail("Unknown libimobiledevice tool: " + tool)


def install(folder, ipa):
    print("Copying '%s' to device... DONE." % ipa)
    try:
        with zipfile.ZipFile(ipa) as z:
            plists = [n for n in z.namelist() if re.fullmatch(r"Payload/[^/]+\.app/Info\.plist", n)]
            info = plistlib.loads(z.read(plists[0]))
            bundle, app_dir = info["CFBundleIdentifier"], plists[0][:-len("Info.plist")]
            with device_state(folder) as device:
                wanted, have = info.get("MinimumOSVersion", "0"), device["lockdown"]["ProductVersion"]
                if [int(p) for p in wanted.split(".")] > [int(p) for p in have.split(".")]:
                    fail('ERROR: Install failed. Got error "DeviceOSVersionTooLow" with code 0x%08x: '
                         'This app requires iOS %s or later.' % (0xe8008015, wanted))
                print("Installing '%s'" % bundle)
                target = os.path.join(folder, "apps", bundle)
                shutil.rmtree(target, ignore_errors=True)
                for name in z.namelist():
                    if name.startswith(app_dir) and not name.endswith("/"):
                        write(os.path.join(target, name[len(app_dir):]), z.read(name))
                prefs = os.path.join(folder, "files", "AppDomain-" + bundle, "Library", "Preferences", bundle + ".plist")
                if not os.path.exists(prefs): write(prefs, plistlib.dumps({}))
                log(folder, device, "installd[77]", "<Notice>: Installed %s (%s)" % (bundle, info.get("CFBundleVersion", "")))
    except (zipfile.BadZipFile, IndexError, KeyError, ValueError, plistlib.InvalidFileException):
        fail('ERROR: Install failed. Got error "PackageInspectionFailed": not an IPA with Payload/*.app/Info.plist')
    for step in ("CreatingStagingDirectory (5%)", "ExtractingPackage (15%)", "InspectingPackage (20%)",
                 "InstallingApplication (60%)", "GeneratingApplicationMap (90%)", "Complete"):
        print("Install: " + step)


def backup(folder, target_dir):
    if not os.path.isdir(target_dir): fail('ERROR: Backup directory "%s" does not exist!' % target_dir)
    udid = os.path.basename(folder)
    out = os.path.join(target_dir, udid)
    os.makedirs(out, exist_ok=True)
    print('Backup directory is "%s"' % target_dir)
    print("Starting backup...")
    with device_state(folder) as device:
        info, installed = device["lockdown"], apps(folder)
        manifest_db = os.path.join(out, "Manifest.db")
        if os.path.exists(manifest_db): os.remove(manifest_db)
        db = sqlite3.connect(manifest_db)
        db.execute("CREATE TABLE Files (fileID TEXT PRIMARY KEY, domain TEXT, relativePath TEXT, flags INTEGER, file BLOB)")
        count = 0
        files_root = os.path.join(folder, "files")
        for domain in sorted(os.listdir(files_root)):
            for base, _, names in os.walk(os.path.join(files_root, domain)):
                for name in sorted(names):
                    source = os.path.join(base, name)
                    relative = os.path.relpath(source, os.path.join(files_root, domain))
                    file_id = hashlib.sha1((domain + "-" + relative).encode()).hexdigest()
                    with open(source, "rb") as f: data = f.read()
                    write(os.path.join(out, file_id[:2], file_id), data)
                    meta = plistlib.dumps({"Size": len(data), "LastModified": int(os.path.getmtime(source)), "Mode": 0o100644}, fmt=plistlib.FMT_BINARY)
                    db.execute("INSERT INTO Files VALUES (?,?,?,1,?)", (file_id, domain, relative, meta))
                    count += 1
        db.commit()
        db.close()
        date = datetime.datetime(*time.gmtime()[:6])
        applications = {a["CFBundleIdentifier"]: {"CFBundleIdentifier": a["CFBundleIdentifier"],
                        "CFBundleVersion": a.get("CFBundleVersion", "")} for a in installed}
        write(os.path.join(out, "Info.plist"), plistlib.dumps({
            "Device Name": info["DeviceName"], "Display Name": info["DeviceName"], "Product Type": info["ProductType"],
            "Product Version": info["ProductVersion"], "Build Version": info["BuildVersion"],
            "Serial Number": info["SerialNumber"], "Unique Identifier": udid, "Target Identifier": udid,
            "Target Type": "Device", "Last Backup Date": date, "Installed Applications": sorted(applications),
            "Applications": applications}))
        write(os.path.join(out, "Manifest.plist"), plistlib.dumps({
            "IsEncrypted": False, "Version": "10.0", "Date": date, "WasPasscodeSet": bool(device["passcode"]),
            "Lockdown": {k: info[k] for k in ("DeviceName", "ProductType", "ProductVersion", "BuildVersion", "SerialNumber", "UniqueDeviceID")},
            "Applications": applications}))
        write(os.path.join(out, "Status.plist"), plistlib.dumps({
            "IsFullBackup": True, "Version": "3.3", "BackupState": "new", "Date": date,
            "UUID": hashlib.sha1(udid.encode()).hexdigest().upper(), "SnapshotState": "finished"}))
        log(folder, device, "backupd[91]", "<Notice>: Backup finished, %d files" % count)
    print("Received %d files from device." % count)
    print("Backup Successful.")


def syslog(folder):
    path = os.path.join(folder, "syslog.log")
    print("[connected:%s]" % os.path.basename(folder), flush=True)
    with open(path, encoding="utf-8") as f: lines = f.readlines()
    sys.stdout.writelines(lines[-10:])
    offset, tick = os.path.getsize(path), 0
    try:
        while True:  # until stopped
            time.sleep(0.5)
            with open(path, encoding="utf-8") as f:
                f.seek(offset)
                sys.stdout.write(f.read())
                offset = f.tell()
            device = load(folder)
            host = device["lockdown"]["DeviceName"].replace(" ", "-")
            stamp = time.strftime("%b %d %H:%M:%S")
            if tick % 2 == 0:
                print("%s %s SpringBoard[58] <Notice>: Lock state: %s, backlight %s" % (stamp, host,
                      "locked" if device["locked"] else "unlocked", "on" if device["awake"] or not device["locked"] else "off"))
            else:
                print("%s %s powerd[45] <Notice>: Battery level %d%%, charging over USB" % (stamp, host, device["battery"]))
            sys.stdout.flush()
            tick += 1
    except (BrokenPipeError, KeyboardInterrupt):
        pass


if __name__ == "__main__":
    main()
