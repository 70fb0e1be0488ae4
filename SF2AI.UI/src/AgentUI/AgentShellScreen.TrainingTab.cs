/*
 * Builds two pages of the agent shell. The training tab compares a run's first and last
 * evaluation, shows the change against the previous run, and asks the agent service for tuning
 * recommendations. The records tab shows metrics, stoppage causes, recent runs and per-request
 * traces. Each page is laid out synchronously with empty cards, and callbacks passed to Run fill
 * those cards once the _agent GET or POST answers. Selection lives in shared fields such as _char,
 * _mode, _recSub, _traceSel and _lastRec, and handlers change a field and then call Show(5) to
 * rebuild the records view from it. Recommend hands results to ShowRec or the approvals view, and
 * ApproveRec checks picked values against TuningRanges before SubmitApproval sends them.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine.UIElements;

namespace SF2AI.UI.AgentUI
{
    public sealed partial class AgentShellScreen
    {
        // --- 학습 · 비교 · 승인 ---------------------------

        void ApproveTraining()
        {
            // The page order is fixed here, before any request returns. The summary and comparison
            // cards are added empty so the async callbacks below can fill them in place without
            // moving them.
            _page.Add(CharRow(true));
            TabPanel();
            _page.Add(ModeRow());
            // A null run means the character has no training record. Every request below is
            // skipped in that case, and the cards only show the "no record" text.
            var run = RunWithEvals(_char);
            _page.Add(RunPicker(run));
            var summary = Card();
            summary.Add(L("방향을 기다리는 캐릭터", "ag-h3"));
            summary.Add(L(run == null ? "학습 기록 없음" : LadderPanel.Kor(_char) + " · " + run));
            _page.Add(summary);
            var sumCard = Card();
            sumCard.Add(L("지표 정리 · 처음 매시 평가 vs 마지막", "ag-h3"));
            _page.Add(sumCard);
            var before = Card();
            before.Add(L("지난 변경 전후 평가 (앞 run 마지막 평가 → 이 run 마지막 평가)", "ag-h3"));
            _page.Add(before);
            if (run != null)
                Run(_agent.GetAsync($"compare/{_char}/{_mode}/{run}"), s =>
                {
                    // The compare answer carries a "prev" run. When it is absent or JSON null
                    // there is nothing to compare, so the server's "note" is shown instead, or a
                    // fixed message if "note" is missing too.
                    var c = SafeParse(s);
                    if (c["prev"] == null || c["prev"].Type == JTokenType.Null)
                    {
                        before.Add(L((string)c["note"] ?? "비교할 앞 run이 없습니다", "ag-muted"));
                        return;
                    }
                    VsCompare(before, c, run);
                });
            else before.Add(L("학습 기록 없음", "ag-muted"));
            if (run != null)
                Run(_agent.GetAsync($"summary/{_char}/{_mode}/{run}"), s =>
                {
                    var y = SafeParse(s);
                    // An answer without a non-empty "evals" array is dumped as compact raw JSON,
                    // so server errors stay visible instead of leaving the card empty.
                    if (!(y["evals"] is JArray es) || es.Count == 0) { sumCard.Add(L(y.ToString(Newtonsoft.Json.Formatting.None), "ag-muted")); return; }
                    var first = es.First; var last = es.Last;
                    sumCard.Add(Tr(true, ("지표", 40f), ("처음", 20f), ("마지막", 20f), ("", 0)));
                    foreach (var key in new[] { "win_rate", "best_stage", "dealt", "taken", "combos", "idle_share" })
                    {
                        // A metric missing from either evaluation counts as 0. For example, a
                        // first eval without "combos" and a last eval with 12 shows "좋아짐".
                        var fv = (double?)first[key] ?? 0; var lv = (double?)last[key] ?? 0;
                        // Damage taken and idle share improve when they go down. Every other
                        // listed metric improves when it goes up.
                        bool better = key == "taken" || key == "idle_share" ? lv < fv : lv > fv;
                        var r = Tr(false, (MetricKor(key), 40f), ($"{fv:0.###}", 20f), ($"{lv:0.###}", 20f));
                        // Values closer than 1e-9 count as unchanged, so floating-point noise does
                        // not show as better or worse.
                        bool same = System.Math.Abs(fv - lv) < 1e-9;
                        r.Add(L(same ? "같음" : better ? "좋아짐" : "나빠짐", same ? "ag-muted" : better ? "ag-good" : "ag-bad"));
                        sumCard.Add(r);
                    }
                    sumCard.Add(L("기술 비율", "ag-h3"));
                    // Only the first six technique entries of the last evaluation are shown, in
                    // the order the JSON lists them. A share above 0.5 sets the bar's final flag.
                    foreach (var t in ((JObject?)last["techniques"] ?? new JObject()).Properties().Take(6))
                        sumCard.Add(Bar(TechniqueLabel(_char, t.Name), (float)(double)t.Value["share"], $"{(double)t.Value["share"]:P0}", (double)t.Value["share"] > 0.5));
                    sumCard.Add(L($"매시 평가 실패 {y["eval_failures"]}회", "ag-muted"));
                });
            var rc = Card(); rc.Add(L("바꾸고 싶은 방향", "ag-h3"));
            var dirText = new TextField { multiline = true }; dirText.AddToClassList("ag-input"); dirText.style.minHeight = 60; rc.Add(dirText);
            var dirBtns = Row();
            foreach (var b in DirectionButtons)
            {
                // Copying b into x gives each chip's handler its own label, which it writes into
                // the direction text field.
                var chip = Chip(b, "ag-chip--click"); var x = b; chip.clicked += () => dirText.value = x; dirBtns.Add(chip);
            }
            dirBtns.Add(L("(버튼 목록은 임시)", "ag-muted"));
            rc.Add(dirBtns);
            var result = Div();
            rc.Add(Row(
                Btn("추천 받기", "ag-btn--primary", () => Recommend(run, dirText.value, result)),
                Btn("추천 다시 만들기 (LLM 실패 때)", null, () => Recommend(run, dirText.value, result))));
            rc.Add(L($"LLM: {_brain} (위쪽에서 바꿈)", "ag-muted"));
            _page.Add(rc);
            _page.Add(result);
            // _lastRec is set by Recommend when a non-advisory recommendation arrives, so a
            // rebuilt page offers a link back to the approvals for it.
            if (_lastRec != null) result.Add(Btn("작업 진행에서 추천 승인 →", "ag-btn--link", OpenApprovals));
        }

        void Recommend(string run, string direction, VisualElement into, string character = null, string mode = null)
        {
            // Both guards report through Notice and UpdateFrame and send no request. A blank or
            // whitespace-only direction is rejected the same way as a missing run.
            if (run == null) { Notice("학습 기록이 없습니다"); UpdateFrame(); return; }
            if (string.IsNullOrWhiteSpace(direction)) { Notice("방향을 먼저 적으세요"); UpdateFrame(); return; }
            into.Clear(); into.Add(L($"추천을 만드는 중… (LLM: {_brain})", "ag-muted"));
            // When character and mode are omitted, the current selection is used. The retry button
            // in ShowRec passes the recommendation's own character and metrics.mode, so a retry
            // keeps its target even if the selection has changed.
            var target = character ?? _char;
            Run(_agent.PostAsync("recommend", new JObject
            {
                ["character"] = target, ["mode"] = mode ?? _mode, ["run"] = run, ["direction"] = direction, ["brain"] = _brain,
            }.ToString()), r =>
            {
                var rec = SafeParse(r);
                // An answer flagged advisory is only shown in place. Any other answer is stored in
                // _lastRec, _nextPoll is reset, and the approvals view opens.
                if (rec["advisory"] != null && (bool?)rec["advisory"] == true) { ShowRec(rec, into, run, target); return; }
                _lastRec = rec; _nextPoll = 0; OpenApprovals();
            });
        }

        // 추천은 "제안 대기"로만 간다 — 승인에서 고른 것만 바꾼다
        void ShowRec(JObject rec, VisualElement into, string run, string character)
        {
            into.Clear();
            var card = Card(); into.Add(card);
            // A missing "items" list is treated as a failed recommendation. The card shows
            // "detail" if present, otherwise the whole answer.
            if (rec["items"] == null) { card.Add(L("추천 실패: " + (rec["detail"] ?? rec), "ag-bad")); return; }
            // An advisory answer lists observations and settings to review, each labelled by
            // "label" or else "id". It offers no approve or reject buttons.
            if ((bool?)rec["advisory"] == true)
            {
                card.Add(L("평가에서 관측된 현상", "ag-h3"));
                card.Add(L((string)rec["summary"]));
                if (rec["items"] is JArray advs && advs.Count > 0)
                {
                    card.Add(L("검토할 설정 항목", "ag-h3"));
                    foreach (var a in advs) card.Add(L($"{a["label"] ?? a["id"]} · {a["reason"]}"));
                }
                return;
            }
            card.Add(L("추천 · 고른 것만 승인 (값은 고칠 수 있음)", "ag-h3"));
            card.Add(L($"대상: {LadderPanel.Kor(character)} · 방향: {rec["direction"]} · LLM {rec["brain"]}", "ag-muted"));
            card.Add(Tr(true, ("", 4f), ("조정값", 30f), ("지금", 10f), ("추천", 14f), ("이유", 0)));
            // Each pick keeps its toggle, its editable target-value field and the item id.
            // ApproveRec reads these when the approve button is pressed, after the user has had a
            // chance to edit them.
            var picks = new System.Collections.Generic.List<(Toggle t, TextField tf, string id)>();
            foreach (var it in (JArray)rec["items"])
            {
                var r = Div("ag-tr");
                // Every item starts selected, so approving without touching the toggles sends all
                // items.
                var tgl = new Toggle { value = true }; tgl.style.width = Length.Percent(4); r.Add(tgl);
                var id = L((string)it["id"]); id.style.width = Length.Percent(30); r.Add(id);
                var from = L(it["from"]?.ToString()); from.style.width = Length.Percent(10); r.Add(from);
                var to = new TextField { value = it["to"]?.ToString() }; to.AddToClassList("ag-input"); to.style.width = Length.Percent(14);
                r.Add(to);
                var why = L((string)it["reason"]); why.style.flexGrow = 1; why.style.marginLeft = 8; r.Add(why);
                picks.Add((tgl, to, (string)it["id"]));
                card.Add(r);
            }
            // Items the server filtered out are listed only for information. They get no toggle
            // and cannot be approved from this card.
            if (rec["blocked"] is JArray bl) foreach (var b in bl) card.Add(L($"걸러짐: {b["id"]} → {b["to"]} ({b["blocked"]})", "ag-muted"));
            var reason = new TextField("거절 이유 / 고칠 점"); reason.AddToClassList("ag-input"); card.Add(reason);
            // 추천한 캐릭터·방식에 그대로 붙는다 (작업의 대상 · 방식 선택을 건드리지 않음)
            card.Add(Row(
                Btn("고른 것만 승인 (값 저장만, 학습은 시작 안 함)", "ag-btn--primary", () => ApproveRec(rec, picks, character)),
                Btn("다시 추천 (고칠 점 적기)", null,
                    () => Recommend(run, $"{rec["direction"]}. 고칠 점: {reason.value}", into, character, (string?)rec["metrics"]?["mode"])),
                Btn("거절 (이유 입력)", "ag-btn--danger", () => SubmitApproval("추천:" + character, "reject", new JObject { ["character"] = character, ["reason"] = reason.value, ["proposal_id"] = rec["proposal_id"] },
                    r => { Notice("거절 기록됨"); _nextPoll = 0; })))) ;
        }

        void ApproveRec(JObject rec, System.Collections.Generic.List<(Toggle t, TextField tf, string id)> picks, string character)
        {
            // Ranges are loaded on every approval, and one out-of-range pick stops the whole
            // approval before anything is sent.
            var ranges = TuningRanges.Load();
            var chosen = new JArray();
            var edited = new JObject();
            foreach (var p in picks.Where(p => p.t.value))
            {
                chosen.Add(p.id);
                // The recommended value is looked up by the pick's id in the same "items" array
                // the picks were built from. This lets the code tell whether the user changed it.
                var to = ((JArray)rec["items"]).First(x => (string)x["id"] == p.id)["to"]?.ToString();
                var v = ranges.Check(p.id, p.tf.value);
                if (v != null) { Notice("승인 막힘: " + p.id + " " + v); UpdateFrame(); return; }
                // Only values that differ textually from the recommendation go into "edited".
                // Numbers are parsed with the invariant culture and anything unparsable is sent as
                // a string. For example, recommended "0.3" edited to "0.30" is sent as 0.3.
                if (p.tf.value != to) edited[p.id] = double.TryParse(p.tf.value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : (JToken)p.tf.value;
            }
            // With no toggle on, nothing is submitted and no frame update is requested.
            if (chosen.Count == 0) { Notice("저장할 항목을 선택해 주세요."); return; }
            SubmitApproval("추천:" + character, "approve", new JObject
            {
                ["character"] = character,
                ["mode"] = (string?)rec["metrics"]?["mode"],
                ["proposal_id"] = rec["proposal_id"], ["chosen"] = chosen, ["edited"] = edited, ["approved"] = true,
            }, r =>
            {
                var a = SafeParse(r);
                Notice($"승인 저장: {a["preset"] ?? a["detail"]}");
                // The returned start_version is adopted only when the approved character is still
                // the selected one and the value is a JSON string.
                if (character == _char && (a["start_version"] is JToken st && st.Type == JTokenType.String))
                    _startVersion = (string)a["start_version"];
                UpdateFrame();
            });
        }

        // --- 기록 ----------------------------------------------

        void PageRecords()
        {
            // Choosing a sub-tab stores its index in _recSub and re-shows page 5. That page
            // rebuilds this view through the switch below.
            _page.Add(SubTabs(RecTabs, _recSub, k => { _recSub = k; Show(5); }));
            TabPanel();
            // Indexes 0 to 3 map to their pages. Any other value, including the 5 that TraceDrill
            // may pass, falls through to RecordsMisc.
            switch (_recSub)
            {
                case 0: RecOverview(); break;
                case 1: RecTraces(); break;
                case 2: RecCost(); break;
                case 3: RecTools(); break;
                default: RecordsMisc(); break;
            }
        }

        void OpenTrace(string id)
        {
            // An empty or null id changes nothing. A real id is selected and the traces sub-tab
            // (1) is opened.
            if (string.IsNullOrEmpty(id)) return;
            _traceSel = id;
            _recSub = 1;
            Show(5);
        }

        // 키(metrics·summary JSON)는 그대로 두고 눈에 보이는 글자만 한글로 — 저장된 기록과 맞춰어 둔다
        static string MetricKor(string k) => k switch
        {
            "win_rate" => "승률", "best_stage" => "최고 스테이지", "dealt" => "준 데미지", "taken" => "받은 데미지",
            "combos" => "콤보", "idle_share" => "대기 비율", "throws" => "잡기", "matches" => "판 수", _ => k,
        };

        /// <summary>
        /// A null layer shows as "-", and unknown layers show as they are.
        /// </summary>
        static string LayerKor(string l) => l switch { "main→feature" => "메인 → 담당", "chain→tool" => "체인 → 도구",
            "chain→llm" => "체인 → LLM", _ => l ?? "-" };

        /// <summary>
        /// A null feature means the main flow and shows as "메인". Unknown features show as they are.
        /// </summary>
        static string FeatKor(string f) => f switch { "anomaly" => "이상 탐지", "recommend" => "수준 추천",
            "bt" => "BT 생성", "train" => "학습 준비", null => "메인", _ => f };

        static string EventKor(string e) => e switch
        {
            "interpret" => "요청 읽기", "feature_start" => "담당 시작", "feature_end" => "담당 끝",
            "chain_start" => "체인 시작", "chain_end" => "체인 끝", "tool" => "도구", "resume" => "승인 뒤 이어감",
            "cannot" => "할 수 없음", _ => e,
        };

        /// <summary>
        /// These formatters show "-" for a missing token or JSON null. Sec converts milliseconds to
        /// seconds with one decimal, so 1530 shows as "1.5초".
        /// </summary>
        static string Pct(JToken? v) => v == null || v.Type == JTokenType.Null ? "-" : $"{(double)v:P0}";
        static string Sec(JToken? v) => v == null || v.Type == JTokenType.Null ? "-" : $"{(double)v / 1000.0:0.0}초";
        static string Usd(JToken? v) => v == null || v.Type == JTokenType.Null ? "-" : Usd((double)v);
        /// <summary>
        /// Zero and amounts of at least a cent get two decimals, and smaller amounts get three or
        /// four. So 1.5 gives "$1.50", 0.004 gives "$0.004" and 0.00123 gives "$0.0012".
        /// </summary>
        static string Usd(double d) => "$" + (d == 0 || Math.Abs(d) >= 0.01 ? d.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
            : d.ToString("0.000#", System.Globalization.CultureInfo.InvariantCulture));

        void RecOverview()
        {
            // The placeholder cards are added before the metrics request so the layout order
            // holds. The callback clears all five before filling them.
            var kpi = Div("ag-kpis"); _page.Add(kpi);
            kpi.Add(L("불러오는 중…", "ag-muted"));
            var anomCard = Card(); _page.Add(anomCard);
            var dash = Div("ag-cards"); _page.Add(dash);
            var trend = Card("ag-stat"); trend.style.minWidth = 640; var causes = Card("ag-stat");
            dash.Add(trend); dash.Add(causes);
            var recent = Card(); _page.Add(recent);
            Run(_agent.GetAsync("metrics"), s =>
            {
                var m = SafeParse(s);
                kpi.Clear(); anomCard.Clear(); trend.Clear(); causes.Clear(); recent.Clear();
                kpi.Add(L($"호출 {m["calls"]}회", "ag-kpi"));
                kpi.Add(L($"성공 {Pct(m["success_rate"])}", "ag-kpi"));
                kpi.Add(L($"비용 {Usd(m["dollars"])}", "ag-kpi"));
                kpi.Add(L($"시간 {Sec(m["elapsed_ms"])}", "ag-kpi"));
                anomCard.Add(L("이상 탐지", "ag-h3"));
                if (m["latest_anomaly"] is JToken la && la.Type != JTokenType.Null)
                {
                    // The bar's last flag is true for any verdict other than "red".
                    anomCard.Add(Bar($"가장 최근 {(string)la["started"]}", (float)((double)la["anomaly_rate"]), Pct(la["anomaly_rate"]), ((string)la["verdict"]) != "red"));
                    anomCard.Add(L($"전체 {Pct(m["anomaly_rate"])} · 막은 요청 {m["blocked"]}건", "ag-muted"));
                }
                else anomCard.Add(L("기록 없음", "ag-muted"));
                if (m["trend"] is JArray tr && tr.Count > 0)
                {
                    trend.Add(L("요청 성공률 추이", "ag-h3"));
                    int n = tr.Count, avail = 160;
                    // Bar width shares about 160 pixels among the points and stays between 1 and
                    // 6. For example, 20 points give min(6, 7) = 6, 40 give 3, and 100 or more
                    // give 1.
                    int wBar = Math.Max(1, Math.Min(6, avail / Math.Max(1, n) - 1));
                    var row = Div("ag-bars");
                    foreach (var t in tr)
                    {
                        var rate = ((double?)t["success_rate"]) ?? 0;
                        // Height scales the success rate to 52, with a floor of 2 so a
                        // zero-success point stays visible. A rate of 0.5 gives 26.
                        float h = Math.Max(2, (int)(52 * rate));
                        var col = Div();
                        col.style.width = wBar; col.style.minHeight = h; col.style.height = h;
                        col.style.marginRight = 1; col.style.borderTopLeftRadius = 2; col.style.borderTopRightRadius = 2;
                        col.style.backgroundColor = new UnityEngine.Color(rate >= 0.95f ? .25f : rate >= 0.5f ? .85f : .85f,
                            rate >= 0.95f ? .55f : rate >= 0.5f ? .58f : .38f, rate >= 0.95f ? .35f : .12f);
                        col.style.justifyContent = UnityEngine.UIElements.Justify.FlexEnd;
                        var info = L((string)t["started"] + " · " + Pct(t["success_rate"]) + " · " + t["calls"] + "회", "ag-tip");
                        col.Add(info);
                        // Clicking a point opens the traces sub-tab (1) on the first trace whose
                        // "started" is at or after that point's.
                        col.RegisterCallback<UnityEngine.UIElements.ClickEvent>(_ =>
                            TraceDrill("점 " + t["started"], "started=" + t["started"], 1),
                            UnityEngine.UIElements.TrickleDown.NoTrickleDown);
                        row.Add(col);
                    }
                    trend.Add(row);
                    // A point with no success_rate is not listed here, because comparing a null
                    // rate with 0.5 is false.
                    foreach (var t in tr.Where(t => (double?)t["success_rate"] < 0.5))
                        trend.Add(Btn("50% 미만 run → " + t["started"], "ag-btn--link",
                            () => TraceDrill("50% 미만 " + t["started"], "started=" + t["started"], 1)));
                }
                causes.Add(L("실패·멈춤 원인 top 3", "ag-h3"));
                if (m["stoppages"] is JArray ca && ca.Count > 0)
                {
                    foreach (var c in ca.Take(3)) AddCauseCard(causes, null);
                    causes.Add(Tr(true, ("종류", ColName * 0.26f), ("무엇", 0), ("건수", ColName * 0.14f)));
                    foreach (var c in ca.Take(3)) AddCauseCard(causes, c as JObject);
                }
                else causes.Add(L("원인 없음", "ag-muted"));
                recent.Add(L("최근 run", "ag-h3"));
                if (m["recent"] is JArray rr && rr.Count > 0)
                {
                    recent.Add(Tr(true, ("시작", ColName * 0.30f), ("성공률", ColName * 0.16f), ("호출", ColName * 0.12f),
                        ("이상", ColName * 0.11f), ("wall_time", ColName * 0.13f)));
                    foreach (var r in rr)
                    {
                        // The clicked row's run is drilled with tab 1 when it matches the latest
                        // anomaly's start, otherwise with tab 5. PageRecords sends 5 to
                        // RecordsMisc.
                        var row = Tr(false, ((string)r["started"], ColName * 0.30f), (Pct(r["success_rate"]), ColName * 0.16f), ($"{r["calls"]}", ColName * 0.12f), (Pct(r["anomaly_rate"]), ColName * 0.11f), ($"{r["wall_time"]}", ColName * 0.13f));
                        var run = (string)r["started"];
                        row.RegisterCallback<UnityEngine.UIElements.ClickEvent>(_ =>
                            TraceDrill("요청 " + run, $"started={run}", run == (string)m["latest_anomaly"]?["started"] ? 1 : 5),
                            UnityEngine.UIElements.TrickleDown.NoTrickleDown);
                        recent.Add(row);
                    }
                }
                else recent.Add(L("기록 없음", "ag-muted"));
            });
        }

        /// <summary>
        /// Selects the first trace at or after filter ("key=value", e.g. started=<a run or an hour
        /// point>) and opens records sub-tab tab; the title says what was drilled into.
        /// </summary>
        void TraceDrill(string title, string filter, int tab)
        {
            // The filter must contain "="; the text before it is the trace field to compare and
            // the rest is the value.
            int eq = filter.IndexOf('=');
            string key = filter.Substring(0, eq), value = filter.Substring(eq + 1);
            Run(_agent.GetAsync("traces?limit=50"), s =>
            {
                // Among the 50 fetched traces, the one with the smallest key that is not less than
                // the value by ordinal comparison wins. With keys "b", "d" and "f" and value "c",
                // "d" is chosen. When none qualifies, _traceSel is left as it was.
                var hit = (SafeParse(s)["traces"] as JArray ?? new JArray())
                    .Where(t => string.CompareOrdinal((string)t[key], value) >= 0)
                    .OrderBy(t => (string)t[key], StringComparer.Ordinal).FirstOrDefault();
                if (hit != null) _traceSel = (string)hit["trace_id"];
                Notice(title + (hit != null ? " · " + _traceSel : " · 맞는 기록 없음"));
                _recSub = tab;
                Show(5);
            });
        }

        /// <summary>One row of the stoppage table (종류 · 무엇 · 건수); a missing cause adds nothing.</summary>
        void AddCauseCard(VisualElement parent, JObject cause)
        {
            // A null cause is skipped silently.
            if (cause == null) return;
            parent.Add(Tr(false, ((string)cause["kind"], ColName * 0.26f), ((string)cause["what"], 0), ($"{cause["count"]}", ColName * 0.14f)));
        }

        static UnityEngine.Color SpanColor(string kind)
        {
            // Labels that match no case fall back to a single default colour.
            switch (kind)
            {
                case "계획·LLM": return new UnityEngine.Color(0.3f, 0.52f, 0.92f);
                case "자료 검색": return new UnityEngine.Color(0.1f, 0.62f, 0.56f);
                case "도구": return new UnityEngine.Color(0.86f, 0.58f, 0.2f);
                case "재시도": return new UnityEngine.Color(0.85f, 0.38f, 0.36f);
                case "담당 실행": return new UnityEngine.Color(0.45f, 0.5f, 0.62f);
                default: return new UnityEngine.Color(0.55f, 0.48f, 0.9f);
            }
        }

        // 호출별 상세 — 왼쪽은 호출 목록, 오른쪽은 상세 카드
        void RecTraces()
        {
            // NoWrap with a fixed, non-shrinking list keeps the list and the detail side by side,
            // while the detail card takes the remaining width.
            var pair = Div("ag-row"); pair.style.alignItems = UnityEngine.UIElements.Align.FlexStart; pair.style.flexWrap = UnityEngine.UIElements.Wrap.NoWrap;
            _page.Add(pair);
            var list = Card(); list.style.width = ColName; list.style.flexShrink = 0; pair.Add(list);
            var detail = Card(); detail.style.flexGrow = 1; pair.Add(detail);
            list.Add(L("요청 목록 (최근 50)", "ag-h3"));
            Run(_agent.GetAsync("traces?limit=50"), s =>
            {
                var arr = SafeParse(s)["traces"] as JArray ?? new JArray();
                if (arr.Count == 0)
                {
                    list.Add(L("아직 기록 없음 (요청을 보내면 생김)", "ag-muted"));
                    detail.Add(L("고를 trace가 없습니다.", "ag-muted"));
                    return;
                }
                // When nothing is selected yet, the first trace in the list becomes the selection.
                if (_traceSel == null) _traceSel = (string)arr[0]["trace_id"];
                foreach (var t in arr)
                {
                    var id = (string)t["trace_id"];
                    // The start stamp drops its first 11 characters, and a null stamp shows as
                    // empty. The selected entry gets the extra "on" class.
                    var b = L($"{((string)t["started"])?.Substring(11)} · {t["task_outcome"]} · {t["request"]}", "ag-list-item" + (id == _traceSel ? " ag-list-item--on" : ""));
                    // Clicking only stores the id and rebuilds page 5. The list and the detail are
                    // then fetched again for the new selection.
                    b.RegisterCallback<UnityEngine.UIElements.ClickEvent>(_ => { _traceSel = id; Show(5); }, UnityEngine.UIElements.TrickleDown.NoTrickleDown);
                    list.Add(b);
                }
                var tid = _traceSel;
                // The detail is requested only after the list arrives, and the id is escaped so
                // any character in it stays inside one path segment.
                Run(_agent.GetAsync($"trace/{Uri.EscapeDataString(tid)}"), x => TraceDetail(detail, SafeParse(x)));
            });
        }
    }
}
