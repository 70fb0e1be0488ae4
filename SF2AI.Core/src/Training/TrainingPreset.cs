using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace SF2AI.Core.Training
{
    // Training hyperparameters. Run identity (algorithm/character/seed) lives
    // in the ml-agents YAML; everything else is editable and persists as a
    // named preset under Training/presets/.
    [Serializable]
    public sealed class TrainingPreset
    {
        public List<string> Characters = new List<string> { "ryu" };
        public string RunId = "";                // empty → timestamp-generated
        public bool Resume = false;
        public long MaxSteps = 5_000_000;
        public int CheckpointInterval = 50_000;
        public int KeepCheckpoints = 20;
        public int DemoVersionMinutes = 60;
        /// <summary>
        /// A const is not serialized, so presets cannot change it.
        /// </summary>
        public const int DemoCheckpointInterval = 100_000;
        // "Train for N hours": when >0 the launcher converts this to MaxSteps by
        // benchmarking steps/sec (scaling for GPU training), measured once and cached.
        public float TrainHours = 0f;

        public int AutoEvalRuns = 5;
        public bool UseGpu = true;
        public float StopAtEndingRate = 0.9f;
        public string InitModel = "";             // imitation model to initialize from
        // Curriculum scheduler.
        // "weighted": pick opponents in proportion to eval weakness; "must_beat":
        // concentrate on opponents the agent fails to beat. Strength >1 sharpens.
        public string Curriculum = "weighted";
        // Episode progression mode: "stage-pool" = the balanced multi-stage curriculum
        // (6 stages, ~50-150k steps/opponent); "arcade" = start/continue at stage 1
        // and progress in order until game over (practice/experiment mode).
        public string EpisodeMode = "stage-pool";
        // 고정 적 모드: stage-pool 학습이 로드된 스테이트의 상대를 그대로 고정한다.
        // 12 env = 스테이지당 2환경, 2차 학습은 이 모드로(조각별 체감 승률).
        public bool FixedOpponents = false;
        // 무피해 필살기 감점(캐릭터별 커스텀 감지): 류=파동권(metsu id26 슬롯 단독),
        // 켄=드래곤킥(id43 holder).
        public float NonProjectileWhiffPenalty = 0f;
        public float TatsumakiDamageMultiplier = 1f; // 용권 명중→피해 보상 배율 (0이면 무보상)
        public bool IgnoreTatsumakiChip = false; // 용권 명중도 피해 양만으로 보상 (제안 2, 피해 방식 학습 한정)
        public float ApproachHitBonus = 0f;          // 50캐릭터 1차: 이동 추격 시 적중/가드 보상
        public float ApproachGuardBonus = 0f;
        public bool SizedContactBonuses = false;     // 50캐릭터 2차: 세기별 접촉 보상
        public float OwnGuardBonus = 0f;
        public bool RoundRewardDecay = false;        // 50캐릭터 2차: 라운드 간 보상 감쇠
        public bool TimeoutNoWin = false;            // 50캐릭터 2차: 기권패+타임오버 시간승
        public bool TechniqueRewardLog = false;      // 50캐릭터 2차: 보상 관측(%config)
        public float GuardDecayRatio = 0.90f;        // 련 완결1차: 노랭킹 가드 감소(피해점수 90%)
        public float TatsumakiDecayRatio = 0.30f;    // 련 완결1차: 노랭킹 용권 초과 피해 감소
        public float NonFormalCommandPenalty = 0f;   // 련 완결1차 선행: 비정식 커맨드 벌점(감사)
        public float ElapsedTimerPenalty = 0f;       // 련 완결1차 선행: 라운드 경과 타이머 벌점(감사)
        public bool FormalCommandMask = false;       // 련 완결1차 선행: 비정식 커맨드 행동 차단
        public string PracticeMode = "";              // "", "attack", "guard": fixed small basic-training cycle
        public bool RefundTimerOnWin = false;        // 기본학습: 승리 시 타임오버 감점 환급
        public int SpecialDamageGraceFrames = 2;     // 운석 대기 포함 무피해 판정 유예 (1~10)
        public int ArcadeStartDelayMax = 3600;       // 기본학습 운석 재료: 새 게임 대기 없음
        public float BonusProgressReward = 0.01f;    // 기본학습 운석 재료: 연출 진행 밀기
        public float ArcadeMatchWinAfterLoss = 2f;   // 아케이드: 진 뒤 스테이지 승리
        public float ArcadeWinHealthMax = 1f;        // 아케이드: 진 뒤 승리 체력보상 상한
        public float ArcadeWinTimeMax = 1f;          // 아케이드: 진 뒤 승리 시간보상 상한
        public bool RoundEndVitals = false;          // 아케이드: 라운드 끝 양자 체력/시간
        public float ArcadeMoveDamageMultiplier = 1f; // 아케이드: 던지기/운석 피해 보상 추가 배율
        public float ArcadeSpecialTakenMultiplier = 1f; // 아케이드: 던지기/운석만 피격 감점 배율
        public int ArcadeMoveCreditFrames = 60;      // 이동 피해 기억 시간(약 1.5동작)
        public int ArcadeMoveMinPixels = 1;          // 이동으로 인정할 최소 인접 거리
        public bool WaitForActionable = false;       // 공중/운석 종료 전까지 결정 보류·쿨타임 정지
        public bool FrameDiscount = false;           // 행동 대기 동안 줄인 시간만큼 보상 할인
        public int DiscountUnitFrames = 4;           // 기준 프레임(60Hz≈25Hz)
        public float CurriculumStrength = 2f;       // fight-rate exponent (>1 = stronger focus)
        public bool CollectWithBT = false;          // collect behavior states with the balanced BT
        // ONE shared handicap for both BT collection and PPO training
        // (Difficulty.Level proportions) — the agent must beat exactly the
        // opponent it is taught by.
        public int Difficulty = -1;                 // -1 = 만렙(전부 만렙); 0-9 = 원본 보급난이도
        public bool VersionPool = false;                // stage-opponent version pool (self-play)
        public float VersionPoolRatio = 0.2f;           // share of envs sampling from the run's own checkpoints
        public List<string> VersionPoolModels = new List<string>();  // extra frozen opponents (file names) blended into the pool
        public string ActionMode = "bt";            // 행동체계. 구버전 프리셋은 전부 BT로 수집, theta는 기능 삭제
        // Who the opponent env plays: game AI, or a previously trained run policy.
        public string Opponent = "cpu";                 // "cpu" | "selfplay"
        // Self-play swaps the opponent's policy from the CURRENT run, so it needs
        // its own cadence (single writer = env 0, which is us).
        public int SelfPlaySaveSteps = 20000;           // how often to refresh the shared opponent
        public int SelfPlaySwapSteps = 10000;           // how often envs pick up the refreshed opponent
        public int SelfPlayTeamChange = 100_000;
        public int SelfPlayWindow = 10;
        public float SelfPlayLatestRatio = 0.5f;
        public int Envs = 0;                            // 0 = auto
        /// <summary>
        /// Null is treated as off, because Validate only tests for == true.
        /// </summary>
        public bool? LadderFixedStarts;
        public int? LadderLessonEnvs;
        public int DecisionFrames = 4;
        // 단계별 대전(ladder) 학습의 커리큘럼/보상 튜닝 (EpisodeMode=ladder에만 사용 = 개별 학습 실행의 반복 실험 노브)
        public float LadderHadokenMultiplier = 1.5f;     // 파동권 피해점수 배율
        public float LadderTakenMultiplier = 1.0f;       // 받은 피해 감점 배율
        public float LadderTatsumakiPenalty = 0.05f;     // 용권(625) 0 막고 피해 감점분(기본 0.25→0.30 = 총 0.35)
        public float LadderDodgeReward = 0.05f;          // 버텨서 넘기기(21프레임 무피해 생존) 보상
        public float LadderFallingMultiplier = 1.5f;    // 가일: 버텨서-파서-이기기 행동 유도 파괴 보상 배율
        public float LadderBonusScale = 0.0001f;         // 가중치를 체력 비례로 (몸 상태별 난이도 차등, 고정 3배분 대체)
        public int LadderComboGapFrames = 40;            // 콤보 인정 간격 = 40프레임(0.67초, 이전 60=1초에서 단축)
        public int LadderDodgeRewardsPerRound = 5;       // 버티기 보상 라운드당 상한(5회, 프레임이 라운드마다 리셋되니 이전 30→라운드중 누적이던 것)
        public Dictionary<string, Fighting.SituationRewardEntry> SituationRewards = new Dictionary<string, Fighting.SituationRewardEntry>();
        public Dictionary<string, float> RewardMultipliers = new Dictionary<string, float>();
        public bool SituationLog = false;
        // ON = 같은 행동의 상황별 리워드 보상을 회수 — 프리셋 행동(예: 제자리 운석허참)이 최대 품질의 차례를 자기가 독점, 상위 우선순위 액션 픽(약공격 막힘 등)은 다른 행동의 리워드로 채워짐(기본 OFF = 도달 무관 전체 유지)
        public bool SituationReclaim = false;
        public Dictionary<string, Fighting.SkillRewardEntry> SkillRewards = new Dictionary<string, Fighting.SkillRewardEntry>();
        // 50캐릭터 도달 보조과제: 같은 학습 실행에 합류하는 등거리 접근 과제의 멀티태스킹 활성화
        // (OFF면 기존 학습 정준 경로 —thinker 할당 고리 포함— 코드를 통과하지 않는다)
        public bool ExtendedTasks = false;
        public int AirDecisionFrames = 0;          // 건량정찰 L3-A: 건량이 점령한 공중에서만 결정 주기
        public RewardConfig Rewards = new RewardConfig();
        /// <summary>
        /// On load, a saved ArcadeRewards object replaces this instance, so any field missing from
        /// the file takes RewardConfig's own default, not the value set here.
        /// </summary>
        public RewardConfig ArcadeRewards = new RewardConfig {
            DamageDealt = 1f, DamageTaken = 1f, MatchWin = 3f, GameOver = 3f,
            Ending = 10f, RoundWin = 0f, RoundLoss = 0f, NewStage = 0f,
            TimePenalty = 0f, TradeFrames = 0, ApproachMin = 0, MoveHitJump = 0f, WhiffSpecial = 0f, TimeOver = 1f,
        };

        // PPO hyperparameters.
        public float LearningRate = 3e-4f;
        public int BatchSize = 512;
        public int BufferSize = 8192;
        public int HiddenLayers = 2;
        public int HiddenUnits = 128;
        public float Gamma = 0.995f;
        public float Lambda = 0.95f;
        public float Beta = 5e-3f;
        public int TimeHorizon = 256;
        public int NumEpoch = 3;

        // Behavior cloning: seed the policy by supervised imitation on BT
        // scout observations/actions (saved from a BT run), then PPO continues
        // during exploration/eval. No reward needed for the imitation stage.
        public string DemoPath = "";   // empty = disabled
        public float BcStrength = 0.5f;
        public int BcSteps;

        /// <summary>
        /// With demo versions on (DemoVersionMinutes &gt; 0), the interval is capped at
        /// DemoCheckpointInterval; otherwise CheckpointInterval is used as is. Example: 50_000
        /// stays 50_000, but 200_000 becomes 100_000 while demo minutes are positive.
        /// </summary>
        public int EffectiveCheckpointInterval =>
            DemoVersionMinutes <= 0 || DemoCheckpointInterval >= CheckpointInterval
                ? CheckpointInterval
                : DemoCheckpointInterval;
        /// <summary>
        /// Only "attack" and "guard" count. Any other non-empty PracticeMode is rejected by
        /// Validate.
        /// </summary>
        public bool Practice => PracticeMode == "attack" || PracticeMode == "guard";

        /// <summary>
        /// "tactics" is treated as a BT mode as well as "bt".
        /// </summary>
        public static bool IsBt(string mode) => mode == "bt" || mode == "tactics";

        public static string PresetDir => Path.Combine(ProjectPaths.Training, "presets");

        public TrainingPreset Clone() => FromJson(ToJson());

        public string ToJson() => JsonConvert.SerializeObject(this, Formatting.Indented);

        public static TrainingPreset FromJson(string json)
        {
            // Missing preset fields keep the defaults above.
            var s = new JsonSerializerSettings
            {
                ObjectCreationHandling = ObjectCreationHandling.Replace,
            };
            // Replace builds fresh lists, dictionaries and RewardConfig objects instead of filling
            // the defaults. Without it, Newtonsoft's reuse would append a saved ["ken"] to the
            // default ["ryu"] list. A JSON null literal yields a default preset.
            return JsonConvert.DeserializeObject<TrainingPreset>(json, s) ?? new TrainingPreset();
        }

        public void Save(string name)
        {
            System.IO.Directory.CreateDirectory(PresetDir);
            // Distinct names can sanitize to the same file ("a b" and "a_b"), and the later save
            // overwrites the earlier one.
            File.WriteAllText(Path.Combine(PresetDir, Sanitize(name) + ".json"), ToJson());
        }

        /// <summary>
        /// A missing preset makes File.ReadAllText throw FileNotFoundException. Names returned by
        /// List() load back because they are already sanitized.
        /// </summary>
        public static TrainingPreset Load(string name) =>
            FromJson(File.ReadAllText(Path.Combine(PresetDir, Sanitize(name) + ".json")));

        public static IReadOnlyList<string> List()
        {
            // No presets folder means no presets yet, so this returns an empty list instead of
            // throwing.
            if (!Directory.Exists(PresetDir)) return new List<string>();
            return Directory.GetFiles(PresetDir, "*.json")
                .Select(Path.GetFileNameWithoutExtension)
                .OrderBy(n => n).ToList();
        }

        /// <summary>
        /// Null or empty becomes "preset". Any character other than a letter, digit, '_' or '-'
        /// becomes '_', so the file always lands directly in PresetDir. Example: "my run.v2"
        /// becomes "my_run_v2". Non-Latin letters are kept.
        /// </summary>
        public static string Sanitize(string name)
        {
            var sb = new System.Text.StringBuilder();
            foreach (char c in name ?? "")
                sb.Append(char.IsLetterOrDigit(c) || c == '_' || c == '-' ? c : '_');
            // A name made only of spaces still gives "___" rather than "preset".
            return sb.Length > 0 ? sb.ToString() : "preset";
        }

        // Value errors that are cheap and safe to catch before launching.
        public List<string> Validate()
        {
            // Returns one message per broken rule. An empty list means the preset passed. This
            // method never throws for bad values.
            var e = new List<string>();
            if (Characters == null || Characters.Count == 0)
                e.Add("학습할 캐릭터를 하나 이상 고르세요");
            if (Envs < 0 || Envs > 64) e.Add("병렬 환경 수는 0(자동)~64");
            if (DecisionFrames < 1 || DecisionFrames > 30)
                e.Add("결정당 프레임은 1~30");
            // BatchSize must be at least 16, and BufferSize at least BatchSize. The defaults 512
            // and 8192 pass.
            if (BatchSize < 16 || BufferSize < BatchSize)
                e.Add("버퍼 크기는 배치 크기 이상이어야 합니다");
            if (HiddenLayers < 1 || HiddenUnits < 8) e.Add("네트워크 크기가 너무 작습니다");
            if (MaxSteps < 1000) e.Add("총 스텝 수가 너무 작습니다");
            // Both ends are excluded, so 0 and 1 are rejected.
            if (Gamma <= 0 || Gamma >= 1) e.Add("gamma는 0과 1 사이");
            if (EpisodeMode != "stage-pool" && EpisodeMode != "arcade" && EpisodeMode != "ladder")
                e.Add("알 수 없는 학습 진행 모드");
            bool ladder = EpisodeMode == "ladder";
            // && binds tighter than ||, so the 10-or-12 env count applies only with fixed starts.
            // The single-character, CPU, no-pool and no-practice rules apply to every ladder run.
            if (ladder && (LadderFixedStarts == true && Envs != 10 && Envs != 12
                    || Characters.Count != 1 || FixedOpponents || Practice
                    || Opponent != "cpu" || VersionPool))
                e.Add(LadderFixedStarts == true
                    ? "예전 배치 단계별 대전은 캐릭터 1명·CPU·10환경(+과제 2 = 12)으로 설정하세요"
                    : "단계별 대전은 캐릭터 1명·CPU로 설정하세요");
            // Skill rewards are validated against the one character. With several characters, any
            // non-empty SkillRewards is an error.
            if (Characters != null && Characters.Count == 1)
                e.AddRange(SF2AI.Core.Fighting.SkillRewardConfig.Validate(SkillRewards, Characters[0]));
            else if (SkillRewards != null && SkillRewards.Count > 0)
                e.Add("기술 보상은 캐릭터 1명 학습에서만 쓸 수 있습니다");
            // 단계별 1대1 모드는 캐릭터별 전용 스테이지 시작 스테이트 필수
            if (ladder && Characters.Count == 1 && !File.Exists(Path.Combine(
                    ProjectPaths.States, Characters[0], "ladder", "stage01_ryu.state")))
                e.Add(Characters[0] + ": 단계별 대전 시작 스테이트가 없습니다 (Training/scripts/make_ladder_states.py)");
            if (ArcadeStartDelayMax < 0 || ArcadeStartDelayMax > 36000) e.Add("새 게임 대기 상한은 0~36000프레임");
            // Shared practice/continuous-run restriction.
            if (EpisodeMode == "arcade" || FixedOpponents)
            {
                // Arcade and fixed-opponent runs cannot mix with self-play, the version pool or BT
                // collection.
                if (Opponent == "selfplay" || VersionPool || CollectWithBT)
                    e.Add("아케이드 연속 학습에서는 셀프 플레이·버전 풀·BT 스테이트 수집을 끄세요");
            }
            if (PracticeMode != "" && !Practice) e.Add("알 수 없는 기본학습 과제");
            // Practice chains into other rules. It requires FrameDiscount, which requires
            // WaitForActionable (246). It also requires FormalCommandMask, which requires
            // ActionMode "bt", a CPU opponent and a zero command penalty (271).
            if (Practice && (FixedOpponents || EpisodeMode != "stage-pool"
                || Characters.Count != 1 || Characters[0] != "ryu" || !FrameDiscount
                || !FormalCommandMask))
                e.Add("기본학습은 류·대전·현재 행동형식으로 설정하세요");
            // Deciding at the actionable point is not used by ordinary stage-pool runs.
            if (WaitForActionable && EpisodeMode == "stage-pool"
                && !FixedOpponents && !Practice)
                e.Add("행동 가능 시점 결정은 아케이드 연속 모드에서 사용하세요");
            if (FrameDiscount)
            {
                // An InitModel is tolerated only for practice or ladder runs. The same exemption
                // appears in the command-mask rule (271).
                if ((EpisodeMode == "stage-pool" && !FixedOpponents && !Practice)
                    || !WaitForActionable || Opponent != "cpu" || VersionPool
                    || (!string.IsNullOrEmpty(InitModel) && !Practice && !ladder))
                    e.Add("시간 기준 할인은 초기 모델 없이 새 아케이드 CPU 학습에서 사용하세요");
            }
            // DiscountUnitFrames is checked only while FrameDiscount is on.
            if (FrameDiscount && DiscountUnitFrames < 1)
                e.Add("할인 기준 프레임은 1 이상");
            // These minimums apply in every episode mode. The defaults of 1 pass.
            if (ArcadeMoveDamageMultiplier < 1f || ArcadeSpecialTakenMultiplier < 1f
                || ArcadeMoveCreditFrames < 1 || ArcadeMoveMinPixels < 1)
                e.Add("이동/필살기 피해 배율은 1 이상, 이동 기억 시간·거리는 1 이상");
            if (NonProjectileWhiffPenalty < 0 || SpecialDamageGraceFrames < 1 || SpecialDamageGraceFrames > 10)
                e.Add("무피해 필살기 감점은 0 이상, 피해 반영 대기는 1~10프레임");
            // 캐릭터별 커스텀 감지가 있는 류(파동권)·켄(드래곤킥)만
            if (NonProjectileWhiffPenalty > 0
                && (Characters == null || Characters.Any(c => c != "ryu" && c != "ken")))
                e.Add("무피해 필살기 판정은 기술 ID가 검증된 류·켄만 지원합니다");
            if (FixedOpponents)
            {
                // Envs must be exactly 12, so 0 (auto) fails here.
                if (EpisodeMode != "stage-pool" || Envs != 12)
                    e.Add("상대 고정은 기존 스테이지 풀·12환경으로 설정하세요");
            }
            if (TatsumakiDamageMultiplier < 0 || TatsumakiDamageMultiplier > 1)
                e.Add("용권 피해 보상 배율은 0~1");
            if (NonFormalCommandPenalty < 0 || ElapsedTimerPenalty < 0)
                e.Add("Command/timer penalties must be nonnegative");
            if (FormalCommandMask && (ActionMode != "bt" || Opponent != "cpu" || VersionPool
                || (!string.IsNullOrEmpty(InitModel) && !Practice && !ladder)
                || NonFormalCommandPenalty != 0))
                e.Add("정식 커맨드 차단은 초기 모델 없는 CPU BT 새 학습/커맨드 벌점0으로 사용하세요");
            if (GuardDecayRatio < 0 || GuardDecayRatio > 1
                || TatsumakiDecayRatio < 0 || TatsumakiDecayRatio > 1)
                e.Add("Reward decay ratio must be 0..1");
            // A negative OwnGuardBonus is always an error. Sized contact bonuses also need arcade
            // mode or fixed opponents, and cannot be combined with approach bonuses or a move
            // multiplier other than 1.
            if (OwnGuardBonus < 0 || (SizedContactBonuses
                && ((EpisodeMode != "arcade" && !FixedOpponents)
                || ArcadeMoveDamageMultiplier != 1 || ApproachHitBonus != 0 || ApproachGuardBonus != 0)))
                e.Add("세기별 접촉 보상은 기존 고정 접촉점수·이동 배율과 중복할 수 없습니다");
            // Hit must be at least guard, and guard at least 0. Example: hit 0.1 with guard 0.2 is
            // rejected.
            if (ApproachGuardBonus < 0 || ApproachHitBonus < ApproachGuardBonus
                || ((ApproachHitBonus > 0 || ApproachGuardBonus > 0)
                && ((EpisodeMode != "arcade" && !FixedOpponents) || ArcadeMoveDamageMultiplier != 1)))
                e.Add("접근 접촉 보너스는 적중≥가드≥0, 기존 이동 피해 배율은 1로 설정하세요");
            // 용권 조정 파라미터(50%·칩면역)는 류/켄 피해점수 방식의 연속학습 고정 상대에서만
            if ((TatsumakiDamageMultiplier != 1f || IgnoreTatsumakiChip)
                && ((EpisodeMode != "arcade" && !FixedOpponents)
                    || (Characters == null || Characters.Any(c => c != "ryu" && c != "ken"))))
                e.Add("용권 보상 조정은 현재 피해 보상 방식의 류·켄 학습에서 사용하세요");
            return e;
        }
    }
}
