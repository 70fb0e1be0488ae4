/*
 * Builds and drives the main menu: five menu entries on the left, a training log panel, a
 * cumulative mean-reward graph with a results summary, a status line and a grid of per-opponent
 * round win cells. The constructor lays out the elements and wires click handlers, and Tick,
 * called each frame, reloads the saved TrainingOverviewSnapshot when needed and rewrites the
 * graph, summary and cells. Clicking an opponent cell or a ladder opponent in the log switches the
 * graph and summary to that opponent for 120 seconds, and clicking the graph or summary switches
 * back to the overall view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SF2AI.Core;
using SF2AI.Core.Training;
using UnityEngine;
using UnityEngine.UIElements;

namespace SF2AI.UI;

/// <summary>메인 메뉴. 평균보상 그래프와 상대별 라운드 승률, 결과 요약이 함께 표시된다.</summary>
public sealed class MainMenuScreen : Screen
{
    /// <summary>
    /// Menu order matters: the constructor binds actions by index, and the last entry (quit) is
    /// treated specially when the selection is saved.
    /// </summary>
    public static readonly string[] Items = { "일반 플레이", "학습", "AI 플레이", "설정", "종료" };

    private readonly ITrainingMonitor _training;
    private readonly Label _status;
    private readonly Action _quit;
    private readonly TrainingLogPanel _log;
    private readonly VisualElement _wins;
    private readonly RewardGraph _rewardGraph;
    private readonly Label _graphTitle;
    /// <summary>
    /// Cached snapshot of saved training results for the displayed run, reloaded on run change,
    /// when training stops, on opponent selection and every 3 seconds.
    /// </summary>
    private TrainingOverviewSnapshot _overview;
    private readonly BasicPracticePanel _basic = new();
    private readonly LadderPanel _ladder = new();
    /// <summary>
    /// Running state from the previous Tick, used to detect the moment training stops so the
    /// snapshot is reloaded right away.
    /// </summary>
    private bool _wasRunning;
    /// <summary>
    /// Opponent whose graph and summary are shown, or null for the overall view.
    /// </summary>
    private string _selectedOpponent;
    /// <summary>
    /// realtimeSinceStartup time after which Tick reloads the snapshot again.
    /// </summary>
    private float _nextOverviewRefresh;
    /// <summary>
    /// realtimeSinceStartup time when the opponent selection expires; ReturnToAverage sets it to 0.
    /// </summary>
    private float _selectionUntil;
    private readonly Label _resultDetails;
    /// <summary>
    /// One label per entry of TrainingService.OpponentOrder, in the same order, so Tick can match
    /// cells and opponents by index.
    /// </summary>
    private readonly System.Collections.Generic.List<Label> _winCells = new();

    public MainMenuScreen(ITrainingMonitor training, Action quit) : base("MainMenu")
    {
        _training = training;
        _quit = quit;
        Root.AddToClassList("main-menu");
        Root.Add(Title("SF2 CE AI", "title"));
        var body = new VisualElement();
        body.AddToClassList("main-body");
        Root.Add(body);
        var menu = new VisualElement();
        menu.AddToClassList("menu-list");
        body.Add(menu);

        _log = new TrainingLogPanel(TrainingService.Instance);
        body.Add(_log);
        // A ladder opponent click selects that opponent for 120 seconds, reloads the snapshot at
        // once, pushes the next periodic reload 3 seconds out and redraws without waiting for
        // Tick.
        _log.LadderOpponentClicked += opponent =>
        {
            _selectedOpponent = opponent;
            _selectionUntil = Time.realtimeSinceStartup + 120f;
            _overview = TrainingOverviewSnapshot.Load(TrainingService.Instance.DisplayRunId);
            _nextOverviewRefresh = Time.realtimeSinceStartup + 3f;
            RefreshGraph(TrainingService.Instance);
        };
        // Must exist before the Add calls below, which register each button with it.
        Menu = new MenuList(false);
        Add(menu, Items[0], () => WarnIfTraining(() => Router.Push(new PlaySetupScreen(null))));
        Add(menu, Items[1], () => Router.Push(new TrainingCharacterScreen()));
        Add(menu, Items[2], () => WarnIfTraining(() => Router.Push(new AiPlayMenuScreen())));
        // The spacer sits between the first three entries and the settings/quit pair, so indexes
        // in Items stay unchanged.
        var menuSpacer = new VisualElement();
        menuSpacer.AddToClassList("menu-spacer");
        menu.Add(menuSpacer);
        Add(menu, Items[3], () => Router.Push(new SettingsScreen()));
        Add(menu, Items[4], RequestQuit);

        // Loaded here so RefreshGraph and Tick always have a snapshot to read, even before the
        // first periodic reload.
        _overview = TrainingOverviewSnapshot.Load(TrainingService.Instance.DisplayRunId);
        _graphTitle = new Label("전체 평균보상") { style = { fontSize = 16, marginTop = 12 } };
        menu.Add(_graphTitle);
        _rewardGraph = new RewardGraph
        {
            name = "MainRewardGraph",
            tooltip = "클릭하면 전체 평균보상으로 전환"
        };
        _rewardGraph.style.height = 130;
        _rewardGraph.style.minHeight = 70;
        _rewardGraph.style.flexShrink = 1;
        // Clicking the graph clears any opponent selection and shows the overall average.
        _rewardGraph.RegisterCallback<ClickEvent>(_ => ReturnToAverage());
        menu.Add(_rewardGraph);

        _status = new Label();
        _status.AddToClassList("status-line");
        Root.Add(_status);

        _wins = new VisualElement
        {
            style = { flexDirection = FlexDirection.Column, flexShrink = 0 }
        };
        Root.Add(_wins);
        VisualElement wrapRow = null;
        // Cells wrap into rows of six: a new row is started at indexes 0, 6, 12 and so on, so for
        // example 8 opponents give one row of 6 and one of 2.
        for (var i = 0; i < TrainingService.OpponentOrder.Length; i++)
        {
            if (i % 6 == 0)
            {
                wrapRow = new VisualElement { style = { flexDirection = FlexDirection.Row } };
                _wins.Add(wrapRow);
            }

            // Rich text is enabled because Tick writes color tags into the cell text.
            var cell = new Label { enableRichText = true };
            cell.style.flexGrow = 1;
            cell.style.flexShrink = 1;
            cell.style.flexBasis = 0;
            cell.style.minWidth = 0;
            cell.style.marginLeft = 0;
            cell.style.marginRight = 0;
            cell.style.paddingLeft = 0;
            cell.style.paddingRight = 0;
            cell.style.fontSize = 18;
            cell.style.whiteSpace = WhiteSpace.NoWrap;
            cell.style.overflow = Overflow.Hidden;
            cell.style.unityTextAlign = TextAnchor.MiddleLeft;
            cell.style.marginTop = 2;
            _winCells.Add(cell);
            // Captured per iteration so each cell's click handler selects its own opponent; the
            // handler does the same steps as a ladder click.
            var opponent = TrainingService.OpponentOrder[i];
            cell.RegisterCallback<ClickEvent>(_ =>
            {
                _selectedOpponent = opponent;
                _selectionUntil = Time.realtimeSinceStartup + 120f;
                _overview = TrainingOverviewSnapshot.Load(TrainingService.Instance.DisplayRunId);
                _nextOverviewRefresh = Time.realtimeSinceStartup + 3f;
                RefreshGraph(TrainingService.Instance);
            });
            wrapRow.Add(cell);
        }
        _resultDetails = new Label
        {
            name = "MainRewardDetails",
            style =
            {
                fontSize = 16,
                whiteSpace = WhiteSpace.Normal,
                marginTop = 6,
                marginBottom = 4,
                paddingTop = 6,
                paddingBottom = 6,
                paddingLeft = 8,
                paddingRight = 8,
                backgroundColor = new Color(.08f, .10f, .14f),
                color = new Color(.88f, .91f, .95f),
                flexShrink = 0
            }
        };
        _resultDetails.tooltip = "그래프 또는 이 영역을 클릭하면 전체 평균으로 돌아갑니다. 상대 선택은 2분 뒤 자동 해제됩니다.";
        _resultDetails.RegisterCallback<ClickEvent>(_ => ReturnToAverage());
        menu.Add(_resultDetails);
        // The saved index is clamped into 0..4, so an out-of-range stored value like 9 selects the
        // quit entry instead of failing.
        Menu.Select(Math.Clamp(AppSettings.Current.LastMainMenuIndex, 0, Items.Length - 1));
        // Subscribed after the initial Select, so only later selections are saved; choosing quit
        // saves 0 so the next launch does not open on quit.
        Menu.Selected += i =>
            AppSettings.Current.LastMainMenuIndex = i == Items.Length - 1 ? 0 : i;  // 종료(마지막)는 저장하지 않는다.
    }

    /// <summary>
    /// Creates a button, registers it and its action with Menu, and places it under the given
    /// parent.
    /// </summary>
    private void Add(VisualElement parent, string text, Action action) =>
        parent.Add(Menu.Add(MenuButton(text, "menu-item"), action));

    // 학습 중에 플레이/AI 관전을 고르면 한 번 더 물어본다 — 노트북 부하가 커지고 학습이 느려진다.
    private void WarnIfTraining(Action go)
    {
        // When training is not running the action runs immediately; otherwise it runs only after
        // confirming, and the dialog is popped first.
        if (!_training.Status.Running) { go(); return; }
        Router.Push(new ConfirmDialog(
            "학습이 진행 중입니다. 지금 플레이하면 노트북 부하(발열)가 커지고 학습이 느려집니다.",
            ("그래도 시작", () => { Router.Back(); go(); }),
            ("취소", Router.Back)));
    }

    public override void Tick()
    {
        var status = _training.Status;
        var service = TrainingService.Instance;
        var runId = service.DisplayRunId;
        // Reload when the displayed run id changed or when training was running last Tick and is
        // not now.
        if ((!string.IsNullOrEmpty(runId) && _overview.RunId != runId) ||
            (_wasRunning && !status.Running))
            _overview = TrainingOverviewSnapshot.Load(runId);
        _wasRunning = status.Running;
        // Expired selections fall back to the overall view; RefreshDetails shows the remaining
        // time as a countdown.
        if (_selectedOpponent != null && Time.realtimeSinceStartup >= _selectionUntil)
            _selectedOpponent = null;
        // Periodic reload so the graph picks up results written while this screen is open.
        if (Time.realtimeSinceStartup >= _nextOverviewRefresh)
        {
            _nextOverviewRefresh = Time.realtimeSinceStartup + 3f;
            _overview = TrainingOverviewSnapshot.Load(runId);
        }
        RefreshGraph(service);
        _basic.Refresh(service);
        _ladder.Refresh(service);
        // While the basic practice panel is showing, all graph and result elements are hidden; the
        // log keeps ticking in every branch.
        if (_basic.Showing)
        {
            _status.style.display = DisplayStyle.None;
            _wins.style.display = DisplayStyle.None;
            _resultDetails.style.display = DisplayStyle.None;
            _rewardGraph.style.display = DisplayStyle.None;
            _graphTitle.style.display = DisplayStyle.None;
            _log.Tick();
            return;
        }
        _rewardGraph.style.display = DisplayStyle.Flex;
        _graphTitle.style.display = DisplayStyle.Flex;
        // In ladder view only the graph, title and, when an opponent is selected, the summary stay
        // visible.
        if (_ladder.Showing)
        {
            _status.style.display = DisplayStyle.None;
            _wins.style.display = DisplayStyle.None;
            _resultDetails.style.display = _selectedOpponent == null
                ? DisplayStyle.None : DisplayStyle.Flex;
            _log.Tick();
            return;
        }
        _status.text = status.ToString();
        _status.style.display = status.Running ? DisplayStyle.Flex : DisplayStyle.None;
        // Result elements appear once there is anything to show: a running session, live counters
        // or saved opponent rows.
        var hasHistory = status.Running || service.OpponentWins.Count > 0 || _overview.Opponents.Count > 0;
        _wins.style.display = hasHistory ? DisplayStyle.Flex : DisplayStyle.None;
        _resultDetails.style.display = hasHistory ? DisplayStyle.Flex : DisplayStyle.None;
        if (hasHistory)
        {
            var current = TrainingService.Instance;
            for (var i = 0;
                 i < TrainingService.OpponentOrder.Length && i < _winCells.Count;
                 i++)
            {
                // Live counters from the service come first; a missing opponent leaves win as (0,
                // 0).
                current.OpponentWins.TryGetValue(
                    TrainingService.OpponentOrder[i], out var win);
                // Saved results are used only when training is stopped and the service has no live
                // counts at all, so live and saved numbers are never mixed.
                if (!status.Running && current.OpponentWins.Count == 0 &&
                    _overview.Opponents.TryGetValue(TrainingService.OpponentOrder[i],
                        out var saved))
                    win = (saved.Rounds, saved.RoundWins);
                var info = TrainingService.KoName(TrainingService.OpponentOrder[i]);
                // In continuous arcade mode each cell shows stage i + 1 instead of an opponent,
                // with stage clears over stage reaches.
                if (current.IsArcadeContinuous)
                {
                    current.ArcadeStageReachedCounts.TryGetValue(i + 1, out var total);
                    current.ArcadeStageClears.TryGetValue(i + 1, out var wins);
                    win = (total, wins);
                    info = $"{i + 1}스테이지";
                }
                var cell = _winCells[i];
                cell.tooltip = current.IsArcadeContinuous
                    ? "스테이지 통과 횟수 / 도전 횟수"
                    : "승리 라운드 / 전체 완료 라운드 · 클릭하면 이 상대의 평균보상 그래프";
                cell.style.color = new Color(.6f, .6f, .65f);
                // Cells with no rounds show 0/0 and a dash instead of a percentage, avoiding a
                // division by zero.
                if (win.Rounds == 0)
                {
                    cell.text = $"[<color=#E8E8E8>{info}</color><<color=#7FB2FF>0/0</color>>-]";
                    continue;
                }
                // For example 7 wins of 10 rounds gives 70.00%, colored green; 3/10 gives 30.00%,
                // yellow; 2/10 gives 20.00%, red.
                var rate = win.Wins * 100.0 / win.Rounds;
                var color = rate >= 60 ? "#73D973" : rate >= 30 ? "#F2CC4D" : "#F27366";
                cell.text = $"[<color=#E8E8E8>{info}</color>" +
                    $"<<color=#7FB2FF>{win.Wins}/{win.Rounds}</color>>" +
                    $"<color={color}>{rate:0.00}%</color>]";
            }
        }
        _log.Tick();
    }

    /// <summary>
    /// Picks the overall or selected-opponent reward series from the snapshot, gives it to the
    /// graph, titles it with the last point's mean reward, then rewrites the summary.
    /// </summary>
    private void RefreshGraph(TrainingService service)
    {
        IReadOnlyList<RewardPoint> rewards;
        string name;
        if (_selectedOpponent == null)
        {
            rewards = _overview.Rewards;
            name = "전체 매치 누적 평균보상";
        }
        else
        {
            // A selected opponent missing from the snapshot gets an empty series, so the title
            // shows the no-records text.
            rewards = _overview.Opponents.TryGetValue(_selectedOpponent, out var row)
                ? row.Rewards
                : Array.Empty<RewardPoint>();
            name = TrainingService.KoName(_selectedOpponent) + " 상대 누적 평균보상";
        }
        _rewardGraph.SetData(rewards);
        _graphTitle.text = rewards.Count == 0
            ? $"{name} · 기록 없음"
            : $"{name} {rewards[^1].MeanReward:0.00}";
        RefreshDetails(service);
    }

    /// <summary>
    /// Setting the expiry to 0 also makes the countdown read 0:00 if it were drawn.
    /// </summary>
    private void ReturnToAverage()
    {
        _selectedOpponent = null;
        _selectionUntil = 0f;
        RefreshGraph(TrainingService.Instance);
    }

    /// <summary>
    /// Writes the summary text from snapshot rows, preferring live round counts from the service
    /// over saved ones.
    /// </summary>
    private void RefreshDetails(TrainingService service)
    {
        int matches, wins, roundWins, rounds;
        double score, dealt, taken;
        string scope;
        if (_selectedOpponent == null)
        {
            var rows = _overview.Opponents.Values;
            matches = rows.Sum(r => r.Matches);
            wins = rows.Sum(r => r.MatchWins);
            score = rows.Sum(r => r.Score);
            dealt = rows.Sum(r => r.Dealt);
            taken = rows.Sum(r => r.Taken);
            // Round totals come from the live counters when any exist, otherwise from the saved
            // rows; match totals always come from the saved rows.
            rounds = service.OpponentWins.Count > 0
                ? service.OpponentWins.Values.Sum(r => r.Rounds)
                : rows.Sum(r => r.Rounds);
            roundWins = service.OpponentWins.Count > 0
                ? service.OpponentWins.Values.Sum(r => r.Wins)
                : rows.Sum(r => r.RoundWins);
            scope = "전체";
        }
        else
        {
            _overview.Opponents.TryGetValue(_selectedOpponent,
                out var row);
            // row stays null when the opponent has no saved entry, and every total then falls back
            // to 0.
            matches = row?.Matches ?? 0;
            wins = row?.MatchWins ?? 0;
            score = row?.Score ?? 0;
            dealt = row?.Dealt ?? 0;
            taken = row?.Taken ?? 0;
            rounds = row?.Rounds ?? 0;
            roundWins = row?.RoundWins ?? 0;
            if (service.OpponentWins.TryGetValue(
                    _selectedOpponent, out var current))
            {
                rounds = current.Rounds;
                roundWins = current.Wins;
            }
            // Remaining seconds are rounded up and never negative; for example 75.2 seconds left
            // shows as 1:16.
            var seconds = Math.Max(0, (int)Math.Ceiling(
                _selectionUntil - Time.realtimeSinceStartup));
            scope = TrainingService.KoName(_selectedOpponent) +
                $" 상대 · {seconds / 60}:{seconds % 60:00} 뒤 전체로 복귀";
        }
        // With no rounds the rate shows a dash instead of dividing by zero.
        var roundRate = rounds > 0
            ? $"{roundWins * 100.0 / rounds:0.00}%"
            : "-";
        _resultDetails.text =
            $"{scope}  |  실행 {_overview.RunId ?? "-"}  |  학습 캐릭터 {TrainingService.KoName(_overview.Character)}\n" +
            $"라운드 {roundWins}승/{Math.Max(0, rounds - roundWins)}패 ({roundRate})  |  " +
            $"완료 매치 {wins}승/{matches}판" +
            (matches > 0
                ? $"  |  평균 점수 {score / matches:0.000}\n" +
                  $"평균 준 피해 {dealt / matches:0.0} / 받은 피해 {taken / matches:0.0}"
                : "  |  완료 매치 기록 없음");
        // Ladder progress is only consulted for a selected opponent; with no progress or no
        // matching name no ladder line is added.
        var progress = _selectedOpponent == null
            ? null : service.LadderProgress;
        var own = progress?.Opponents.FirstOrDefault(x => x.Name == _selectedOpponent);
        // Lists only stages with at least one match; the recent rate is recent wins over recent
        // matches, for example 3 of 4 gives 75%, or 0% with no recent matches.
        if (own != null)
            _resultDetails.text +=
                $"\n대전 학습 최고 {own.Best}스테이지 · " + string.Join("  ",
                    own.Stages.Where(x => x.Matches > 0)
                        .Select(x => $"{x.Stage}단 최근 " +
                            $"{(x.Recent.Count > 0 ? x.RecentWins * 100f / x.Recent.Count : 0):0}% " +
                            $"({x.Recent.Count}판, 누적 {x.Wins}승/{x.Matches}판)"));
    }

    /// <summary>
    /// Cancel on the main menu goes through the same quit checks as the quit entry.
    /// </summary>
    protected override void OnCancel() => RequestQuit();

    /// <summary>
    /// Three cases: stopped but post-run work still busy asks whether to wait; stopped and idle
    /// quits at once; running asks whether to keep training, stop it first, or cancel.
    /// </summary>
    public void RequestQuit()
    {
        var service = TrainingService.Instance;
        // Checked before the plain quit path so post-run work is not cut off without a prompt.
        if (!_training.Status.Running && service.PostRunBusy)
        {
            Router.Push(new ConfirmDialog(
                "아직 작업 중입니다: " + service.PostRunStatus + ". 지금 닫으면 이 작업이 멈추고, 다음에 앱을 켤 때 남은 것부터 이어서 합니다.",
                ("작업 끝날 때까지 기다리기", Router.Back),
                ("그래도 닫기", () => _quit())));
            return;
        }
        if (!_training.Status.Running) { _quit(); return; }
        Router.Push(new ConfirmDialog(
            "학습이 진행 중입니다. 앱을 닫을 때 학습을 어떻게 할까요?",
            ("계속 돌리기", () => _quit()),
            ("학습 중지 후 종료", () => { _training.RequestStop(); _quit(); }),
            ("취소", Router.Back)));
    }
}
