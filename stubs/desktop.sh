#!/usr/bin/env bash
# Stand-in for a developer's desktop with Visual Studio .NET 2003's Smart Device Extensions and
# ActiveSync, not the programs themselves: lays out under the folder it is given the Mono registry that
# InTheHand.Setup reads (run Setup with MONO_REGISTRY_PATH=<folder>/registry and MONO_IOMAP=all),
# VS 2003's device SDK folders that Setup copies into, and ActiveSync's folder with a CEAppMgr.exe
# stand-in built from CEAppMgr.cs beside this script.
set -euo pipefail
desktop=$(mkdir -p "$1" && cd "$1" && pwd)
here=$(cd "$(dirname "$0")" && pwd)

# value KEY NAME DATA: a string value of a key under HKEY_LOCAL_MACHINE, in Mono's registry layout.
value()
{
	local key="$desktop/registry/LocalMachine/$(printf '%s' "$1" | tr 'A-Z\\' 'a-z/')"
	mkdir -p "$key"
	printf '<values>\n<value name="%s" type="string">%s</value>\n</values>\n' "$2" "$3" > "$key/values.xml"
}

value 'SOFTWARE\Microsoft\VisualStudio\7.1\InstalledProducts\Smart Device Extensions' VS7InstallDir "$desktop/VS2003/"
value 'SOFTWARE\Microsoft\Windows CE Services' InstalledDir "$desktop/ActiveSync"
for cpu in armv4 arm mips sh3 x86 wce420x86
do
	mkdir -p "$desktop/VS2003/CompactFrameworkSDK/v1.0.5000/Windows CE/wce300/$cpu"
done
mkdir -p "$desktop/ActiveSync"
mcs -nologo -out:"$desktop/ActiveSync/CEAppMgr.exe" "$here/CEAppMgr.cs"
