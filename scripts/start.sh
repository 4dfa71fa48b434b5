#!/usr/bin/env bash
# Starts the program: bash scripts/start.sh cliente|tecnico [options], e.g. --richiedi-assistenza --nome X.
# Builds first when a source is newer than the program; runs it with mono through the Windows stand-in.
set -euo pipefail
cd "$(dirname "$0")/.."

edition=${1:-}
case $edition in
  cliente) props=(); exe=Torvizo.Desktop/bin/Debug/net48/Torvizo.Desktop.exe ;;
  tecnico) props=(-p:Edition=Tecnico); exe=Torvizo.Desktop/bin/Tecnico/Debug/net48/Torvizo.Tecnico.exe ;;
  *) echo "usage: bash scripts/start.sh cliente|tecnico [options]" >&2; exit 2 ;;
esac
shift

lib=stubs/winapi/libwinapi.so
if [ ! -f $lib ] || [ stubs/winapi/winapi.c -nt $lib ]; then
  gcc -shared -fPIC -O2 -o $lib stubs/winapi/winapi.c
fi
if [ ! -f "$exe" ] || [ -n "$(find Torvizo.Shared Torvizo.Desktop stubs -newer "$exe" -type f \
    -not -path '*/bin/*' -not -path '*/obj/*' -not -path 'stubs/winapi/*' -print -quit)" ]; then
  # One build at a time: both editions share the library's and the server's build folders.
  mkdir -p Torvizo.Desktop/obj
  ( flock 9; dotnet build Torvizo.Desktop/Torvizo.Desktop.csproj "${props[@]}" -c Debug -nologo -v q -clp:ErrorsOnly ) 9>Torvizo.Desktop/obj/start.lock
fi
export PATH="$PWD/stubs/explorer:$PATH" # the stand-in for Windows Explorer
# MONO_CONFIG (not --config) so that the programs it starts get the stand-in too.
MONO_CONFIG="$PWD/stubs/winapi/mono.config" LD_LIBRARY_PATH="$PWD/stubs/winapi${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" exec mono "$exe" "$@"
