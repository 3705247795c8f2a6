#!/bin/bash
# Um teste por trabalho do ícone, contra stubs/launcher.py. Rode sob um X: xvfb-run -a bash tests/tray.sh
cd "$(dirname "$0")/.."
EXE=src/AuraRadioTray/bin/Debug/net48/AuraRadioTray.exe
ROOT=$(mktemp -d); pass=0; fail=0
trayer --edge top --align right --widthtype request --height 32 & TRAYER=$!
trap 'kill $TRAYER $TP $LP 2>/dev/null; rm -rf $ROOT' EXIT
read W H < <(xdotool getdisplaygeometry); X=$((W - 14)); Y=14

until_ok() { for i in $(seq ${N:-50}); do eval "$1" && return 0; sleep 0.2; done; echo "  sem: $1"; return 1; }
logged() { [ "$(grep -c "^$1\$" $D/launcher.log)" -ge "${2:-1}" ]; }
start() {  # start [live] [ICO-PATH] [balloon]
    D=$(mktemp -d -p $ROOT)
    PORT=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
    python3 stubs/launcher.py $PORT $1 > $D/launcher.log & LP=$!
    mono $EXE http://127.0.0.1:$PORT "$2" $D/tray.marker $3 > $D/tray.out 2>&1 & TP=$!
    until_ok 'grep -qsx ok $D/tray.marker' && until_ok 'logged "GET /api/tray/health"'
}
menu() { xdotool mousemove $X $Y click 3; sleep 0.5; xdotool key "$@"; }
ended() { ! kill -0 $TP 2>/dev/null; }

test_start() {
    start "" "" balloon && until_ok '[ "$(xdotool search --name "^Continua" getwindowname 2>/dev/null)" = "Continua ao lado do relógio. Clique no ícone para abrir." ]'
}
test_live() {
    start live && until_ok 'xdotool mousemove $X $((Y + 1)) mousemove $X $Y; sleep 1; xdotool search --name "^Aura Radio - AO VIVO$" >/dev/null'
}
test_open() {
    start && xdotool mousemove $X $Y click 1 && until_ok 'logged "POST /api/window/open"' &&
        menu Down Return && until_ok 'logged "POST /api/window/open" 2'
}
test_quit() {
    start && menu Down Down Return && until_ok 'logged "POST /api/quit"' && until_ok ended &&
        grep -qs encerrado $D/tray-error.txt
}
test_launcher_gone() {
    start && kill $LP && N=175 until_ok ended && [ "$(grep -c WebException $D/tray-error.txt)" -ge 8 ]
}
test_bad_icon() {
    start "" stubs/launcher.py && grep -qs ArgumentException $D/tray-error.txt
}

for t in test_start test_live test_open test_quit test_launcher_gone test_bad_icon; do
    if $t; then pass=$((pass + 1)); echo "ok   $t"; else fail=$((fail + 1)); echo "FAIL $t"; fi
    kill $TP $LP 2>/dev/null; wait $TP $LP 2>/dev/null
done
echo "$pass passed, $fail failed"
[ $fail -eq 0 ]
