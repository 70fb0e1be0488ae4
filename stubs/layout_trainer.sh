#!/usr/bin/env bash
# Lays out the trainer-side stand-ins where the code looks for them (all git-ignored); safe to run again:
#   Training/scripts/mlagents_learn.py   the ML-Agents trainer stand-in (TrainingService.LearnScript)
#   tools/venv/Scripts/python.exe        a link to Debian's /usr/bin/python3 (TrainingService.PythonExe)
#   tools/unity/Unity                    the Unity editor stand-in; point SF2AI_UNITY_EDITOR at it
#   tools/bin/taskkill                   the taskkill stand-in; put tools/bin on PATH
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
stubs="$root/stubs"

mkdir -p "$root/Training/scripts" "$root/tools/venv/Scripts" "$root/tools/unity" "$root/tools/bin"
install -m 755 "$stubs/trainer/mlagents_learn.py" "$root/Training/scripts/mlagents_learn.py"
ln -sfn /usr/bin/python3 "$root/tools/venv/Scripts/python.exe"
install -m 755 "$stubs/unity_editor/Unity" "$root/tools/unity/Unity"
install -m 755 "$stubs/taskkill" "$root/tools/bin/taskkill"
