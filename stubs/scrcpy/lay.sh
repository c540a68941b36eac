# Stand-in for scrcpy (stubs/scrcpy/scrcpy.py), laid where "Pobierz scrcpy" in Ustawienia unpacks it.
mkdir -p "$tools/scrcpy-tmp/scrcpy-win64-v5.0.1"
install -m 755 "$stubs/scrcpy/scrcpy.py" "$tools/scrcpy-tmp/scrcpy-win64-v5.0.1/scrcpy.exe"
