/*
 * Builds and drives the controller for one player seat, which may be a person, the built-in CPU, a
 * behavior-tree brain or a trained RL policy. Create picks the setup from the Controller kind. An
 * RL seat whose entry is missing, not runtime-ready or fails to load falls back to the random-task
 * brain, and the reason is kept in Error. Step is called once per frame: a brain, when present, is
 * stepped every frame, while a button-mode policy decides only every DecisionFrames frames and
 * repeats the held pad in between. Reset clears that timing and the held pad, and Dispose releases
 * the policy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SF2AI.Agents;
using SF2AI.BehaviorTree;
using SF2AI.Core;
using SF2AI.Core.Fighting;
using SF2AI.Core.Training;
using Newtonsoft.Json;
using Unity.InferenceEngine;
using UnityEngine;

namespace SF2AI.UI
{
    /// <summary>한쪽 자리를 맡은 조종기. 사람·BT·RL을 같은 인터페이스로 다룬다.</summary>
    public sealed class AiSide : IDisposable
    {
        public int Player { get; }
        public Controller Kind { get; }
        public ModelEntry Model { get; }
        public FighterBrain Brain { get; }
        public SentisPolicy Policy { get; }
        public string Label { get; }
        public string Error { get; private set; }

        /// <summary>RL 모델의 현재 선호 분포.</summary>
        public float[][] Distribution { get; private set; }

        /// <summary>가장 최근에 고른 행동.</summary>
        public string LastChoice { get; private set; }

        /// <summary>RL 모델이 판단하는 간격(프레임).</summary>
        public const int DecisionFrames = 4;

        public const string BtLabel = "BT (태스크 무작위: 학습 모델 없음)";

        /// <summary>
        /// Pad repeated between button-mode policy decisions; it is cleared outside the Fight phase
        /// and by Reset.
        /// </summary>
        PadButtons _held;
        Func<GameState> _state;
        /// <summary>
        /// -1 makes the first Step at any frame of 0 or more decide immediately.
        /// </summary>
        long _nextDecision = -1;

        AiSide(int player, Controller kind, ModelEntry model, FighterBrain brain,
               SentisPolicy policy, string label)
        {
            Player = player;
            Kind = kind;
            Model = model;
            Brain = brain;
            Policy = policy;
            Label = label;
        }

        /// <summary>저장본 하나의 실행 설정. 프리셋을 못 읽으면 구형 기본값으로 맞춘다.</summary>
        public static void ApplyTrainedSettings(FighterBrain brain, ModelEntry entry)
        {
            // A null entry, a blank preset or a preset that FromJson returns as null leaves p
            // null, so every flag below turns off and AirIdleFrames becomes 0, the older defaults.
            TrainingPreset p = entry == null || string.IsNullOrWhiteSpace(entry.PresetJson)
                ? null : TrainingPreset.FromJson(entry.PresetJson);
            // The bonus is learned only when the preset's EpisodeMode is exactly "arcade".
            brain.Resolver.LearnBonus = p != null && p.EpisodeMode == "arcade";
            brain.FormalCommandMask = p != null && p.FormalCommandMask;
            brain.WaitForActionable = p != null && p.WaitForActionable;
            brain.Timing.AirIdleFrames = p != null ? p.AirDecisionFrames : 0;
        }

        /// <summary>행동트리는 원본 저장본의 이동·몸통 점수와 실행 설정을 그대로 쓴다.</summary>
        public static FighterBrain CreateRulesBrain(int player, string character,
            RulesTaskSource rules,
            ModelRegistry registry = null)
        {
            if (rules.Character != character)
                throw new InvalidOperationException("행동트리 캐릭터가 선택한 캐릭터와 다릅니다.");
            // Source must read "character/saveId" with exactly one slash: "X/v3" splits into
            // ["X","v3"], while "v3", "X/a/b" or a tree whose prefix names another character
            // throws.
            string[] origin = (rules.Source ?? "").Split('/');
            if (origin.Length != 2 || origin[0] != character ||
                string.IsNullOrWhiteSpace(origin[1]))
                throw new InvalidOperationException("행동트리의 원본 저장본 정보가 없습니다.");
            // Looks the save up in the registry passed in, or in ModelRegistry.Instance when none
            // is given.
            ModelEntry source = (registry ?? ModelRegistry.Instance).Find(character, origin[1]);
            if (source == null || string.IsNullOrWhiteSpace(source.PresetJson))
                throw new InvalidOperationException("행동트리 원본의 실행 설정을 찾을 수 없습니다.");
            FighterBrain brain = new FighterBrain(player, InputTiming.LoadDefault(), rules, null);
            // The source save's settings are applied before the joint-score check, so a
            // joint-score tree ends with FormalCommandMask on even when its preset turned it off.
            ApplyTrainedSettings(brain, source);
            if (rules.UsesJointScores)
                brain.FormalCommandMask = true;
            return brain;
        }

        public static AiSide Create(int player, Controller kind, string character, string modelId,
                                    string treeLabel = null)
        {
            switch (kind)
            {
                case Controller.BT:
                {
                    // 만든 행동트리 파일을 돌린다 (.json), 없으면 랜덤 전술
                    if (!string.IsNullOrEmpty(modelId) && modelId.EndsWith(".json") && File.Exists(modelId))
                    {
                        RulesTaskSource rules;
                        try
                        {
                            rules = new RulesTaskSource(modelId);
                            FighterBrain brain = CreateRulesBrain(player, character, rules);
                            return new AiSide(player, kind, null, brain, null, treeLabel ?? rules.Name);
                        }
                        catch (Exception e)
                        {
                            Debug.LogWarning("[SF2AI] rules.json: " + e.Message);
                            return new AiSide(player, kind, null, null, null,
                                              "행동트리 실행 실패") { Error = e.Message };
                        }
                    }
                    // The value passed is 1234 + player, so each seat gets a different value:
                    // player 0 gets 1234 and player 1 gets 1235.
                    FighterBrain random = new FighterBrain(player, InputTiming.LoadDefault(),
                                                           new RandomTaskSource(1234 + player), null);
                    return new AiSide(player, kind, null, random, null, BtLabel);
                }

                case Controller.RL:
                {
                    ModelEntry entry = string.IsNullOrEmpty(modelId)
                        ? null : ModelRegistry.Instance.Find(character, modelId);
                    if (entry == null || !entry.RuntimeReady)
                    {
                        // Recursing with a null modelId always reaches the random-task branch, and
                        // Error is then set to say why the RL model was not used.
                        AiSide fallback = Create(player, Controller.BT, character, null);
                        fallback.Error = entry == null ? "학습 버전 '" + modelId + "' 없음 → BT"
                                                       : "'" + entry.Name + "' 런타임 형식 없음 → BT";
                        return fallback;
                    }
                    SentisPolicy policy;
                    try
                    {
                        policy = new SentisPolicy(ModelRegistry.Instance.SentisPath(entry),
                                                  BackendType.CPU, entry.Character);
                    }
                    catch (Exception e)
                    {
                        AiSide fallback = Create(player, Controller.BT, character, null);
                        fallback.Error = "모델 로드 실패: " + e.Message;
                        return fallback;
                    }

                    // In Tasks mode the policy picks tactics that a FighterBrain carries out. In
                    // any other mode, no brain is made and Step decodes the policy's move and
                    // attack outputs into buttons itself.
                    if (policy.Mode == ActionMode.Tasks)
                    {
                        // 전술 모델은 실행 뇌가 BT라 선호 분포와 실제 선택이 어긋난다 —
                        // BT와 똑같이 방금 고른 전술을 보여준다.
                        AiSide holder = null;
                        // The lambda captures the variable holder, not its value. Once holder is
                        // assigned below, each tactic the source reports updates this seat's
                        // LastChoice and Distribution.
                        PolicyTaskSource source = new PolicyTaskSource(policy, entry.Name, c =>
                        {
                            holder.LastChoice = c.ToString();
                            holder.Distribution = policy.EstimateDistribution(16);
                        });
                        FighterBrain brain = new FighterBrain(player, InputTiming.LoadDefault(), source, null);
                        ApplyTrainedSettings(brain, entry);
                        holder = new AiSide(player, kind, entry, brain, policy,
                                            "RL " + entry.Name + " (BT)");
                        return holder;
                    }
                    return new AiSide(player, kind, entry, null, policy, "RL " + entry.Name + " (버튼)");
                }

                case Controller.Cpu:
                    return new AiSide(player, kind, null, null, null, "내장 CPU");

                default:
                    return new AiSide(player, kind, null, null, null, "사람");
            }
        }

        /// <summary>
        /// False only for the default kind, the human seat.
        /// </summary>
        public bool UsesController => Kind == Controller.BT || Kind == Controller.RL || Kind == Controller.Cpu;

        /// <summary>이번 프레임 입력을 돌려준다. BT/RL은 정해진 빈도로만 판단하고
        /// 사이 프레임은 들고 있는 버튼을 유지한다.</summary>
        public (PadButtons pad, string why) Step(in GameState s, long frame, Func<GameState> state)
        {
            _state = state;
            if (Kind == Controller.Cpu)
                return (PadButtons.None, "내장 CPU");   // 여기선 보내지 않는다 — 내장 CPU가 맡는다

            if (Brain != null)
            {
                // The brain receives wall-clock seconds alongside the emulated frame number.
                var (pad, why) = Brain.Step(in s, frame, Time.realtimeSinceStartupAsDouble);
                return (pad, Brain.LastChoice + " / " + why);
            }

            if (Policy != null)
            {
                // With DecisionFrames 4, a decision at frame 100 sets the next one to 104, and
                // frames 101–103 return the same held pad.
                if (frame >= _nextDecision)
                {
                    _nextDecision = frame + DecisionFrames;
                    // Outside Fight the held pad is cleared, but the four-frame cadence still
                    // advances.
                    if (s.Phase == GamePhase.Fight)
                    {
                        var (mv, atk) = Policy.Decide(in s, Player, true);
                        // Facing is read from the state so that the decoded move direction maps
                        // onto the correct left or right button.
                        _held = ActionDecoder.Decode(mv, atk, ActionDecoder.FacingRight(in s, Player));
                        LastChoice = $"이동 {mv} / 공격 {atk} → {_held.ToShortString()}";
                        Distribution = Policy.EstimateDistribution(16);
                    }
                    else
                    {
                        _held = PadButtons.None;
                    }
                }
                // Button mode reports Label as the reason; the decision detail is kept in
                // LastChoice.
                return (_held, Label);
            }

            return (PadButtons.None, Label);
        }

        /// <summary>
        /// Clearing _nextDecision makes the next Step decide at once instead of waiting out the old
        /// cadence.
        /// </summary>
        public void Reset()
        {
            Brain?.Reset();
            _nextDecision = -1;
            _held = PadButtons.None;
        }

        public void Dispose() => Policy?.Dispose();

        /// <summary>이 캐릭터의 학습 버전들 — 선택 목록용.</summary>
        public static List<ModelEntry> Versions(string character)
        {
            // Lists only runtime-ready entries whose ActionMode is not "tactics", newest first.
            return ModelRegistry.Sort(
                ModelRegistry.Instance.List(character).Where(e => e.RuntimeReady &&
                    e.ActionMode != "tactics"), ModelRegistry.SortOrder.Latest).ToList();
        }
    }
}
