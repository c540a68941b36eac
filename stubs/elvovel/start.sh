# Starts the stand-in for the Elvovel shop server (what Start-Elvovel.ps1 starts) on 127.0.0.1, unless the port is taken.
# Sourced by stubs/run.sh ($root, $out set). Port XPHONE_SHOP_PORT (8787), admin password XPHONE_SHOP_PASSWORD
# (default elvovel-sklep-test), state in $out/elvovel-shop.
shop_port=${XPHONE_SHOP_PORT:-8787}
if ! (exec 3<>"/dev/tcp/127.0.0.1/$shop_port") 2>/dev/null; then
  mkdir -p "$out/elvovel-shop"
  ( XPHONE_SHOP_PASSWORD=${XPHONE_SHOP_PASSWORD:-elvovel-sklep-test} setsid python3 "$root/stubs/elvovel/server.py" \
      --port "$shop_port" --data "$out/elvovel-shop" > "$out/elvovel-shop/server.log" 2>&1 < /dev/null & )
fi
