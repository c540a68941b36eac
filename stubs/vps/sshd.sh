#!/usr/bin/env bash
# Stand-in for the VPS: Debian's real OpenSSH server (openssh-server) run privately on 127.0.0.1 for the current user,
# with its own host key, a client key made for the run (the only authorized key), a free port and a plain `docker`
# stand-in on the server's PATH. It also writes the client config the ssh.exe/scp.exe names use (stubs/bin), which
# knows the server's host key, so the program's BatchMode connection needs no prompt.
# Usage: sshd.sh start DIR  (does nothing if DIR's server runs)   sshd.sh stop DIR
# DIR gets: port, client_ed25519 (the key for "Klucz SSH"), ssh_config, known_hosts and "katalog vps"/ (the VPS
# folder, with compose.yaml and create-phone.sh from stubs/vps/folder).
set -e
vps=$(cd "$(dirname "$0")" && pwd)
dir=$(mkdir -p "$2" && cd "$2" && pwd)
running() { [ -f "$dir/sshd.pid" ] && kill -0 "$(cat "$dir/sshd.pid")" 2>/dev/null; }
case "$1" in
stop) if running; then kill "$(cat "$dir/sshd.pid")"; fi; rm -f "$dir/sshd.pid"; exit 0 ;;
start) running && exit 0 ;;
*) echo "usage: $0 start|stop DIR" >&2; exit 2 ;;
esac
[ -f "$dir/host_ed25519" ] || ssh-keygen -q -t ed25519 -N '' -f "$dir/host_ed25519"
[ -f "$dir/client_ed25519" ] || ssh-keygen -q -t ed25519 -N '' -C xphone-run -f "$dir/client_ed25519"
cp "$dir/client_ed25519.pub" "$dir/authorized_keys"
mkdir -p "$dir/bin" "$dir/katalog vps"
ln -sf "$vps/docker" "$dir/bin/docker"
for f in compose.yaml create-phone.sh; do [ -f "$dir/katalog vps/$f" ] || cp "$vps/folder/$f" "$dir/katalog vps/$f"; done
port=$(python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1",0)); print(s.getsockname()[1])')
echo "$port" > "$dir/port"
cat > "$dir/sshd_config" <<CONF
Port $port
ListenAddress 127.0.0.1
HostKey $dir/host_ed25519
AuthorizedKeysFile $dir/authorized_keys
PidFile $dir/sshd.pid
StrictModes no
UsePAM no
PasswordAuthentication no
KbdInteractiveAuthentication no
PubkeyAuthentication yes
PermitRootLogin prohibit-password
SetEnv PATH=$dir/bin:/usr/local/bin:/usr/bin:/bin
Subsystem sftp internal-sftp
CONF
echo "[127.0.0.1]:$port $(cut -d' ' -f1,2 "$dir/host_ed25519.pub")" > "$dir/known_hosts"
cat > "$dir/ssh_config" <<CONF
Host *
  UserKnownHostsFile $dir/known_hosts
  GlobalKnownHostsFile /dev/null
  StrictHostKeyChecking yes
CONF
# sshd run as root needs its privilege separation folder (the openssh-server package makes it at boot).
[ "$(id -u)" != 0 ] || mkdir -p /run/sshd
/usr/sbin/sshd -f "$dir/sshd_config" -E "$dir/sshd.log"
for _ in $(seq 50); do running && python3 -c "import socket; socket.create_connection(('127.0.0.1',$port),1)" 2>/dev/null && exit 0; sleep 0.1; done
echo "sshd did not start; see $dir/sshd.log" >&2; exit 1
