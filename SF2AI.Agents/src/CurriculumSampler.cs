using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SF2AI.Core;

namespace SF2AI.Agents;

/// <summary>
/// The only genuinely shared piece of the two training backends:
/// the StageStatePool, its per-entry statistics, and weighted sampling so play
/// concentrates on where the agent fails (adaptation comes
/// from the distribution the agent meets — not from a schedule that decides what
/// difficulty is "next").
/// </summary>
public sealed class CurriculumSampler
{
    readonly StageStatePool _pool;
    readonly TrainingOptions _opt;
    readonly Random _rng;
    /// <summary>
    /// Stats are keyed by capture file, so two entries pointing at the same file share one record.
    /// </summary>
    readonly Dictionary<string, (int Trials, int Wins)> _stats = new();
    /// <summary>
    /// System.Random and the stats dictionary are not thread-safe, so every access goes through
    /// this lock.
    /// </summary>
    readonly object _lock = new();

    public CurriculumSampler(StageStatePool pool, TrainingOptions opt, int seed)
    {
        _pool = pool;
        _opt = opt;
        _rng = new Random(seed);
    }

    public StageStatePool Pool => _pool;

    public double WinRate(StageStatePool.Entry e)
    {
        lock (_lock)
            return _stats.TryGetValue(e.File, out var s) && s.Trials > 0 ? (double)s.Wins / s.Trials : 0;
    }

    /// <summary>
    /// With WeakStrength 2: an unseen or always-lost entry weighs 3, a 50% entry weighs 2, and an
    /// always-won entry weighs 1. Every entry keeps a nonzero chance.
    /// </summary>
    public double Weight(StageStatePool.Entry e) => _opt.Sampling == SamplingMode.Uniform
        ? 1.0
        : 1.0 + _opt.WeakStrength * (1.0 - WinRate(e));

    public StageStatePool.Entry Next()
    {
        lock (_lock)
        {
            // Entries whose capture file is missing (pruned by hand, or a
            // teacher's state not regenerated) are skipped — never crash an
            // env worker on a missing .state.
            var entries = _pool.Entries.Where(e => File.Exists(_pool.PathOf(e))).ToList();
            // This throws when no start state exists on disk, rather than returning nothing.
            if (entries.Count == 0) throw new InvalidOperationException(
                "no start states for " + _pool.Character + " (run scripts/make_states.py)");
            var w = entries.Select(Weight).ToList();
            // Roulette pick: t starts in [0, sum) and the first entry whose cumulative weight
            // reaches t is chosen.
            var t = _rng.NextDouble() * w.Sum();
            for (int i = 0; i < entries.Count; i++)
            {
                t -= w[i];
                if (t <= 0) return Count(entries[i]);
            }
            // This is reached only when floating-point rounding leaves t slightly above zero after
            // the last subtraction.
            return Count(entries[^1]);
        }
    }

    /// <summary>
    /// A trial is counted when the entry is handed out, not when the episode finishes. This method
    /// is only called while Next holds the lock.
    /// </summary>
    StageStatePool.Entry Count(StageStatePool.Entry e)
    {
        var s = _stats.TryGetValue(e.File, out var v) ? v : (Trials: 0, Wins: 0);
        _stats[e.File] = (s.Trials + 1, s.Wins);
        return e;
    }

    public void RecordWin(StageStatePool.Entry e)
    {
        lock (_lock)
        {
            var s = _stats.TryGetValue(e.File, out var v) ? v : (Trials: 0, Wins: 0);
            // Adds a win without adding a trial, so the win rate stays meaningful only if each win
            // follows its own Next call.
            _stats[e.File] = (s.Trials, s.Wins + 1);
        }
    }

    /// <summary>A round the curriculum never met becomes reachable data.</summary>
    public StageStatePool.Entry TryAddToPool(IEmulator emu, GameState s)
    {
        // Takes the same lock so Next never enumerates the entries while one is being added.
        lock (_lock) return _pool.TryAdd(emu, s, "training");
    }
}
