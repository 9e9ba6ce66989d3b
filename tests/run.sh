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

# Check: a script whose signing certificate is revoked is refused by the signature check; before the revocation it
# gets past that check (to Mono's "No signer certificate"). The test's own CA stands in for this machine's trusted
# roots, in a mount namespace of its own, and its CRL is served on loopback.
mkdir "$work/crl" && touch "$work/index.txt" && echo 01 > "$work/serial" && echo 01 > "$work/crlnumber"
python3 -u -m http.server 0 --bind 127.0.0.1 --directory "$work/crl" > "$work/http.log" 2>&1 & server=$!
trap 'kill $server; rm -rf "$work"' EXIT
for _ in $(seq 50); do port=$(grep -o 'port [0-9]*' "$work/http.log" | cut -d' ' -f2); [ -n "$port" ] && break; sleep 0.1; done
cat > "$work/ca.cnf" <<EOF
[ca]
default_ca = test
[test]
database = $work/index.txt
serial = $work/serial
crlnumber = $work/crlnumber
new_certs_dir = $work
certificate = $work/ca.pem
private_key = $work/ca.key
default_md = sha256
default_days = 1
default_crl_days = 1
policy = names
[names]
commonName = supplied
[signer]
extendedKeyUsage = codeSigning
crlDistributionPoints = URI:http://127.0.0.1:$port/ca.crl
EOF
ca() { openssl ca -batch -config "$work/ca.cnf" "$@" 2>/dev/null; }
crl() { ca -gencrl | openssl crl -outform DER -out "$work/crl/ca.crl"; }
check_trusting_ca() {
  unshare -m --propagation private sh -c 'mount --bind "$1" /etc/ssl/certs/ca-certificates.crt && exec mono "$2" --check-file "$3"' \
    - "$work/ca.pem" "$exe" "$work/Setup-NarcCount.ps1"
}
openssl req -x509 -newkey rsa:2048 -nodes -keyout "$work/ca.key" -out "$work/ca.pem" -days 1 -subj '/CN=Test CA' 2>/dev/null
openssl req -newkey rsa:2048 -nodes -keyout "$work/signer.key" -out "$work/signer.csr" -subj '/CN=Example Publisher Inc.' 2>/dev/null
ca -extensions signer -in "$work/signer.csr" -out "$work/signer.pem" -notext
osslsigncode sign -certs "$work/signer.pem" -key "$work/signer.key" -in "$work/Setup-NarcCount.ps1" -out "$work/signed.ps1" > /dev/null
mv "$work/signed.ps1" "$work/Setup-NarcCount.ps1"
crl; before=$(check_trusting_ca)
ca -revoke "$work/signer.pem" && crl; out=$(check_trusting_ca); code=$?
[[ $before == "REFUSE: No signer certificate could be read"* ]] && [ "$code" -eq 3 ] \
  && [[ $out == "REFUSE: Windows reports the signature as not valid"* ]]
result "check job refuses a script once its signer's certificate is revoked (before: $before; after, exit $code: $out)" $?

echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
