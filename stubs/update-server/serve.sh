#!/usr/bin/env bash
# Stand-in for the update server: an update list (update.xml) naming two versions, each a zip, made in the
# folder $1 and served over HTTP on 127.0.0.1:$2 by python3's static server (its pid in $1/server.pid).
# Version 1.0.0.2 also carries LAUNCHER_PLACEHOLDER.exe, the program the updater starts when it is done.
set -e
here=$(cd "$(dirname "$0")" && pwd)
dir=$1
port=${2:-8766}
url=http://127.0.0.1:$port/
[ -f "$dir/server.pid" ] && kill "$(cat "$dir/server.pid")" 2> /dev/null || true
rm -rf "$dir"
mkdir -p "$dir/build"
cd "$dir/build"
echo "1.0.0.1" > readme-1.0.0.1.txt
echo "1.0.0.2" > readme-1.0.0.2.txt
mcs -out:LAUNCHER_PLACEHOLDER.exe "$here/Launcher.cs" > /dev/null
python3 -m zipfile -c ../update-1.0.0.1.zip readme-1.0.0.1.txt
python3 -m zipfile -c ../update-1.0.0.2.zip readme-1.0.0.2.txt LAUNCHER_PLACEHOLDER.exe
cd ..
rm -rf build
cat > update.xml <<XML
<?xml version="1.0" encoding="utf-8"?>
<UpdateApp>
  <item>
    <VersionApp><number>1.0.0.1</number><linkUrl>${url}update-1.0.0.1.zip</linkUrl><fileName><string>readme-1.0.0.1.txt</string></fileName></VersionApp>
    <VersionApp><number>1.0.0.2</number><linkUrl>${url}update-1.0.0.2.zip</linkUrl><fileName><string>readme-1.0.0.2.txt</string><string>LAUNCHER_PLACEHOLDER.exe</string></fileName></VersionApp>
  </item>
</UpdateApp>
XML
python3 -m http.server "$port" --bind 127.0.0.1 --directory "$dir" > /dev/null 2>&1 &
echo $! > server.pid
for i in $(seq 50); do python3 -c "import urllib.request; urllib.request.urlopen('${url}update.xml')" 2> /dev/null && exit 0; sleep 0.2; done
echo "update server did not start" >&2; exit 1
