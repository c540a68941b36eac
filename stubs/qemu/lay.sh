# QEMU is real here (Debian's qemu-system-x86 and qemu-utils): its programs are linked where ToolLocator looks.
mkdir -p "$tools/qemu"
ln -sf "$(command -v qemu-system-x86_64)" "$tools/qemu/qemu-system-x86_64.exe"
ln -sf "$(command -v qemu-img)" "$tools/qemu/qemu-img.exe"
