/*
 * Reads a JSON table that, for each character, maps command tasks to the button group ("P", "K" or
 * "PK") that makes them formal moves. It then answers whether a task and button fall outside that
 * table. Parse also loads the RAM map's character ids so that the int overload can find a
 * character by id. Default parses the shipped file on first use and keeps the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace SF2AI.Core.Fighting;

public sealed class FormalCommandCatalog
{
    // Case-insensitive character names.
    private readonly Dictionary<string, Dictionary<FightTask, string>> _characters =
        new(StringComparer.OrdinalIgnoreCase);
    // Character id to name, from the RAM map.
    private readonly Dictionary<int, string> _names = new();

    public static FormalCommandCatalog Default => _default ??= LoadDefault();
    private static FormalCommandCatalog? _default;
    public static string DefaultPath => Path.Combine(ProjectPaths.Config, "fighting", "formal_commands.json");

    public static FormalCommandCatalog LoadDefault() => Parse(File.ReadAllText(DefaultPath));

    public static FormalCommandCatalog Parse(string json)
    {
        var catalog = new FormalCommandCatalog();
        foreach (var pair in RamMap.LoadDefault().CharIds)
            catalog._names[pair.Value] = pair.Key;
        var root = (JObject)JObject.Parse(json)["characters"]!;
        foreach (var character in root.Properties())
        {
            var commands = new Dictionary<FightTask, string>();
            foreach (var entry in ((JObject)character.Value!).Properties())
            {
                // Only tasks from Qcf through ThreeButtons are accepted, and any other name aborts
                // the whole parse.
                if (!Enum.TryParse(entry.Name, out FightTask task) || task is < FightTask.Qcf or > FightTask.ThreeButtons)
                    throw new InvalidDataException("Unknown formal command: " + entry.Name);
                string group = (string)entry.Value!;
                if (group is not ("P" or "K" or "PK"))
                    throw new InvalidDataException("Unknown button group: " + group);
                commands.Add(task, group);
            }
            // Add throws if two character names differ only in case, since the dictionary ignores
            // case.
            catalog._characters.Add(character.Name, commands);
        }
        return catalog;
    }

    public bool IsNonFormal(string character, FightTask task, TaskButton button)
    {
        // Tasks outside the command range always count as formal, while a character absent from
        // the table throws.
        if (task is < FightTask.Qcf or > FightTask.ThreeButtons) return false;
        if (!_characters.TryGetValue(character, out var commands))
            throw new InvalidDataException("Missing formal commands: " + character);
        // Jab, strong and fierce sit below LK and look for 'P'. For example, Qcf mapped to "P" and
        // pressed with LK is non-formal, and so is any task missing from the character's entry.
        return !commands.TryGetValue(task, out var group)
            || group.IndexOf(button < TaskButton.LK ? 'P' : 'K') < 0;
    }

    /// <summary>
    /// An unknown id counts as non-formal for tasks from Qcf upward instead of throwing.
    /// </summary>
    public bool IsNonFormal(int character, FightTask task, TaskButton button) =>
        task >= FightTask.Qcf && (!_names.TryGetValue(character, out var name)
        || IsNonFormal(name, task, button));
}
