/*
 * Runs a fighter match on a libretro emulator, or on a dummy driver when no emulator can be
 * created, and feeds its frames to the game view, input panel, blackboard and behaviour-tree
 * views. OnEnter picks the backend. StartEmulator subscribes handlers to every stepped frame for
 * combat events, the preview tree, the anomaly watch and stage-start capture, and ApplySides
 * builds the two AI sides and points the emulator controllers at their Step functions. Tick
 * refreshes the UI, handles shortcuts and advances a stage-jump coroutine, which while it runs
 * suppresses all other per-tick work. Controller changes are only staged in Config and take effect
 * at the next ResetRound.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SF2AI.BehaviorTree;
using SF2AI.Core;
using SF2AI.Core.Fighting;
using SF2AI.Dummy;
using SF2AI.Emulation.Libretro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace SF2AI.UI {

/// Play screen: emulator (or the dummy driver) + BT tree view + blackboard + input panel.
public sealed partial class DemoScreen : Screen {
    /// <summary>
    /// Lower clamp of PlaybackSpeed and the speed SlowMotion switches to; below 1 the speed
    /// selector shows the slow label instead of a multiplier.
    /// </summary>
    public const float SlowSpeed = 0.25f;
    /// <summary>
    /// Seconds a gamepad Start button must stay pressed before PollStartHold opens the pause menu.
    /// </summary>
    public const float StartHoldSeconds = 0.6f;
    /// <summary>
    /// Static, so it applies to every screen instance; OnEnter tries the emulator only when this is
    /// true and EmulatorDriver.Available also holds.
    /// </summary>
    public static bool PreferEmulator = true;

    public MatchConfig Config { get; }
    public DemoLayout Layout { get; }
    public GameView Game { get; }
    public InputPanel InputPanel { get; }
    public BTViewer Tree { get; }
    public BlackboardPanel Blackboard { get; }
    /// <summary>
    /// The preview tree created by StartTree. ApplySides sets it to null whenever a brain drives a
    /// side, and RunTree does nothing while it is null.
    /// </summary>
    public BTRunner Runner { get; private set; }
    public DummyDriver Driver { get; private set; }
    public EmulatorDriver Emulator { get; private set; }
    public IGameStateSource StateSource { get; private set; }
    public IInputSource InputSource { get; private set; }
    public AudioStream Audio => _audio;
    public string MatchStatePath => _matchState;
    /// <summary>
    /// One AiSide per player index 0 and 1, rebuilt by ApplySides and disposed in OnExit and
    /// ApplySides before being replaced.
    /// </summary>
    readonly AiSide[] _sides = new AiSide[2];
    /// <summary>
    /// Owner of the driver component; non-null means the screen is already running, so OnEnter
    /// returns early. OnExit destroys it.
    /// </summary>
    GameObject _driverGo;
    readonly Label _badge;    // "paused" / "slow" / speed badge on the game view
    bool _loggedOnce, _pausedBeforeCover;

    BTRunner _p1Bt, _p2Bt;
    /// <summary>
    /// Set by CycleSide and CycleVersion and cleared only by ApplySides, which ResetRound calls
    /// when this is set.
    /// </summary>
    bool _pendingSides;
    /// <summary>
    /// Created with a 1000-entry trace bus in StartEmulator; ApplySides clears both before building
    /// a new monitor, so they must exist before ApplySides runs.
    /// </summary>
    CombatEventDetector _events;
    BTTraceBus _bus;

    public FighterBrain P1Brain => _sides[0]?.Brain;
    public FighterBrain P2Brain => _sides[1]?.Brain;
    public AiSide Side(int player) => _sides[player];
    public DualBTMonitor Monitor { get; private set; }
    public PolicyOutputPanel PolicyPanel { get; private set; }
    public VisualElement ControlBar { get; private set; }
    public bool HasPendingChanges => _pendingSides;

    Button _p1Button, _p2Button, _resetButton, _stageSelector;
    Label _barStatus;
    /// <summary>
    /// _matchState is the state a reset returns to; _selectedStageState is the stage start picked
    /// in the menu, which takes priority in ResetRound when P2 is the built-in CPU.
    /// </summary>
    string _matchState, _modeName, _firstArcadeOpponent, _selectedStageState;
    /// <summary>
    /// Twelve opponent names, one per stage, or null when the route could not be read.
    /// </summary>
    string[] _arcadeRoute;
    const string StageStateExtension = ".libretro.state";
    AudioStream _audio;
    DropdownField _speedSelector;
    /// <summary>
    /// Keyed by 1-based stage and opponent character id. A null value records a failed save, so
    /// CaptureStageStart's ContainsKey check stops it retrying each frame, and the menu treats the
    /// entry as having no start.
    /// </summary>
    readonly Dictionary<(int stage, int opponent), string> _stageStates = new Dictionary<(int stage, int opponent), string>();
    /// <summary>
    /// The running stage-jump iterator. While non-null, Tick only advances it, and the stage menu,
    /// controller cycling, round reset and pause menu all refuse to act.
    /// </summary>
    IEnumerator _stageJump;
    float _playbackSpeed = 1f;
    /// <summary>
    /// Last speed of 1 or more; turning SlowMotion off returns to it.
    /// </summary>
    float _normalPlaybackSpeed = 1f;

    public RecordedInput BTInput { get; } = new RecordedInput();
    /// <summary>
    /// Tick interval handed to the BTRunner built in StartTree.
    /// </summary>
    public int BTTickEveryFrames = 4;

    public DemoScreen() : this(null, "AiPlay", null, null) {
    }

    /// <summary>
    /// A non-null anomalyLog enables the anomaly console and warning overlay and receives every
    /// report; anomalyPlayer only appears in the banner in Anomaly mode.
    /// </summary>
    public DemoScreen(MatchConfig config, string name = "AiPlay", Action<string> anomalyLog = null, string anomalyPlayer = null) : base(name) {
        Config = config ?? MatchConfig.AiPlayDefault();
        _anomalyLog = anomalyLog;
        Root.AddToClassList("demo-screen");
        if (_anomalyLog != null) {
            // A compact in-screen diagnostic is isolated from the board. Its test
            // button is deliberately enabled only when the value is legal in fight.
            var console = new VisualElement {
                style = {
                    backgroundColor = new Color(0.12f, 0.16f, 0.23f),
                    flexDirection = FlexDirection.Row,
                    alignItems = Align.Center,
                    paddingLeft = 16,
                    paddingRight = 16,
                    minHeight = 54,
                }
            };
            _anomalyStatus = new Label("대전 시작 대기") { name = "LiveAnomalyStatus" };
            _anomalyStatus.style.flexGrow = 1;
            _anomalyStatus.style.whiteSpace = WhiteSpace.Normal;
            _anomalyStatus.style.fontSize = 20;
            _anomalyTest = new Button(InjectAnomaly) { text = "시험 신호 발생", name = "InjectAnomaly" };
            _anomalyTest.style.minHeight = 36;
            // Stays disabled until ObserveAnomaly sees a state that CanWatchAnomaly accepts.
            _anomalyTest.SetEnabled(false);
            console.Add(_anomalyStatus);
            console.Add(_anomalyTest);
            Root.Add(console);
        }
        Layout = new DemoLayout();
        string modeName = MatchConfig.ModeName(Config.Mode);
        Layout.Tree.AddToClassList(MatchConfig.ModeClass(Config.Mode));
        var modeTag = new Label(modeName) { name = "PlayModeTag" };
        modeTag.AddToClassList("mode-tag");
        // The mode tag goes at index 1 of the tree header.
        Layout.Tree.Header.Insert(1, modeTag);
        _modeName = modeName;
        if (Config.PanelsVisible) {
            // the banner shows the mode name and, for some modes, the player or tree
            string who = Config.Mode == MatchMode.Anomaly ? anomalyPlayer
                : Config.Mode == MatchMode.TreeTest ? Config.P1TreeLabel : null;
            var banner = new Label(string.IsNullOrEmpty(who) ? modeName : modeName + " · " + who) {
                style = {
                    fontSize = 24,
                    unityFontStyleAndWeight = FontStyle.Bold
                }
            };
            banner.AddToClassList("mode-banner");
            banner.style.marginLeft = 12;
            banner.style.flexShrink = 1;
            banner.style.overflow = Overflow.Hidden;
            banner.style.textOverflow = TextOverflow.Ellipsis;
            banner.tooltip = banner.text;
            Layout.Game.Header.Add(banner);
            // Six choices, 1x to 6x, with index 0 selected at first.
            _speedSelector = new DropdownField("배속", new List<string> { "1배", "2배", "3배", "4배", "5배", "6배" }, 0) {
                name = "PlaybackSpeed",
                tooltip = "AI 플레이 진행 속도 (1~6배)"
            };
            _speedSelector.AddToClassList("playback-speed");
            _speedSelector.style.width = 180;
            _speedSelector.style.height = 34;
            _speedSelector.style.fontSize = 22;
            _speedSelector.style.flexShrink = 0;
            _speedSelector.style.marginLeft = StyleKeyword.Auto;
            _speedSelector.style.marginRight = 10;
            // Keep the visible label short while the selected value carries the numeric speed.
            _speedSelector.labelElement.style.minWidth = 0;
            _speedSelector.labelElement.style.width = 48;
            _speedSelector.labelElement.style.color = new Color(0.40f, 0.85f, 1.00f);
            _speedSelector.labelElement.style.unityFontStyleAndWeight = FontStyle.Bold;
            _speedSelector.RegisterValueChangedCallback(e => {
                // Only the first character is parsed as the speed, so "3배" gives '3' - '0' = 3;
                // any value not starting with 1 to 6 is ignored.
                if (e.newValue.Length > 0 && e.newValue[0] >= '1' && e.newValue[0] <= '6')
                    PlaybackSpeed = e.newValue[0] - '0';
            });
            Layout.Game.Header.Insert(1, _speedSelector);
            _stageSelector = new Button(OpenStageMenu) { text = "스테이지 선택 ▼", name = "StageSelector" };
            _stageSelector.style.flexShrink = 0;
            _stageSelector.style.marginRight = 8;
            // Enabled later, in StartEmulator, and only when P2 is the built-in CPU.
            _stageSelector.SetEnabled(false);
            Layout.Game.Header.Insert(2, _stageSelector);
        }
        Root.Add(Layout);

        Game = new GameView();
        Layout.Game.Body.Add(Game);

        InputPanel = new InputPanel();
        Layout.InputPanel.Body.Add(InputPanel);

        Tree = new BTViewer { Watermark = _modeName };
        Layout.Tree.Body.Add(Tree);

        Blackboard = new BlackboardPanel();
        Layout.Blackboard.Body.Add(Blackboard);

        _badge = new Label { name = "PlaybackBadge" };
        _badge.AddToClassList("playback-badge");
        // keep the badge out of the layout while hidden
        _badge.style.display = DisplayStyle.None;
        Game.Add(_badge);

        if (!Config.PanelsVisible) {
            // Toggles panels 1 to 3 once, so a screen without visible panels starts with those
            // three switched; panel 0 is left as is.
            for (int i = 1; i <= 3; i++) Layout.TogglePanel(i);
        }

        // OnFirstLayout logs the split sizes on the first geometry change only.
        Layout.RegisterCallback<GeometryChangedEvent>(OnFirstLayout);
        // Each splitter handle logs the current layout when the pointer is released on it.
        foreach (var split in new[] { Layout.Outer, Layout.Left, Layout.Right })
            split.Handle.RegisterCallback<PointerUpEvent>(_ => Debug.Log("[SF2AI] split saved " + Layout.Describe()));

        if (_anomalyLog != null) {
            // A transient board-local warning is used instead of a modal window.
            // It cannot become a permanent blocker during a 4-second observation.
            _anomalyWarning = new VisualElement {
                name = "LiveAnomalyWarning",
                pickingMode = PickingMode.Ignore,
            };
            var warningStyle = _anomalyWarning.style;
            warningStyle.position = Position.Absolute;
            warningStyle.left = 0;
            warningStyle.right = 0;
            warningStyle.top = Length.Percent(25);
            // Hidden until ReportAnomaly shows it; AnimateAnomalyWarning hides it again when its
            // time runs out.
            warningStyle.display = DisplayStyle.None;

            _anomalyBackdrop = new VisualElement { pickingMode = PickingMode.Ignore };
            _anomalyBackdrop.style.position = Position.Absolute;
            var backdropStyle = _anomalyBackdrop.style;
            // The backdrop fills the whole warning element, which is itself stretched across the
            // screen width.
            backdropStyle.left = backdropStyle.right = backdropStyle.top = backdropStyle.bottom = 0;
            backdropStyle.backgroundColor = new Color(0.080f, 0.012f, 0.018f, 0.56f);
            _anomalyWarning.Add(_anomalyBackdrop);

            warningStyle.justifyContent = Justify.Center;
            warningStyle.alignItems = Align.Center;
            warningStyle.paddingLeft = warningStyle.paddingRight = 24;

            var content = new VisualElement { pickingMode = PickingMode.Ignore };
            content.style.width = Length.Percent(100);
            content.style.alignItems = Align.Center;
            content.style.flexShrink = 0;

            _anomalyHeading = new VisualElement { pickingMode = PickingMode.Ignore };
            var heading = _anomalyHeading;
            heading.style.width = Length.Percent(100);
            heading.style.flexDirection = FlexDirection.Row;
            heading.style.justifyContent = Justify.Center;
            heading.style.alignItems = Align.Center;

            var warningColor = new Color(1.00f, 0.23f, 0.25f);
            var title = new Label("이상 신호 감지") { pickingMode = PickingMode.Ignore };
            title.style.fontSize = 44;
            title.style.unityFontStyleAndWeight = FontStyle.Bold;
            title.style.color = warningColor;
            var marker = new Label("!!!") { pickingMode = PickingMode.Ignore };
            marker.style.fontSize = 46;
            marker.style.unityFontStyleAndWeight = FontStyle.Bold;
            marker.style.color = warningColor;
            marker.style.marginLeft = 20;

            heading.Add(title);
            heading.Add(marker);

            // A dashed divider in the warning color sits between the title and
            // the symptom.
            _anomalyDivider = new VisualElement { pickingMode = PickingMode.Ignore };
            var divider = _anomalyDivider;
            divider.style.width = Length.Percent(42);
            divider.style.flexDirection = FlexDirection.Row;
            divider.style.marginTop = 3;
            divider.style.marginBottom = 4;
            // 22 equal segments, each growing to share the divider width with a 5-pixel gap, form
            // the dashed line.
            for (int i = 0; i < 22; i++) {
                var segment = new VisualElement { pickingMode = PickingMode.Ignore };
                segment.style.height = 3;
                segment.style.flexGrow = 1;
                segment.style.marginRight = 5;
                segment.style.backgroundColor = warningColor;
                divider.Add(segment);
            }

            _anomalySymptom = new Label {
                pickingMode = PickingMode.Ignore
            };
            _anomalySymptom.style.fontSize = 24;
            _anomalySymptom.style.maxWidth = Length.Percent(100);
            _anomalySymptom.style.whiteSpace = WhiteSpace.Normal;
            _anomalySymptom.style.unityTextAlign = TextAnchor.MiddleCenter;
            _anomalySymptom.style.color = Color.white;

            content.Add(heading);
            content.Add(divider);
            content.Add(_anomalySymptom);
            _anomalyWarning.Add(content);
            // Sizes the warning from the content block's height. With a block of 120 and a heading
            // of 50, the warning becomes 240 high and is shifted up by (120 + 50) / 2 = 85.
            content.RegisterCallback<GeometryChangedEvent>(evt => {
                float blockHeight = evt.newRect.height;
                // A zero-height layout, as when the warning is hidden, is skipped so the warning
                // height is never set to 0.
                if (blockHeight <= 0f)
                    return;

                // While scaled, the actual block stays within the container
                // height. Positive growth lets it enlarge without occupying
                // more than its current midpoint.
                warningStyle.height = blockHeight * 2f;
                warningStyle.translate = new Translate(0, -(blockHeight + heading.layout.height) / 2f, 0);
            });
            Root.Add(_anomalyWarning);
        }
    }

    /// <summary>
    /// Runs on every geometry change but logs only the first time.
    /// </summary>
    void OnFirstLayout(GeometryChangedEvent e) {
        if (_loggedOnce) return;
        _loggedOnce = true;
        Debug.Log("[SF2AI] split loaded " + Layout.Describe() + $" size={Layout.layout.width:0}x{Layout.layout.height:0}");
    }

    public override void OnEnter() {
        base.OnEnter();
        if (_driverGo != null) return; // already running (e.g. re-entered)
        // TryCreate may still return null, in which case the dummy driver is used.
        if (PreferEmulator && EmulatorDriver.Available) Emulator = EmulatorDriver.TryCreate();
        if (Emulator != null)
            StartEmulator();
        else
            StartDummy();
        if (_anomalyStatus != null && Emulator == null)
            _anomalyStatus.text = "감시할 실제 대전 상태를 읽을 수 없습니다.";
        // Re-applies the stored speed to the driver just created, which also refreshes the badge.
        PlaybackSpeed = _playbackSpeed;
        if (Emulator == null) Game.OverlayText = "P1: BT(데모 트리)   P2: 더미";
    }

    /// <summary>
    /// The order matters: the trace bus and detector must exist and the control bar must be built
    /// before ApplySides, which uses both. Frame handlers then run in subscription order: combat
    /// events, preview tree, anomaly watch, stage capture.
    /// </summary>
    void StartEmulator() {
        _driverGo = Emulator.gameObject;
        var emu = Emulator.Emulator;
        Game.Source = emu;
        StateSource = emu;
        InputSource = Emulator;
        InputPanel.Source = Emulator;
        Blackboard.SetCharacterNames(emu.Map.CharIds);
        _bus = new BTTraceBus(1000);
        _events = new CombatEventDetector(_bus);
        // Combat events are detected only while a monitor exists, which ApplySides creates only
        // when some side has a brain.
        Emulator.FrameStepped += _ => {
            if (Monitor != null) {
                var state = Emulator.State;
                _events.Update(ref state);
            }
        };
        Emulator.FrameStepped += _ => {
            // The handler's argument is the frame number, passed on to the preview tree.
            if (Runner != null) RunTree(Emulator.State, _);
        };
        BuildControlBar();
        ApplySides();
        // A quick-match start loads or generates its state after the sides are in place.
        if (Config.Start == StartMode.QuickMatch) PrepareQuickMatch(-1);
        if (_anomalyStatus != null)
            Emulator.FrameStepped += _ => ObserveAnomaly(Emulator.State);
        // The stage selector exists only when panels are visible, so stage capture runs only with
        // visible panels and a built-in CPU opponent.
        if (_stageSelector != null && Config.P2 == Controller.Cpu) {
            ReadStageStates();
            Emulator.FrameStepped += _ => CaptureStageStart();
            _stageSelector.SetEnabled(true);
            // Checked once right away in case the current frame is already a stage start.
            CaptureStageStart();
        }

        if (Config.Audio) StartAudio();
    }

    const float AnomalyWarningSeconds = 4.0f;
    readonly Action<string> _anomalyLog;
    readonly Label _anomalyStatus;
    readonly Button _anomalyTest;
    readonly VisualElement _anomalyWarning, _anomalyBackdrop, _anomalyDivider, _anomalyHeading;
    readonly Label _anomalySymptom;
    /// <summary>
    /// The last observed state; null means the next observation only sets a baseline and compares
    /// nothing.
    /// </summary>
    GameState? _anomalyPrevious;
    /// <summary>
    /// Once set, ObserveAnomaly no longer overwrites the status text when the watch turns on or
    /// off, so the last report stays visible.
    /// </summary>
    bool _anomalyFound;
    /// <summary>
    /// The signal injected last time; InjectAnomaly skips it when another option exists.
    /// </summary>
    string _lastAnomalySignal;
    /// <summary>
    /// Unscaled time at which the warning hides; 0 means no warning is showing, and Tick animates
    /// only while it is above 0.
    /// </summary>
    float _hideAnomalyWarning;

    /// <summary>
    /// Full checks need a fight phase, a running timer and the basic fields.
    /// </summary>
    static bool CanWatchAnomaly(GameState state) =>
        state.Phase == GamePhase.Fight && state.RoundTimer > 0 &&
        state.Has(GameStateFields.Basics);

    /// <summary>
    /// Outside a fight, only the health range check runs, and only in this round state and with
    /// health fields present.
    /// </summary>
    static bool CanWatchHealthOutsideFight(GameState state) =>
        state.Phase == GamePhase.Other && state.RoundState == 0x0A &&
        state.Has(GameStateFields.Health);

    /// <summary>
    /// Updates the test button and status, then compares the state with the previous one whenever
    /// either watch condition holds.
    /// </summary>
    void ObserveAnomaly(GameState state) {
        bool enabled = CanWatchAnomaly(state);
        // Acts only when the enabled state flips, so the status text is not rewritten every frame.
        if (enabled != _anomalyTest.enabledSelf) {
            _anomalyTest.SetEnabled(enabled);
            if (!_anomalyFound)
                _anomalyStatus.text = enabled ? "실시간 감시 중 · 버튼으로 시험 신호 발생" : "대전 시작 대기";
        }

        // When neither condition holds, the baseline is dropped, so states on both sides of the
        // gap are never compared.
        if (!enabled && !CanWatchHealthOutsideFight(state)) {
            _anomalyPrevious = null;
            return;
        }

        // Compare the previous observation with the latest one.
        if (_anomalyPrevious is GameState previous)
            CheckAnomalies(previous, state, false);
        _anomalyPrevious = state;
    }

    /// <summary>
    /// Clears the baseline before loading, so a loaded state is never compared with the state it
    /// replaced.
    /// </summary>
    void LoadMatchState(string path) {
        _anomalyPrevious = null;
        Emulator.Emulator.LoadState(path);
    }

    /// <summary>
    /// Writes a deliberate out-of-rule value into the running match and checks it at once with test
    /// set, so the report is marked as a test signal.
    /// </summary>
    void InjectAnomaly() {
        var emu = Emulator?.Emulator;
        if (emu == null) return;
        var before = emu.Read();
        if (!CanWatchAnomaly(before)) return;

        // Use the reported health ceiling when it is known, else 144.
        int maxHealth = before.MaxHealth > 0 ? before.MaxHealth : 144;
        var options = new List<(string Signal, int Value)>();
        // Moves the timer against the rules: 60 becomes 80, which reports a timer increase, while
        // 90 becomes 65, a drop of 25 over no elapsed frames. Staying at or below 78 before adding
        // 20 keeps the result at or below 98.
        int timerValue = before.RoundTimer <= 78 ? before.RoundTimer + 20 : before.RoundTimer - 25;
        options.Add(("round_timer", timerValue));
        // Health rises by 30 but is capped at max - 1, so it never equals the full-health value
        // that CheckAnomalies allows. With max 144, health 100 becomes 130. Only health between 1
        // and max - 2 is eligible.
        if (before.P1.Health > 0 && before.P1.Health < maxHealth - 1)
            options.Add(("p1_health", Mathf.Min(maxHealth - 1, before.P1.Health + 30)));
        if (before.P2.Health > 0 && before.P2.Health < maxHealth - 1)
            options.Add(("p2_health", Mathf.Min(maxHealth - 1, before.P2.Health + 30)));
        // The timer option is always present and signals are distinct, so at most one entry is
        // removed and at least one remains.
        if (options.Count > 1)
            options.RemoveAll(change => change.Signal == _lastAnomalySignal);
        // The integer Random.Range excludes its upper bound, so every index of the list can be
        // picked.
        var selected = options[UnityEngine.Random.Range(0, options.Count)];

        try {
            // When the change cannot be applied, only the status changes; the baseline and last
            // signal stay as they were.
            if (!emu.TryApplyDemoAnomaly(selected.Signal, selected.Value)) {
                _anomalyStatus.text = "시험 신호를 적용할 메모리 값을 확인할 수 없습니다.";
                return;
            }
            var after = emu.Read();
            // Test mode allows an equal frame number, because the write happens without a frame
            // stepping.
            CheckAnomalies(before, after, true);
            _anomalyPrevious = after;
            _lastAnomalySignal = selected.Signal;
        } catch (InvalidOperationException ex) {
            _anomalyStatus.text = "시험 신호를 대전에 적용하지 못했습니다.";
            Debug.LogWarning("[이상 검사] " + ex.Message);
        }
    }

    /// <summary>
    /// Compares two snapshots and reports each broken rule; test marks reports as coming from a
    /// test signal and allows a zero frame gap.
    /// </summary>
    void CheckAnomalies(GameState previous, GameState current, bool test) {
        // Real frame counters must advance. A repeated or regressed counter
        // means the source is stale and must not be compared semantically.
        if (current.Frame < previous.Frame || (!test && current.Frame == previous.Frame) ||
            current.Frame - previous.Frame > 30 ||
            previous.P1.RoundWins != current.P1.RoundWins ||
            previous.P2.RoundWins != current.P2.RoundWins)
            return;

        // Health outside -1..maximum is reported whenever it changes.
        int maxHealth = current.MaxHealth > 0 ? current.MaxHealth : 144;
        // The range check runs for fight states and for the health-only state. With max 144, 150
        // is reported and -1 is allowed, but only when the value changed.
        for (int player = 0; player < 2; player++) {
            int before = previous.Player(player).Health;
            int after = current.Player(player).Health;
            if ((after < -1 || after > maxHealth) && before != after)
                ReportAnomaly(current.Frame, test,
                    $"체력 범위 초과 · {player + 1}P {before} → {after} (허용 -1~{maxHealth})");
        }

        // The round timer is only compared while both states are in a live fight.
        if (!CanWatchAnomaly(previous) || !CanWatchAnomaly(current))
            return;

        // A stage never goes backwards; a stage change or a timer reset to 99
        // starts a new round.
        if (current.Stage < previous.Stage) {
            ReportAnomaly(current.Frame, test,
                $"스테이지가 뒤로 이동 · {previous.Stage} → {current.Stage}");
            return;
        }

        // Past this point, both states are in a fight on the same stage with no new-round timer
        // reset.
        if (current.Stage != previous.Stage || (current.RoundTimer == 99 && previous.RoundTimer != 99))
            return;

        // With a 3-frame gap, 60 to 58 passes, while 60 to 50 is reported because the drop of 10
        // exceeds 3.
        if (current.RoundTimer > previous.RoundTimer) {
            ReportAnomaly(current.Frame, test,
                $"라운드 중 타이머 증가 · {previous.RoundTimer} → {current.RoundTimer}");
        } else if (previous.RoundTimer - current.RoundTimer > current.Frame - previous.Frame) {
            // The timer cannot drop by more than the frames elapsed.
            ReportAnomaly(current.Frame, test,
                $"라운드 중 타이머 급감 · {previous.RoundTimer} → {current.RoundTimer}");
        }

        // A before value of 0 is excluded. With max 144, 80 to 144 passes as a reset to full,
        // while 80 to 100 is reported.
        for (int player = 0; player < 2; player++) {
            int before = previous.Player(player).Health;
            int after = current.Player(player).Health;
            // Only a reset to full health may raise it during a round.
            if (before > 0 && after > before && after != maxHealth)
                ReportAnomaly(current.Frame, test,
                    $"라운드 중 체력 증가 · {player + 1}P {before} → {after}");
        }
    }

    /// <summary>
    /// Each report restarts the 4-second warning and its animation, updates the status label and
    /// sends the message to the log callback.
    /// </summary>
    void ReportAnomaly(long frame, bool test, string symptom) {
        _anomalyFound = true;
        string source = test ? "시험 신호" : "실제 대전";
        string statusMessage = $"{source} · {symptom} · 프레임 {frame}";
        _anomalyStatus.text = "이상 의심 · " + statusMessage;
        _anomalyStatus.style.color = new Color(1.00f, 0.78f, 0.36f);
        _anomalySymptom.text = $"{symptom} · {source} · 프레임 {frame}";
        _anomalyWarning.BringToFront();
        _anomalyWarning.style.display = DisplayStyle.Flex;
        // Uses unscaled time, so Time.timeScale does not stretch the warning.
        _hideAnomalyWarning = Time.unscaledTime + AnomalyWarningSeconds;
        AnimateAnomalyWarning();
        Debug.LogWarning("[이상 검사] " + statusMessage);
        _anomalyLog(statusMessage);
    }

    /// <summary>
    /// Called from Tick while a warning is pending. It animates from the time elapsed since the
    /// report and hides the warning once remaining time reaches zero.
    /// </summary>
    void AnimateAnomalyWarning() {
        float remaining = _hideAnomalyWarning - Time.unscaledTime;
        var style = _anomalyWarning.style;
        if (remaining <= 0f) {
            style.display = DisplayStyle.None;
            _hideAnomalyWarning = 0f;
            return;
        }

        float elapsed = AnomalyWarningSeconds - remaining;
        const float entranceSeconds = 0.14f, settleSeconds = 0.17f, parallelExitSeconds = 0.30f, exitSeconds = 0.10f;
        // entrance rises from 0 to 1 over the first 0.14 s; settle rises over the next 0.17 s.
        float entrance = Mathf.Clamp01(elapsed / entranceSeconds);
        float settle = Mathf.Clamp01((elapsed - entranceSeconds) / settleSeconds);
        // A brief overshoot feels like a spring: 0.83 → 1.06 → 1.00.
        float scale = Mathf.Lerp(Mathf.Lerp(0.83f, 1.06f, 1f - (1f - entrance) * (1f - entrance)),
                                 1f, settle);
        // At 0.07 s, entrance is 0.5, eased to 0.75, so the scale is 0.83 + 0.23 × 0.75 ≈ 1.0025.
        // It reaches 1.06 at 0.14 s and 1.0 at 0.31 s. Only the vertical axis is scaled.
        style.scale = new Scale(new Vector3(1f, scale, 1f));

        // Exiting covers the last 0.3 s; exit then rises from 0 to 1 over its first 0.1 s. With
        // 0.25 s remaining, exit = 0.05 / 0.1 = 0.5.
        bool exiting = remaining <= parallelExitSeconds;
        float exit = Mathf.Clamp01((parallelExitSeconds - remaining) / exitSeconds);

        // The heading slides in from the right with a small overshoot; the
        // symptom appears after 200 ms.
        float introPhase = Mathf.Clamp01(elapsed / 0.10f);
        float settlePhase = Mathf.Clamp01((elapsed - 0.10f) / 0.10f);
        // The heading offset, in percent of its width, eases from 70 to about -16.7 during the
        // first 0.1 s, then from there to 0 during the next 0.1 s.
        float delayedEntry = elapsed < 0.10f
            ? Mathf.Lerp(70, -16.666666f, 1f - (1f - introPhase) * (1f - introPhase))
            : Mathf.Lerp(-16.666666f, 0, 1f - (1f - settlePhase) * (1f - settlePhase));

        // On exit, the heading slides to -70 with ease-in and turns invisible once exit reaches 1,
        // that is with 0.2 s left; the divider and symptom vanish as soon as exiting starts.
        float headingX = exiting ? Mathf.Lerp(0, -70, exit * exit) : delayedEntry;
        _anomalyHeading.style.translate = new Translate(Length.Percent(headingX), 0, 0);
        _anomalyHeading.style.opacity = exit < 1f ? 1f : 0f;
        _anomalyDivider.style.opacity = exiting ? 0f : 1f;
        _anomalySymptom.style.opacity = !exiting && elapsed >= 0.20f ? 1f : 0f;
        // The backdrop fades linearly over the final 0.3 s.
        _anomalyBackdrop.style.opacity = Mathf.Clamp01(remaining / parallelExitSeconds);
    }

    // --- stage-start states actually reached by AI games ------------------

    string StageDirectory => StateTool.DemoStageDirectory(Config.P1Char);

    /// <summary>
    /// Indexes saved stage starts named "&lt;stage&gt;_&lt;character&gt;.libretro.state". A file is
    /// skipped when the name has more than one underscore, the stage is not a positive number, or
    /// the character is not in the map.
    /// </summary>
    void ReadStageStates() {
        IReadOnlyDictionary<string, int> ids = Emulator.Emulator.Map.CharIds;
        if (!Directory.Exists(StageDirectory)) return;
        foreach (string path in Directory.EnumerateFiles(StageDirectory, "*_*" + StageStateExtension)) {
            string name = Path.GetFileName(path);
            string[] parts = name.Substring(0, name.Length - StageStateExtension.Length)
                .Split('_');
            if (parts.Length != 2 || !int.TryParse(parts[0], out int stage) || stage <= 0 ||
                !ids.TryGetValue(parts[1], out int opponent))
                continue;
            _stageStates[(stage, opponent)] = path;
        }
    }

    /// <summary>
    /// Saves the current frame as a stage start when P1 plays the configured character against the
    /// built-in CPU, at a round start with no round wins on either side.
    /// </summary>
    void CaptureStageStart() {
        var state = Emulator.State;
        if (Config.P2 != Controller.Cpu || !state.Has(GameStateFields.Characters | GameStateFields.RoundWins) ||
            !Emulator.Emulator.Map.CharIds.TryGetValue(Config.P1Char, out int p1Character) ||
            state.P1.CharId != p1Character || !StageStartMaker.IsRoundStart(ref state) ||
            state.P1.RoundWins != 0 || state.P2.RoundWins != 0)
            return;
        // state.Stage counts from 0, so Stage 2 against opponent id 5 becomes key (3, 5) and a
        // file "03_<name>".
        var key = (state.Stage + 1, state.P2.CharId);
        // An existing key, including a null from a failed save, stops any further save for that
        // stage.
        if (_stageStates.ContainsKey(key)) return;
        string opponentName = Emulator.Emulator.Map.CharIds.FirstOrDefault(entry =>
            entry.Value == state.P2.CharId).Key;
        if (opponentName == null) return;
        string path = Path.Combine(StageDirectory, $"{key.Item1:D2}_{opponentName}" + StageStateExtension);
        try {
            Emulator.Emulator.SaveState(path);
            _stageStates[key] = path;
        } catch (Exception ex) {
            // The null entry keeps a failing save from being retried on every frame.
            _stageStates[key] = null;
            Debug.LogWarning("스테이지 시작 지점을 저장하지 못했습니다. " + ex.Message);
        }
    }

    /// The stages of this arcade run: the ladder the game drew for it, read from the map's
    /// opponent_order bytes (one character id per stage), and its first opponent. Without that
    /// field, or with an id the map does not name, only the first opponent is known.
    void SetArcadeRoute(GameState freshStart) {
        // The id-to-name dictionary reverses CharIds; a first opponent missing from it leaves
        // _firstArcadeOpponent null.
        var emu = Emulator.Emulator;
        var names = emu.Map.CharIds.ToDictionary(c => c.Value, c => c.Key);
        names.TryGetValue(freshStart.P2.CharId, out _firstArcadeOpponent);
        _arcadeRoute = null;
        if (emu.Map["opponent_order"]?.Address is not uint order) return;
        // Each stage reads one byte at the opponent_order address plus the stage index.
        var route = new string[12];
        for (int stage = 0; stage < route.Length; stage++)
            if (!names.TryGetValue(emu.Memory.Read8(order + (uint)stage), out route[stage])) return;
        _arcadeRoute = route;
    }

    /// <summary>
    /// Builds the stage menu from the arcade route when one is known, otherwise from the captured
    /// stage starts sorted by stage and opponent.
    /// </summary>
    void OpenStageMenu() {
        if (Emulator == null || Config.P2 != Controller.Cpu || _stageJump != null) return;
        var menu = new GenericDropdownMenu();
        IReadOnlyDictionary<string, int> ids = Emulator.Emulator.Map.CharIds;
        // ids[opponent] cannot miss here, because every route name came from CharIds.
        var entries = _arcadeRoute != null
            ? _arcadeRoute.Select((opponent, index) => (stage: index + 1, opponent: ids[opponent]))
            : _stageStates.Keys.OrderBy(key => key.stage).ThenBy(key => key.opponent);
        foreach (var entry in entries) {
            string opponent = ids.FirstOrDefault(c => c.Value == entry.opponent).Key;
            if (opponent == null) continue;
            string text = $"{entry.stage}단계 · {PlaySetupScreen.CharLabel(opponent)}";
            _stageStates.TryGetValue(entry, out string path);
            // The initial match state is the authoritative first-stage start.
            if (entry.stage == 1 && opponent == _firstArcadeOpponent) path = _matchState;
            if (path == null) {
                // With a route and an existing match state, a stage that has no start gets an item
                // that starts a jump, which Tick then advances; otherwise the item is disabled.
                if (_arcadeRoute != null && File.Exists(_matchState))
                    menu.AddItem(text, false, () => _stageJump = PrepareStageJump(entry.stage, entry.opponent, text));
                else
                    menu.AddDisabledItem(text + " · 시작점 없음", false);
                continue;
            }
            // The item is checked when its path is the one selected last.
            menu.AddItem(text, path == _selectedStageState, () => {
                try {
                    // A false TryLoad means the file is gone, and nothing changes; an exception
                    // sets the bar status instead.
                    if (!TryLoad(path, text)) return;
                } catch (Exception ex) {
                    _barStatus.text = text + " 시작 지점을 열 수 없습니다.";
                    Debug.LogWarning(ex.Message);
                    return;
                }
                _selectedStageState = path;
                _stageSelector.text = text + " ▼";
                // The sides are rebuilt so both AIs start fresh on the loaded state.
                ApplySides();
            });
        }
        // An empty menu gets a single disabled hint item.
        if (menu.contentContainer.childCount == 0)
            menu.AddDisabledItem("도달한 스테이지의 시작 지점이 여기에 표시됩니다.", false);
        menu.DropDown(_stageSelector.worldBound, _stageSelector, true, true);
    }

    /// <summary>
    /// Replays the match state to the requested stage's round start and saves it there. The current
    /// state is backed up first and restored if the search fails, with pause, selector and
    /// callbacks put back in every case.
    /// </summary>
    IEnumerator PrepareStageJump(int stage, int opponent, string text) {
        var emu = Emulator.Emulator;
        var oldVideo = emu.Core.VideoFrame;
        var oldAudio = emu.Core.AudioBatch;
        bool wasPaused = Paused;
        // A unique temporary name keeps concurrent or leftover backups apart.
        string jumpState = Path.Combine(Application.temporaryCachePath, "stage_jump_" + Guid.NewGuid() + ".state");
        string stagePath = Path.Combine(StageDirectory, $"{stage:D2}_{StateTool.CharacterName(emu.Map, opponent)}" + StageStateExtension);
        bool success = false;
        Paused = true;
        _stageSelector.SetEnabled(false);
        _barStatus.text = text + " 시작점 준비 중";
        try {
            emu.SaveState(jumpState);
            // Detaching video and audio lets the fast-forward run without drawing or playing
            // anything.
            emu.Core.VideoFrame = null;
            emu.Core.AudioBatch = null;
            LoadMatchState(_matchState);
            // The search stops after 180000 frames, on an unknown phase, or once the stage
            // passes the target. Start is pressed every 5th frame to get through menus. The
            // coroutine yields every 24 frames so the screen keeps drawing.
            for (int cycle = 0; cycle < 180000; cycle++) {
                GameState state = emu.Read();
                // For a target of stage 3, the loop stops when state.Stage reaches 3, meaning the
                // game is already past it.
                if (state.Phase == GamePhase.Unknown ||
                    state.Stage + 1 > stage)
                    break;
                // The target is the requested opponent at a round start with no round wins, the
                // same rule CaptureStageStart uses.
                if (state.Stage + 1 == stage && state.P2.CharId == opponent &&
                    state.P1.RoundWins == 0 && state.P2.RoundWins == 0 &&
                    StageStartMaker.IsRoundStart(ref state)) {
                    emu.SaveState(stagePath);
                    _stageStates[(stage, opponent)] = stagePath;
                    success = true;
                    break;
                }
                // Called on every fight frame while P2 still has health above zero.
                if (state.Phase == GamePhase.Fight && state.P2.Health > 0)
                    emu.FinishOpponentRoundForCapture();
                // Start is pressed on cycles 0, 5, 10, and so on; the P2 pad stays released.
                emu.SetButtons(0, cycle % 5 == 0 ? PadButtons.Start : 0);
                emu.SetButtons(1, 0);
                emu.RunFrames(1);
                // Cycles 0 to 23 run before the first yield, so Tick gets control back every 24
                // frames.
                if (cycle % 24 == 23) yield return null;
            }
            // The throw leaves through the finally blocks, and Tick's catch then sets the failure
            // status.
            if (!success) throw new InvalidOperationException("대진에서 요청한 라운드 시작점을 찾지 못했습니다.");
            _selectedStageState = stagePath;
            _stageSelector.text = text + " ▼";
            ApplySides();
            _barStatus.text = text + " 이동 완료";
        } finally {
            // Callbacks are restored first, so the backup reload below draws normally.
            emu.Core.VideoFrame = oldVideo;
            emu.Core.AudioBatch = oldAudio;
            try {
                // The backup is reloaded only on failure. The inner finally still deletes the
                // file, re-enables the selector and restores the pause state if that load throws.
                if (File.Exists(jumpState) && !success) LoadMatchState(jumpState);
            } finally {
                if (File.Exists(jumpState)) File.Delete(jumpState);
                _stageSelector.SetEnabled(true);
                Paused = wasPaused;
            }
        }
    }

    /// <summary>
    /// Rebuilds both sides from Config, binds their controllers, then replaces the monitor and
    /// policy panel to match the new brains.
    /// </summary>
    void ApplySides() {
        for (int i = 0; i < 2; i++) {
            _sides[i]?.Dispose();
            Controller side = i == 0 ? Config.P1 : Config.P2;
            // A built-in CPU entry for P1 always becomes BT. For P2 it becomes RL unless the match
            // starts in QuickMatch, where P2 keeps the game's own CPU.
            if (side == Controller.Cpu && (i == 0 || Config.Start != StartMode.QuickMatch))
                side = i == 0 ? Controller.BT : Controller.RL;
            _sides[i] = AiSide.Create(i, side, i == 0 ? Config.P1Char : Config.P2Char,
                i == 0 ? Config.P1Model : Config.P2Model, i == 0 ? Config.P1TreeLabel : null);
            if (_sides[i].Error != null)
                Debug.LogWarning($"[SF2AI] P{i + 1}: {_sides[i].Error}");

            // point controllers: an AI side drives its own pad each core tick;
            // a human side gets nothing
            int player = i;
            // Each core tick, the closure reads the current state and passes a getter so the side
            // can read fresher state while stepping; a null controller leaves that pad alone.
            Emulator.Controllers[i] = _sides[i].UsesController &&
                (side != Controller.Cpu || Config.Start == StartMode.QuickMatch)
                ? () => {
                    // Captures the copied player index, not the loop variable, so each closure
                    // addresses its own side.
                    var s = _sides[player];
                    var state = Emulator.State;
                    return s.Step(in state, Emulator.Emulator.FrameNumber, () => Emulator.State);
                }
                : null;
        }
        _pendingSides = false;
        if (Monitor != null) Monitor.RemoveFromHierarchy();
        if (PolicyPanel != null) PolicyPanel.RemoveFromHierarchy();

        Monitor = null;
        PolicyPanel = null;
        Runner = null;
        // With any brain, the trace bus and event detector are reset so the new monitor starts
        // with no history; the single tree view is hidden behind it.
        if (P1Brain != null || P2Brain != null) {
            _bus.Clear();
            _events.Reset();
            Monitor = new DualBTMonitor(_bus);
            Monitor.Viewer(0).Watermark = _modeName;
            Monitor.Viewer(1).Watermark = _modeName;
            Monitor.SetFighter(0, P1Brain, _sides[0].Label);
            Monitor.SetFighter(1, P2Brain, _sides[1].Label);
            Tree.style.display = DisplayStyle.None;
            Layout.Tree.Body.Add(Monitor);
            var any = P1Brain ?? P2Brain;
            // The single tree view shows P1's brain when there is one, otherwise P2's.
            Tree.SetTree(any.Root);
            Tree.Note = (P1Brain != null ? "P1을 조종하는 BT" : "P2를 조종하는 BT")
                + " · " + (P1Brain != null ? _sides[0] : _sides[1]).Label;
        } else {
            // Without brains, the tree view is shown again with a preview runner that only
            // evaluates P1's state.
            Tree.style.display = DisplayStyle.Flex;
            StartTree("BT 미리보기: P1 상태로 판단만 함(조종은 사람)");
        }
        // The policy panel goes into the monitor's corner when a monitor exists, otherwise under
        // the tree panel.
        if (_sides[0].Policy != null || _sides[1].Policy != null) {
            PolicyPanel = new PolicyOutputPanel();
            if (Monitor != null) Monitor.BottomRight.Add(PolicyPanel);
            else Layout.Tree.Body.Add(PolicyPanel);
        }
        Game.OverlayText = "P1: " + _sides[0].Label + "   P2: " + _sides[1].Label;
        RefreshBar();
        Debug.Log("[SF2AI] controllers P1 " + _sides[0].Label + " | P2 " + _sides[1].Label);
    }

    /// <summary>
    /// Puts the bar above the layout and switches the root to a column, so the layout takes the
    /// remaining height.
    /// </summary>
    void BuildControlBar() {
        ControlBar = new VisualElement {
            name = "ControlBar",
            style = { flexDirection = FlexDirection.Row, alignItems = Align.Center, flexShrink = 0, height = 26 }
        };
        _p1Button = new Button(() => CycleSide(0, 1)) { name = "P1Controller" };
        _p1Button.focusable = false;
        _p2Button = new Button(() => CycleSide(1, 1)) { name = "P2Controller" };
        _p2Button.focusable = false;
        _resetButton = new Button(ResetRound) { name = "RoundReset", text = "라운드 리셋" };
        _resetButton.focusable = false;
        _barStatus = new Label { style = { fontSize = 11, marginLeft = 8 } };
        ControlBar.Add(_p1Button);
        ControlBar.Add(_p2Button);
        ControlBar.Add(_resetButton);
        ControlBar.Add(_barStatus);
        Root.Insert(0, ControlBar);
        Root.style.flexDirection = FlexDirection.Column;
        Layout.style.flexGrow = 1;
    }

    /// controller choices for a player: Human, BT, then each available RL version
    public List<(Controller type, string model, string label)> Choices(int player) {
        // The order is Human, BT, each RL version, and for P2 the built-in CPU last; ChoiceIndex
        // and CycleSide depend on this order.
        string character = player == 0 ? Config.P1Char : Config.P2Char;
        var list = new List<(Controller, string, string)> {
            (Controller.Human, null, "사람"),
            (Controller.BT, null, "BT")
        };
        foreach (var v in AiSide.Versions(character))
            list.Add((Controller.RL, v.Id, "RL " + v.Name));
        if (player == 1) list.Add((Controller.Cpu, null, "내장 CPU"));
        return list;
    }

    /// <summary>
    /// An RL choice must also match the model; when nothing matches, the result falls back to index
    /// 0 (Human).
    /// </summary>
    int ChoiceIndex(int player) {
        var type = player == 0 ? Config.P1 : Config.P2;
        string model = player == 0 ? Config.P1Model : Config.P2Model;
        var choices = Choices(player);
        for (int i = 0; i < choices.Count; i++)
            if (choices[i].type == type && (type != Controller.RL || choices[i].model == model)) return i;
        return 0;
    }

    public void CycleSide(int player, int dir) {
        if (_stageJump != null) return;
        var choices = Choices(player);
        // The double modulo keeps negative steps in range: with 4 choices, index 0 and dir -1 give
        // ((-1 % 4) + 4) % 4 = 3.
        var pick = choices[((ChoiceIndex(player) + dir) % choices.Count + choices.Count) % choices.Count];
        if (player == 0) { Config.P1 = pick.type; Config.P1Model = pick.model; }
        else { Config.P2 = pick.type; Config.P2Model = pick.model; }
        // The change is only staged; ResetRound applies it.
        _pendingSides = true;
        RefreshBar();
    }

    /// cycle RL versions of the player's current character (no-op without one)
    public void CycleVersion(int player, int dir) {
        // Picks among RL versions only and switches the player to RL even if they used another
        // controller before.
        var versions = Choices(player).FindAll(c => c.type == Controller.RL);
        if (versions.Count == 0) return;
        string model = player == 0 ? Config.P1Model : Config.P2Model;
        int i = versions.FindIndex(c => c.model == model);
        // When the current model is not an RL version, a forward step starts at -1 and lands on
        // the first version, while a backward step lands on the last: with 3 versions, (0 - 1 + 3)
        // % 3 = 2.
        var pick = versions[((i < 0 ? (dir > 0 ? -1 : 0) : i) + dir + versions.Count) % versions.Count];
        if (player == 0) { Config.P1 = Controller.RL; Config.P1Model = pick.model; }
        else { Config.P2 = Controller.RL; Config.P2Model = pick.model; }
        _pendingSides = true;
        RefreshBar();
    }

    /// <summary>
    /// Does nothing until BuildControlBar has run, so it is safe to call on the dummy path.
    /// </summary>
    void RefreshBar() {
        if (ControlBar == null) return;
        _p1Button.text = "P1: " + Choices(0)[ChoiceIndex(0)].label + " ▼";
        _p2Button.text = "P2: " + Choices(1)[ChoiceIndex(1)].label + " ▼";
        _barStatus.text = _pendingSides
            ? "변경은 라운드 리셋 때 적용 (F9/F10 P1 버전, F11/F12 P2 버전)"
            : "F9/F10 P1 버전, F11/F12 P2 버전";
    }

    (PadButtons pad, string label) BtStep(BTRunner r) {
        var state = Emulator.State;
        return r.Step(ref state, Emulator.Emulator.FrameNumber, Time.realtimeSinceStartupAsDouble);
    }

    /// <summary>
    /// With the dummy driver, the preview tree's output is recorded into BTInput, which serves as
    /// the input source.
    /// </summary>
    void StartDummy() {
        _driverGo = new GameObject("DemoDummyDriver");
        Driver = _driverGo.AddComponent<DummyDriver>();
        Game.Source = Driver.FrameSource;
        StateSource = Driver.StateSource;
        InputSource = BTInput;
        InputPanel.Source = BTInput;
        StartTree("데모 트리 (더미 게임 상태)");
        // The tree runs once per dummy frame; RunTree pushes its pad into BTInput only while the
        // dummy driver exists.
        Driver.FrameStepped += f => RunTree(Driver.State.Read(), f);
    }

    /// Generate a combat-ready 1P timeline when its ordinary round-start state
    /// (or the exact round-1 versus frontier) is missing.
    void PrepareQuickMatch(int avoidOpponent = -1) {
        // Against the built-in CPU with an AI P1, this builds a fresh arcade start with a random
        // first opponent; otherwise it loads, or first generates, a fixed quick-match state.
        var emu = Emulator.Emulator;
        var ids = emu.Map.CharIds;
        if (Config.P2 == Controller.Cpu &&
            (Config.P1 == Controller.RL || Config.P1 == Controller.BT)) {
            // The first arcade opponent is randomized by idling a random number
            // of frames before the start.
            if (!ids.TryGetValue(Config.P1Char, out int playerCharacter)) {
                Debug.LogWarning("[SF2AI] fresh arcade: unknown character");
                return;
            }
            int idleFrames = 0;
            GameState freshStart = default;
            // Up to 8 draws try to avoid avoidOpponent. Idle frames range from 0 to the configured
            // maximum, clamped to 0..36000, inclusive thanks to the +1.
            for (int attempt = 0; attempt < 8; attempt++) {
                idleFrames = UnityEngine.Random.Range(
                    0, Mathf.Clamp(Config.ArcadeStartDelayMax, 0, 36000) + 1);
                freshStart = FreshArcadeStart.Make(emu, emu.Reset,
                    playerCharacter, idleFrames);
                if (avoidOpponent < 0 || freshStart.P2.CharId != avoidOpponent) break;
            }
            if (avoidOpponent >= 0 && freshStart.P2.CharId == avoidOpponent)
                Debug.LogWarning("[SF2AI] 새 대진을 8회 추첨했지만 같은 상대입니다.");

            // Each fresh start is saved under a new unique temp name. The previous file is deleted
            // only when it sits directly in the temp cache directory and carries the ai_match_
            // prefix, so stage files and quick-match states are never removed.
            string previousState = _matchState;
            _matchState = Path.Combine(Application.temporaryCachePath,
                                       "ai_match_" + Guid.NewGuid().ToString("N") + StageStateExtension);
            emu.SaveState(_matchState);
            SetArcadeRoute(freshStart);
            if (previousState != null &&
                Path.GetDirectoryName(Path.GetFullPath(previousState)) ==
                Path.GetFullPath(Application.temporaryCachePath).TrimEnd(Path.DirectorySeparatorChar) &&
                Path.GetFileName(previousState).StartsWith("ai_match_", StringComparison.Ordinal) &&
                File.Exists(previousState))
                File.Delete(previousState);
            Debug.Log("[SF2AI] AI fresh arcade start: " +
                $"stage=1 opponent={freshStart.P2.CharId} idle={idleFrames}");
            return;
        }
        if (!ids.TryGetValue(Config.P1Char, out int p1) ||
            !ids.TryGetValue(Config.P2Char, out int p2)) {
            Debug.LogWarning("[SF2AI] quick match: unknown character");
            return;
        }
        // A session without the built-in CPU uses a versus start state;
        // against the built-in CPU the stage-1 start is used.
        bool versusStart = Config.P2 != Controller.Cpu;
        string path = versusStart
            ? VersusStartMaker.StatePath(Config.P1Char, Config.P2Char, StateTool.LibretroSuffix)
            : StateTool.Stage01Path(Config.P1Char);
        // When generation fails, the running state and _matchState are left unchanged.
        if (!File.Exists(path)) {
            Debug.Log("[SF2AI] quick match: generating " + path);
            var (ok, msg) = versusStart
                ? VersusStartMaker.Make(emu, emu.Reset, p => emu.SetButtons(1, p), p1, p2, path)
                : StageStartMaker.Make(emu, emu.Reset, Config.P1Char, p1, path);
            if (!ok) { Debug.LogWarning("[SF2AI] quick match state failed: " + msg); return; }
        }
        // Loading through LoadMatchState drops the anomaly baseline before the new match begins.
        LoadMatchState(path);
        _matchState = path;
        Debug.Log("[SF2AI] quick match from " + path);
    }

    void StartAudio() {
        _audio = _driverGo.AddComponent<AudioStream>();
        var core = Emulator.Emulator.Core;
        // Falls back to 48000 Hz when the core reports no sample rate.
        _audio.Init(core.AvInfo.timing.sample_rate > 0 ? core.AvInfo.timing.sample_rate : 48000);
        core.AudioBatch = _audio.Push;
    }

    /// <summary>
    /// Disposing the suspended stage-jump iterator runs its finally blocks, which restore callbacks
    /// and delete the backup before the driver is destroyed.
    /// </summary>
    public override void OnExit() {
        _anomalyPrevious = null;
        (_stageJump as IDisposable)?.Dispose();
        _stageJump = null;
        for (int i = 0; i < 2; i++) { _sides[i]?.Dispose(); _sides[i] = null; }
        Game.Source = null;
        if (_driverGo != null) UnityEngine.Object.DestroyImmediate(_driverGo);
        _driverGo = null;
        Driver = null;
        Emulator = null;
        StateSource = null;
        InputSource = null;
        InputPanel.Source = null;
        Runner = null;
        _audio = null;
        BTInput.Clear();
    }

    /// <summary>
    /// Remembers the pause state and mutes audio while another screen covers this one.
    /// </summary>
    public override void OnCovered() {
        _pausedBeforeCover = Paused;
        Paused = true;
        if (_audio != null) _audio.Volume = 0f;
    }

    public override void OnUncovered() {
        // Restores the pause state remembered in OnCovered and sets volume to 0.8.
        Paused = _pausedBeforeCover;
        if (_audio != null) _audio.Volume = 0.8f;
    }

    /// <summary>
    /// Advances the warning animation first. While a stage jump runs it only steps the jump;
    /// otherwise it handles keys, the Start hold and then refreshes every panel.
    /// </summary>
    public override void Tick() {
        if (_hideAnomalyWarning > 0f)
            AnimateAnomalyWarning();
        if (_stageJump != null) {
            try {
                // An exception in the jump clears it and shows a failure status, so the next tick
                // resumes normal handling.
                if (!_stageJump.MoveNext()) _stageJump = null;
            } catch (Exception ex) {
                _stageJump = null;
                _barStatus.text = "스테이지 이동에 실패했습니다.";
                Debug.LogWarning("스테이지 이동 실패: " + ex.Message);
            }
            return;
        }
        var kb = Keyboard.current;
        if (kb != null) {
            if (kb.f1Key.wasPressedThisFrame) Layout.TogglePanel(0);
            if (kb.f2Key.wasPressedThisFrame) Layout.TogglePanel(1);
            if (kb.f3Key.wasPressedThisFrame) Layout.TogglePanel(2);
            if (kb.f4Key.wasPressedThisFrame) Layout.TogglePanel(3);
            if (kb.spaceKey.wasPressedThisFrame) Paused = !Paused;
            // The period key steps one frame only while paused.
            if (kb.periodKey.wasPressedThisFrame || kb.numpadPeriodKey.wasPressedThisFrame)
                if (Paused) StepOneFrame();
            if (kb.sKey.wasPressedThisFrame) SlowMotion = !SlowMotion;
            if (kb.escapeKey.wasPressedThisFrame) OpenPauseMenu();
            if (Emulator != null) {
                if (kb.f5Key.wasPressedThisFrame) ReturnToStageStart();
                if (kb.f6Key.wasPressedThisFrame) QuickSave();
                if (kb.f7Key.wasPressedThisFrame) QuickLoad();
                if (kb.f9Key.wasPressedThisFrame) CycleVersion(0, -1);
                if (kb.f10Key.wasPressedThisFrame) CycleVersion(0, 1);
                if (kb.f11Key.wasPressedThisFrame) CycleVersion(1, -1);
                if (kb.f12Key.wasPressedThisFrame) CycleVersion(1, 1);
            }
        }
        PollStartHold();
        InputPanel.Refresh();
        Tree.Refresh(Time.realtimeSinceStartupAsDouble);
        // With no source at all, the panels receive a default state.
        var s = Emulator != null ? Emulator.State : StateSource?.Read() ?? default;
        Monitor?.Refresh(s, Time.realtimeSinceStartupAsDouble);
        PolicyPanel?.Show(_sides);
        Blackboard.Show(s);
    }

    float _startHeldSince = -1f;
    /// <summary>
    /// The first held tick records the time; after 0.6 s the menu opens once, and float.MaxValue
    /// blocks any further firing until release resets the value to -1.
    /// </summary>
    void PollStartHold() {
        bool held = false;
        var binding = ControllerHub.Created ? ControllerHub.Service : null;
        for (int i = 0; binding != null && i < 2; i++)
            if (binding.SlotDevice(i) is Gamepad pad && pad.startButton.isPressed) held = true;
        if (!held) { _startHeldSince = -1f; return; }
        if (_startHeldSince < 0) { _startHeldSince = Time.unscaledTime; return; } // start timing
        if (Time.unscaledTime - _startHeldSince >= StartHoldSeconds) {
            _startHeldSince = float.MaxValue; // fire once per hold
            OpenPauseMenu();
        }
    }

    public override void OnCommand(MenuCommand cmd) {
    }

    /// <summary>
    /// Opens only when this screen is on top and no stage jump is running.
    /// </summary>
    public void OpenPauseMenu() { if (Router.Top == this && _stageJump == null) Router.Push(new PauseMenu(this)); }

    /// <summary>
    /// The priority is a selected stage start against the CPU, then a new random arcade start for
    /// an AI P1 against the CPU, then the saved match state, then a core reset.
    /// </summary>
    public void ResetRound() {
        if (_stageJump != null) return;
        if (Emulator == null) return; // the dummy driver has no restoring path
        _anomalyPrevious = null;
        if (Config.P2 == Controller.Cpu && _selectedStageState != null &&
            TryLoad(_selectedStageState, "선택한 스테이지")) {
            // The newly selected stage start is authoritative for this reset.
        } else if (Config.P2 == Controller.Cpu &&
            (Config.P1 == Controller.RL || Config.P1 == Controller.BT)) {
            // The new arcade draw tries to avoid the opponent currently on screen.
            PrepareQuickMatch(Emulator.Emulator.Read().P2.CharId);
        } else if (_matchState != null && File.Exists(_matchState)) {
            LoadMatchState(_matchState);
        } else {
            Emulator.Emulator.Reset();
        }
        _p1Bt?.Reset();
        _p2Bt?.Reset();
        // pending controller changes apply at the round boundary
        if (_pendingSides) ApplySides();
        else { _sides[0]?.Reset(); _sides[1]?.Reset(); }
        Debug.Log("[SF2AI] round reset");
    }

    /// leaves this screen and opens the controller chooser unless it is already on top
    public void ChangeControllers() {
        // Leaves this screen first, so the check below sees the screen beneath it.
        Router.Back();
        if (!(Router.Top is PlaySetupScreen)) Router.Push(new PlaySetupScreen(Config.Clone()));
    }

    /// <summary>
    /// The getter reads the active driver. The setter clamps to 0.25..6, so 0.1 becomes 0.25 and 8
    /// becomes 6, and stores the value even before a driver exists.
    /// </summary>
    public float PlaybackSpeed {
        get => Emulator != null ? Emulator.Speed : Driver != null ? Driver.Speed : _playbackSpeed;
        set {
            _playbackSpeed = Mathf.Clamp(value, SlowSpeed, 6f);
            if (_playbackSpeed >= 1f) _normalPlaybackSpeed = _playbackSpeed;
            if (Emulator != null) Emulator.Speed = _playbackSpeed;
            if (Driver != null) Driver.Speed = _playbackSpeed;
            // Slow is an explicit choice of the slowest arcade-clock speed.
            _speedSelector?.SetValueWithoutNotify(_playbackSpeed < 1f
                ? "슬로"
                : $"{_playbackSpeed:0}배");
            // Also updates the selector text without firing its callback.
            UpdateBadge();
        }
    }

    public bool Paused {
        // Without any driver, the screen reports not paused.
        get => Emulator != null ? Emulator.Paused : Driver != null && Driver.Paused;
        set {
            if (Emulator != null) Emulator.Paused = value;
            if (Driver != null) Driver.Paused = value;
            UpdateBadge();
        }
    }

    public bool SlowMotion {
        get => PlaybackSpeed < 1f;
        // Turning it off restores the last normal speed, not always 1.
        set => PlaybackSpeed = value ? SlowSpeed : _normalPlaybackSpeed;
    }

    public long FrameNumber => Emulator != null ? Emulator.Emulator.FrameNumber : Driver != null ? Driver.FrameNumber : 0;

    public void StepOneFrame() {
        if (Emulator != null) Emulator.StepFrame(); else Driver?.StepFrame();
    }

    void UpdateBadge() {
        // Paused takes precedence over slow, which takes precedence over speeds above 1; at
        // exactly 1x the badge is hidden.
        string text = Paused ? "일시정지 ( . 한 프레임)" :
            SlowMotion ? $"슬로 x{SlowSpeed}" :
            PlaybackSpeed > 1f ? $"{PlaybackSpeed:0}배속" : null;
        _badge.text = text ?? "";
        _badge.style.display = text == null ? DisplayStyle.None : DisplayStyle.Flex;
    }

    /// <summary>
    /// Builds the demo tree with tick interval BTTickEveryFrames and clears recorded input so old
    /// entries do not mix with the new tree.
    /// </summary>
    void StartTree(string note) {
        Runner = new BTRunner(DemoTrees.BasicShoto(), BTTickEveryFrames, 0);
        Tree.SetTree(Runner.Root);
        Tree.Note = note;
        BTInput.Clear();
    }

    /// <summary>
    /// State is passed by reference to the runner; on the emulator path the pad is discarded, so
    /// the tree only shows its decisions.
    /// </summary>
    void RunTree(GameState s, long frame) {
        if (Runner == null) return;
        var (pad, label) = Runner.Step(ref s, frame, Time.realtimeSinceStartupAsDouble);
        if (Driver != null) BTInput.Push(pad, label);
    }

    /// Return to the start of stage 1 for P1's current character (live round reset).
    /// A missing start state fails soft and leaves the running match untouched.
    public bool ReturnToStageStart() {
        // A missing or out-of-range character id (0..11) falls back to "ryu", and so does a
        // missing stage file for the chosen character.
        var emu = Emulator?.Emulator;
        if (emu == null) return false;
        var state = emu.Read();
        var p1 = state.Has(GameStateFields.Characters) && state.P1.CharId >= 0 && state.P1.CharId <= 11
            ? StateTool.CharacterName(emu.Map, state.P1.CharId) : "ryu";
        var path = StateTool.Stage01Path(p1);
        if (!File.Exists(path)) path = StateTool.Stage01Path("ryu");
        return TryLoad(path, "stage01 " + p1);
    }

    public void QuickSave() {
        // Saves nothing on the dummy path, but the log line is still written.
        Emulator?.Emulator.SaveState(StateTool.QuickStatePath);
        Debug.Log("[SF2AI] quick save " + StateTool.QuickStatePath);
    }

    public bool QuickLoad() => TryLoad(StateTool.QuickStatePath, "quick");

    /// <summary>
    /// Returns false and leaves the match untouched when the file is missing; a load failure inside
    /// LoadMatchState propagates to the caller.
    /// </summary>
    bool TryLoad(string path, string what) {
        if (!File.Exists(path)) { Debug.LogWarning("[SF2AI] state not found (" + what + "): " + path); return false; }
        LoadMatchState(path);
        Debug.Log("[SF2AI] loaded state " + what + ": " + path);
        return true;
    }
}

}
