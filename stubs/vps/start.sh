# The VPS for "Zarządzaj VPS" and "Wyślij na VPS": a private sshd on 127.0.0.1 (stubs/vps/sshd.sh), and ssh.exe /
# scp.exe (stubs/bin) on the program's PATH with the client config that knows that server.
bash "$root/stubs/vps/sshd.sh" start "$out/vps-server"
export PATH="$root/stubs/bin:$PATH" XPHONE_SSH_CONFIG="$out/vps-server/ssh_config"
echo "VPS (stand-in): Host 127.0.0.1, Port $(cat "$out/vps-server/port"), Użytkownik $(id -un), Klucz SSH $out/vps-server/client_ed25519, Katalog zdalny $out/vps-server/katalog vps"
