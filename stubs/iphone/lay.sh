# The libimobiledevice tools are one stand-in (stubs/iphone/iphone.py, answering by the name it is invoked under),
# linked where ToolLocator.FindIdevice looks; the iPhone's state is made at first use in $out/stub-state/iphone.
mkdir -p "$tools/libimobiledevice"
for name in idevice_id ideviceinfo idevicescreenshot ideviceinstaller idevicepair idevicebackup2 idevicesyslog; do
  ln -sf "$stubs/iphone/iphone.py" "$tools/libimobiledevice/$name.exe"
done
