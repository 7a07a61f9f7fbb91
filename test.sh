#!/usr/bin/env bash
# Installs what is missing on a Debian machine, builds Security.sln, starts the stand-ins the tests
# need (see README, "Stand-ins") and runs every test project in the solution.
set -uo pipefail
cd "$(dirname "$0")"
root=$(pwd)

packages=(mono-complete mono-4.0-service xvfb libsqlite3-0 openssl ca-certificates-mono gcc make curl iproute2
          python3-cryptography python3-aiosmtpd python3-lxml python3-xmlsec)
missing=()
for p in "${packages[@]}"; do dpkg -s "$p" >/dev/null 2>&1 || missing+=("$p"); done
command -v npm >/dev/null || missing+=(nodejs npm)
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null || exit 1
fi

export MONO_IOMAP=all
dotnet build Security.sln -nologo -v:q || exit 1

# Stand-ins the tests talk to (README, "Stand-ins").
make -s -C stubs/ncrypt || exit 1
stubs/ad/testdomain.sh start "${TESTDOMAIN_DIR:-/tmp/testdomain}" || exit 1
stubs/graph/start.sh || exit 1
trap 'stubs/graph/stop.sh >/dev/null 2>&1' EXIT

export LD_LIBRARY_PATH="$root/stubs/ncrypt${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
log=$(mktemp)
rc=0
# One test project at a time. Mono's runtime now and then aborts a test host outright ("Test Run
# Aborted", no test failed); such a project runs once more. A failed test is never run again.
for project in $(dotnet sln Security.sln list | grep '^tests/'); do
  run=$(mktemp)
  dotnet test "$project" --no-build -nologo 2>&1 | tee "$run"
  prc=${PIPESTATUS[0]}
  if [ $prc -ne 0 ] && grep -q "Test Run Aborted" "$run" && ! grep -q "\[FAIL\]" "$run"; then
    echo "test host aborted; running $project once more"
    dotnet test "$project" --no-build -nologo 2>&1 | tee "$run"
    prc=${PIPESTATUS[0]}
  fi
  cat "$run" >> "$log"
  [ $prc -eq 0 ] || rc=$prc
done
awk '/Failed: +[0-9]+, Passed: +[0-9]+/ { gsub(/,/, ""); for (i = 1; i < NF; i++) { if ($i == "Failed:") f += $(i+1); if ($i == "Passed:") p += $(i+1) } }
     END { printf "tests: %d passed, %d failed\n", p, f }' "$log"
exit $rc
