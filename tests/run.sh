#!/bin/bash
# Builds AutoIngest and its tests, then runs them under Mono with xunit's console runner: in a
# fresh HOME (and Mono machine registry), on a virtual display, with the stand-ins of stubs/ on PATH.
here=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$here/tests/AutoIngest.Tests.csproj" -nologo -v q -clp:ErrorsOnly || exit 1
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
home=$(mktemp -d)
HOME="$home" MONO_REGISTRY_PATH="$home/.mono/machine-registry" PATH="$here/stubs:$PATH" \
    xvfb-run -a mono "$runner" "$here/tests/bin/Debug/net48/AutoIngest.Tests.dll" -noshadow -noappdomain 2>&1 | tee "$home/test.log"
status=${PIPESTATUS[0]}
# xunit's summary as the plain closing line: N passed, N failed.
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$home/test.log" |
    { read -r total errors failed skipped && echo "$((total - errors - failed - skipped)) passed, $((errors + failed)) failed"; }
rm -rf "$home"
exit "$status"
