#!/bin/sh
# Starts the launcher on this machine's DISPLAY against the stand-ins: sets them up (setup.sh, as
# root), publishes a sample release (the signed stand-in game, two data files and a banner) to the
# live channel, serves it (patch_server.py) and starts the launcher with the given arguments.
set -e
cd "$(dirname "$0")/.."
stubs/setup.sh > /dev/null 2>&1
dotnet build tests/Tests.csproj -v q -nologo > /dev/null
sample=stubs/out/sample
rm -rf $sample && mkdir -p $sample/game/data
cp stubs/out/AssetOnline.exe $sample/game/
echo "sample data 1" > $sample/game/data/world.pak
echo "sample data 2" > $sample/game/data/sound.pak
convert -size 640x224 gradient:'#7a3a9a-#141520' -fill white -pointsize 36 -annotate +28+150 'AssetOnline  Season 1' $sample/banner.png
mono stubs/Publisher/bin/Debug/net48/Publisher.exe stubs/out/www/yacha live 1.0.0 "$(date +%s)" $sample/game AssetOnline.exe --banner $sample/banner.png
curl -s -o /dev/null https://patch.example/ || { python3 stubs/patch_server.py > stubs/out/server.log 2>&1 & sleep 1; }
exec mono AssetOnlineLauncher/bin/Debug/net48/AssetOnlineLauncher.exe "$@"
