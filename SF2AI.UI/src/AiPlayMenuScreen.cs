/*
 * A menu screen for picking a character, an AI version (the built-in BT or one of that character's
 * registered trained versions), arcade or versus mode and an evaluation count, and then either
 * starting a demo match or running an evaluation batch. Every edit goes through Rebuild, which
 * recreates all rows and the menu while keeping the cursor position. Row adds each row's
 * left/right handler to _adjust in menu order, so Menu.Index indexes both. An evaluation runs in
 * steps from Tick, refreshing the list twice a second and showing the final figures in the status
 * label. Leaving the screen disposes an unfinished runner.
 */
using System;
using System.Collections.Generic;
using SF2AI.Agents;
using SF2AI.Core;
using SF2AI.Core.Training;
using UnityEngine;
using UnityEngine.UIElements;
using Mathf = UnityEngine.Mathf;

namespace SF2AI.UI
{
    /// <summary>
    /// AI 플레이 메뉴. 캐릭터 → 버전(BT 기본 또는 등록된 학습 버전) → 아케이드/대전 → 시작.
    /// 선택한 버전의 평가 모드 실행과 "버전 비교" 표(VersionList)를 함께 보여 준다.
    /// </summary>
    public sealed class AiPlayMenuScreen : Screen
    {
        private readonly VisualElement _list;
        private readonly Label _status;
        private readonly VersionList _versions = new VersionList();
        /// <summary>
        /// One entry per row added through Row, with null for rows that have no ◀ ▶ adjustment.
        /// Entries that VersionList adds to the menu get no slot here, so the list can be shorter
        /// than the menu.
        /// </summary>
        private readonly List<Action<int>> _adjust = new List<Action<int>>();
        private int _charIndex;
        private int _versionIndex;                 // 0 = BT, 1..n = versions
        private bool _versus;
        private int _runs = 10;
        /// <summary>
        /// Allowed evaluation counts. ◀ ▶ steps through them without wrapping.
        /// </summary>
        private static readonly int[] RunChoices = { 3, 5, 10, 20, 50 };
        private EvaluationRunner _eval;
        private float _nextUi;

        public AiPlayMenuScreen() : base("AiPlayMenu")
        {
            Root.AddToClassList("page");
            Root.Add(Title("AI 플레이"));
            _status = new Label("◀ ▶ 변경   확인 = 실행   취소 = 뒤로");
            _status.AddToClassList("hint");
            Root.Add(_status);
            var scroll = new ScrollView { style = { flexGrow = 1 } };
            Root.Add(scroll);
            _list = scroll.contentContainer;
            // IndexOf returns -1 when the saved character is not in the list, and Max turns that
            // into the first character.
            _charIndex = Math.Max(0, System.Array.IndexOf(PlaySetupScreen.Characters,
                AppSettings.Current.LastModelCharacter ?? "ryu"));
            Rebuild();
        }

        private string Character => PlaySetupScreen.Characters[_charIndex];
        private List<ModelEntry> Versions => AiSide.Versions(Character);
        /// <summary>
        /// Index 0, or an index past the current version count, yields null, which the rest of the
        /// screen treats as BT.
        /// </summary>
        private ModelEntry Selected => _versionIndex <= 0 || _versionIndex > Versions.Count
            ? null : Versions[_versionIndex - 1];

        public EvaluationRunner Evaluation => _eval;

        private void Rebuild()
        {
            // The cursor position is read before the menu is replaced. On the first build Menu is
            // null, so the cursor starts at 0.
            var index = Menu?.Index ?? 0;
            _list.Clear();
            _adjust.Clear();
            Menu = new MenuList();

            Row($"캐릭터: ◀ {PlaySetupScreen.CharLabel(Character)} ▶", d =>
            {
                // Adding Length before the modulo keeps the result non-negative: at index 0 with d
                // = -1 it gives (0 - 1 + N) % N = N - 1.
                _charIndex = (_charIndex + d + PlaySetupScreen.Characters.Length) % PlaySetupScreen.Characters.Length;
                // Versions belong to a character, so the version choice falls back to BT.
                _versionIndex = 0;
                AppSettings.Current.LastModelCharacter = Character;
            });
            Row($"버전: ◀ {(Selected == null ? "BT (태스크 무작위: 학습 모델 없음)" : $"{Selected.Name} ({ModelEntry.ModeLabel(Selected.ActionMode)})")} ▶",
                d => _versionIndex = (_versionIndex + d + Versions.Count + 1) % (Versions.Count + 1));
            Row($"모드: {(_versus ? "대전 모드 (P1/P2 조종 주체를 컨트롤 바에서 선택)" : "아케이드 모드 (AI가 1P로 스테이지 1부터 진행)")}",
                _ => _versus = !_versus);
            Row("▶ 시작", null, Start);
            Row($"평가 횟수: ◀ {_runs}회 ▶", d =>
            {
                var i = Array.IndexOf(RunChoices, _runs);
                // If _runs is not in the list, the step starts from index 2 (10 runs). Clamping
                // means pressing ▶ at 50 stays at 50.
                var next = Mathf.Clamp((i < 0 ? 2 : i) + d, 0, RunChoices.Length - 1);
                _runs = RunChoices[next];
            });
            Row((_eval != null && !_eval.Finished) ? $"평가 중… {_eval.Progress}" : "평가 모드 실행 (선택한 버전)", null, StartEvaluation);
            Row("◀ 뒤로", null, () => Router.Back());

            var header = new Label($"{PlaySetupScreen.CharLabel(Character)} 버전 비교 (평가 지표)");
            header.AddToClassList("hint");
            _list.Add(header);
            // Picking a row in the comparison table selects that version. FindIndex returns -1 if
            // the version is absent, which gives index 0, so the choice falls back to BT.
            _versions.Fill(Character, Menu,
                e =>
                {
                    _versionIndex = Versions.FindIndex(x => x.Id == e.Id) + 1;
                    Rebuild();
                },
                null);
            _list.Add(_versions.Root);
            // Clamping keeps the restored cursor inside the new menu when it has fewer items.
            Menu.Select(Mathf.Clamp(index, 0, Menu.Count - 1));
        }

        private void Row(string text, Action<int> adjust, Action submit = null)
        {
            var b = MenuButton(text);
            b.AddToClassList("mapping-row");
            // Rows without a submit action treat confirm as a ▶ step, and every submit is followed
            // by a Rebuild so the labels update.
            _list.Add(Menu.Add(b, () => { (submit ?? (() => adjust?.Invoke(1)))(); Rebuild(); }));
            _adjust.Add(adjust);
        }

        public override void OnCommand(MenuCommand cmd)
        {
            if (cmd == MenuCommand.Left || cmd == MenuCommand.Right)
                if (Menu.Index < _adjust.Count && _adjust[Menu.Index] != null)
                {
                    _adjust[Menu.Index](cmd == MenuCommand.Right ? 1 : -1);
                    Rebuild();
                    return;
                }
            base.OnCommand(cmd);
        }

        public MatchConfig BuildConfig()
        {
            var cfg = MatchConfig.AiMatch(Character,
                Selected != null ? Controller.RL : Controller.BT, Selected?.Id);
            if (_versus)
                cfg.P2Char = Character == "ken" ? "ryu" : "ken";
            return cfg;
        }

        private void Start() => Router.Push(new DemoScreen(BuildConfig(), "AiPlay"));

        public void StartEvaluation()
        {
            // Requests made while a run is in progress are ignored.
            if (_eval != null && !_eval.Finished)
                return;
            if (Selected == null)
            {
                _status.text = "평가는 등록된 학습 버전만 할 수 있습니다.";
                return;
            }
            try
            {
                // Any previous runner is disposed before it is replaced. If the constructor
                // throws, the message is shown and no runner is kept.
                _eval?.Dispose();
                _eval = new EvaluationRunner(Character, Selected, _runs);
                _status.text = $"평가 시작: {Selected.Name} {_runs}회";
            }
            catch (Exception ex)
            {
                _status.text = $"평가를 시작할 수 없습니다: {ex.Message}";
                _eval = null;
            }
        }

        public override void Tick()
        {
            if (_eval == null || _eval.Finished)
                return;
            // The runner advances one bounded step per frame. A false return ends the batch, and
            // the result is read, shown and the runner disposed.
            if (!_eval.Step(3000))
            {
                var r = _eval.Result;
                _status.text = $"평가 완료: 엔딩 도달률 {r.EndingRate:P0}, 평균 도달 스테이지 {r.AvgStage:0.0}, 평균 잔여 체력 {r.AvgHealthLeft:0} ({r.Runs}회)";
                _eval.Dispose();
                Rebuild();
                return;
            }
            // Rebuilding is throttled to every 0.5 s of unscaled time so the progress label
            // updates without a rebuild every frame.
            if (Time.unscaledTime >= _nextUi)
            {
                _nextUi = Time.unscaledTime + 0.5f;
                Rebuild();
            }
        }

        public override void OnExit()
        {
            // A runner that has already finished was disposed in Tick, so only an unfinished one
            // is disposed here.
            if (_eval != null && !_eval.Finished)
                _eval.Dispose();
        }
    }
}
