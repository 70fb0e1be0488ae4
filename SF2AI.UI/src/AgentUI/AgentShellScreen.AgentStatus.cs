/*
 * Builds the training-status page of the agent shell: a live card for the running training loop, a
 * run picker, sub-tabs, and one set of cards per sub-tab (0 summary, 1 technique and heatmap, 2
 * fights, 3 compare, 4 versions). Cards are created as placeholders, and only the active tab's
 * cards are attached to the page. The JSON that fills them is fetched from the agent only for that
 * tab. When a response arrives, it is parsed into _sm or _verView, and local builders replace the
 * loading labels. Switching a tab or a trend view calls Rebuild, which redraws the whole tab, and
 * then Scroll, which keeps the reading position.
 */
namespace SF2AI.UI.AgentUI
{
    using System.Linq;
    using Newtonsoft.Json.Linq;
    using SF2AI.Agents.AgentBridge;
    using SF2AI.Core.Training;
    using UnityEngine;
    using UnityEngine.UIElements;

    public sealed partial class AgentShellScreen : SF2AI.UI.Screen
    {
        /// <summary>마지막으로 받은 run 요약(summary)과 등록 버전 목록.</summary>
        private JObject _sm;
        /// <summary>
        /// Filled only when the versions tab loads, and read only by BuildVersions.
        /// </summary>
        private JArray _verView;

        /// <summary>
        /// The run to show: the picked one while it still exists, else the newest run with an
        /// hourly evaluation, else the newest run; null when the character has none.
        /// </summary>
        string RunWithEvals(string character)
        {
            var runs = Runs(character);
            // A picked run that is no longer listed is dropped, so a deleted run is never shown.
            if (_run != null && runs.Contains(_run)) return _run;
            var withEval = RunsWithHourlyEval();
            // Both picks take the first match in the order Runs returns; an empty list gives null.
            return runs.FirstOrDefault(withEval.Contains) ?? runs.FirstOrDefault();
        }

        /// <summary>
        /// Redraws the entire current tab, so state kept in fields such as _statusSub and _view
        /// decides what reappears.
        /// </summary>
        void Rebuild() => Show(_tab);

        /// <summary>다시 그린 뒤에도 보던 자리를 지킨다.</summary>
        void Scroll()
        {
            float y = _pageScroll.scrollOffset.y;
            // The offset is captured before the redraw and reapplied on a scheduled callback,
            // after the new content exists; setting it at once would apply to the old layout.
            _pageScroll.schedule.Execute(() => _pageScroll.scrollOffset = new Vector2(0, y));
        }

        void TrainingStatus()
        {
            NowTraining();
            var run = RunWithEvals(_char);
            _page.Add(RunPicker(run));
            // A click stores the sub-tab index, redraws, and then restores the scroll offset.
            _page.Add(SubTabs(StatusTabs, _statusSub, sub => { _statusSub = sub; Rebuild(); Scroll(); }));
            // With no run, the page ends after the picker and tabs, and nothing is fetched.
            if (run == null) { var none = Card(); none.Add(L(LadderPanel.Kor(_char) + "의 학습 기록이 없습니다.", "ag-muted")); _page.Add(none); return; }

            var metrics = Div("ag-cards");
            if (_statusSub == 0) _page.Add(metrics);
            metrics.Add(L("불러오는 중…", "ag-muted"));
            // The minimum height keeps the page from collapsing and jumping while the summary
            // loads.
            metrics.style.minHeight = ColCur;

            // 추세 카드는 요약 탭에만 둔다.
            var trend = Card();
            if (_statusSub == 0) _page.Add(trend);
            trend.Add(L("매시 평가 추이 · 불러오는 중…", "ag-muted"));
            trend.style.minHeight = 450f;

            // 학습 성적
            var stats = Div("ag-cards");
            if (_statusSub == 1) _page.Add(stats);
            var tech = Card("ag-stat"); var heat = Card("ag-stat");
            // 히트맵 칸은 12칼럼(96+12×50=696) + 숫자 라벨이다. 너비·높이를 화면에 맞게 키워 한 눈에 보이게 한다.
            heat.style.minWidth = 820f; heat.style.minHeight = 560f;
            stats.Add(tech); stats.Add(heat);

            // 싸움 내용
            var fights = Div("ag-cards");
            if (_statusSub == 2) _page.Add(fights);
            // Outside ladder mode, the fights tab shows only this note, because no summary is
            // fetched for it.
            if (_statusSub == 2 && _mode != "ladder")
            { var none = Card(); none.Add(L("싸움 내용은 단계별 대전 방식에만 있습니다.", "ag-muted")); _page.Add(none); }

            // 비교
            var cmp = Card();
            if (_statusSub == 3) _page.Add(cmp);
            if (_mode == "ladder" && _statusSub == 2) Run(_agent.GetAsync("summary/" + _char + "/" + _mode + "/" + run), s => { _sm = JObject.Parse(s); BuildFights(fights); });
            cmp.Add(L("이전 run과 비교 (마지막 평가끼리)", "ag-h3"));
            if (_statusSub == 3) Run(_agent.GetAsync("compare/" + _char + "/" + _mode + "/" + run), s => BuildCompare(cmp, JObject.Parse(s)));

            // 버전
            var vers = Card();
            if (_statusSub == 4) _page.Add(vers);
            // Tabs 0 and 1 share one summary request; its callback fills metrics, tech, heat and
            // trend alike, though only the active tab's cards are on the page.
            if (_statusSub <= 1) Run(_agent.GetAsync("summary/" + _char + "/" + _mode + "/" + run), s => { _sm = JObject.Parse(s); BuildStats(metrics); BuildHeatmap(heat); TrendCard(trend, _sm, (JArray)_sm["eval_history"]); });
            heat.Add(L("단계별 대전 히트맵", "ag-h3"));
            heat.Add(L("실제 만난 상대 12명 × 스테이지 1~12 · 색 = 승률 · 숫자 = 판 수", "ag-muted"));
            heat.Add(L("불러오는 중…", "ag-muted"));
            vers.Add(L("등록 버전 (이어가기는 평가 기록이 있는 버전만)", "ag-h3"));
            // 버전 탭을 볼 때만 가져온다.
            if (_statusSub == 4) Run(_agent.VersionsAsync(_char, _mode), json => { _verView = JArray.Parse(json); BuildVersions(vers); });

            // 요약 탭의 숫자 카드와 기술·히트맵 탭의 기술 비율(기본기 학습은 과제 진행)
            void BuildStats(VisualElement into)
            {
                // Basic mode hands all four cards to RenderBasicStatus and skips the ladder
                // metrics.
                if (_mode == "basic") { RenderBasicStatus(_sm, into, trend, tech, heat); return; }
                into.Clear();
                var evals = _sm["evals"] as JArray ?? new JArray();
                var last = evals.LastOrDefault() ?? new JObject();
                // With fewer than two evaluations there is no previous value, so the win-rate card
                // gets null for comparison.
                var prev = evals.Count > 1 ? evals[evals.Count - 2] : null;
                into.Add(Stat(MetricKor("win_rate"), Pct(last["win_rate"]), null, $"매시 평가 {evals.Count}회",
                    F(last["win_rate"]), Kit.Good, F(prev?["win_rate"])));
                into.Add(Stat(MetricKor("best_stage"), Fmt(_sm["best_stage"]), null, $"판 수 {_sm["matches"] ?? "-"} · 승 {_sm["wins"] ?? "-"}"));
                into.Add(Stat("스텝", Fmt(_sm["step"]), null, "평균 보상 " + Fmt(_sm["mean_reward"])));
                foreach (var key in new[] { "dealt", "taken" }) into.Add(Stat(MetricKor(key), Fmt(last[key])));
                tech.Add(L("기술 비율 (마지막 매시 평가)", "ag-h3"));
                // A missing technique object becomes empty, which shows the no-record label
                // instead of bars.
                var shares = (last["techniques"] as JObject ?? new JObject()).Properties().ToList();
                if (shares.Count == 0) tech.Add(L("기록 없음", "ag-muted"));
                // Each share is a fraction; for example, 0.62 prints as "62%" and is highlighted
                // because it is above 0.5.
                foreach (var t in shares)
                    tech.Add(Bar(TechniqueLabel(_char, t.Name), (float)(double)t.Value["share"], $"{(double)t.Value["share"]:P0}", (double)t.Value["share"] > 0.5));
            }

            void BuildHeatmap(VisualElement into)
            {
                // 마지막 줄은 "불러오는 중…"이다.
                into.RemoveAt(into.childCount - 1);
                DrawHeatmap(_sm["heatmap"] as JObject ?? new JObject(), into);
            }

            // 매시 평가마다 한 줄: 승률·평균 단계·엔딩, 준·받은 데미지
            void BuildFights(VisualElement into)
            {
                var card = Card(); into.Add(card);
                card.Add(L("매시 평가별 싸움 내용", "ag-h3"));
                var evals = _sm["evals"] as JArray ?? new JArray();
                if (evals.Count == 0) card.Add(L("평가 기록 없음", "ag-muted"));
                foreach (var e in evals)
                    card.Add(KV($"{e["at"] ?? e["version"]}", GameSummary(e) + $" · 준 데미지 {Fmt(e["dealt"])} · 받은 데미지 {Fmt(e["taken"])}"));
            }

            void BuildCompare(VisualElement into, JObject c)
            {
                // A missing or JSON-null prev shows the server's note, or a default message,
                // instead of the side-by-side view.
                if (c["prev"] == null || c["prev"].Type == JTokenType.Null) into.Add(L((string)c["note"] ?? "비교할 앞 run이 없습니다", "ag-muted"));
                else VsCompare(into, c, run);
            }

            void BuildVersions(VisualElement into)
            {
                // Entries without a version value are skipped, and the count decides the empty
                // message.
                var listed = _verView.Where(v => v["version"] != null && v["version"].Type != JTokenType.Null).ToList();
                if (listed.Count == 0) into.Add(L("등록 버전 없음", "ag-muted"));
                foreach (var v in listed) into.Add(KV((string)v["version"], $"보상 {Fmt(v["reward"])}"));
            }
        }

        void NowTraining()
        {
            // Cleared on every redraw and set again only when the launcher service is busy.
            _tlog = null;
            var loop = _status?["loop"] as JObject;
            // A loop in any state other than the ended one gets the hand-over card, even when the
            // local service is idle.
            bool handOver = loop != null && (string)loop["state"] != "끝남";
            if (!handOver && _svc.State == TrainingState.Idle) return;
            var card = Card("ag-card--active");
            _page.Add(card);
            var head = Row(L("지금 학습", "ag-h3"), Grow());
            card.Add(head);
            if (handOver)
            {
                // Overdue means the watcher reports it is not alive and no end reason string has
                // been recorded yet.
                bool overdue = (bool?)loop["watch_alive"] == false && loop["end_reason"]?.Type != JTokenType.String;
                head.Add(L(overdue ? "학습 감시 멈춤" : (string)loop["state"], overdue ? "ag-chip ag-chip--wait" : "ag-chip ag-chip--run"));
                card.Add(KV("run", $"{LadderPanel.Kor((string)loop["character"])} · {((string)loop["mode"] == "ladder" ? "단계별 대전" : "기본기 학습")} · {loop["run"]}"));
                card.Add(KV("시간", Elapsed(loop) + " (경과 / 전체) · 끝 " + Short((string)loop["end_at"])));
                // 진행은 스텝 몫이 아니라 지난 시간 몫으로 그린다.
                if (System.DateTime.TryParse((string)loop["started"], out var st) && System.DateTime.TryParse((string)loop["end_at"], out var en) && en > st)
                    card.Add(new HealthBar((float)System.Math.Min(1d, (System.DateTime.Now - st).TotalSeconds / (en - st).TotalSeconds), Kit.Blue, false, 14, 16) { style = { marginTop = 0, marginBottom = 12 } });
                card.Add(KV("스텝", loop["step"] == null || loop["step"].Type == JTokenType.Null ? "첫 기록 기다리는 중 (1만 스텝마다 기록)" : $"{(long)loop["step"]:N0}"));
                // A missing games value becomes -1, which prints as "not confirmed".
                int games = (int?)loop["games"] ?? -1;
                card.Add(KV("게임", games >= 0 ? $"{games}개 도는 중" : "확인 못 함"));
                int? quiet = (int?)loop["last_activity_s"];
                // 45 seconds prints as seconds, 150 prints as 2 minutes by integer division, and
                // 200 prints as 3 minutes plus the over-three-minutes warning.
                var activity = KV("마지막 움직임", quiet.HasValue ? (quiet >= 60 ? $"{quiet / 60}분 전" + (quiet > 180 ? " — 3분 넘게 움직임 없음" : "") : $"{quiet}초 전") : "기록 없음");
                // When quiet is null, the lifted comparison is false, so no warning class is
                // added.
                if (quiet > 180) activity.AddToClassList("ag-warn");
                card.Add(activity);
                var wd = KV("시간 감시", overdue ? "멈춤 — 학습 시간이 지나도 자동으로 멈추지 않습니다. 아래 '학습 중지'로 멈추세요." : "정상 (몇 초마다 학습 시간·최대 스텝 확인)");
                if (overdue) wd.AddToClassList("ag-bad");
                card.Add(wd);
                if (loop["next_eval"]?.Type == JTokenType.String) card.Add(KV("다음 매시 평가", (string)loop["next_eval"]));
                card.Add(Row(Btn("학습 중지 (확인창)", "ag-btn--danger", ConfirmStop)));
            }
            // Shown in addition to the loop card whenever the local service is not idle.
            if (_svc.State != TrainingState.Idle) { card.Add(L("런처 학습 기록", "ag-h3")); card.Add(_tlog = new TrainingLogPanel(_svc)); }
        }

        void TrendCard(VisualElement trend, JObject m, JArray evals)
        {
            // Clears and rebuilds the card, so the view sub-tab can call this again with the same
            // data and no refetch.
            trend.Clear();
            trend.Add(Row(L("매시 평가 추이", "ag-h3"), Grow(), L(m["start"]?.Type == JTokenType.String && (string)m["start"] != "처음부터" ? $"시작점 {m["start"]}" : "", "ag-muted")));
            // 항목 하나씩 본다.
            var view = SubTabs(Views.Select(v => v.Item1).ToArray(), _view, k => { _view = k; TrendCard(trend, m, evals); });
            view.style.marginBottom = 8;
            trend.Add(view);
            string key = Views[_view].Item2;
            // Missing or null values become NaN, keeping one entry per evaluation for the count
            // below.
            var vals = evals.Select(e => e[key] == null || e[key].Type == JTokenType.Null ? float.NaN : (float)(double)e[key]).ToList();
            int changes = ((JArray)m["changes"] ?? new JArray()).Count;
            // NaN entries are dropped before charting, so gaps are skipped while the count at the
            // bottom still includes them.
            trend.Add(LineChart(vals.Where(v => !float.IsNaN(v)).ToList(), 220, changes > 0 ? 0 : -1));
            var failAt = (JArray)m["failures_at"] ?? new JArray();
            trend.Add(Row(
                L($"매시 평가 {vals.Count}회", "ag-muted"),
                L(changes > 0 ? $"  │ 주황 선 = 이 run에 적용한 변경 {changes}개" : "", "ag-warn"),
                L(failAt.Count > 0
                    ? $"  ● 매시 평가 실패 {failAt.Count}회: {string.Join(", ", failAt.Take(4))}"
                    : "  매시 평가 실패 0회", failAt.Count > 0 ? "ag-bad" : "ag-muted")));
            trend.Add(L("누적 스텝 기준: 시작점 버전의 스텝 + 새 run 스텝", "ag-muted"));
        }

        // 대전 승률 히트맵: 상대 캐릭터 × 스테이지. 색 = 승률, 숫자 = 판 수. 아래에 스테이지 도달 분포.
        void DrawHeatmap(JObject h, VisualElement into)
        {
            var cells = h["cells"] as JObject;
            // A missing or empty cells object shows no-data, and the reach section is skipped too.
            if (cells == null || !cells.HasValues)
            { into.Add(L("데이터 없음", "ag-muted")); return; }
            var head = Row();
            head.style.flexWrap = Wrap.NoWrap;
            var corner = L("", null);
            corner.style.width = 96;
            head.Add(corner);
            // Twelve stage columns at 50 each follow the 96-wide corner, matching the row cells
            // below.
            for (int s = 1; s <= 12; s++)
            {
                var col = L(s.ToString(), "ag-cell ag-muted");
                col.style.width = 50;
                head.Add(col);
            }
            into.Add(head);
            foreach (var c in Characters)
            {
                var line = Row();
                line.style.flexWrap = Wrap.NoWrap;
                var name = L(LadderPanel.Kor(c), null);
                name.style.width = 96;
                name.style.fontSize = 18;
                line.Add(name);
                for (int s = 1; s <= 12; s++)
                {
                    // Each cell is [wins, games] keyed by character, then stage number; a missing
                    // character or stage gives null.
                    var cell = cells[c]?[s.ToString()] as JArray;
                    var box = L("", "ag-cell");
                    box.style.width = 50;
                    box.style.fontSize = 15;
                    if (cell != null && (int)cell[1] > 0)
                    {
                        // 3 wins out of 4 games gives 0.75; the box reads "4" and is coloured
                        // three quarters of the way from red to green.
                        float rate = (int)cell[0] / (float)(int)cell[1];
                        box.text = ((int)cell[1]).ToString();
                        box.style.backgroundColor = Color.Lerp(new Color(0.75f, .32f, .25f), new Color(.30f, .66f, .35f), rate);
                        box.style.color = new Color(.07f, .09f, .12f);
                    }
                    else box.style.backgroundColor = new Color(.12f, .14f, .18f);
                    line.Add(box);
                }
                into.Add(line);
            }
            if (h["reach"] is not JObject reach) return;
            into.Add(L("스테이지 도달 분포", "ag-h3"));
            // The largest reach count scales the bars; an empty object defaults to 1.
            int max = reach.Properties().Select(p => (int)p.Value).DefaultIfEmpty(1).Max();
            // The Max(1, …) guard stops division by zero when all counts are zero. A stage reached
            // 8 times, with a maximum of 10, fills 0.8 of its bar.
            for (int s = 1; s <= 12; s++) { int v = (int?)reach[s.ToString()] ?? 0; into.Add(Bar(s + "스테이지", v / (float)System.Math.Max(1, max), v.ToString(), false)); }
        }
    }
}
