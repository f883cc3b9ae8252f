#!/usr/bin/env bash
# Whole runs of the built uninstaller, as a user starts it: run as root under xvfb-run.
set -u
root=$(cd "$(dirname "$0")/.." && pwd)
exe="$root/src/bin/Debug/net48/Program.exe"
title="Triode Waves Demo — Desinstallation"
bundle="VST3/Triode Waves Demo.vst3"
menu="Programs/Brarovia Labs/Triode Waves Demo"
data="/usr/share/Brarovia Labs/Triode Waves Demo"
passed=0 failed=0

check() {  # check NAME COMMAND...: one assertion
    if "${@:2}"; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $1"; fi
}
fresh() {  # a new working folder, and no data folder left from before
    rm -rf "/usr/share/Brarovia Labs"
    cd "$(mktemp -d)"
}
summary() {  # start without -Silent; the box's text goes to $text, the exit code to $rc
    timeout 60 mono "$exe" & local pid=$! win=""
    # Mono mangles the em dash in WM_NAME, which search matches: find the end, then compare the
    # whole title as getwindowname reads it.
    for _ in $(seq 60); do
        win=$(xdotool search --name 'Desinstallation$' 2>/dev/null | head -n 1)
        [ -n "$win" ] && break
        sleep 0.5
    done
    check "box titled '$title'" test "$(xdotool getwindowname "$win" 2>/dev/null)" = "$title"
    sleep 0.5
    xdotool key --window "$win" ctrl+c 2>/dev/null
    sleep 0.5
    text=$(xclip -o -selection clipboard 2>/dev/null)
    xdotool key --window "$win" Return 2>/dev/null
    wait "$pid"; rc=$?
}
has() { grep -qF -- "$1" <<<"$text"; }
gone() { local p; for p; do [ ! -e "$p" ] || return 1; done; }

# a. Summary box
fresh
mkdir -p "$bundle" "$menu" && touch "$bundle/plugin.dll"
summary
check "summary: bundle removed" has "Supprime (dossier) : $bundle"
check "summary: data folder absent" has "(absent) : $data"
check "summary: no Inno uninstaller" has "Aucun unins*.exe Inno trouve"
check "summary: ends" has "Termine."
check "summary: exit 0" test "$rc" = 0
check "summary: folders gone" gone "$bundle" "$menu"

# b. Silent: any case of the flag, no box
fresh
mkdir -p VST3 "$data" && touch "$bundle" "$data/manual.pdf"
timeout 60 mono "$exe" -SILENT; rc=$?
check "silent: exit 0 without a box" test "$rc" = 0
check "silent: all removed" gone "$bundle" "$data"

# c. Unelevated: relaunches a copy and exits; every copy ends with the namespace
fresh
chmod 755 . && cp "$exe" .
out=$(timeout 60 unshare -fp --mount-proc sh -c '
    setpriv --reuid=nobody --regid=nogroup --clear-groups mono "$0" -Silent; echo "rc=$?"
    sleep 1; ps -eo args' "$PWD/Program.exe")
check "unelevated: exit 0" grep -qx "rc=0" <<<"$out"
check "unelevated: copy started" grep -q "mono.*/Program.exe -Silent$" <<<"$out"

# Inno run: the stand-in removes what its log lists (a large folder first, so that it takes a
# while), and the program waits for it
fresh
mkdir -p "$data/uninstall" && cp "$root/stubs/unins000.exe" "$data/uninstall/"
mkdir many && (cd many && seq 20000 | xargs touch) && touch listed
printf '%s\n' "$PWD/many" "$PWD/listed" > "$data/uninstall/unins000.dat"
timeout 60 mono "$exe" -Silent; rc=$?
check "inno: exit 0" test "$rc" = 0
check "inno: listed file and data folder gone" gone many listed "$data"

# Inno failure: an uninstaller that can't be started is reported, and cleanup goes on
fresh
mkdir -p "$bundle" "$data/uninstall" && echo "not a program" > "$data/uninstall/unins000.exe"
summary
check "inno failure: reported" has "Inno : echec ("
check "inno failure: exit 0" test "$rc" = 0
check "inno failure: still removed" gone "$bundle" "$data"

# Inno failure code: an uninstaller that exits with one is reported, not OK
fresh
mkdir -p "$data/uninstall" && printf '#!/bin/sh\nexit 3\n' > "$data/uninstall/unins000.exe"
chmod +x "$data/uninstall/unins000.exe"
summary
check "inno failure code: reported" has "Inno : echec (code 3)"

rm -rf "/usr/share/Brarovia Labs"
echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
