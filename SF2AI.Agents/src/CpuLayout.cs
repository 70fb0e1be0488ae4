/*
 * Pins each MAME emulator to one CPU, taking the list from a per-machine JSON override or, when
 * that is missing, unreadable or empty, from MachineLayout's plan. Cpus reports its source for
 * Apply's log, and Apply logs failures as warnings instead of throwing.
 */
using SF2AI.Core.Training;
using SF2AI.Emulation.MameBridge;
using System;
using System.IO;
using UnityEngine;

namespace SF2AI.Agents;

/// <summary>Which CPUs the MAME instances are pinned to: a per-machine override file if present,
/// otherwise the shared machine layout plan.</summary>
public static class CpuLayout
{
    /// <summary>
    /// JsonUtility maps public field names to JSON keys, so the array must be named Cpus.
    /// </summary>
    [Serializable] private sealed class File { public string? note; public int[]? Cpus; }

    public static string OverridePath => Path.Combine(SF2AI.Core.ProjectPaths.Root, "Config", "training",
        $"cpu_layout.{Environment.MachineName}.json");

    public static int[] Cpus(out string source)
    {
        try
        {
            if (System.IO.File.Exists(OverridePath))
            {
                var layout = JsonUtility.FromJson<File>(System.IO.File.ReadAllText(OverridePath));
                // An empty or absent array falls through to the machine plan, as does any read or
                // parse error.
                if (layout?.Cpus is { Length: > 0 } cpus) { source = Path.GetFileName(OverridePath); return cpus; }
            }
        }
        catch (Exception e) { Debug.LogWarning($"[SF2AI] {OverridePath}: {e.Message}"); }
        var plan = MachineLayout.Current(waitForCuda: false);
        // Marked fallback when the plan reports no detected layout.
        source = "machine layout" + (plan.Detected ? "" : " (fallback)");
        return plan.ThreadOrder;
    }

    /// <summary>Emulator i is pinned to Cpus[i].</summary>
    public static void Apply(MameBridgeEmulator[] emus)
    {
        try
        {
            var cpus = Cpus(out var source);
            var logical = Environment.ProcessorCount;
            for (var i = 0; i < emus.Length && i < cpus.Length; i++)
            {
                var cpu = cpus[i];
                // The mask is a 64-bit long, so CPUs 64 and up are skipped like negative or
                // nonexistent ones; CPU 5 gives mask 32.
                if (cpu >= 0 && cpu < logical && cpu < 64 && emus[i] is not null) emus[i].SetAffinity(1L << cpu);
            }
            // The environment numbers in this warning are 1-based.
            if (emus.Length > cpus.Length)
                Debug.LogWarning($"[SF2AI] {emus.Length} envs but {cpus.Length} training CPUs: envs {cpus.Length + 1}.. are not pinned");
            Debug.Log($"[SF2AI] MAME CPU layout ({source}): {string.Join(',', cpus)}");
        }
        catch (Exception e) { Debug.LogWarning($"[SF2AI] MAME CPU layout not applied: {e.Message}"); }
    }
}
