# Starts the WebDriverAgent stand-in (stubs/iphone/wda.py) for the stand-in iPhone on 127.0.0.1, once.
# Sourced by stubs/run.sh ($root, $out set). Port XPHONE_WDA_PORT (8100): type http://127.0.0.1:8100 in the WDA field.
wda_port=${XPHONE_WDA_PORT:-8100}
mkdir -p "$out/stub-state"
if ! { [ -f "$out/stub-state/wda-$wda_port.pid" ] && kill -0 "$(cat "$out/stub-state/wda-$wda_port.pid")" 2>/dev/null; }; then
  setsid python3 "$root/stubs/iphone/wda.py" --port "$wda_port" --state "$out/stub-state/iphone" \
    > "$out/stub-state/wda-$wda_port.log" 2>&1 < /dev/null &
  echo $! > "$out/stub-state/wda-$wda_port.pid"
fi
