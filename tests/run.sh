#!/bin/bash
# Runs the built launcher under Mono as its user does, each case in a fresh XDG_DATA_HOME.
# Needs an X display for the dialogs (run it under xvfb-run).
cd "$(dirname "$0")/.."
exe=$PWD/src/bin/Release/net48/Launcher.exe
id=$(sha256sum src/obj/Release/net48/Studio.zip | cut -c1-24 | tr a-f A-F)
export MONO_IOMAP=all
pass=0; fail=0
# A dialog that nobody closes would block a start, so each start has a time limit.
launch() { timeout 20 mono "$exe" "$@"; }
check() { if [ "$1" = "$2" ]; then pass=$((pass+1)); else fail=$((fail+1)); echo "FAIL $3: got '$1', want '$2'"; fi; }
fresh() { export XDG_DATA_HOME=$(mktemp -d); ver=$XDG_DATA_HOME/DordetecStudioLocal/versions; }
# Starts the launcher, closes the dialog it shows, and prints the dialog's name and the exit code.
dialog() {
    launch & pid=$!
    for i in $(seq 100); do w=$(xdotool search --onlyvisible --name . | head -1); [ -n "$w" ] && break; sleep 0.2; done
    name=$(xdotool getwindowname "$w"); xdotool key --window "$w" Return; wait $pid; echo "$name $?"
}

# 1. Start: unpacks into versions/<ID>, runs main.py there, relays its exit code.
fresh
out=$(launch); check "$? $(tail -1 <<<"$out")" "0 $ver/$id/app" start

# 2. Reuse: the complete folder is run as it is; an incomplete one is unpacked afresh beside it.
echo 'raise SystemExit(7)' > "$ver/$id/app/main.py"
launch --self-test >/dev/null; check "$? $(ls "$ver")" "7 $id" reuse
rm "$ver/$id/llama-runtime/mtmd.dll"
out=$(launch --self-test); rc=$?
check "$rc $(tail -1 <<<"$out" | grep -Ec "^$ver/[0-9a-f]{32}/app$")" "0 1" unpack-afresh

# 3. Self-test: the flag is passed only as the sole argument; a failure returns 10 with no dialog.
fresh
check "$(launch --self-test | head -1)" --self-test self-test-flag
check "$(launch --self-test x | head -1)" "" self-test-not-sole
fresh
mkdir -p "${ver%/*}" && touch "$ver"
DISPLAY= launch --self-test; check $? 10 self-test-failure

# 4. Failure reporting: a warning with a nonzero exit code, an error dialog and 10 on a failure.
fresh
launch >/dev/null
echo 'raise SystemExit(7)' > "$ver/$id/app/main.py"
check "$(dialog)" "松鼠AI剧创 7" exit-dialog
fresh
mkdir -p "${ver%/*}" && touch "$ver"
check "$(dialog)" "松鼠AI剧创 · 启动失败 10" failure-dialog

echo "$pass passed, $fail failed"
[ $fail = 0 ]
