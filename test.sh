#!/usr/bin/env bash
# Builds Security and runs its tests under Mono; the last line is "N passed, N failed".
set -eu
cd "$(dirname "$0")"
export PATH="$PATH:/usr/sbin:/sbin"
need=""
# command:package pairs; the tests make their images with these tools.
for cp in mono:mono-complete gcc:gcc xvfb-run:xvfb xauth:xauth ewfverify:ewf-tools mkfs.fat:dosfstools \
          mcopy:mtools mkfs.exfat:exfatprogs mkfs.ext4:e2fsprogs mkntfs:ntfs-3g mkfs.xfs:xfsprogs \
          mkapfs:apfsprogs mkfs.btrfs:btrfs-progs hformat:hfsutils; do
  command -v "${cp%%:*}" >/dev/null || need="$need ${cp#*:}"
done
ldconfig -p | grep -q liblzo2.so.2 || need="$need liblzo2-2"
if [ -n "$need" ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need >/dev/null
fi
dotnet build Security.sln -c Debug -v q -nologo
# Native stand-ins (README): each stubs/NAME.c becomes libNAME.so beside the assemblies.
for c in stubs/*.c; do
  gcc -shared -fPIC -O2 -o "bin/Debug/lib$(basename "$c" .c).so" "$c"
done
runner=$(ls ~/.nuget/packages/nunit.consolerunner/3.16.3/tools/nunit3-console.exe)
export MONO_IOMAP=all
# Tests named in the README need data that can't be had here; `./test.sh --where EXPR` narrows the run.
where="cat != NeedsAbsentData"
if [ "${1:-}" = "--where" ]; then where="$where && ($2)"; shift 2; fi
# The WinForms program's tests need a display: Xvfb gives one.
x=""
[ -n "${DISPLAY:-}" ] || x="xvfb-run -a"
set +e
# A hang (a modal window nothing answers) fails the run instead of stalling it.
timeout 1800 $x mono "$runner" bin/Debug/Tests.dll --inprocess --noresult --where "$where" "$@" > bin/test-output.txt 2>&1
rc=$?
set -e
grep -E "^\s*(Test Count|Overall result|[0-9]+\))|Failed :|Error :" bin/test-output.txt || true
line=$(grep -m1 "Test Count:" bin/test-output.txt || true)
passed=$(echo "$line" | sed -n 's/.*Passed: \([0-9]*\).*/\1/p')
failed=$(echo "$line" | sed -n 's/.*Failed: \([0-9]*\).*/\1/p')
# The summary decides: Mono's test agent has been seen to drop its connection after a passing run.
[ -n "$line" ] || { tail -20 bin/test-output.txt; echo "runner exit $rc"; }
echo "${passed:-0} passed, ${failed:-1} failed"
[ -n "$line" ] && [ "$failed" = 0 ]
