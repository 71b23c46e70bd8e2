#!/usr/bin/env bash
# Builds the stand-in for OBS Studio 30 (obs.dll, avutil-58.dll) and the Windows DLLs
# (user32, kernel32, ole32) that BrinoZo calls, from stubs/*.c, into stubs/build/, and the
# built files of the stand-in OBS installation folder stubs/obs-studio/bin/64bit/.
# Built (never committed): stubs/build/ (with mono-config: see below), stubs/obs-studio/bin/64bit/obs.dll,
# stubs/obs-studio/bin/64bit/obs64.exe.
set -euo pipefail
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
build="$here/build"
bin="$here/obs-studio/bin/64bit"
mkdir -p "$build" "$bin"

gcc -std=c11 -shared -fPIC -O2 -Wall -pthread -o "$build/libstandin.so" "$here"/*.c -ldl -lm

# Mono looks up [DllImport("obs.dll")] as libobs.so (and "avutil-58.dll" as libavutil-58.so,
# ...) on LD_LIBRARY_PATH. One file serves every name, so all share one state.
for name in libobs.so libuser32.so libkernel32.so libole32.so libavutil-58.so; do
	ln -sfn libstandin.so "$build/$name"
done

# Debian's Mono config (/etc/mono/config) maps "kernel32.dll" to Mono itself ("__Internal"),
# where kernel32 calls are found only once some other DllImport has loaded the stand-in.
# build/mono-config is that config plus a map of kernel32.dll to the stand-in, keeping Mono's
# own kernel32 entries (CopyMemory, ...); run Mono with MONO_CONFIG=stubs/build/mono-config.
system_config=/etc/mono/config
map='	<dllmap dll="i:kernel32.dll" target="libkernel32.so" os="!windows"/>'
if [ -f "$system_config" ]; then
	awk -v map="$map" '
		{ print }
		/<dllmap dll="i:kernel32.dll">/ { inside = 1 }
		inside && /<\/dllmap>/ { print map; inside = 0; done = 1 }
	' "$system_config" > "$build/mono-config"
	grep -q 'target="libkernel32.so"' "$build/mono-config" ||
		sed -i "s|</configuration>|$map\n</configuration>|" "$build/mono-config"
else
	printf '<configuration>\n%s\n</configuration>\n' "$map" > "$build/mono-config"
fi

# The stand-in OBS installation folder: obs.dll and obs64.exe (file version 30.1.2).
cp "$build/libstandin.so" "$bin/obs.dll"
mcs -nologo -target:exe -out:"$bin/obs64.exe" "$here/obs64.cs"
echo "stand-in built: $build/libstandin.so, $bin/obs.dll, $bin/obs64.exe"
