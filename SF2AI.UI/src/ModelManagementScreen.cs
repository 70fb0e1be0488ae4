/*
 * Screens for browsing, editing and registering trained model versions per character, plus a pool
 * picker and placeholder screens. ModelManagementScreen rebuilds its whole menu on every change
 * and lets VersionList add one row per registry entry into that same MenuList. A registry Changed
 * handler only raises a flag, and Tick does the rebuild. The detail screen writes the name and
 * memo back to the registry when a field loses focus and again on leaving. The checkpoint and pool
 * pickers build static lists once in their constructors, and AiPlay turns launch arguments into a
 * match config.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using SF2AI.Core;
using SF2AI.Core.Training;
using UnityEngine;
using UnityEngine.UIElements;

namespace SF2AI.UI
{
    /// <summary>
    /// 학습된 모델(버전) 목록. 목록은 모델 레지스트리에서 읽음.
    /// 정렬: 최신순 / 엔딩 도달률순.
    /// </summary>
    public sealed class VersionList
    {
        /// <summary>
        /// Holds either one button per version or a single hint label, and is emptied at the start
        /// of every Fill.
        /// </summary>
        private readonly VisualElement _container = new();
        /// <summary>
        /// Mirrors the button order exactly, so index N in Shown is the entry behind the Nth
        /// version row.
        /// </summary>
        private readonly List<ModelEntry> _shown = new();

        public VersionList()
        {
            _container.AddToClassList("version-list");
        }

        public VisualElement Root => _container;

        /// <summary>
        /// Read only inside Fill, so a change shows after the next Fill call.
        /// </summary>
        public ModelRegistry.SortOrder Sort { get; set; }

        /// <summary>현재 표시 중인 항목(정렬 포함).</summary>
        public IReadOnlyList<ModelEntry> Shown => _shown;

        /// <summary>
        /// With no Eval, rate and stage show dashes. The suffix is empty when RuntimeReady, the
        /// failure marker when ConvertError is set, and the converting note otherwise. AvgStage
        /// 3.24 prints as "3.2".
        /// </summary>
        public static string Describe(ModelEntry e)
        {
            var rate = e.Eval == null ? "—" : e.Eval.EndingRate.ToString("P0", CultureInfo.InvariantCulture);
            var stage = e.Eval == null ? "—" : e.Eval.AvgStage.ToString("0.0", CultureInfo.InvariantCulture);
            var status = e.RuntimeReady ? "" : (e.ConvertError != null ? "  ⚠ 변환 실패" : "  (변환 중)");
            // The fields are padded to fixed widths (name 24 left, steps 7 right, date 16 left,
            // rate 5 right) so rows line up, but longer values are not cut and will push the later
            // columns right.
            return $"{e.Name,-24} {TrainingStatus.FormatSteps(e.Step),7}  {e.TrainedAt,-16}  엔딩 {rate,5}  평균 스테이지 {stage}{status}";
        }

        /// <param name="picked">확인으로 뽑힌 항목</param>
        /// <param name="label">표시 문자열 — 없으면 Describe</param>
        public void Fill(string character, MenuList menu, Action<ModelEntry> picked, Func<ModelEntry, string> label = null)
        {
            // Version buttons go into the caller's MenuList, so their menu positions depend on how
            // many rows the caller added before calling Fill.
            _container.Clear();
            _shown.Clear();
            _shown.AddRange(ModelRegistry.Sort(ModelRegistry.Instance.List(character), Sort));
            // With no entries only a hint is shown and nothing is added to the menu.
            if (_shown.Count == 0)
            {
                var hint = new Label("등록된 버전이 없습니다. 학습이 끝나거나 중지되면 자동으로 등록됩니다.");
                hint.AddToClassList("hint");
                _container.Add(hint);
                return;
            }

            foreach (var entry in _shown)
            {
                // A null label falls back to Describe.
                var button = new Button { text = (label ?? Describe)(entry) };
                button.AddToClassList("menu-item");
                button.AddToClassList("mapping-row");
                // The foreach variable is fresh per iteration, so each button's callback picks its
                // own entry.
                _container.Add(menu.Add(button, () => picked(entry)));
            }
        }
    }

    /// <summary>모델 관리 — 캐릭터별 버전 목록(최신순·엔딩 도달률순). Esc/◀ 뒤로 = 뒤로.</summary>
    public sealed class ModelManagementScreen : Screen
    {
        private readonly VisualElement _list;
        private readonly Label _pool;
        private readonly VersionList _versions = new();
        /// <summary>
        /// Index into PlaySetupScreen.Characters, kept in range by the clamp in the constructor and
        /// the modulo in CycleChar.
        /// </summary>
        private int _charIndex;
        /// <summary>
        /// Set by the registry handler and cleared in Tick.
        /// </summary>
        private volatile bool _dirty;
        /// <summary>
        /// Stored once so OnExit can unsubscribe the same delegate instance that OnEnter
        /// subscribed.
        /// </summary>
        private readonly Action<string> _onChanged;

        public ModelManagementScreen() : base("ModelManagement")
        {
            Root.AddToClassList("page");
            var top = new VisualElement { style = { flexDirection = FlexDirection.Row, alignItems = Align.Center } };
            var back = new Button(() => Router.Back()) { text = "◀ 뒤로" };
            back.AddToClassList("menu-item");
            back.style.marginRight = 20;
            top.Add(back);
            top.Add(Title("설정 — 모델 관리"));
            Root.Add(top);
            Root.Add(Title("◀ ▶ 캐릭터·정렬 변경   확인 = 버전 상세(이름·메모·삭제)   취소(Esc) = 뒤로", "hint"));
            var listScroll = new ScrollView { style = { flexGrow = 1 } };
            Root.Add(listScroll);
            _list = listScroll.contentContainer;
            _pool = new Label();
            _pool.AddToClassList("page-body");
            Root.Add(_pool);

            // Restores the last viewed character, defaulting to "ryu". An unknown name gives
            // IndexOf -1, which the next line clamps to the first character.
            var idx = Array.IndexOf(PlaySetupScreen.Characters, AppSettings.Current.LastModelCharacter ?? "ryu");
            _charIndex = Math.Max(0, idx);
            // The handler does no UI work, only marks the list as stale for Tick.
            _onChanged = _ => _dirty = true;
            Rebuild();
        }

        private string Character => PlaySetupScreen.Characters[_charIndex];

        public override void OnEnter()
        {
            // Subscribed only while the screen is entered, so a screen left behind does not
            // rebuild.
            ModelRegistry.Instance.Changed += _onChanged;
            Rebuild();
            base.OnEnter();
        }

        public override void OnExit() => ModelRegistry.Instance.Changed -= _onChanged;

        /// <summary>
        /// However many Changed events arrive between ticks, this rebuilds at most once.
        /// </summary>
        public override void Tick()
        {
            if (!_dirty)
            {
                return;
            }

            // Cleared before rebuilding so that a Changed event raised during Rebuild still causes
            // another pass.
            _dirty = false;
            Rebuild();
        }

        private void Rebuild()
        {
            // Saves the cursor before the menu is replaced. On the first call Menu is null, so the
            // cursor starts at 0.
            var keep = Menu?.Index ?? 0;
            _list.Clear();
            // Row order is fixed: character 0, sort 1, checkpoint 2, version rows, then back.
            // OnCommand relies on indices 0 and 1.
            Menu = new MenuList(wrap: false);

            _list.Add(Row($"캐릭터: ◀ {PlaySetupScreen.CharLabel(Character)} ▶", () => CycleChar(1)));
            _list.Add(Row(_versions.Sort == ModelRegistry.SortOrder.Latest ? "정렬: 최신순" : "정렬: 엔딩 도달률순", ToggleSort));
            _list.Add(Row("체크포인트 등록 (학습 중 저장된 지점 고르기)",
                () => Router.Push(new CheckpointPickScreen(Character))));
            _versions.Fill(Character, Menu, e => Router.Push(new ModelDetailScreen(e)));
            _list.Add(_versions.Root);
            _list.Add(Row("◀ 뒤로", () => Router.Back()));
            // Four fixed rows always exist, so Count-1 is at least 3. If versions shrink, for
            // example keep 7 with Count 5, the cursor lands on 4.
            Menu.Select(Mathf.Clamp(keep, 0, Menu.Count - 1));

            // The pool is rebuilt for the current character on every Rebuild, and its entries are
            // listed in stage order.
            var pool = new StageStatePool(Character, RamMap.LoadDefault().CharIds, null);
            _pool.text = "스테이지 스테이트 풀 (" + PlaySetupScreen.CharLabel(Character) + "): " +
                         (pool.Entries.Count == 0
                             ? "없음"
                             : string.Join(", ", pool.Entries.OrderBy(x => x.Stage)
                                 .Select(x => $"{x.Stage} {x.Opponent} ({x.Source})")));
        }

        /// <summary>
        /// Adds to whatever Menu currently is, so it must run after Rebuild has created the new
        /// MenuList.
        /// </summary>
        private Button Row(string text, Action submit)
        {
            var b = MenuButton(text, "menu-item");
            b.AddToClassList("mapping-row");
            Menu.Add(b, submit);
            return b;
        }

        private void CycleChar(int d)
        {
            // Adding the length before the modulo makes backward steps wrap. From index 0 with d =
            // -1 and n characters, the result is (0 - 1 + n) % n = n - 1.
            _charIndex = (_charIndex + d + PlaySetupScreen.Characters.Length) % PlaySetupScreen.Characters.Length;
            // Written to the settings so the next ModelManagementScreen constructor starts on this
            // character.
            AppSettings.Current.LastModelCharacter = Character;
            Rebuild();
        }

        private void ToggleSort()
        {
            // Only two orders exist, so each call flips between them.
            _versions.Sort = _versions.Sort == ModelRegistry.SortOrder.Latest
                ? ModelRegistry.SortOrder.EndingRate : ModelRegistry.SortOrder.Latest;
            Rebuild();
        }

        public override void OnCommand(MenuCommand cmd)
        {
            // Left and Right act on the first two rows only. On the sort row both directions
            // toggle. Every other row and command goes to the base handling.
            if (cmd == MenuCommand.Left || cmd == MenuCommand.Right)
            {
                if (Menu.Index == 0)
                {
                    CycleChar(cmd == MenuCommand.Right ? 1 : -1);
                    return;
                }

                if (Menu.Index == 1)
                {
                    ToggleSort();  // 정렬 행의 ◀▶도 정렬 전환
                    return;
                }
            }

            base.OnCommand(cmd);
        }
    }

    /// <summary>모델 버전 상세 — 이름/메모 편집, 다시 변환, 비교 로그, 삭제.</summary>
    public sealed class ModelDetailScreen : Screen
    {
        private readonly ModelEntry _entry;
        private readonly TextField _name;
        private readonly TextField _memo;
        private readonly Label _info;
        /// <summary>
        /// Message from the most recent compare-log request, null until that button is used.
        /// </summary>
        private string _compare;

        public ModelDetailScreen(ModelEntry e) : base("ModelDetail")
        {
            _entry = e;
            Root.AddToClassList("page");
            Root.Add(Title($"{PlaySetupScreen.CharLabel(e.Character)} — {e.Id}"));
            _name = new TextField("이름") { value = e.Name };
            // Commits on focus-out, and Back commits both fields again, so edits are saved whether
            // the user leaves the field or the screen.
            _name.RegisterCallback<FocusOutEvent>(_ => ModelRegistry.Instance.Rename(_entry, _name.value));
            Root.Add(_name);
            _memo = new TextField("메모") { value = e.Memo, multiline = true };
            _memo.style.minHeight = 48;
            _memo.RegisterCallback<FocusOutEvent>(_ => ModelRegistry.Instance.SetMemo(_entry, _memo.value));
            Root.Add(_memo);
            _info = new Label();
            _info.AddToClassList("page-body");
            Root.Add(_info);

            Menu = new MenuList(wrap: false);
            Root.Add(Menu.Add(MenuButton("이름 편집 (키보드)", "menu-item"), () => _name.Focus()));
            Root.Add(Menu.Add(MenuButton("메모 편집 (키보드)", "menu-item"), () => _memo.Focus()));
            // Starts reconversion and refreshes at once. This screen does not listen to Changed,
            // so a later status appears only on the next Refresh.
            Root.Add(Menu.Add(MenuButton("런타임 형식으로 다시 변환", "menu-item"),
                () => { ModelRegistry.Instance.ConvertAsync(_entry); Refresh(); }));
            Root.Add(Menu.Add(MenuButton("비교 로그 만들기 (3분, 매 프레임)", "menu-item"), () =>
            {
                // An empty path is passed when the entry has no checkpoint file.
                var ck = _entry.Checkpoint != null ? Path.Combine(ModelRegistry.Instance.Dir(_entry), _entry.Checkpoint) : "";
                var note = TrainingService.Instance.StartCompareLog(ck, _entry.Id, 3, "ryu_ladder_01");
                // A non-null note from StartCompareLog is shown as is. Null gets the in-progress
                // message.
                _compare = note ?? "비교 로그를 만드는 중입니다 (약 5분). 결과: Recordings/compare_logs, 요약 Docs/reports/ryu_eval_log.csv";
                Refresh();
            }));
            Root.Add(Menu.Add(MenuButton("삭제", "menu-item"), ConfirmDelete));
            Root.Add(Menu.Add(MenuButton("◀ 뒤로", "menu-item"), Back));
            Refresh();
        }

        private void Refresh()
        {
            var ev = _entry.Eval;
            var evalText = ev == null
                ? "평가: 아직 없음 (AI 플레이 > 평가 모드)"
                : $"평가 {ev.Runs}회 ({ev.EvaluatedAt}): 엔딩 도달률 {ev.EndingRate:P0}, 평균 도달 스테이지 {ev.AvgStage:0.0}, 평균 잔여 체력 {ev.AvgHealthLeft:0}\n" +
                  "상대별 승률: " + string.Join(", ", ev.OpponentWinRate.Select(kv => $"{kv.Key} {kv.Value:P0}"));
            // A negative Difficulty is shown as the default setting. A missing LastMeanReward
            // shows a dash.
            _info.text = $"run {_entry.RunId}, 스텝 {_entry.Step:N0}, 학습 일시 {_entry.TrainedAt}, 마지막 평균 보상 {(_entry.LastMeanReward.HasValue ? _entry.LastMeanReward.Value.ToString("0.000") : "—")}\n" +
                         $"난이도 DIP {(_entry.Difficulty < 0 ? "기본값" : _entry.Difficulty.ToString())}, " +
                         $"런타임 형식 {(_entry.RuntimeReady ? "준비됨 (.sentis)" : _entry.ConvertError ?? "변환 중")}, " +
                         $"이어서 학습용 체크포인트 {(_entry.Checkpoint != null ? "있음" : "없음")}\n" + evalText +
                         (_compare != null ? "\n" + _compare : "");
        }

        private void ConfirmDelete()
        {
            Router.Push(new ConfirmDialog($"'{_entry.Name}' 버전을 삭제할까요? (파일도 지워집니다)", new[]
            {
                ("삭제", (Action)(() => { ModelRegistry.Instance.Delete(_entry); Router.Back(); Router.Back(); })),
                ("취소", (Action)(() => Router.Back())),
            }));
        }

        private void Back()
        {
            // Saves both fields even if they never lost focus, covering edits still in progress.
            ModelRegistry.Instance.Rename(_entry, _name.value);
            ModelRegistry.Instance.SetMemo(_entry, _memo.value);
            Router.Back();
        }

        /// <summary>
        /// Cancel goes through the same save-then-leave path.
        /// </summary>
        protected override void OnCancel() => Back();

        public override void OnCommand(MenuCommand cmd)
        {
            // 이름·메모 칸에 포커스가 있으면 키는 그 칸으로: Backspace는 글자 지우기, WASD·Space는 글자.
            VisualElement focused = Root.panel?.focusController?.focusedElement as VisualElement;
            // When a TextField or anything inside it has focus, menu commands are dropped so the
            // keys reach the field.
            if (focused is TextField || focused?.GetFirstAncestorOfType<TextField>() != null) return;
            base.OnCommand(cmd);
        }
    }

    /// <summary>
    /// 체크포인트 등록 — 이 캐릭터의 학습 중 저장된 지점을 목록에서 고름.
    /// 고르면 등록하고 런타임 형식으로 변환.
    /// </summary>
    public sealed class CheckpointPickScreen : Screen
    {
        public CheckpointPickScreen(string character) : base("CheckpointPick")
        {
            Root.AddToClassList("page");
            Root.Add(Title($"체크포인트 등록 — {PlaySetupScreen.CharLabel(character)}"));
            var list = new ScrollView { style = { flexGrow = 1 } };
            Root.Add(list);
            Menu = new MenuList(wrap: false);

            var reg = ModelRegistry.Instance;
            var resultsDir = TrainingService.Instance.ResultsDir;
            // Runs are directories named "<character>_*" under the results folder, ordered by
            // name. A missing folder gives an empty list.
            var runs = Directory.Exists(resultsDir)
                ? Directory.GetDirectories(resultsDir, character + "_*").Select(Path.GetFileName).OrderBy(s => s).ToList()
                : new List<string>();
            var active = TrainingService.Instance.Active;
            // The active run for this character is added even when its directory is not yet among
            // the listed ones.
            if (active != null && active.Character == character && !runs.Contains(active.RunId))
            {
                runs.Add(active.RunId);
            }

            int shown = 0;
            foreach (var run in runs)
            {
                foreach (var (step, path) in reg.Checkpoints(run))
                {
                    // Entries with id "<run>_<step>" are marked as registered but stay selectable.
                    bool already = reg.Find(character, $"{run}_{step}") != null;
                    var btn = MenuButton($"{run}  {TrainingStatus.FormatSteps(step),7}  {(already ? "(등록됨)" : "")}", "menu-item");
                    btn.AddToClassList("mapping-row");
                    // Deconstructed foreach variables are per iteration, so each button registers
                    // its own run and path, with conversion requested.
                    list.Add(Menu.Add(btn, () => { reg.Register(run, character, path, convert: true); Router.Back(); }));
                    shown++;
                }
            }

            // The count covers checkpoint rows only, taken before the back button is added.
            if (shown == 0)
            {
                list.Add(Title($"저장된 체크포인트가 없습니다 (Training/results/<run>/SF2/SF2-<캐릭터>-<학습종류>-<스텝>.onnx).", "hint"));
            }

            list.Add(Menu.Add(MenuButton("◀ 뒤로", "menu-item"), () => Router.Back()));
        }
    }

    /// <summary>
    /// 버전 풀 고르기 — 상대 버전 여럿을 고른다.
    /// 확인 = 넣기/빼기, ◀ 뒤로 = 나감. 고른 결과는 넘겨받은 목록에 바로 반영된다.
    /// </summary>
    public sealed class PoolPickScreen : Screen
    {
        public PoolPickScreen(List<string> selected) : base("PoolPick")
        {
            Root.AddToClassList("page");
            Root.Add(Title("버전 풀 상대 고르기"));
            Root.Add(Title("확인 = 넣기/빼기. 2P 대전 환경에서 이 버전들이 P2를 맡는다 (실행 가능한 버전만).", "hint"));

            var list = new ScrollView { style = { flexGrow = 1 } };
            Root.Add(list);
            Menu = new MenuList(wrap: false);
            foreach (var ch in PlaySetupScreen.Characters)
            {
                foreach (var e in AiSide.Versions(ch))
                {
                    // Keys take the form "<character>/<id>" and are written straight into the
                    // caller's list, so changes survive leaving this screen.
                    var key = ch + "/" + e.Id;
                    var b = MenuButton("", "menu-item");
                    b.AddToClassList("mapping-row");
                    // This local function captures this row's button, key and entry, so each
                    // toggle relabels only its own row.
                    void Refresh() => b.text =
                        $"{(selected.Contains(key) ? "[v]" : "[ ]")} {PlaySetupScreen.CharLabel(ch),-8} {e.Name}  ({ModelEntry.ModeLabel(e.ActionMode)})";
                    Refresh();
                    list.Add(Menu.Add(b, () =>
                    {
                        // Remove returns false when the key is absent, so one submit either
                        // removes or adds it.
                        if (!selected.Remove(key))
                        {
                            selected.Add(key);
                        }

                        Refresh();
                    }));
                }
            }

            // Checked before the back row is added, so zero means no runnable versions at all.
            if (Menu.Count == 0)
            {
                list.Add(Title("실행 가능한 등록 버전이 없습니다.", "hint"));
            }

            list.Add(Menu.Add(MenuButton("◀ 뒤로", "menu-item"), () => Router.Back()));
        }
    }

    /// <summary>아직 구현 전인 화면의 자리표시. Esc/◀ 뒤로 = 한 단계 뒤.</summary>
    public sealed class PlaceholderScreen : Screen
    {
        /// <summary>
        /// The screen shows a title, a description and only a back row.
        /// </summary>
        public PlaceholderScreen(string name, string title, string description) : base(name)
        {
            Root.AddToClassList("page");
            Root.Add(Title(title));
            var body = new Label(description);
            body.AddToClassList("page-body");
            Root.Add(body);
            Menu = new MenuList(wrap: false);
            Root.Add(Menu.Add(MenuButton("◀ 뒤로", "menu-item"), () => Router.Back()));
        }
    }

    /// <summary>
    /// 학습 탭은 자리표시. AI 플레이는 DemoScreen으로 시작하며,
    /// 런치 인자(p1, p2, p1-char, p2-char, start)가 있으면 그 설정을 쓴다.
    /// </summary>
    public static class PlaceholderScreens
    {
        public static Screen Training() =>
            new PlaceholderScreen("Training", "학습",
                "캐릭터별 진행 현황, 학습 옵션과 프리셋, 시작 모델, 커리큘럼, 대기열, 시작/중지/재개, 보상 그래프.\n(T-D2에서 구현)");

        public static Screen AiPlay()
        {
            // p1/p2 인자가 있으면 그 설정으로 시작
            var args = SF2AI.Core.AppArgs.Current;
            var cli = MatchConfig.AiPlayDefault();
            // Launch arguments apply only when p1 or p2 is given. Otherwise the default AI-play
            // config is used unchanged.
            if (args.Get("p1", null) != null || args.Get("p2", null) != null)
            {
                cli.P1Char = args.Get("p1-char", cli.P1Char);
                cli.P2Char = args.Get("p2-char", cli.P2Char);
                (cli.P1, cli.P1Model) = ParseSide(args.Get("p1", "human"));
                (cli.P2, cli.P2Model) = ParseSide(args.Get("p2", "cpu"));
                // Any start value beginning with "arc" picks Arcade, and everything else picks
                // QuickMatch.
                cli.Start = args.Get("start", "quick").StartsWith("arc") ? StartMode.Arcade : StartMode.QuickMatch;
                return new DemoScreen(cli, "AiPlay", null);
            }

            return new DemoScreen(cli, "AiPlay", null);
        }

        private static (Controller, string) ParseSide(string s)
        {
            // "rl:ryu_v3" gives (RL, "ryu_v3") and "bt:x" gives (BT, "x"). Bare "bt" and "cpu"
            // carry no model. Anything else, including null or empty, becomes Human. The prefix
            // match is case-sensitive.
            s = (s ?? "").Trim();
            if (s.StartsWith("rl:")) return (Controller.RL, s.Substring(3));
            if (s.StartsWith("bt:")) return (Controller.BT, s.Substring(3));
            return s switch
            {
                "bt" => (Controller.BT, null),
                "cpu" => (Controller.Cpu, null),
                _ => (Controller.Human, null),
            };
        }
    }
}
