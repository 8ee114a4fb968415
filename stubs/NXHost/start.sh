#!/usr/bin/env bash
# Starts the CAD session stand-in with the add-in on a copy of a part (default: the sample part) in a
# new folder, under Xvfb when no display is set. Usage: bash stubs/NXHost/start.sh [PART]
set -euo pipefail
top=$(cd "$(dirname "$0")/../.." && pwd)
part=$(realpath "${1:-$top/stubs/parts/sample.part.json}")
dotnet build "$top/src" -nologo -v q >&2
dotnet build "$top/stubs/NXHost" -nologo -v q >&2
bash "$top/stubs/solver/install.sh" >&2
work=$(mktemp -d)
cp "$part" "$work/"
cd "$work"
echo "Working on $work/$(basename "$part")" >&2
run=()
[ -n "${DISPLAY:-}" ] || run=(xvfb-run -a -s "-screen 0 1280x1024x24")
MONO_IOMAP=all "${run[@]}" mono "$top/stubs/NXHost/bin/Debug/net48/NXHost.exe" "$(basename "$part")" "$top/src/bin/Debug/net48/LannoLix.dll"
