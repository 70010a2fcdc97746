#!/bin/sh
# Runs the example twice in a scratch folder: an update of an installed Studio (a related bundle of
# the older version, a present package, the payload zip), then a silent uninstall.
set -e
repo=$(cd "$(dirname "$0")/.." && pwd)
demo=${TMPDIR:-/tmp}/studio-demo
rm -rf "$demo"
mkdir -p "$demo/Studio" "$demo/payload"
cp "$repo/stubs/studio/Studio.exe" "$demo/Studio/" && echo 1.0 > "$demo/Studio/version.txt"
cp "$repo/stubs/studio/Studio.exe" "$demo/payload/" && echo 2.0 > "$demo/payload/version.txt"
(cd "$demo/payload" && python3 -m zipfile -c "$demo/studio-files.zip" Studio.exe version.txt)
cd "$repo/example/StudioBAExtension.Example/bin/Debug/net48"
sh "$repo/stubs/long-path-prefix.sh"
export XDG_DATA_HOME="$demo/data"
set -- InstallDirectory="$demo/Studio" StagedPackageId=StudioMsi EXENAME=Studio
echo "=== Update of an installed Studio"
mono StudioBAExtension.Example.exe install passive "$@" RELAUNCH_CLI=--open%20demo \
  --related '{9A8B7C6D-5E4F-4A3B-8C2D-1E0F9A8B7C6D}:upgrade:1.0.0' --present Prerequisites --payload "$demo/studio-files.zip" || true
echo
echo "=== Silent uninstall"
mono StudioBAExtension.Example.exe uninstall quiet "$@" --present StudioMsi --present Prerequisites || true
