#!/usr/bin/env bash
# Builds NarcCountSetup, then runs each job through the real exe under Mono.
# The install job's dialog needs an X display: without one, this script runs itself under Xvfb.
set -u
cd "$(dirname "$0")/.."
if [ -z "${DISPLAY:-}" ]; then
  exec xvfb-run -a bash "$0" "$@"
fi
dotnet build -c Release -nologo -v quiet || exit 1
exe=bin/Release/net48/NarcCountSetup.exe
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
passed=0 failed=0
result() { # name, 0 if it passed
  if [ "$2" -eq 0 ]; then passed=$((passed + 1)); echo "ok: $1"; else failed=$((failed + 1)); echo "FAILED: $1"; fi
}

# Install: with no arguments it ends in a dialog titled "NarcCount set-up"; once that is closed, exit 1.
mono "$exe" & pid=$!
window=$(timeout 60 xdotool search --sync --name '^NarcCount set-up$' | head -n 1)
[ -n "$window" ] && xdotool key --window "$window" Return
( sleep 30; kill "$pid" 2>/dev/null ) & guard=$!
wait "$pid"; code=$?
kill "$guard" 2>/dev/null
[ -n "$window" ] && [ "$code" -eq 1 ]; result "install job shows its dialog and exits 1 (window '$window', exit $code)" $?

# Check: an unsigned script is refused by the signature check, exit 3.
echo 'Write-Host "NarcCount"' > "$work/Setup-NarcCount.ps1"
out=$(mono "$exe" --check-file "$work/Setup-NarcCount.ps1"); code=$?
[ "$code" -eq 3 ] && [[ $out == "REFUSE: Windows reports the signature as not valid"* ]]
result "check job refuses an unsigned script (exit $code: $out)" $?

echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
