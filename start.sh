#!/usr/bin/env bash
# Builds and starts the add-in in the CAD host's stand-in, with the solver engine's and the
# licence server's stand-ins in the background and the settings pointing at this machine.
#   ./start.sh [part.ipt]      (without a display it runs under xvfb-run)
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Calsavel.slnx -v q -nologo >/dev/null
export MONO_IOMAP=all
export CALSAVEL_JOBS="${CALSAVEL_JOBS:-$HOME/Calsavel/jobs}"
mkdir -p "$CALSAVEL_JOBS"
settings="${XDG_CONFIG_HOME:-$HOME/.config}/Calsavel/settings.json"
mkdir -p "$(dirname "$settings")"
python3 - "$settings" <<'PY'
import json, os, sys
p = sys.argv[1]
s = json.load(open(p)) if os.path.exists(p) else {}
s["LicenceUrl"] = "http://127.0.0.1:8765/"
s.setdefault("ExamplesUrl", "http://127.0.0.1:8766/")
json.dump(s, open(p, "w"), indent=2)
PY
mono stubs/LicenceServer/bin/Debug/net48/LicenceServer.exe 8765 >/dev/null &
licence=$!
mono stubs/Engine/bin/Debug/net48/Engine.exe --root "$CALSAVEL_JOBS" >/dev/null &
engine=$!
trap 'kill $licence $engine 2>/dev/null' EXIT
host=(mono stubs/Host/bin/Debug/net48/Host.exe "$@")
if [ -z "${DISPLAY:-}" ]; then xvfb-run -a "${host[@]}"; else "${host[@]}"; fi
