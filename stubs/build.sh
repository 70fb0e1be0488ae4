#!/usr/bin/env bash
# Builds the C stand-ins and lays out the runtime files the code looks for (all git-ignored):
#   cores/mame2003_plus_libretro.dll   the stand-in game as a libretro core (an ELF shared object)
#   roms/sf2ce.zip                     an empty placeholder for the ROM set
#   tools/mame/mame                    the stand-in MAME program (the same game, bridge protocol)
#   scripts/make_states.py, Training/scripts/make_ladder_states.py (+ mamebridge.py)
#   tools/venv/Lib/site-packages/imageio_ffmpeg/binaries/ffmpeg-linux64.exe   a link to ffmpeg, when installed
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
src="$root/stubs/sf2game"
cc="${CC:-cc}"
cflags="-std=c11 -O2 -Wall -Wextra"

mkdir -p "$root/cores" "$root/roms" "$root/tools/mame" "$root/scripts" "$root/Training/scripts"
"$cc" $cflags -shared -fPIC -fvisibility=hidden -o "$root/cores/mame2003_plus_libretro.dll" \
    "$src/libretro_core.c" "$src/game.c"
"$cc" $cflags -o "$root/tools/mame/mame" "$src/mame_main.c" "$src/game.c"
[ -f "$root/roms/sf2ce.zip" ] || : > "$root/roms/sf2ce.zip"

for d in scripts Training/scripts; do cp "$root/stubs/tools/mamebridge.py" "$root/$d/"; done
cp "$root/stubs/tools/make_states.py" "$root/scripts/"
cp "$root/stubs/tools/make_ladder_states.py" "$root/Training/scripts/"
# ScreenRecorder looks for the ffmpeg that imageio-ffmpeg ships; Debian's ffmpeg stands in for it.
ff="$root/tools/venv/Lib/site-packages/imageio_ffmpeg/binaries"
mkdir -p "$ff"
if command -v ffmpeg >/dev/null; then ln -sf "$(command -v ffmpeg)" "$ff/ffmpeg-linux64.exe"; else rm -f "$ff/ffmpeg-linux64.exe"; fi
# The agent server stand-in (Agent/sf2agent, the agent venv).
sh "$root/stubs/layout_agent.sh" "$root"
# The trainer-side stand-ins (ML-Agents trainer, Unity editor, taskkill) and tools/venv/Scripts/python.exe,
# the project's Python that TrainingService and LadderStateMaker run.
bash "$root/stubs/layout_trainer.sh"
