"""Stand-in for the sf2agent service, the LLM-driven agent behind the SF2AI agent shell.

Plain stand-in (standard library only): it answers the agent's HTTP API from its own state and the
project's files (Training/runs, Training/results, Models/<char>/models.json, Training/presets),
starts and stops training through the SF2AI executable, and answers every request that needs a
language model as one it cannot do. Run as ``python -m sf2agent.server --port N`` from ``Agent/``.
"""
