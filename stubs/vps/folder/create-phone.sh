#!/usr/bin/env bash
# Stand-in for the VPS folder's create-phone.sh (the user's own VPS set-up, see vps/README.md): adds phone NAME with
# its screen on PORT to compose.yaml and starts the project.
set -e
name=$1 port=$2
[ -n "$name" ] && [ -n "$port" ] || { echo "Użycie: bash create-phone.sh NAZWA PORT" >&2; exit 2; }
if grep -q "^  $name:" compose.yaml; then echo "Telefon $name już istnieje." >&2; exit 1; fi
if grep -q ":$port:" compose.yaml; then echo "Port $port jest zajęty." >&2; exit 1; fi
printf '  %s:\n    image: android-vps\n    ports:\n      - "127.0.0.1:%s:6080"\n' "$name" "$port" >> compose.yaml
docker compose up -d
echo "Ekran telefonu $name: ws://127.0.0.1:$port/websockify (przez tunel SSH)"
