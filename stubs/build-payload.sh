#!/usr/bin/env bash
# Builds the stand-in for the packaged program (stubs/NovusProTool), writes its manifest from the
# built files' SHA-256s and a placeholder signature, zips them under NovusProTool/ (file entries
# only) into stubs/npt-payload.zip and prints that payload's SHA-256 for Bundle.PayloadHash.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
work="$(mktemp -d)"
trap 'rm -rf "$work"' EXIT
dotnet build "$here/NovusProTool/NovusProTool.csproj" -c Release -o "$work/out" >&2
pkg="$work/stage/NovusProTool"
mkdir -p "$pkg"
cp "$work/out/NovusProTool.exe" "$work/out/NovusProTool.exe.config" "$pkg/"
{
  echo "NPT-PACKAGE-1|0.5.10"
  for f in NovusProTool.exe NovusProTool.exe.config; do
    echo "$f|$(sha256sum "$pkg/$f" | cut -d' ' -f1)"
  done
} > "$pkg/npt-package.manifest"
echo "Placeholder signature of the stand-in payload; the launcher only requires this entry." > "$pkg/npt-package.sig"
rm -f "$here/npt-payload.zip"
(cd "$work/stage" && zip -q -D -X "$here/npt-payload.zip" NovusProTool/*)
sha256sum "$here/npt-payload.zip" | cut -d' ' -f1
