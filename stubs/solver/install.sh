#!/usr/bin/env bash
# Stand-in for the solver's installer: builds the optimizer and mesher stand-ins and puts them and the
# templates where the add-in's paths point (ApplicationData is ~/.config under Mono).
set -euo pipefail
cd "$(dirname "$0")"
VERSION=1.0
DEST="$HOME/.config/Frustum/solver/$VERSION"
for p in optimizer mesher; do
  dotnet build -nologo -v q "$p/$p.csproj"
  mkdir -p "$DEST/$p"
  cp "$p/bin/Debug/net48/$p.exe" "$DEST/$p/"
done
mkdir -p "$DEST/logger" "$DEST/recipe"
cp templ.lgc.json "$DEST/logger/"
cp templ.rec.json "$DEST/recipe/"
