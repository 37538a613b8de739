#!/usr/bin/env bash
# Runs the agent or its tests here with the stand-ins of stubs/ (see README):
#   bash stubs/run.sh start [--autostart]   builds and starts the agent, with the warehouse server
#                                           stand-in on 127.0.0.1:8000 unless one already answers there;
#                                           it keeps running after the agent quits (stop it with
#                                           pkill -f wms_server.py)
#   bash stubs/run.sh test                  builds and runs the tests, in a fresh folder of their own
# The agent's data, the spool folders and the Edge stand-in lie under .run/ (under a temporary
# folder for the tests).
set -euo pipefail
stubs=$(cd "$(dirname "$0")" && pwd); root=$(dirname "$stubs")
mode=${1:-start}; shift || true
if [ "$mode" = test ]; then run=$(mktemp -d); trap 'rm -rf "$run"' EXIT; else run=$root/.run; fi
export XDG_DATA_HOME=$run/data PRINT_SPOOL=$run/spool MONO_IOMAP=all LD_LIBRARY_PATH=$run/lib PATH=$stubs:$PATH
mkdir -p "$XDG_DATA_HOME/Microsoft/Edge/Application" "$run/lib" "$PRINT_SPOOL/LabelUSB" "$PRINT_SPOOL/LabelLPT"
ln -sf "$stubs/msedge.exe" "$XDG_DATA_HOME/Microsoft/Edge/Application/msedge.exe"
echo USB001 > "$PRINT_SPOOL/LabelUSB/port"; echo LPT1 > "$PRINT_SPOOL/LabelLPT/port"
gcc -shared -fPIC -O2 -o "$run/lib/libwinspool.drv.so" "$stubs/winspool.c"
display() { if [ -n "${DISPLAY:-}" ]; then "$@"; else xvfb-run -a -s "-screen 0 1280x900x24" "$@"; fi; }
if [ "$mode" = test ]; then
  dotnet build "$root/tests/PrintAgent.Tests.csproj" -c Release -nologo -v q
  # HOME too, so that the tests write a registry (~/.mono/registry) of their own.
  HOME=$run DOTNET_CLI_HOME=$run display dotnet test "$root/tests/PrintAgent.Tests.csproj" -c Release --no-build -nologo "$@"
else
  dotnet build "$root/src/PrintAgent.csproj" -c Release -nologo -v q
  if ! (exec 3<>/dev/tcp/127.0.0.1/8000) 2>/dev/null; then
    setsid python3 "$stubs/wms_server.py" --port 8000 >> "$run/wms.log" 2>&1 < /dev/null & sleep 1
  fi
  display mono "$root/src/bin/Release/net48/PrintAgent.exe" "$@"
fi
