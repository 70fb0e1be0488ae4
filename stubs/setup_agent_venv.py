"""Stand-in for Agent/setup_agent_venv.py, the installer of the agent's Python environment.

Run by the agent shell as ``tools/venv/Scripts/python.exe Agent/setup_agent_venv.py`` from the project
root. The stand-in agent needs only the standard library, so the "environment" is
tools/agent_venv/Scripts/python.exe linked to /usr/bin/python3; it then checks that ``sf2agent`` imports
from Agent/ and writes what it did to LauncherLog/last_create_agent_venv.txt. Exit 0 = installed.
"""
import os
import subprocess
import sys

root = os.getcwd()
log_path = os.path.join(root, "LauncherLog", "last_create_agent_venv.txt")
os.makedirs(os.path.dirname(log_path), exist_ok=True)
lines = []


def say(text):
    lines.append(text)
    print(text, flush=True)


scripts = os.path.join(root, "tools", "agent_venv", "Scripts")
python = os.path.join(scripts, "python.exe")
target = "/usr/bin/python3" if os.path.exists("/usr/bin/python3") else os.path.realpath(sys.executable)
os.makedirs(scripts, exist_ok=True)
if os.path.lexists(python):
    os.remove(python)
os.symlink(target, python)
say("agent venv python: %s -> %s" % (python, target))
check = subprocess.run([python, "-c", "import sf2agent.server"], cwd=os.path.join(root, "Agent"),
                       capture_output=True, text=True)
say("import sf2agent.server from Agent/: %s" % ("ok" if check.returncode == 0 else "FAILED"))
if check.stderr:
    say(check.stderr.strip())
with open(log_path, "w", encoding="utf-8") as f:
    f.write("\n".join(lines) + "\n")
sys.exit(check.returncode)
