#!/usr/bin/env bash
# Builds FLUO Setup on Linux and runs its tests (./run.sh test) or starts it (./run.sh start) under Mono.
# It installs what a new machine lacks, builds the gdi32 stand-in (stubs/gdi32.c) and lays PowerShell 7
# where Installer looks for Windows PowerShell.
set -euo pipefail
cd "$(dirname "$0")"
packages="mono-devel libmono-system-windows-forms4.0-cil libmono-system-web-extensions4.0-cil libgdiplus xvfb xauth gcc libfontconfig-dev"
dpkg -s $packages >/dev/null 2>&1 || { apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $packages; }
[ -x .tools/powershell/pwsh ] || dotnet tool install --tool-path .tools/powershell PowerShell --version 7.6.10
gcc -shared -fPIC -Wl,-soname,libgdi32.so -o .tools/libgdi32.so stubs/gdi32.c -ldl -l:libfontconfig.so.1
case "${1:-}" in
 test) project=tests/DriftSetup.Tests.csproj ;;
 start) project=src/DriftSetup.csproj ;;
 *) echo "usage: ./run.sh test|start" >&2; exit 2 ;;
esac
dotnet build -nologo -v q "$project"
output=$(dirname "$project")/bin/Debug/net48
# Under Mono the System folder is "", so Installer's path is relative to the current directory: Mono checks
# that WindowsPowerShell/v1.0/powershell.exe exists, then runs the file whose name holds the backslashes.
mkdir -p "$output/WindowsPowerShell/v1.0"
ln -sfn "$PWD/.tools/powershell/pwsh" "$output/WindowsPowerShell/v1.0/powershell.exe"
ln -sfn "$PWD/.tools/powershell/pwsh" "$output/WindowsPowerShell\\v1.0\\powershell.exe"
# The preload serves gdi32.dll's calls and makes libgdiplus's private fonts visible to its text layout.
export LD_PRELOAD=$PWD/.tools/libgdi32.so
display=(); [ -n "${DISPLAY:-}" ] || display=(xvfb-run -a -s "-screen 0 1024x768x24")
if [ "$1" = test ]; then exec "${display[@]}" dotnet test --no-build -nologo "$project"; fi
cd "$output" && exec "${display[@]}" mono DriftSetup.exe
