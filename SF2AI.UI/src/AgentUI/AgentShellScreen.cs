/*
 * Builds the agent shell screen: a header with play shortcuts, an LLM brain picker and a clickable
 * status pill; a chat column on the left; a tab bar, scrolling page area, log dock and combo toast
 * on the right; and two footer rows. The constructor assembles these top to bottom, then reads the
 * "agent-tab" argument and calls Show to open the first tab. Chat input behaviour is handed to a
 * ChatViewState holding the scroll view, input row and hint. The venv install runs on a
 * thread-pool task.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SF2AI.Agents;
using SF2AI.Agents.AgentBridge;
using SF2AI.Core;
using SF2AI.Core.Training;
using UnityEngine;
using UnityEngine.UIElements;

namespace SF2AI.UI.AgentUI
{
    /// <summary>에이전트의 시작 화면.</summary>
    public sealed partial class AgentShellScreen : Screen
    {
        /// <summary>
        /// Both services are shared singletons, read once when the screen is created.
        /// </summary>
        private readonly AgentClient _agent = AgentClient.Instance;
        private readonly TrainingService _svc = TrainingService.Instance;
        private readonly Action _quit;
        /// <summary>
        /// A ConcurrentQueue of actions, so entries can be added from threads other than the one
        /// that takes them out.
        /// </summary>
        private readonly ConcurrentQueue<Action> _main = new ConcurrentQueue<Action>();

        private readonly Label _charLabel = new Label();
        private readonly Label _brainInfo = new Label();
        private readonly Label _statusText = new Label();
        private readonly VisualElement _statusDot = new VisualElement();
        private readonly Label _approveBadge = new Label();
        private readonly ComboToast _combo = new ComboToast();
        /// <summary>-1은 「아직 안 봤다」.</summary>
        private int _streak = -1;
        private readonly VisualElement _statusPill = new VisualElement();
        private readonly CmdKeys _statusKeys = new CmdKeys(false, 26f);
        /// <summary>진행 중 작업 목록 — 상태 pill 클릭으로 연다.</summary>
        private readonly VisualElement _tasks = new VisualElement();
        private bool _statusAnim;
        private float? _lastBudget;
        private readonly DropdownField _brainSel = new DropdownField();
        private readonly VisualElement _chat = new VisualElement();
        private readonly ScrollView _chatScroll = new ScrollView();
        private readonly TextField _chatInput = new TextField();
        private readonly VisualElement _tabBar = new VisualElement();
        private readonly ScrollView _pageScroll = new ScrollView();
        private readonly VisualElement _pageRoot = new VisualElement();
        private VisualElement _page;
        private readonly Label _foot1 = new Label();
        private readonly Label _foot2 = new Label();
        private readonly Label _foot3 = new Label();
        private readonly Label _line1 = new Label();
        private readonly Label _line2 = new Label();
        private readonly Label _line3 = new Label();
        private readonly Label _line4 = new Label();
        /// <summary>
        /// Keyed by tab number, and only the tabs that get a button in the constructor appear here.
        /// </summary>
        private readonly Dictionary<int, Button> _tabButtons = new Dictionary<int, Button>();
        private VisualElement _logPage;
        private string _selectedThread;
        private const float ColName = 420f;
        private const float ColCur = 170f, ColNew = 190f, ColReset = 140f;
        private const float ColSkillName = 200f, ColSkill = 150f;

        private string _selectedTree;
        private int _recSub;
        private string _traceSel;
        private readonly List<JObject> _logRows = new List<JObject>();
        private long _logSeq;
        private bool _logOpen;
        private bool _wasConnected = true;
        private bool _everConnected;
        private string _logLevel = "전체";
        private string _logCat = "전체";
        private VisualElement _logHead;
        private readonly Dictionary<string, Button> _logSortButtons = new Dictionary<string, Button>();
        private string _logSort;
        private bool _logSortDescending;
        private ScrollView _logScroll;
        private Label _logLast;
        private Label _logCounts;
        private JObject _expandedLogRow;
        private JObject _expandedLogStep;
        private string _expandedLogError;

        private string _kind = "전체";
        private readonly HashSet<string> _states = new HashSet<string> { "진행 중", "대기", "종료" };
        private readonly List<string> _notices = new List<string>();
        private JObject _status = null, _brains = null, _evalJobs = null, _lastRec = null;
        private JArray _asks = new JArray();
        private int _eventSeq;
        private float _nextPoll;
        private int _tab;
        private int _trainSub;
        private int _approveSub;
        private int _settingsSub;
        private string _brain;
        private string _char = "ryu";
        private bool _hasSelectedCharacter;
        private readonly HashSet<string> _chars = new HashSet<string> { "ryu" };
        private string _mode = "ladder";
        private int _hoursIdx = 1;
        private string _endAt;
        private string _startVersion;
        private bool _keepLessons;
        private bool _testStarted;
        private string _sending;
        private readonly HashSet<string> _localRequests = new HashSet<string>();
        private readonly HashSet<string> _submittedSourceChoices = new HashSet<string>();
        private readonly List<Label> _working = new List<Label>();
        private readonly JObject _manualRewards = new JObject(); private readonly HashSet<string> _submitting = new HashSet<string>();
        private readonly VisualElement _approvals = new VisualElement();
        private JToken _shownApprovals;
        private string _run;
        private HashSet<string> _withEval;
        private DateTime _withEvalStamp; private int _withEvalCount = -1;
        private TrainingLogPanel _tlog;
        private int _statusSub = 0;
        private int _view = 0;
        /// <summary>
        /// Maps a skill key to a function that reads its current edited text, paired with the unit
        /// shown beside it.
        /// </summary>
        private readonly Dictionary<string, (Func<string> read, string unit)> _skillEdits = new Dictionary<string, (Func<string>, string)>();

        public AgentShellScreen(Action quit) : base("AgentShell")
        {
            _quit = quit;
            // Resources.Load returns null when the asset is missing, so the screen still builds
            // without its stylesheet.
            var ss = Resources.Load<StyleSheet>("SF2AI/Agent");
            if (ss != null) Root.styleSheets.Add(ss);
            // Falls back to the second font when the first is missing, and keeps Unity's default
            // font if both are missing.
            var font = Resources.Load<Font>("SF2AI/Fonts/Pretendard-Regular") ?? Resources.Load<Font>("SF2AI/Fonts/NanumGothic-Regular");
            if (font != null) Root.style.unityFontDefinition = FontDefinition.FromFont(font);
            Root.AddToClassList("ag-root");
            // 창 가장자리에 붙는다(테두리 없음).
            Root.style.paddingLeft = 0f; Root.style.paddingRight = 0f; Root.style.paddingTop = 0f; Root.style.paddingBottom = 0f;

            Root.Add(BuildHeader());
            var info = Div("ag-infobar");
            info.Add(L("", null));
            info.Add(_brainInfo);
            Root.Add(info);

            var body = Div("ag-body");
            body.Add(BuildChat());

            var right = Div("ag-right");
            _tabBar.AddToClassList("ag-tabs");
            // Only tabs 0, 1, 7, 5 and 6 get buttons, in this display order. Other page numbers,
            // such as 10 from the header, can be reached only through Show. Each lambda captures
            // its own foreach variable, so each button opens its own tab.
            foreach (int t in new[] { 0, 1, 7, 5, 6 })
            {
                var b = new Button(() => Show(t)) { text = "" };
                b.AddToClassList("ag-tab");
                b.Add(new Icon(TabIcons[t], 21f, 0f));
                b.Add(L(Tabs[t], "ag-tab-label"));
                b.Add(Div("ag-tab-dot"));
                // Only the tab 0 button carries the approval badge, and it starts hidden.
                if (t == 0) { _approveBadge.AddToClassList("ag-badge"); _approveBadge.style.display = DisplayStyle.None; b.Add(_approveBadge); }
                _tabButtons.Add(t, b); _tabBar.Add(b);
            }
            right.Add(_tabBar);
            _pageScroll.style.flexGrow = 1f;
            _pageScroll.mode = ScrollViewMode.Vertical; _pageScroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            _pageRoot.AddToClassList("ag-page");
            _pageScroll.Add(_pageRoot);
            // Pages are built into _pageRoot until _page is pointed elsewhere.
            _page = _pageRoot;
            right.Add(_pageScroll);
            right.Add(_combo);
            body.Add(right);
            Root.Add(body);

            _logPage = BuildLogDock();
            // A zero flex basis and zero minimum height let the log dock share the column's height
            // and shrink below its content instead of pushing the combo toast off screen.
            _logPage.style.flexGrow = 1f; _logPage.style.flexBasis = 0f; _logPage.style.minHeight = 0f; _logPage.style.overflow = Overflow.Hidden;
            // At this point the column holds the tab bar, page scroll and combo toast, so index 2
            // places the log dock just above the toast.
            right.Insert(2, _logPage);

            var footer = Div("ag-footer");
            footer.Add(_foot1);
            footer.Add(_foot3);
            footer.Add(Grow());
            footer.Add(Btn("모든 작업 중지", "ag-btn--danger", ConfirmStop));
            Root.Add(footer);

            var footer2 = Div("ag-footer2");
            footer2.Add(_line4);
            footer2.Add(_line1);
            footer2.Add(_line2);
            Root.Add(footer2);

            // The argument has the form "tab" or "tab:sub". For example, "5:2" opens tab 5 with
            // sub-page 2, and a missing argument gives "0".
            var parts = (AppArgs.Current.Get("agent-tab", null) ?? "0").Split(':');
            // A tab that does not parse or falls outside Tabs gives tab 0.
            int t0 = int.TryParse(parts[0], out var tn) && tn >= 0 && tn < Tabs.Length ? tn : 0;
            // The sub index is only parsed, not range-checked, and "3:x" gives sub 0.
            int sub0 = parts.Length > 1 && int.TryParse(parts[1], out var sb) ? sb : 0;
            // One sub index goes to all four sub-page selectors, whichever tab it was meant for.
            _recSub = _settingsSub = _approveSub = _trainSub = sub0;
            // Show runs last, after every element it may touch exists.
            Show(t0);
        }

        /// <summary>
        /// Builds the top bar: title and breadcrumb, shortcut buttons, the brain dropdown and the
        /// status pill. It is called before the info bar exists, which is why _brainInfo is styled
        /// here.
        /// </summary>
        private VisualElement BuildHeader()
        {
            var head = Div("ag-header");
            head.Add(new Logo(40f));
            head.Add(L("SF2 AI 에이전트", "ag-title"));
            head.Add(Crumb());
            head.Add(L("SF2 CE", "ag-sub"));
            _charLabel.AddToClassList("ag-sub");
            head.Add(_charLabel);
            head.Add(Grow());
            head.Add(IconBtn("play", "일반 플레이", "ag-btn--outline", () => Router.Push(new PlaySetupScreen(null))));
            head.Add(IconBtn("pad", "AI 플레이", "ag-btn--outline", () => Router.Push(new AiPlayMenuScreen())));
            // Opens page 10 directly, which has no tab button.
            head.Add(IconBtn("pad", "이상 검출 플레이", "ag-btn--outline", () => Show(10)));
            head.Add(IconBtn("pad", "트리 테스트", "ag-btn--outline", OpenTreeLibrary));
            _brainInfo.AddToClassList("ag-muted");
            var llm = L("LLM", "ag-muted");
            llm.style.marginLeft = 12f;
            llm.style.marginRight = 4f;
            head.Add(llm);
            _brainSel.style.width = 380f;
            // The dropdown shows display text, so BrainName turns the chosen entry back into a
            // brain name before the info label is refreshed.
            _brainSel.RegisterValueChangedCallback(e =>
            {
                _brain = BrainName(e.newValue);
                UpdateBrainInfo();
            });
            head.Add(_brainSel);

            _statusPill.AddToClassList("ag-pill");
            // A 12-unit square with 6-unit corner radii renders as a circle.
            _statusDot.style.width = 12f;
            _statusDot.style.height = 12f;
            _statusDot.style.borderTopLeftRadius = 6f;
            _statusDot.style.borderTopRightRadius = 6f;
            _statusDot.style.borderBottomLeftRadius = 6f;
            _statusDot.style.borderBottomRightRadius = 6f;
            _statusPill.Add(_statusDot);
            _statusKeys.style.marginTop = 0f;
            _statusKeys.style.marginBottom = 0f;
            // The key hints start hidden inside the pill, leaving only the dot, text and arrow.
            _statusKeys.style.display = DisplayStyle.None;
            _statusPill.Add(_statusKeys);
            _statusPill.Add(_statusText);
            var arrow = new Icon("arrow", 16f, 90f);
            arrow.style.marginLeft = 4f;
            arrow.AddToClassList("ag-faint");
            _statusPill.Add(arrow);
            _statusPill.AddToClassList("ag-pill--click");
            _statusPill.tooltip = "누르면 진행 중인 작업 목록 (X로 취소)";
            // A click anywhere on the pill opens the active task list.
            _statusPill.RegisterCallback<ClickEvent>(_ => OpenActive());
            head.Add(_statusPill);
            return head;
        }

        /// <summary>왼쪽 대화 칸: 말풍선 목록, 입력칸(Enter 보내기 · Shift+Enter 줄바꿈), 보내기 버튼.</summary>
        private VisualElement BuildChat()
        {
            var col = Div("ag-chat");
            if (!AgentClient.Installed)
            {
                // 에이전트 venv가 없으면 요청을 받을 서버가 없다 — 설치와 설정·로그 탭으로 가는 길
                var setup = Card("ag-card--warn");
                setup.Add(L("에이전트 venv가 없습니다. 설치해야 요청을 보낼 수 있습니다.", "ag-warn"));
                // The install state carries the venv Python and the setup script, both resolved
                // under the project root, plus this screen as its source.
                var install = new VenvInstallViewState
                {
                    python = System.IO.Path.Combine(ProjectPaths.Root, "tools", "venv", "Scripts", "python.exe"),
                    script = System.IO.Path.Combine(ProjectPaths.Root, "Agent", "setup_agent_venv.py"), _source = this
                };
                var row = Row(Btn("에이전트 venv 설치", "ag-btn--primary", () =>
                {
                    Notice("에이전트 venv 설치 시작");
                    // The install runs on the thread pool. ContinueWith calls OnInstallFinished
                    // once the task ends, whether it completed or faulted.
                    System.Threading.Tasks.Task.Run(install.RunInstall).ContinueWith(install.OnInstallFinished);
                }));
                // Each shortcut gets its own ChatSetupViewState holding its tab number, so its
                // ShowTab opens tab 6 or 7.
                foreach (int k in new[] { 6, 7 }) row.Add(Btn(Tabs[k], null, new ChatSetupViewState { tab = k, _source = this }.ShowTab));
                setup.Add(row);
                col.Add(setup);
            }
            var chat = new ChatViewState { scroll = _chatScroll, _source = this };
            _chatScroll.mode = ScrollViewMode.Vertical;
            _chatScroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            _chatScroll.style.flexGrow = 1f;
            _chatScroll.Add(_chat);
            // Geometry changes of the message list are handed to the chat state, which holds the
            // scroll view.
            _chat.RegisterCallback<GeometryChangedEvent>(chat.OnGeometryChanged);
            col.Add(_chatScroll);
            chat.inRow = Div("ag-chat-input");
            _chatInput.multiline = true;
            _chatInput.style.flexGrow = 1f;
            chat.hint = L("에이전트에게 할 일을 적으세요 · Enter 보내기 · Shift+Enter 줄바꿈", "ag-faint");
            // Ignoring picking lets clicks pass through the hint to the input, and absolute
            // positioning overlays it on the text instead of taking layout space.
            chat.hint.pickingMode = PickingMode.Ignore;
            chat.hint.style.position = Position.Absolute;
            _chatInput.Add(chat.hint);
            _chatInput.RegisterCallback<FocusInEvent>(chat.OnFocusIn);
            _chatInput.RegisterCallback<FocusOutEvent>(chat.OnFocusOut);
            _chatInput.RegisterValueChangedCallback(chat.OnValueChanged);
            // 글자칸이 Enter를 줄바꿈으로 먹기 전에 받는다
            _chatInput.RegisterCallback<KeyDownEvent>(chat.OnKeyDown, TrickleDown.TrickleDown);
            // Focus is also tracked on the whole input row, which holds both the input and the
            // send button.
            chat.inRow.RegisterCallback<FocusInEvent>(chat.OnRowFocusIn);
            chat.inRow.RegisterCallback<FocusOutEvent>(chat.OnRowFocusOut);
            chat.inRow.Add(_chatInput);
            chat.inRow.Add(Btn("보내기", "ag-btn--primary", chat.Send));
            col.Add(chat.inRow);
            // Sets the hint once for the empty, unfocused input before any event fires.
            chat.UpdateHint();
            return col;
        }
    }
}
