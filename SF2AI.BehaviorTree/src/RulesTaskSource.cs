/*
 * Loads a JSON decision tree and turns each game state into a task-and-button choice. The file
 * holds one of two tree kinds, chosen once at load time. In one kind, internal nodes split on an
 * observation index and leaves hold packed linear score tables. Each leaf is validated and given
 * preallocated scratch buffers, and decisions score every allowed action with it. In the other
 * kind, nodes split on named context features and leaves name a task directly, with optional
 * fallbacks. Both paths pass the context dictionary and the result to OnDecide when a listener is
 * attached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using SF2AI.Core;
using SF2AI.Core.Fighting;

namespace SF2AI.BehaviorTree
{
    /// 규칙 트리 읽기. 잎이 {linear, bias, axes, center}(Base64 f32)이면 점수 = bias + Wx,
    /// x=[관측 - center, 주성분 사영의 이차항, 삼차항]. _scores가 비면 값 표 트리.
    public sealed class RulesTaskSource : ITaskSource
    {
        private readonly JObject _tree;
        public string Path { get; }
        public string Character { get; }
        public string Source { get; }
        /// <summary>
        /// True only when the constructor found score leaves, which makes Decide use ScoreChoice
        /// instead of the feature-name walk.
        /// </summary>
        public bool UsesJointScores => _scores.Count > 0;
        public string Name { get; }

        /// <summary>
        /// Receives the feature dictionary and the chosen action after every decision; in score
        /// mode the dictionary is built only when this is set.
        /// </summary>
        public Action<Dictionary<string, double>, TaskChoice> OnDecide;

        public static readonly string[] DecisionFields =
        {
            "distance", "p1_state", "p2_state", "p2_jump_attack",
            "p1_hp", "p2_hp", "timer", "stage", "last_task", "last_button", "held_back", "held_down",
            "self_x", "self_y", "opponent_x", "opponent_y", "opponent_id", "last_cancelled",
            "self_condition", "opponent_condition", "self_frames", "opponent_frames",
            "self_vx", "self_vy", "opponent_vx", "opponent_vy", "facing",
            "wall_behind", "wall_ahead", "threat_distance", "own_projectile",
            "self_attack_kind", "opponent_attack_kind", "self_strength", "opponent_strength",
            "self_round_wins", "opponent_round_wins", "self_stance", "opponent_stance", "opponent_wall", "bonus",
        };

        // 트리 잎 {linear, bias, axes, center}의 점수표.
        private sealed class ScoreTable
        {
            /// <summary>
            /// Flat float arrays from Base64: Axes is k rows of length d, row-major; Weights is one
            /// row of q terms per bias entry.
            /// </summary>
            public float[] Weights, Bias, Axes, Center;
            public ActionSet Actions;
            /// <summary>
            /// Scratch buffers sized at load and overwritten on every ScoreChoice call that reaches
            /// this leaf.
            /// </summary>
            public double[] Terms, Projections;
        }

        /// <summary>
        /// Keyed by the leaf JObject itself, so ScoreChoice looks up the same node object it
        /// reached by walking _tree.
        /// </summary>
        private readonly Dictionary<JObject, ScoreTable> _scores = new Dictionary<JObject, ScoreTable>();

        public RulesTaskSource(string path)
        {
            Path = path;
            var root = JObject.Parse(File.ReadAllText(path));
            // Character is read before ReadScoreNodes because ActionSet.FromModel needs it to
            // build each leaf's action set.
            _tree = (JObject)root["tree"] ?? throw new InvalidDataException("rules.json: tree missing");
            Character = (string)root["character"];
            // The root's keys select the mode; a root with neither "obs" nor "linear" leaves
            // _scores empty and Decide uses the value-table walk.
            if (_tree["obs"] != null || _tree["linear"] != null) ReadScoreNodes(_tree);
            Source = (string)root["source"];
            // Uses the containing folder's name, so a path like bots/ryu/rules.json yields a name
            // ending in "ryu".
            Name = "BT 파일 " + System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(path));
        }

        /// <summary>
        /// Walks the whole tree at load so that any malformed leaf or split index fails here rather
        /// than during a match.
        /// </summary>
        private void ReadScoreNodes(JObject node)
        {
            if (node["linear"] != null)
            {
                var t = new ScoreTable
                {
                    Weights = Unpack((string)node["linear"]),
                    Bias = Unpack((string)node["bias"]),
                    Axes = Unpack((string)node["axes"]),
                    Center = Unpack((string)node["center"]),
                };
                int d = t.Center.Length;
                // d may exceed the live observation size (up to 256); ScoreChoice pads the extra
                // positions with zero.
                if (d < TaskObservation.Size || d > 256 || t.Axes.Length % d != 0)
                    throw new InvalidDataException("트리 관측 차원이 맞지 않습니다.");
                int k = t.Axes.Length / d;                       // 주 개수
                // Worked example: with k = 3 principal axes, q = d + 6 pairwise products + 3 cubes
                // = d + 9 terms.
                int q = d + k * (k + 1) / 2 + k;                  // 관측 + 이차·삼차항
                t.Actions = ActionSet.FromModel(t.Bias.Length / FightTasks.ButtonCount, Character);
                // Bias holds one entry per task-button pair, and Weights must hold q weights for
                // each of those entries.
                if (k < 1 || k > 64 || t.Actions == null || t.Bias.Length != t.Actions.Count * FightTasks.ButtonCount ||
                    t.Weights.Length != q * t.Bias.Length) throw new InvalidDataException("트리 행동 점수표의 크기가 맞지 않습니다.");
                t.Terms = new double[q];
                t.Projections = new double[k];
                _scores.Add(node, t);
            }
            else
            {
                int f = (int)node["obs"];
                if (f < 0 || f >= TaskObservation.Size) throw new InvalidDataException("트리 관측 번호가 범위를 벗어났습니다.");
                ReadScoreNodes((JObject)node["le"]);
                ReadScoreNodes((JObject)node["gt"]);
            }
        }

        // Base64 → float[], 한 번의 블록 복사.
        private static float[] Unpack(string text)
        {
            byte[] raw = Convert.FromBase64String(text);
            if (raw.Length % 4 != 0) throw new InvalidDataException("트리 행동 점수표가 손상되었습니다.");
            var v = new float[raw.Length / 4];
            // Copies raw bytes directly, so the floats are read in the machine's native byte
            // order.
            Buffer.BlockCopy(raw, 0, v, 0, raw.Length);
            return v;
        }

        /// <summary>
        /// Shared buffer refilled by EncodeObservation on each score-mode decision.
        /// </summary>
        private readonly float[] _observation = new float[TaskObservation.Size];

        private TaskChoice ScoreChoice(FighterBrain brain, in GameState s, long frame)
        {
            brain.EncodeObservation(s, _observation);
            var node = _tree;
            // Descends while the node has a split: a value at or below the threshold goes to "le",
            // otherwise to "gt".
            while (node["obs"] != null)
                node = _observation[(int)node["obs"]] <= (double)node["t"] ? (JObject)node["le"] : (JObject)node["gt"];
            var t = _scores[node];
            int d = t.Center.Length;
            var w = t.Terms;
            for (int i = 0; i < d; i++)
            {
                // Positions past the encoded observation count as 0 before centering.
                float value = i < _observation.Length ? _observation[i] : 0f;
                w[i] = value - t.Center[i];
            }
            var p = t.Projections;
            // Projects the centered vector onto each principal axis; p[j] is the dot product with
            // row j of Axes.
            for (int j = 0; j < p.Length; j++) { double acc = 0; for (int i = 0; i < d; i++) acc += w[i] * t.Axes[j * d + i]; p[j] = acc; }
            int o = d;
            // Products for a <= c, so with k = 2 this adds p0*p0, p0*p1, p1*p1, then the cubes
            // p0^3 and p1^3, filling exactly q slots.
            for (int a = 0; a < p.Length; a++) for (int c = a; c < p.Length; c++) w[o++] = p[a] * p[c];
            foreach (var x in p) w[o++] = x * x * x;

            double best = double.NegativeInfinity; int bestIndex = -1;
            // Index j encodes task j / ButtonCount and button j % ButtonCount, matching the layout
            // checked at load.
            for (int j = 0; j < t.Bias.Length; j++)
            {
                if (!brain.IsChoiceAllowed(s, t.Actions.Task(j / FightTasks.ButtonCount), (TaskButton)(j % FightTasks.ButtonCount))) continue;
                double score = t.Bias[j];
                for (int i = 0; i < w.Length; i++) score += t.Weights[j * w.Length + i] * w[i];
                // Strict comparison keeps the lowest index when scores tie.
                if (score > best) { best = score; bestIndex = j; }
            }
            if (bestIndex < 0) throw new InvalidDataException("현재 상황에서 선택할 수 있는 트리 행동이 없습니다.");
            return new TaskChoice(t.Actions.Task(bestIndex / FightTasks.ButtonCount), (TaskButton)(bestIndex % FightTasks.ButtonCount), "rules", frame);
        }

        /// <summary>
        /// Keys are from the given player's view: the "p1_" entries describe that player and "p2_"
        /// the opponent, whichever side they play.
        /// </summary>
        public static Dictionary<string, double> Features(in GameState s, int player)
        {
            var me = s.Player(player);
            var opp = s.Player(1 - player);
            return new Dictionary<string, double>
            {
                ["distance"] = s.Distance,
                ["p1_state"] = me.State,
                ["p2_state"] = opp.State,
                ["p2_jump_attack"] = opp.JumpAttack ? 1 : 0,
                ["p1_hp"] = me.Health,
                ["p2_hp"] = opp.Health,
                ["timer"] = s.RoundTimer,
                ["stage"] = s.Stage + 1,
            };
        }

        // 트리가 볼 수 있는 구조화된 공통 상황.
        public static Dictionary<string, double> DecisionContext(FighterBrain brain, in GameState s)
        {
            var ctx = Features(in s, brain.Player);
            var me = s.Player(brain.Player);
            var opp = s.Player(1 - brain.Player);
            ctx["last_task"] = (int)brain.LastChoice.Task;
            ctx["last_button"] = (int)brain.LastChoice.Button;
            ctx["held_back"] = brain.HeldBack;
            ctx["held_down"] = brain.HeldDown;
            ctx["self_x"] = me.X;
            ctx["self_y"] = me.Y;
            ctx["opponent_x"] = opp.X;
            ctx["opponent_y"] = opp.Y;
            ctx["opponent_id"] = opp.CharId;
            ctx["last_cancelled"] = brain.LastCancelled ? 1 : 0;
            var self = brain.View;
            var target = brain.OpponentView;
            int facing = self.FacingRight ? 1 : -1;
            ctx["self_condition"] = (int)self.Condition;
            ctx["opponent_condition"] = (int)target.Condition;
            // Frame counts are capped at 60, so every longer stay in a condition reads as 60.
            ctx["self_frames"] = Math.Min(60, self.FramesInCondition);
            ctx["opponent_frames"] = Math.Min(60, target.FramesInCondition);
            // Both horizontal velocities are multiplied by the brain's own facing sign, making
            // positive mean toward the way this fighter faces.
            ctx["self_vx"] = facing * self.Vx;
            ctx["self_vy"] = self.Vy;
            ctx["opponent_vx"] = facing * target.Vx;
            ctx["opponent_vy"] = target.Vy;
            ctx["facing"] = self.FacingRight ? 1 : 0;
            ctx["wall_behind"] = self.WallBehind;
            ctx["wall_ahead"] = self.WallAhead;
            // Capped at 401, so any farther projectile distance reads the same as 401.
            ctx["threat_distance"] = Math.Min(401, self.OppProjectileDistance);
            ctx["own_projectile"] = self.OwnProjectileAlive ? 1 : 0;
            ctx["self_attack_kind"] = self.AtkKind;
            ctx["opponent_attack_kind"] = target.AtkKind;
            ctx["self_strength"] = self.AtkStrength;
            ctx["opponent_strength"] = target.AtkStrength;
            ctx["self_round_wins"] = me.RoundWins;
            ctx["opponent_round_wins"] = opp.RoundWins;
            // Stance is only reported while attacking; in every other condition it reads 0.
            ctx["self_stance"] = self.Condition == FighterCondition.Attacking ? self.AtkStance : 0;
            ctx["opponent_stance"] = target.Condition == FighterCondition.Attacking ? target.AtkStance : 0;
            ctx["opponent_wall"] = self.OppWallBehind;
            ctx["bonus"] = s.Phase == GamePhase.Bonus ? 1 : 0;
            return ctx;
        }

        public TaskChoice Decide(FighterBrain brain, in GameState s, long frame)
        {
            // The null-conditional call skips building DecisionContext entirely when no listener
            // is attached.
            if (_scores.Count > 0) { var score = ScoreChoice(brain, s, frame); OnDecide?.Invoke(DecisionContext(brain, s), score); return score; }
            var ctx = DecisionContext(brain, s);
            var node = _tree;
            int depth = 0;
            // Stops after 64 splits even if no leaf with "task" has been reached.
            while (node["task"] == null && depth++ < 64)
            {
                // A feature name missing from the context is treated as 0.
                double value = ctx.TryGetValue((string)node["f"], out var v) ? v : 0;
                // "eq" tests exact equality and any other op tests <=; a true test goes to "le".
                node = ((string)node["op"] == "eq" ? value == (double)node["t"] : value <= (double)node["t"]) ? (JObject)node["le"] : (JObject)node["gt"];
            }
            var choice = new TaskChoice((FightTask)(int)node["task"], (TaskButton)(int)(node["button"] ?? 0), "rules", frame);
            // Fallbacks are consulted only when the leaf's own choice is disallowed; the first
            // allowed [task, button] pair wins, and if none is allowed the original choice is
            // returned unchanged.
            if (!brain.IsChoiceAllowed(s, choice.Task, choice.Button) && node["alternatives"] is JArray alternatives)
            {
                foreach (JArray item in alternatives)
                {
                    var alternative = (FightTask)(int)item[0];
                    var button = (TaskButton)(int)item[1];
                    if (!brain.IsChoiceAllowed(s, alternative, button)) continue;
                    choice = new TaskChoice(alternative, button, "rules", frame);
                    break;
                }
            }

            OnDecide?.Invoke(ctx, choice);
            return choice;
        }

        /// <summary>
        /// Forwards the interface call to the public Decide.
        /// </summary>
        TaskChoice ITaskSource.Decide(FighterBrain brain, in GameState s, long frame) => Decide(brain, in s, frame);
    }
}
