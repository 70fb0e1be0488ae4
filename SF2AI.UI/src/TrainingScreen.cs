/*
 * Builds a Unity UI Toolkit page that edits one shared TrainingPreset through a vertical menu of
 * rows. Each row pairs a button with a label function, an optional ◀ ▶ adjuster and an optional
 * confirm action. Left and Right reach the adjuster only while the TrainingService is Idle, and
 * every change or confirm ends in Refresh. Refresh rebuilds all row labels from the preset and
 * redraws the status text, reward graph and per-stage bars from the service. StartOrStop writes
 * the preset to persistent storage before handing it to the service, so LoadLastPreset can restore
 * it on a later visit; named presets can also be loaded and saved, and a headless child process
 * can be launched to collect stage states.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using SF2AI.Core;
using SF2AI.Core.Training;
using UnityEngine;
using UnityEngine.UIElements;

namespace SF2AI.UI
{
    /// <summary>
    /// 학습 설정 + 상태. 값 목록 형태 — ◀ ▶ 로 값 조절, 확인 = 실행, 취소 = 뒤로.
    /// </summary>
    public sealed class TrainingScreen : Screen
    {
        /// <summary>
        /// The service supplies the state (Idle, Running, Stopping), the results folder, run ids
        /// and live reward data; the screen keeps no training state of its own apart from the
        /// preset and a few cursors.
        /// </summary>
        private readonly TrainingService _svc;
        /// <summary>
        /// The preset is edited in place by every row's adjuster lambda and is the same instance
        /// passed to Start, so edits made here are exactly what the next run receives.
        /// </summary>
        private readonly TrainingPreset _p;
        private readonly Label _status, _detail, _message;
        private readonly Label _stageTitle;
        private readonly RewardGraph _graph;
        /// <summary>
        /// Cached snapshot that feeds the reward graph; Refresh reloads it when it is missing, when
        /// the displayed run id changes, or after 3 seconds.
        /// </summary>
        private TrainingOverviewSnapshot _matchRewardSnapshot;
        private float _nextMatchGraphRefresh;
        private readonly VisualElement _stages;
        private Button _startButton;
        /// <summary>
        /// True when the run row points at an existing results folder; CycleRun mirrors it into
        /// _p.Resume and LoadPreset clears it.
        /// </summary>
        private bool _resume;
        private int _initIndex;
        /// <summary>
        /// Next unscaled time at which Tick may refresh, limiting full UI rebuilds to twice per
        /// second.
        /// </summary>
        private float _nextUi;
        /// <summary>이어서 학습할 모델 후보(캐릭터 기준).</summary>
        public static global::System.Func<string, IEnumerable<string>> ModelCandidates;
        /// <summary>
        /// Handle of the stage-collection child process; while it has not exited, a second launch
        /// is refused and its row shows "(진행 중…)".
        /// </summary>
        private Process _collect;

        // ---- 선택지 목록 ----

        private static readonly long[] StepChoices = { 20_000, 50_000, 100_000, 500_000, 1_000_000,
            2_000_000, 5_000_000, 10_000_000, 20_000_000, 50_000_000 };

        private static readonly int[] CheckpointChoices = { 10_000, 25_000, 50_000, 100_000, 250_000, 500_000 };
        /// <summary>
        /// 0 means automatic evaluation is off, matching the "끔" wording in its row.
        /// </summary>
        private static readonly int[] EvalChoices = { 0, 3, 5, 10, 20 };
        /// <summary>
        /// 0 hours means no time limit; the row then says training runs until MaxSteps.
        /// </summary>
        private static readonly float[] HourChoices = { 0f, 1f, 2f, 3f, 4f, 5f, 6f, 7f, 8f, 9f, 10f,
            12f, 16f, 24f, 36f, 48f };
        /// <summary>
        /// 0 turns demo version saves off; the other entries are minutes that Minutes formats for
        /// the label.
        /// </summary>
        private static readonly int[] DemoChoices = { 0, 10, 15, 20, 30, 45, 60, 90, 120, 180, 240, 360 };

        /// <summary>
        /// Formats minutes as hours where possible: 90 gives "1시간 30분", 120 gives "2시간" and 45
        /// gives "45분".
        /// </summary>
        private static string Minutes(int m) =>
            m >= 60 && m % 60 == 0 ? $"{m / 60}시간" : m >= 60 ? $"{m / 60}시간 {m % 60}분" : $"{m}분";
        /// <summary>
        /// 0 turns auto stop off; the other values are ending rates that the row prints with the P0
        /// percent format, e.g. 0.8 as 80%.
        /// </summary>
        private static readonly float[] EndingChoices = { 0f, 0.5f, 0.8f, 0.9f, 1f };
        private static readonly float[] LrChoices = { 1e-4f, 2e-4f, 3e-4f, 5e-4f, 1e-3f };
        private static readonly int[] BatchChoices = { 128, 256, 512, 1024, 2048 };
        private static readonly int[] BufferChoices = { 2048, 4096, 8192, 16384, 32768 };
        /// <summary>
        /// The list ends at 64 and 512; the network row uses exactly those ends to switch from
        /// changing unit count to changing layer count.
        /// </summary>
        private static readonly int[] UnitChoices = { 64, 128, 256, 512 };
        /// <summary>머신 판정의 학습 슬롯.</summary>
        public static int RecommendedEnvs => MachineLayout.Current().Slots;

        /// <summary>
        /// Lays out a hint line, then a horizontal body split into a 55% scroll list and a side
        /// panel. BuildRows must run after Menu is created, because Row registers each button with
        /// Menu and appends it to _rows in the same order, which keeps menu indexes and row tuples
        /// aligned one to one.
        /// </summary>
        public TrainingScreen(TrainingService svc, TrainingPreset preset) : base("Training")
        {
            _svc = svc;
            _p = preset;

            Root.AddToClassList("page");
            Root.Add(Title("학습"));
            _message = new Label("◀ ▶ 값 변경   확인 = 실행   취소 = 뒤로");
            _message.AddToClassList("hint");
            Root.Add(_message);

            var body = new VisualElement { style = { flexDirection = FlexDirection.Row, flexGrow = 1 } };
            Root.Add(body);

            var scroll = new ScrollView { style = { width = Length.Percent(55), flexShrink = 0 } };
            body.Add(scroll);
            var side = new VisualElement { style = { flexGrow = 1, paddingLeft = 16 } };
            body.Add(side);

            Menu = new MenuList(wrap: false);
            BuildRows(scroll.contentContainer);
            // When the selection changes, the list scrolls to that row's button (tuple Item1);
            // this indexing is only correct because menu indexes and _rows positions match.
            Menu.Selected += i => scroll.ScrollTo(_rows[i].Item1);

            _status = new Label();
            _status.AddToClassList("dialog-message");
            side.Add(_status);
            _detail = new Label();
            _detail.AddToClassList("page-body");
            side.Add(_detail);
            side.Add(new Label("평균 보상") { style = { marginTop = 8 } });
            _graph = new RewardGraph { style = { height = 180, marginTop = 4 } };
            side.Add(_graph);
            _stageTitle = new Label { style = { marginTop = 12 } };
            side.Add(_stageTitle);
            _stages = new VisualElement { style = { flexDirection = FlexDirection.Row, height = 90,
                alignItems = Align.FlexEnd, marginTop = 4 } };
            side.Add(_stages);
            // The basic-practice and ladder panels come from field initializers and sit below the
            // stage bars; RefreshStages hides the bars whenever either panel reports Showing.
            side.Add(_basic);
            side.Add(_ladder);

            // Fills every label once so the page is not blank before the first Tick.
            Refresh();
        }

        /// <summary>
        /// Row tuple: button, label builder, ◀ ▶ adjuster taking -1 or +1 (null for rows that
        /// cannot be adjusted) and confirm action (null means confirm behaves like ▶).
        /// </summary>
        private readonly List<(Button, Func<string>, Action<int>, Action)> _rows =
            new List<(Button, Func<string>, Action<int>, Action)>();
        private readonly BasicPracticePanel _basic = new BasicPracticePanel();
        private readonly LadderPanel _ladder = new LadderPanel();
        /// <summary>
        /// -1 means no preset is chosen; PresetName, LoadPreset and SavePreset treat any
        /// out-of-range index the same way.
        /// </summary>
        private int _presetIndex = -1;

        private void BuildRows(VisualElement list)
        {
            // Falls back to "ryu" when the character queue is empty; ExistingRuns and
            // InitCandidates use the same fallback, so run names and folder lookups agree.
            string firstCharacter = _p.Characters.FirstOrDefault() ?? "ryu";
            string QueueLabel() => "대기열: " + string.Join(" → ", _p.Characters.Select(PlaySetupScreen.CharLabel));

            // Confirm on the queue row leaves the page, because the queue is edited on the
            // character selection screen rather than here.
            Row(list, QueueLabel, adjust: null, submit: () => Router.Back());   // 캐릭터는 캐릭터 선택에서
            // In resume mode the label looks RunId up in the run list; when it is not found,
            // IndexOf gives -1, Math.Max turns that into 0 and the first existing run is shown. In
            // new mode it shows the id the service would assign next.
            Row(list, () => _resume ? "실행: 이어서 " + ExistingRuns().ElementAtOrDefault(Math.Max(0, ExistingRuns().IndexOf(_p.RunId))) : "실행: 새로 시작 " + _svc.NextRunId(firstCharacter),
                d => CycleRun(d), () => CycleRun(1));
            // Steps through StepChoices: a MaxSteps of 300,000 snaps to 100,000 (the last entry
            // not above it), so ▶ gives 500,000 and ◀ gives 50,000.
            Row(list, () => "총 스텝: " + TrainingStatus.FormatSteps(_p.MaxSteps), d => _p.MaxSteps = Pick(StepChoices, _p.MaxSteps, d));
            // The label reads EffectiveCheckpointInterval, while the adjuster changes
            // CheckpointInterval.
            Row(list, () => "체크포인트 간격: " + TrainingStatus.FormatSteps(_p.EffectiveCheckpointInterval), d => _p.CheckpointInterval = Pick(CheckpointChoices, _p.CheckpointInterval, d));
            // Display-only row: with no adjuster and no submit, confirm invokes nothing and only
            // refreshes.
            Row(list, () => "학습 장치: " + (!MachineLayout.CudaChecked ? "CUDA 확인 중"
                : MachineLayout.Current().Cuda ? "CUDA (쓸 수 있으면 무조건 사용)" : "CPU (CUDA 없음)"), adjust: null);
            Row(list, () => _p.AutoEvalRuns <= 0 ? "버전 자동 평가: 끔"
                : $"버전 자동 평가: 학습 후 버전마다 {_p.AutoEvalRuns}회 (스테이지 1부터, 보고서용)",
                d => _p.AutoEvalRuns = Pick(EvalChoices, _p.AutoEvalRuns, d));
            Row(list, () => _p.DemoVersionMinutes <= 0 ? "시연용 버전 저장: 끔"
                : $"시연용 버전 저장: 학습 {Minutes(_p.DemoVersionMinutes)}마다 (◀ ▶ 변경, 버전 폴더에 진행 기록, 학습 후 변환·평가)",
                d => _p.DemoVersionMinutes = Pick(DemoChoices, _p.DemoVersionMinutes, d));
            Row(list, () => $"학습 시간: {(_p.TrainHours <= 0 ? "제한 없음 (총 스텝까지)" : $"{_p.TrainHours:0.#}시간 후 자동 저장·정지")}",
                d => _p.TrainHours = Pick(HourChoices, _p.TrainHours, d));
            Row(list, () => $"목표 달성 시 자동 종료: {(_p.StopAtEndingRate <= 0 ? "끔" : $"엔딩 도달률 {_p.StopAtEndingRate:P0}")}",
                d => _p.StopAtEndingRate = Pick(EndingChoices, _p.StopAtEndingRate, d));
            Row(list, () => "시작 모델: " + (string.IsNullOrEmpty(_p.InitModel) ? "처음부터"
                : Path.GetFileName(_p.InitModel.TrimEnd('\\', '/'))),
                d => CycleInit(d), () => CycleInit(1));
            // ◀ and ▶ both toggle between "arcade" and "stage-pool"; any other stored mode becomes
            // "arcade" on the first press.
            Row(list, () => "학습 진행: " + (_p.EpisodeMode == "arcade"
                ? "아케이드 연속 (1부터·보너스 직접 플레이)" : "기존 스테이지별 세이브 풀"),
                adjust: d => _p.EpisodeMode = _p.EpisodeMode == "arcade" ? "stage-pool" : "arcade");
            Row(list, () => "기존 스테이지 풀 상대 배정: " + (_p.FixedOpponents
                ? "상대당 1환경 · 8스테이지 8명 + 사천왕" : "기존 무작위 추출"),
                adjust: d => _p.FixedOpponents = !_p.FixedOpponents);
            // Moves 0.01 per press, clamped to 0..1.
            Row(list, () => $"장풍 외 필살기 무피해: -{_p.NonProjectileWhiffPenalty:0.00}",
                d => _p.NonProjectileWhiffPenalty = Mathf.Clamp(_p.NonProjectileWhiffPenalty + 0.01f * d, 0f, 1f));
            // The label depends on RoundRewardDecay, but the adjuster always toggles
            // TatsumakiDamageMultiplier between 1 and 1/3, and any other stored value becomes 1.
            Row(list, () => _p.RoundRewardDecay
                ? $"용권 피해 보상: 첫 1배, 이후 ×{_p.TatsumakiDecayRatio:0.##} (라운드별)"
                : $"용권 피해 보상: ×{_p.TatsumakiDamageMultiplier:0.###}",
                adjust: d => _p.TatsumakiDamageMultiplier = _p.TatsumakiDamageMultiplier == 1f ? 1f / 3f : 1f);
            Row(list, () => "용권 가드 피해 보상: " + (_p.IgnoreTatsumakiChip ? "없음" : "지급"),
                adjust: d => _p.IgnoreTatsumakiChip = !_p.IgnoreTatsumakiChip);
            // Both directions toggle. When the hit bonus is 0, both bonuses become 0.2 and the
            // movement damage multiplier is reset to 1; otherwise both bonuses return to 0.
            Row(list, () => $"앞접근 후 기본기 추가 보너스: 적중 +{_p.ApproachHitBonus:0.0} / 가드 +{_p.ApproachGuardBonus:0.0}", d =>
            {
                bool on = _p.ApproachHitBonus == 0f;
                _p.ApproachHitBonus = _p.ApproachGuardBonus = on ? 0.2f : 0f;
                if (on) _p.ArcadeMoveDamageMultiplier = 1f;
            });
            // Turning sized bonuses on zeroes the two approach bonuses and resets the movement
            // damage multiplier to 1; turning them off leaves those values as they are.
            Row(list, () => "세기별 추가점수: " + (_p.SizedContactBonuses
                ? "앞점프 적중 .10/.15/.20 (가드 .025/.05/.075) · 이동일반 .10/.15/.20 · 이동필살기 .15/.20/.25" + (_p.RoundRewardDecay ? " (용권 제외)" : "") : "끔"),
                d =>
                {
                    _p.SizedContactBonuses = !_p.SizedContactBonuses;
                    if (_p.SizedContactBonuses) { _p.ApproachHitBonus = _p.ApproachGuardBonus = 0f; _p.ArcadeMoveDamageMultiplier = 1f; }
                });
            // The adjuster always changes OwnGuardBonus in 0.05 steps within 0..1; the decay ratio
            // shown in round-decay mode is not editable from this row.
            Row(list, () => _p.RoundRewardDecay
                ? $"가드: 첫 +{_p.OwnGuardBonus:0.00}, 이후 ×{_p.GuardDecayRatio:0.##} (라운드별, 필살기 절반)"
                : $"내 가드 성공 보너스: +{_p.OwnGuardBonus:0.00}",
                d => _p.OwnGuardBonus = Mathf.Clamp(_p.OwnGuardBonus + 0.05f * d, 0f, 1f));
            // 4 px per press, clamped to 1..128.
            Row(list, () => $"이동 보너스 최소 거리: {_p.ArcadeMoveMinPixels}px (행동 제한 없음)",
                d => _p.ArcadeMoveMinPixels = Mathf.Clamp(_p.ArcadeMoveMinPixels + 4 * d, 1, 128));
            Row(list, () => "행동 결정: " + (_p.WaitForActionable
                ? "공격·경직이 끝난 뒤 (공중 공격 시점은 직접 선택)" : "기존 태스크 입력 종료마다"),
                adjust: d => _p.WaitForActionable = !_p.WaitForActionable);
            Row(list, () => "학습 할인: " + (_p.FrameDiscount
                ? $"게임 {_p.DiscountUnitFrames}프레임 기준" : "선택 횟수 기준"),
                adjust: d => _p.FrameDiscount = !_p.FrameDiscount);
            // 0.1 per press within 1..3; the approach-bonus and sized-bonus rows reset this to 1
            // when they switch on.
            Row(list, () => $"조작 이동 후 적중: 데미지 ×{_p.ArcadeMoveDamageMultiplier:0.0}",
                d => _p.ArcadeMoveDamageMultiplier = Mathf.Clamp(_p.ArcadeMoveDamageMultiplier + 0.1f * d, 1f, 3f));
            Row(list, () => $"필살기 시전 중 피격: 감점 ×{_p.ArcadeSpecialTakenMultiplier:0.0}",
                d => _p.ArcadeSpecialTakenMultiplier = Mathf.Clamp(_p.ArcadeSpecialTakenMultiplier + 0.1f * d, 1f, 3f));
            // 5 frames per press, clamped to 1..180.
            Row(list, () => $"이동 후 공격 시작 인정: {_p.ArcadeMoveCreditFrames}프레임",
                d => _p.ArcadeMoveCreditFrames = Mathf.Clamp(_p.ArcadeMoveCreditFrames + 5 * d, 1, 180));
            // 600 frames per press, clamped to 0..36,000.
            Row(list, () => $"연속 학습: 새 게임 무작위 대기 상한 {_p.ArcadeStartDelayMax}프레임 (임시값)",
                d => _p.ArcadeStartDelayMax = Mathf.Clamp(_p.ArcadeStartDelayMax + 600 * d, 0, 36_000));
            // Dealt and taken move together by 0.25 in the same direction, and Step snaps each to
            // a multiple of 0.25 with a floor of 0.
            Row(list, () => $"연속 보상: 준 데미지 {_p.ArcadeRewards.DamageDealt:0.##} / 받은 데미지 -{_p.ArcadeRewards.DamageTaken:0.##}",
                d => { _p.ArcadeRewards.DamageDealt = Step(_p.ArcadeRewards.DamageDealt, 0.25f, d);
                    _p.ArcadeRewards.DamageTaken = Step(_p.ArcadeRewards.DamageTaken, 0.25f, d); });
            Row(list, () => $"라운드 보상: 승 +{_p.ArcadeRewards.RoundWin:0.##} / 패 -{_p.ArcadeRewards.RoundLoss:0.##}",
                d => { _p.ArcadeRewards.RoundWin = Step(_p.ArcadeRewards.RoundWin, 0.25f, d);
                    _p.ArcadeRewards.RoundLoss = Step(_p.ArcadeRewards.RoundLoss, 0.25f, d); });
            // Match win and game over move together in 0.5 units.
            Row(list, () => $"연속 보상: 2:0 승 +{_p.ArcadeRewards.MatchWin:0.##} / 게임 오버 -{_p.ArcadeRewards.GameOver:0.##}",
                d => { _p.ArcadeRewards.MatchWin = Step(_p.ArcadeRewards.MatchWin, 0.5f, d);
                    _p.ArcadeRewards.GameOver = Step(_p.ArcadeRewards.GameOver, 0.5f, d); });
            Row(list, () => $"연속 보상: 2:1 승 +{_p.ArcadeMatchWinAfterLoss:0.##}",
                d => _p.ArcadeMatchWinAfterLoss = Step(_p.ArcadeMatchWinAfterLoss, 0.5f, d));
            // RoundEndVitals only changes the wording between round settlement and match-win
            // bonus; the same ArcadeWinHealthMax field is stepped either way.
            Row(list, () => _p.RoundEndVitals
                ? $"라운드 체력 정산: 승리 +내 잔여 / 패배 -상대 잔여 (최대 ±{_p.ArcadeWinHealthMax:0.##})"
                : $"연속 보상: 매치 승리 잔여 체력 최대 +{_p.ArcadeWinHealthMax:0.##}",
                d => _p.ArcadeWinHealthMax = Step(_p.ArcadeWinHealthMax, 0.25f, d));
            Row(list, () => _p.RoundEndVitals
                ? $"라운드 시간 정산: 승리 +잔여 / 패배 -잔여 (최대 ±{_p.ArcadeWinTimeMax:0.##})"
                : $"연속 보상: 매치 승리 남은 시간 최대 +{_p.ArcadeWinTimeMax:0.##}",
                d => _p.ArcadeWinTimeMax = Step(_p.ArcadeWinTimeMax, 0.25f, d));
            Row(list, () => $"연속 보상: 타임오버 -{_p.ArcadeRewards.TimeOver:0.##} (승패 무관)",
                d => _p.ArcadeRewards.TimeOver = Step(_p.ArcadeRewards.TimeOver, 0.25f, d));
            Row(list, () => $"연속 보상: 엔딩 +{_p.ArcadeRewards.Ending:0.##}",
                d => _p.ArcadeRewards.Ending = Step(_p.ArcadeRewards.Ending, 1f, d));
            Row(list, () => $"연속 보상: 보너스 성과당 +{_p.BonusProgressReward:0.###} (RAM 검증 전 비활성·임시값)",
                d => _p.BonusProgressReward = Step(_p.BonusProgressReward, 0.01f, d));
            Row(list, () => "커리큘럼: " + (_p.Curriculum == "uniform" ? "고르게" : "약한 스테이지 가중"),
                adjust: d => _p.Curriculum = _p.Curriculum == "uniform" ? "weighted" : "uniform");
            Row(list, () => $"가중 강도: {_p.CurriculumStrength:0.0}",
                d => _p.CurriculumStrength = Mathf.Clamp(_p.CurriculumStrength + 0.5f * d, 0f, 10f));
            // Confirm-only row that calls CollectWithBT; there is no adjuster.
            Row(list, () => "BT로 스테이지 스테이트 미리 수집" + (_collect != null && !_collect.HasExited ? " (진행 중…)" : ""),
                null, CollectWithBT);
            // -1 stands for the default DIP setting (label "기본값"); 0..7 are explicit settings, one
            // step per press.
            Row(list, () => "난이도 DIP: " + (_p.Difficulty < 0 ? "기본값 (권장)" : _p.Difficulty.ToString()),
                d => _p.Difficulty = Mathf.Clamp(_p.Difficulty + d, -1, 7));
            // While off, ▶ only switches the pool on with the stored ratio, and ◀ does nothing.
            // While on, each press moves the ratio by 0.1 within 0..0.9, and reaching about 0
            // switches the pool off and resets the ratio to 0.2. Example: on at 0.2, ◀ gives 0.1,
            // and a second ◀ gives 0, which turns it off with the ratio back at 0.2.
            Row(list, () => $"보조 학습 (버전 풀 대전): {(_p.VersionPool ? $"켬 {_p.VersionPoolRatio:P0}" : "끔")}",
                d =>
                {
                    if (!_p.VersionPool && d > 0) { _p.VersionPool = true; return; }
                    if (_p.VersionPool)
                    {
                        _p.VersionPoolRatio = Mathf.Clamp(_p.VersionPoolRatio + 0.1f * d, 0f, 0.9f);
                        if (_p.VersionPoolRatio <= 0.001f) { _p.VersionPool = false; _p.VersionPoolRatio = 0.2f; }
                    }
                });
            // Passes the preset's own VersionPoolModels list to the picker screen.
            Row(list, () => $"버전 풀 상대: {_p.VersionPoolModels.Count}개 (확인 = 고르기)",
                null, () => Router.Push(new PoolPickScreen(_p.VersionPoolModels)));
            Row(list, () => "상대: " + (_p.Opponent == "selfplay" ? "셀프 플레이 (2P 거울 대전, 과거 버전 스냅샷)" : "아케이드 CPU (학습 목표)"),
                adjust: d => _p.Opponent = _p.Opponent == "selfplay" ? "cpu" : "selfplay");
            // 0 means automatic and shows the machine's slot count. Manual values go from 0 up to
            // the processor count (at least 1), and a warning is appended when they exceed the
            // recommended slots.
            Row(list, () => (_p.Envs <= 0 ? $"병렬 환경 수: 자동 ({RecommendedEnvs}개, 이 PC 학습 슬롯)" : $"병렬 환경 수: {_p.Envs}")
                + (_p.Envs > RecommendedEnvs ? $"  ⚠ 이 PC 슬롯 {RecommendedEnvs} 초과 (스레드·메모리)" : ""),
                d => _p.Envs = Mathf.Clamp(_p.Envs + d, 0, Math.Max(1, Environment.ProcessorCount)));
            // ▶ overwrites the stage-pool Rewards block with fixed values, with match, stage,
            // ending and game-over rewards set to 0; ◀ copies every field from a fresh
            // RewardConfig. Both write into the existing object, which matters because the rows
            // below captured that object.
            Row(list, () => "기존 모드 보상 프리셋: ◀ 아케이드 기본 / ▶ 설계도 6.4", adjust: d =>
            {
                var r = _p.Rewards;
                if (d > 0)
                {
                    r.RoundWin = 2f; r.RoundLoss = 2f; r.DamageDealt = 0.5f; r.DamageTaken = 0.5f;
                    r.TimePenalty = 0.001f; r.MatchWin = 0f; r.NewStage = 0f; r.GameOver = 0f; r.Ending = 0f;
                    Say("설계도 6.4 보상 적용 (라운드 ±2, 데미지 ±0.5, 결정당 -0.001; 매치·스테이지·엔딩 보상 0)");
                }
                else
                {
                    var defaults = new RewardConfig();
                    r.DamageDealt = defaults.DamageDealt; r.DamageTaken = defaults.DamageTaken; r.RoundWin = defaults.RoundWin;
                    r.RoundLoss = defaults.RoundLoss; r.MatchWin = defaults.MatchWin; r.NewStage = defaults.NewStage;
                    r.Ending = defaults.Ending; r.GameOver = defaults.GameOver; r.TimePenalty = defaults.TimePenalty;
                    Say("아케이드 기본 보상 적용");
                }
            });
            // Captures the RewardConfig instance once; every row below reads and writes through
            // it, which is why LoadPreset copies loaded reward values into this instance instead
            // of swapping it.
            var r = _p.Rewards;
            Row(list, () => $"보상: 준 데미지 계수 {r.DamageDealt:0.0#}", d => r.DamageDealt = Step(r.DamageDealt, 0.25f, d));
            Row(list, () => $"보상: 받은 데미지 계수 {r.DamageTaken:0.0#}", d => r.DamageTaken = Step(r.DamageTaken, 0.25f, d));
            Row(list, () => $"보상: 라운드 승 +{r.RoundWin:0.0#} / 패 -{r.RoundLoss:0.0#}",
                d => { r.RoundWin = Step(r.RoundWin, 0.25f, d); r.RoundLoss = Step(r.RoundLoss, 0.25f, d); });
            Row(list, () => $"보상: 매치 승 +{r.MatchWin:0.#}  새 스테이지 +{r.NewStage:0.#}",
                d => { r.MatchWin = Step(r.MatchWin, 0.5f, d); r.NewStage = Step(r.NewStage, 0.5f, d); });
            Row(list, () => $"보상: 엔딩 +{r.Ending:0.#}  게임 오버 -{r.GameOver:0.#}",
                d => { r.Ending = Step(r.Ending, 1f, d); r.GameOver = Step(r.GameOver, 0.5f, d); });
            // 0.0001 per press, floored at 0 but not snapped to a grid.
            Row(list, () => $"보상: 시간 페널티 {r.TimePenalty:0.0000}/결정",
                d => r.TimePenalty = Mathf.Max(0f, r.TimePenalty + 0.0001f * d));
            // 모두 켜기/끔 — ◀ 끔 / ▶ 켬
            Row(list, () => "보상(추가): 모두 권장값 켜기 ▶ / 모두 끄기 ◀",
                d => SetAddedRewards(r, d > 0));
            Row(list, () => $"보상(추가): 필살기 명중 +{r.SpecialHit:0.0#}  (권장 0.2)",
                d => r.SpecialHit = Step(r.SpecialHit, 0.05f, d));
            Row(list, () => $"보상(추가): 필살기 맞음 -{r.SpecialTaken:0.0#}  (권장 0.2)",
                d => r.SpecialTaken = Step(r.SpecialTaken, 0.05f, d));
            Row(list, () => $"보상(추가): 필살기 회피 +{r.SpecialDodge:0.0#}  (권장 0.1)",
                d => r.SpecialDodge = Step(r.SpecialDodge, 0.05f, d));
            // One press moves the move range by 10 px within 0..300 and the projectile range by 5
            // px within 0..200; the label says there is no condition only when both are 0.
            Row(list, () => r.DodgeMoveRange <= 0 && r.DodgeProjectileRange <= 0
                ? "보상(추가): 회피 판정 거리  조건 없음 (0)"
                : $"보상(추가): 회피 판정 거리  동작 {r.DodgeMoveRange}px / 장풍 {r.DodgeProjectileRange}px  (0 = 조건 없음)",
                d =>
                {
                    r.DodgeMoveRange = Mathf.Clamp(r.DodgeMoveRange + 10 * d, 0, 300);
                    r.DodgeProjectileRange = Mathf.Clamp(r.DodgeProjectileRange + 5 * d, 0, 200);
                });
            Row(list, () => $"보상(추가): 잡기 성공 +{r.ThrowLanded:0.0#}  (권장 0.2)",
                d => r.ThrowLanded = Step(r.ThrowLanded, 0.05f, d));
            Row(list, () => $"보상(추가): 잡힘 -{r.Thrown:0.0#}  (권장 0.2)",
                d => r.Thrown = Step(r.Thrown, 0.05f, d));
            Row(list, () => $"보상(추가): 큰 한 방 계수 {r.BigHit:0.0#}  (권장 1.0)",
                d => r.BigHit = Step(r.BigHit, 0.25f, d));
            // 1 HP per press, clamped to 1..100.
            Row(list, () => $"보상(추가): 큰 한 방 기준 {r.BigHitMin:0} HP  (권장 15)",
                d => r.BigHitMin = Mathf.Clamp(r.BigHitMin + d, 1f, 100f));
            // 0 frames disables the trade rule; the maximum is 30.
            Row(list, () => "보상(추가): 맞교환 무효 " + (r.TradeFrames > 0 ? r.TradeFrames + "프레임" : "꺼짐") + "  (권장 4)",
                d => r.TradeFrames = Mathf.Clamp(r.TradeFrames + d, 0, 30));
            // 0.0005 per press, rounded to four decimals and floored at 0; e.g. 0.001 with ▶
            // becomes 0.0015.
            Row(list, () => $"보상(추가): 헛손질(일반기) -{r.Whiff:0.000}/프레임  (권장 0.001)",
                d => r.Whiff = Mathf.Max(0f, Mathf.Round((r.Whiff + 0.0005f * d) * 10000f) / 10000f));
            Row(list, () => $"보상(추가): 걷기 후 적중 +{r.MoveHit:0.0#} ({r.MoveHitFrames}프레임 안)",
                d => r.MoveHit = Step(r.MoveHit, 0.05f, d));
            // A negative value means "same as walking". From that state ▶ copies the current
            // MoveHit as a starting value and ◀ stays at -1; otherwise a step that would go below
            // 0 returns to -1. Example: 0.05 with ◀ gives 0, and another ◀ gives -1.
            Row(list, () => "보상(추가): 점프 후 적중 " + (r.MoveHitJump < 0 ? "걷기와 같음" : $"+{r.MoveHitJump:0.0#}"),
                d => r.MoveHitJump = r.MoveHitJump < 0 ? (d > 0 ? r.MoveHit : -1f)
                    : r.MoveHitJump + 0.05f * d < 0 ? -1f : Step(r.MoveHitJump, 0.05f, d));
            // 0 means the previous task was a move; 5 px per press with no upper bound.
            Row(list, () => r.ApproachMin <= 0 ? "보상(추가): 이동 후 적중 판정: 직전 태스크가 이동"
                : $"보상(추가): 이동 후 적중 판정: 내가 {r.ApproachMin}px 이상 다가간 뒤 (임시값)",
                d => r.ApproachMin = Math.Max(0, r.ApproachMin + 5 * d));
            Row(list, () => r.ApproachReward <= 0f ? "보상(추가): 다가가기: 끔"
                : $"보상(추가): 다가가기 +{r.ApproachReward:0.0#}/100px ({r.ApproachRewardStart}px 밖에서 내가 움직인 만큼, 물러나면 같은 만큼 감점, 임시값)",
                d => r.ApproachReward = Step(r.ApproachReward, 0.05f, d));
            Row(list, () => r.WhiffDist <= 0f ? "보상(추가): 먼 거리 헛손질: 끔"
                : $"보상(추가): 먼 거리 헛손질 -{r.WhiffDist:0.0#}/100px ({r.WhiffDistStart}px 넘는 만큼, 임시값)",
                d => r.WhiffDist = Step(r.WhiffDist, 0.05f, d));
            // 10 px per press, floored at 0.
            Row(list, () => $"보상(추가): 먼 거리 헛손질 시작 거리 {r.WhiffDistStart}px",
                d => r.WhiffDistStart = Math.Max(0, r.WhiffDistStart + 10 * d));
            Row(list, () => $"보상(추가): 타임오버 -{r.TimeOver:0.0#}  (이겨도, 비겨도)",
                d => r.TimeOver = Step(r.TimeOver, 0.5f, d));
            Row(list, () => $"보상(추가): 적중 보너스 +{r.HitBonus:0.0#}/회  (데미지와 별도, 헛손질 고정보다 약간 낮게)",
                d => r.HitBonus = Step(r.HitBonus, 0.05f, d));
            Row(list, () => r.WhiffAsHit <= 0f ? "보상(추가): 헛손질 = 적중 점수 공식: 끔"
                : $"보상(추가): 헛손질 = 적중 점수 공식 x{r.WhiffAsHit:0.0#}  (그 공격이 맞았을 때 점수만큼 감점)",
                d => r.WhiffAsHit = Step(r.WhiffAsHit, 0.25f, d));
            Row(list, () => $"보상(추가): 점프 공격 헛손질 고정 -{r.WhiffJumpFixed:0.0#}  (권장 = 점프 후 적중 값)",
                d => r.WhiffJumpFixed = Step(r.WhiffJumpFixed, 0.05f, d));
            Row(list, () => $"보상(추가): 헛손질(일반기) 고정 -{r.WhiffFixed:0.00#}/회  (권장 0.05, 연타 억제)",
                d => r.WhiffFixed = Step(r.WhiffFixed, 0.01f, d));
            Row(list, () => $"보상(추가): 필살기 완전 헛손질 고정 -{r.WhiffSpecialFixed:0.0#}  (권장 0.5, 장풍·가드 제외)",
                d => r.WhiffSpecialFixed = Step(r.WhiffSpecialFixed, 0.05f, d));
            // Uses the same -1 sentinel scheme as the jump row, but from the sentinel ▶ copies the
            // normal Whiff value, and steps are 0.0005 rounded to four decimals.
            Row(list, () => "보상(추가): 헛손질(필살기) " + (r.WhiffSpecial < 0 ? "일반기와 같음" : $"-{r.WhiffSpecial:0.000}/프레임"),
                d => r.WhiffSpecial = r.WhiffSpecial < 0 ? (d > 0 ? r.Whiff : -1f)
                    : r.WhiffSpecial + 0.0005f * d < 0 ? -1f : Mathf.Round((r.WhiffSpecial + 0.0005f * d) * 10000f) / 10000f);
            Row(list, () => $"학습률: {_p.LearningRate:0.0e0}", d => _p.LearningRate = Pick(LrChoices, _p.LearningRate, d));
            Row(list, () => $"배치 크기: {_p.BatchSize}", d => _p.BatchSize = Pick(BatchChoices, _p.BatchSize, d));
            Row(list, () => $"버퍼 크기: {_p.BufferSize}", d => _p.BufferSize = Pick(BufferChoices, _p.BufferSize, d));
            // Example: 2 × 256 with ▶ becomes 2 × 512, and a further ▶ becomes 3 × 512; at 1 × 64,
            // ◀ stays at 1 × 64.
            Row(list, () => $"네트워크: 은닉층 {_p.HiddenLayers} × 유닛 {_p.HiddenUnits}", d =>
            {
                // ◀ ▶ 이면 유닛 수가 끝까지 간 뒤 은닉층 수로 넘어간다
                if (d > 0 && _p.HiddenUnits >= 512 || d < 0 && _p.HiddenUnits <= 64)
                    _p.HiddenLayers = Mathf.Clamp(_p.HiddenLayers + d, 1, 4);
                else _p.HiddenUnits = Pick(UnitChoices, _p.HiddenUnits, d);
            });
            // 0.001 per press, clamped to 0.9..0.999.
            Row(list, () => $"할인율 gamma: {_p.Gamma:0.000}", d => _p.Gamma = Mathf.Clamp(_p.Gamma + 0.001f * d, 0.9f, 0.999f));
            // ◀ ▶ only choose a preset name; confirm is what loads it.
            Row(list, () => "프리셋 불러오기: " + PresetName(), adjust: d => CyclePreset(d), submit: LoadPreset);
            Row(list, () => "프리셋으로 저장 (확인)", null, SavePreset);
            // The label follows the service state through StartLabel; confirm runs StartOrStop.
            _startButton = Row(list, StartLabel, null, StartOrStop);
            // Calls the service's Kill directly, not RequestStop, then refreshes so the status
            // text updates at once.
            Row(list, () => "강제 종료 (프로세스 모두 정리)", null, () => { _svc.Kill(); Refresh(); });
            Row(list, () => "◀ 뒤로", null, () => Router.Back());
        }

        /// <summary>
        /// Creates one menu button and registers its confirm handler, which runs the submit action
        /// if given, otherwise the adjuster with +1, and then calls Refresh. The tuple is appended
        /// to _rows in the same order buttons are added to Menu, which OnCommand and the scroll
        /// handler rely on.
        /// </summary>
        private Button Row(VisualElement parent, Func<string> label, Action<int> adjust, Action submit = null)
        {
            var b = MenuButton("", "menu-item");
            b.AddToClassList("mapping-row");
            parent.Add(Menu.Add(b, () => { (submit ?? (() => adjust?.Invoke(1))).Invoke(); Refresh(); }));
            _rows.Add((b, label, adjust, submit));
            return b;
        }

        /// <summary>
        /// Left and Right call the selected row's adjuster only when it has one and the service is
        /// Idle; in any other case the command goes to the base screen handler.
        /// </summary>
        public override void OnCommand(MenuCommand cmd)
        {
            // ◀ ▶ 으로 값 조절 (학습 중이 아닐 때)
            if ((cmd == MenuCommand.Left || cmd == MenuCommand.Right)
                && _rows[Menu.Index].Item3 != null && _svc.State == TrainingState.Idle)
            {
                _rows[Menu.Index].Item3(cmd == MenuCommand.Right ? 1 : -1);
                Refresh();
            }
            else base.OnCommand(cmd);
        }

        /// <summary>
        /// Finds the last option not greater than current (index 0 when all are greater), moves d
        /// places and clamps to the list ends. Example with EvalChoices {0,3,5,10,20}: current 7
        /// maps to index 2 (5), and d = +1 returns 10; at 20, d = +1 stays at 20.
        /// </summary>
        private static T Pick<T>(T[] options, T current, int d) where T : IComparable<T>
        {
            int i = Math.Max(0, Array.FindLastIndex(options, o => o.CompareTo(current) <= 0));
            return options[Mathf.Clamp(i + d, 0, options.Length - 1)];
        }

        /// <summary>
        /// Adds one step, snaps to the nearest multiple of step and floors at 0. Example with step
        /// 0.25: 0.3 with d = +1 gives 0.55 / 0.25 = 2.2, which rounds to 2, so 0.5; 0.1 with d =
        /// -1 gives -0.25, floored to 0.
        /// </summary>
        private static float Step(float v, float step, int d) =>
            Mathf.Max(0f, Mathf.Round((v + step * d) / step) * step);

        /// <summary>추가 보상 권장 세트 / 전부 끔</summary>
        private void SetAddedRewards(RewardConfig r, bool on)
        {
            // Only the reward amounts switch between recommended and zero; BigHitMin and both
            // dodge ranges are set to the same values in either mode.
            r.SpecialHit = on ? 0.2f : 0f;
            r.SpecialTaken = on ? 0.2f : 0f;
            r.SpecialDodge = on ? 0.1f : 0f;
            r.ThrowLanded = on ? 0.2f : 0f;
            r.Thrown = on ? 0.2f : 0f;
            r.BigHit = on ? 1f : 0f;
            r.BigHitMin = 15f;
            r.TradeFrames = on ? 4 : 0;
            r.Whiff = on ? 0.001f : 0f;
            r.DodgeMoveRange = 100;
            r.DodgeProjectileRange = 50;
            Say(on ? "추가 보상 모두 권장값으로 켬" : "추가 보상 모두 끔");
        }

        // ---- 학습 실행 ----

        private List<string> ExistingRuns()
        {
            string ch = _p.Characters.FirstOrDefault() ?? "ryu";
            // Without a results folder the list is empty, so CycleRun can only offer a new run.
            if (!Directory.Exists(_svc.ResultsDir)) return new List<string>();
            // Run folders are matched by the "<character>_" prefix and sorted by name, so the
            // cycle order stays the same between calls.
            return Directory.GetDirectories(_svc.ResultsDir, ch + "_*")
                .Select(Path.GetFileName).OrderBy(s => s).ToList();
        }

        /// <summary>▶/◀ 실행 모드: 새로 시작 → 버전 A → 버전 B → … 순환</summary>
        private void CycleRun(int d)
        {
            // Index -1 stands for "new run", so the cycle has runs.Count + 1 positions. With two
            // runs: new, ▶ run 0, ▶ run 1, ▶ back to new; ◀ from new goes to run 1. A resume id
            // that is no longer listed counts as -1.
            var runs = ExistingRuns();
            int i = _resume ? runs.IndexOf(_p.RunId) : -1;
            i += d;
            if (i >= runs.Count) i = -1;
            if (i < -1) i = runs.Count - 1;
            _resume = i >= 0;
            _p.Resume = _resume;
            // Resume and RunId are written together so the preset handed to Start matches what the
            // label shows.
            _p.RunId = _resume ? runs[i] : "";
        }

        /// <summary>이어서 학습할 수 있는 모델들: ModelCandidates + 기존 버전(checkpoint.pt가 있는 것)</summary>
        private List<string> InitCandidates()
        {
            string ch = _p.Characters.FirstOrDefault() ?? "ryu";
            // The empty string is the "from scratch" entry and always sits at index 0.
            var list = new List<string> { "" };
            if (ModelCandidates != null) list.AddRange(ModelCandidates(ch));
            // Only run folders that contain SF2/checkpoint.pt count; Distinct drops an entry
            // already supplied by ModelCandidates.
            list.AddRange(ExistingRuns()
                .Where(r => File.Exists(Path.Combine(_svc.ResultsDir, r, "SF2", "checkpoint.pt"))));
            return list.Distinct().ToList();
        }

        private void CycleInit(int d)
        {
            var c = InitCandidates();
            // An unknown current model counts as index 0, and adding c.Count before the modulo
            // keeps ◀ from going negative: with 3 candidates at index 0, ◀ gives (0 - 1 + 3) % 3 =
            // 2.
            _initIndex = ((c.IndexOf(_p.InitModel) < 0 ? 0 : c.IndexOf(_p.InitModel)) + d + c.Count) % c.Count;
            _p.InitModel = c[_initIndex];
        }

        private string PresetName()
        {
            // The preset list is fetched on every label refresh rather than cached in a field.
            var items = TrainingPreset.List();
            return _presetIndex < 0 || _presetIndex >= items.Count
                ? (items.Count == 0 ? "(없음)" : "(◀ ▶ 로 고르기)") : items[_presetIndex];
        }

        private void CyclePreset(int d)
        {
            var items = TrainingPreset.List();
            if (items.Count == 0) return;
            // From "none", ▶ lands on the first preset and ◀ on the last; after that the index
            // wraps in both directions.
            _presetIndex = ((_presetIndex < 0 ? (d > 0 ? -1 : 0) : _presetIndex) + d + items.Count) % items.Count;
        }

        private void LoadPreset()
        {
            var items = TrainingPreset.List();
            // Does nothing until a preset has been picked.
            if (_presetIndex < 0 || _presetIndex >= items.Count) return;
            var loaded = TrainingPreset.Load(items[_presetIndex]);
            // The character queue is copied before the JSON overwrite and restored afterwards.
            var chars = _p.Characters.ToList();   // 캐릭터는 캐릭터 선택에서
            var rewards = _p.Rewards;
            // Because JsonCopy replaces nested objects, _p.Rewards can be a new instance after
            // this call.
            JsonCopy(loaded, _p);
            _p.Characters = chars;
            // The reward rows hold the original RewardConfig, so the loaded values are copied into it.
            if (_p.Rewards != null && !ReferenceEquals(_p.Rewards, rewards) && rewards != null)
            {
                JsonConvert.PopulateObject(JsonConvert.SerializeObject(_p.Rewards), rewards,
                    new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
                _p.Rewards = rewards;
            }
            // A loaded preset always starts as a new run, never as a resume.
            _p.RunId = "";
            _p.Resume = _resume = false;
            Say($"프리셋 '{items[_presetIndex]}' 불러옴");
        }

        private void SavePreset()
        {
            var items = TrainingPreset.List();
            // When no preset is selected, a name built from the current month, day, hour and
            // minute is used.
            string name = _presetIndex >= 0 && _presetIndex < items.Count
                ? items[_presetIndex] : "preset_" + DateTime.Now.ToString("MMdd_HHmm", System.Globalization.CultureInfo.InvariantCulture);
            // Saves a clone with the run id and resume flag cleared, so a preset never carries a
            // specific run.
            var clone = _p.Clone();
            clone.RunId = "";
            clone.Resume = false;
            clone.Save(name);
            // Reselects the saved entry by its sanitized name; the index is -1 if the list does
            // not contain it.
            _presetIndex = TrainingPreset.List().ToList().IndexOf(TrainingPreset.Sanitize(name));
            Say($"프리셋 '{name}' 저장: Training/presets/{TrainingPreset.Sanitize(name)}.json");
        }

        /// <summary>
        /// ObjectCreationHandling.Replace makes nested objects and lists be replaced with fresh
        /// ones instead of merged into existing ones.
        /// </summary>
        private static void JsonCopy(TrainingPreset from, TrainingPreset to) =>
            JsonConvert.PopulateObject(from.ToJson(), to, new JsonSerializerSettings
            {
                ObjectCreationHandling = ObjectCreationHandling.Replace,
            });

        private void CollectWithBT()
        {
            // Only one collection process runs at a time.
            if (_collect != null && !_collect.HasExited) return;
            string exe = _svc.EnvExe;
            if (!File.Exists(exe)) { Say("실행 파일이 없습니다: " + exe); return; }
            // The child runs in batch mode without graphics, gets the character queue comma-joined
            // and the project root quoted.
            var psi = new ProcessStartInfo(exe,
                "-batchmode -nographics -collect-stages " + string.Join(",", _p.Characters) +
                " -root " + TrainingConfigWriter.Quote(ProjectPaths.Root))
            { UseShellExecute = false, CreateNoWindow = true };
            _collect = Process.Start(psi);
            Say("BT 스테이지 스테이트 수집 시작 (" + string.Join(", ", _p.Characters.Select(PlaySetupScreen.CharLabel)) + ")");
        }

        /// <summary>
        /// While Stopping, StartOrStop ignores confirm, and this label reflects that wait.
        /// </summary>
        private string StartLabel() => _svc.State switch
        {
            TrainingState.Running => "■ 학습 중지 (체크포인트·ONNX 저장)",
            TrainingState.Stopping => "… 중지하는 중 (저장 대기)",
            _ => _resume ? "▶ 학습 재개" : "▶ 학습 시작",
        };

        /// <summary>
        /// Running requests a stop and Stopping does nothing. Otherwise the preset is saved to disk
        /// first, and Start returns an error string or null; null selects the success message.
        /// </summary>
        private void StartOrStop()
        {
            if (_svc.State == TrainingState.Running)
            {
                _svc.RequestStop();
                Say("중지 요청: 체크포인트와 ONNX를 저장하고 끝냅니다");
                return;
            }
            if (_svc.State == TrainingState.Stopping) return;
            SaveLastPreset(_p);    // 닫아도(씬 리로드) 재시도 준비가 다시 채워진다
            string err = _svc.Start(_p);
            Say(err ?? "학습을 시작했습니다. 메인 메뉴로 나가도 계속 진행됩니다");
        }

        /// <summary>마지막으로 시작한 학습 준비(닫아도 저장 — 다음에 열면 재시도)</summary>
        private const string LastPresetFile = "last_training_preset.json";

        /// <summary>
        /// Looks first for the last started preset in persistentDataPath, then for recommended.json
        /// in the preset folder. Any read or parse failure is logged and a fresh preset with Envs 0
        /// (automatic) is returned.
        /// </summary>
        public static TrainingPreset LoadLastPreset()
        {
            try
            {
                string path = Path.Combine(Application.persistentDataPath, LastPresetFile);
                if (File.Exists(path)) return TrainingPreset.FromJson(File.ReadAllText(path));
                // 없으면 커밋된 권장값으로
                var rec = Path.Combine(TrainingPreset.PresetDir, "recommended.json");
                if (File.Exists(rec)) return TrainingPreset.FromJson(File.ReadAllText(rec));
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[SF2AI] training preset: " + e.Message); }
            return new TrainingPreset { Envs = 0 };
        }

        private static void SaveLastPreset(TrainingPreset p)
        {
            // A failed write is logged instead of thrown, so it does not stop the run from
            // starting.
            try { File.WriteAllText(Path.Combine(Application.persistentDataPath, LastPresetFile), p.ToJson()); }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[SF2AI] training preset: " + e.Message); }
        }

        private static int ReadRecommendedEnvs()
        {
            try
            {
                string md = File.ReadAllText(Path.Combine(ProjectPaths.Root, "Docs", "benchmark.md"));
                var m = Regex.Match(md, @"권장 병렬 환경 수: \*\*N = (\d+)\*\*");
                if (m.Success) return int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception) { /* 벤치마크 파일 없음 → 기본 */ }
            return 6;
        }

        /// <summary>
        /// Messages replace the hint text at the top of the page.
        /// </summary>
        private void Say(string s) => _message.text = s;

        // ---- 주기 갱신 ----

        public override void Tick()
        {
            // Uses unscaled time, so the 0.5 s throttle keeps working when the time scale is 0.
            if (Time.unscaledTime < _nextUi) return;
            _nextUi = Time.unscaledTime + 0.5f;
            Refresh();
        }

        private void Refresh()
        {
            // The reward snapshot is reloaded only when none is loaded, when the service shows a
            // different non-empty run, or once its 3 second timer has passed.
            if (_matchRewardSnapshot == null
                || (!string.IsNullOrEmpty(_svc.DisplayRunId) && _matchRewardSnapshot.RunId != _svc.DisplayRunId)
                || Time.realtimeSinceStartup >= _nextMatchGraphRefresh)
            {
                _matchRewardSnapshot = TrainingOverviewSnapshot.Load(_svc.DisplayRunId);
                _nextMatchGraphRefresh = Time.realtimeSinceStartup + 3f;
            }
            // Every label is re-evaluated, so rows whose wording depends on other fields (such as
            // RoundRewardDecay) change together.
            foreach (var (b, label, _, _) in _rows) b.text = label();
            var a = _svc.Active;
            if (a == null)
            {
                // With no active run, the status shows whether the last run ended in an error plus
                // any post-run status, and the detail shows the error text.
                _status.text = (_svc.LastError != null ? "마지막 학습: 오류" : "진행 중인 학습 없음")
                    + (_svc.PostRunStatus != null ? "  · " + _svc.PostRunStatus : "");
                _detail.text = _svc.LastError ?? "";
            }
            else
            {
                var up = _svc.Elapsed;
                // Takes the latest summary's mean reward; NaN marks "no summaries yet" and is
                // printed as "—".
                float avg = _svc.Rewards.Count > 0 ? _svc.Rewards[_svc.Rewards.Count - 1].MeanReward : float.NaN;
                _status.text = $"{a.RunId} ({PlaySetupScreen.CharLabel(a.Character)}) {(_svc.State == TrainingState.Stopping ? "중지하는 중" : "진행 중")}";
                // Hours come from TotalHours, so runs longer than a day keep counting: 26 h 5 m 3
                // s prints as "26:05:03".
                _detail.text = $"경과 {(int)up.TotalHours:00}:{up.Minutes:00}:{up.Seconds:00}   스텝 {TrainingStatus.FormatSteps(_svc.CurrentStep)} / {TrainingStatus.FormatSteps(a.MaxSteps)}\n" +
                               $"학습 요약 평균 {(float.IsNaN(avg) ? "—" : avg.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture))}   초당 스텝 {_svc.StepsPerSecond:0}" +
                               (a.Queue.Count > 0 ? "\n대기열: " + string.Join(" → ", a.Queue.Select(PlaySetupScreen.CharLabel)) : "");
            }
            // The graph draws from the overview snapshot, not from _svc.Rewards.
            _graph.SetData(_matchRewardSnapshot.Rewards);
            _basic.Refresh(_svc);
            _ladder.Refresh(_svc);
            RefreshStages();
        }

        private void RefreshStages()
        {
            _stages.Clear();
            // When either panel is showing, only the title changes and the bar row is hidden.
            if (_basic.Showing) { _stageTitle.text = "기본학습 진행 · 연속 2점"; _stages.style.display = DisplayStyle.None; return; }
            if (_ladder.Showing) { _stageTitle.text = "단계별 대전 진행"; _stages.style.display = DisplayStyle.None; return; }
            _stages.style.display = DisplayStyle.Flex;
            var wins = _svc.OpponentWins;
            // With an active run the service decides whether bars show arcade stages; otherwise
            // the preset's episode mode decides.
            bool arcade = _svc.Active != null ? _svc.IsArcadeContinuous : _p.EpisodeMode == "arcade";
            _stageTitle.text = arcade ? "스테이지별 통과율 (통과/도전)" : "상대별 라운드 승률 (승리/전체 라운드)";
            for (int i = 0; i < TrainingService.OpponentOrder.Length; i++)
            {
                string pool = TrainingService.OpponentOrder[i];
                // Missing opponent entries become (0, 0) and render as "-".
                var w = wins.TryGetValue(pool, out var x) ? x : (0, 0);
                if (arcade)
                {
                    // Arcade stages are numbered from 1, so column i reads stage i + 1, and
                    // missing counts stay 0; the tuple becomes (reached, cleared) so the same
                    // ratio math gives a pass rate.
                    _svc.ArcadeStageReachedCounts.TryGetValue(i + 1, out int reached);
                    _svc.ArcadeStageClears.TryGetValue(i + 1, out int cleared);
                    w = (reached, cleared);
                }
                // The ratio is the second value over the first: 3 of 12 gives 0.25, a 12.5 px bar
                // and the label "[3/12:25%]".
                float r = w.Item1 > 0 ? w.Item2 / (float)w.Item1 : 0f;
                var col = new VisualElement { style = { flexGrow = 1, alignItems = Align.Center, justifyContent = Justify.FlexEnd, height = Length.Percent(100) } };
                col.Add(new Label(w.Item1 > 0 ? $"[{w.Item2}/{w.Item1}:{r * 100f:0}%]" : "-") { style = { fontSize = 10 } });
                col.Add(new VisualElement { style = { width = Length.Percent(70), height = 50f * r,
                    backgroundColor = new Color(0.35f, 0.65f, 1f) } });
                col.Add(new Label(arcade ? $"{i + 1}스테이지" : TrainingService.KoName(pool)) { style = { fontSize = 10 } });
                _stages.Add(col);
            }
        }
    }
}
