# Stand-in for ADB and the phones behind it (stubs/adb/adb.py), laid where ToolLocator.FindAdb looks.
# Its state (phones, files, packages) is kept in $out/stub-state/adb and seeded on first use.
mkdir -p "$tools/platform-tools"
install -m 755 "$stubs/adb/adb.py" "$tools/platform-tools/adb.exe"
