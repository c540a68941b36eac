# Stand-in for the Android Emulator (stubs/emulator/emulator.py) with its .xphone-ready marker, the catalog's default
# system image (android14-play: a small system.img holding build.prop and the system app list) and a stand-in
# assets/xphone-home.apk of the separate XPhone Home app, laid where AndroidEngine and AndroidSetup look.
sdk="$tools/android-sdk"
mkdir -p "$sdk/emulator"
install -m 755 "$stubs/emulator/emulator.py" "$sdk/emulator/emulator.exe"
# The emulator re-executes itself under this link to Python, so its process is named like an emulator.
if [ ! -x "$sdk/emulator/xphone-emulator" ]; then
  python=$(python3 -c 'import os, sys; print(os.path.realpath(sys.executable))')
  ln "$python" "$sdk/emulator/xphone-emulator" 2>/dev/null || cp "$python" "$sdk/emulator/xphone-emulator"
fi
echo "37.2.13" > "$sdk/emulator/.xphone-ready"
system="$sdk/system-images/android-34/google_apis_playstore/x86_64"
image=$(mktemp -d)
mkdir -p "$system" "$image/system"
cat > "$image/system/build.prop" <<'PROPS'
# Stand-in system image: Android 14 with Google Play, x86_64
ro.build.version.release=14
ro.build.version.sdk=34
ro.build.flavor=sdk_gphone64_x86_64-userdebug
ro.product.model=sdk_gphone64_x86_64
ro.product.manufacturer=Google
ro.product.brand=google
ro.product.name=sdk_gphone64_x86_64
ro.product.device=emu64xa
ro.product.cpu.abi=x86_64
PROPS
printf '%s\n' android com.android.settings com.android.systemui com.android.launcher3 com.android.vending com.google.android.gms > "$image/system/packages.list"
tar -C "$image" -cf "$system/system.img" system
rm -rf "$image"
echo "android14-play" > "$system/.xphone-ready"
python3 - "$out/assets/xphone-home.apk" <<'APK'
import sys, zipfile
manifest = """<?xml version="1.0" encoding="utf-8"?>
<!-- Stand-in for the XPhone Home app (a separate app, not in this repository): just its manifest. -->
<manifest xmlns:android="http://schemas.android.com/apk/res/android" package="com.xphone.home" android:versionCode="1" android:versionName="1.0">
  <uses-sdk android:minSdkVersion="29" android:targetSdkVersion="34"/>
  <application android:label="XPhone Home">
    <activity android:name=".MainActivity" android:exported="true">
      <intent-filter><action android:name="android.intent.action.MAIN"/><category android:name="android.intent.category.HOME"/><category android:name="android.intent.category.DEFAULT"/></intent-filter>
    </activity>
  </application>
</manifest>
"""
with zipfile.ZipFile(sys.argv[1], "w", zipfile.ZIP_DEFLATED) as apk:
    apk.writestr("AndroidManifest.xml", manifest)
    apk.writestr("classes.dex", "stand-in\n")
APK
