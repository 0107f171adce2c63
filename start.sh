#!/bin/sh
# Builds and starts AutoIngest on this machine under Mono: on a virtual display (Xvfb) when there
# is none, with a tray host (trayer) for its icon and menu, and with the stand-ins of stubs/ on
# PATH. Drive letters are folders in the drives folder ($AUTOINGEST_DRIVES, default ~/drives):
# a folder named E:\ there is a card in drive E:.
here=$(cd "$(dirname "$0")" && pwd)
dotnet build "$here/src/AutoIngest.csproj" -nologo -v q -clp:ErrorsOnly || exit 1
started=""
if [ -z "$DISPLAY" ]; then
    export DISPLAY=:99
    Xvfb :99 -screen 0 1280x800x24 >/dev/null 2>&1 & started="$!"
    sleep 1
fi
if ! pgrep -x trayer >/dev/null; then
    trayer --edge bottom --align right --widthtype request --height 32 --tint 0x2a2a2a --transparent true --alpha 0 &
    started="$started $!"
fi
export PATH="$here/stubs:$PATH"
# Mono's machine registry (access-time tracking) kept per user, like the rest of a trial.
export MONO_REGISTRY_PATH="${MONO_REGISTRY_PATH:-$HOME/.mono/machine-registry}"
drives="${AUTOINGEST_DRIVES:-$HOME/drives}"
mkdir -p "$drives" && cd "$drives" || exit 1
mono "$here/src/bin/Debug/net48/AutoIngest.exe"
status=$?
[ -n "$started" ] && kill $started 2>/dev/null
exit $status
