#!/bin/sh
# Lays out the agent server stand-in where the program looks for it (all git-ignored):
#   <root>/Agent/sf2agent                    -> stubs/sf2agent (python -m sf2agent.server, cwd Agent/)
#   <root>/Agent/setup_agent_venv.py         -> stubs/setup_agent_venv.py (the agent venv installer)
#   <root>/tools/agent_venv/Scripts/python.exe -> /usr/bin/python3
# Usage: stubs/layout_agent.sh [root]   (root defaults to the repository root). Idempotent.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
root=$(cd "${1:-$here/..}" && pwd)
mkdir -p "$root/Agent" "$root/tools/agent_venv/Scripts"
ln -sfn "$here/sf2agent" "$root/Agent/sf2agent"
ln -sfn "$here/setup_agent_venv.py" "$root/Agent/setup_agent_venv.py"
ln -sfn /usr/bin/python3 "$root/tools/agent_venv/Scripts/python.exe"
