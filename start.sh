#!/usr/bin/env bash
# Arranca o lançador contra o servidor de atualizações substituto (stubs/PatchServer).
set -e
cd "$(dirname "$0")"
[ -n "$DISPLAY" ] || exec xvfb-run -a "$0" "$@"
for p in src stubs/PatchServer stubs/Game; do dotnet build -nologo -v q "$p"; done
export MONO_IOMAP=all SOLDEREN_SERVIDOR=http://127.0.0.1:8888/patch/
mono stubs/PatchServer/bin/Debug/net48/PatchServer.exe stubs/patch "$SOLDEREN_SERVIDOR" &
server=$!
trap 'kill $server' EXIT
sleep 1
mono src/bin/Debug/net48/RotMG_Solderen.exe
# Um lançador atualizado arranca a nova cópia, que ainda precisa do servidor.
while pgrep -f 'RotMG_Solderen\.exe' >/dev/null; do sleep 1; done
