/*
 * Gathers jump statistics per lesson name in static counters and writes them to the Unity log at
 * intervals. Count records each airborne tick, covering the attack-mask state and the
 * vertical-speed sign, and logs every 3000 calls. Chosen adds chosen attacks. Result adds
 * jump-attack outcomes by air frame and by distance bucket, but only for lessons whose name
 * contains "falling" or "rising", and logs every 1000 calls. Every method locks on _counters, so
 * they can be called from several threads.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SF2AI.Agents
{
    /// <summary>
    /// 레슨별로 공중 틱의 공격 마스크 상태와 점프 공격 결과를 세어 주기적으로 로그에 남깁니다.
    /// </summary>
    public static class JumpMaskLog
    {
        sealed class Counters
        {
            public int air, open, up, down, flat, vyZero, chosenAttack;
        }

        static readonly Dictionary<string, Counters> _counters = new();
        /// <summary>
        /// Per lesson, a sorted map from the air frame of the press to (successes, failures).
        /// </summary>
        static readonly Dictionary<string, System.Collections.Generic.SortedDictionary<int, (int ok, int no)>> _press = new();
        /// <summary>
        /// The same as _press, keyed by distance rounded down to a multiple of 20.
        /// </summary>
        static readonly Dictionary<string, System.Collections.Generic.SortedDictionary<int, (int ok, int no)>> _dist = new();
        static int _calls;
        static int _results;

        static Counters Of(string lesson)
        {
            if (!_counters.TryGetValue(lesson, out var c)) _counters[lesson] = c = new Counters();
            return c;
        }

        /// <summary>
        /// lesson must not be null here, since it is used as a dictionary key.
        /// </summary>
        public static void Count(string lesson, int vy, bool attackOpen, int viewVy)
        {
            lock (_counters)
            {
                var c = Of(lesson);
                c.air++;
                if (attackOpen) c.open++;
                if (vy > 0) c.up++; else if (vy < 0) c.down++; else c.flat++;
                if (viewVy == 0) c.vyZero++;
                // _calls counts across all lessons, so the summary appears every 3000 calls in
                // total, covering every lesson.
                if (++_calls % 3000 == 0)
                    Debug.Log("[SF2AI] jump mask: " + string.Join(" | ", _counters.Select(k =>
                        $"{k.Key} air {k.Value.air} open {k.Value.open} up {k.Value.up} down {k.Value.down} flat {k.Value.flat} viewVy0 {k.Value.vyZero} chose-attack {k.Value.chosenAttack}")));
            }
        }

        public static void Chosen(string lesson, int task)
        {
            // Null lessons and every task value except 8 are ignored.
            if (lesson == null || task != 8) return;
            lock (_counters) Of(lesson).chosenAttack++;
        }

        public static void Result(string lesson, int pressAirFrame, bool success, int distance)
        {
            // 누른 공중 프레임과 거리(20 단위)별로 성공·실패를 쌓습니다.
            if (lesson == null || (!lesson.Contains("falling") && !lesson.Contains("rising"))) return;
            lock (_counters)
            {
                void Add(Dictionary<string, System.Collections.Generic.SortedDictionary<int, (int ok, int no)>> d,
                    int key)
                {
                    if (!d.TryGetValue(lesson, out var m)) d[lesson] = m = new System.Collections.Generic.SortedDictionary<int, (int, int)>();
                    m.TryGetValue(key, out var p);
                    m[key] = success ? (p.ok + 1, p.no) : (p.ok, p.no + 1);
                }
                Add(_press, pressAirFrame);
                // Integer division buckets the distance: 57 gives 40, and -25 gives -20.
                Add(_dist, distance / 20 * 20);

                if (++_results % 1000 == 0)
                {
                    string Fmt(System.Collections.Generic.SortedDictionary<int, (int ok, int no)> m) => string.Join(" ",
                        m.Select(k => $"{k.Key}:{k.Value.ok}/{k.Value.ok + k.Value.no}"));
                    Debug.Log("[SF2AI] jump press: " + string.Join(" | ",
                        _press.Select(k => $"{k.Key} frame {Fmt(k.Value)} dist {Fmt(_dist[k.Key])}")));
                }
            }
        }
    }
}
