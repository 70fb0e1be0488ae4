/*
 * Renders three agent-inspection views into UI Toolkit elements from JSON the agent bridge
 * returns: one trace's summary and span timeline, cumulative cost and latency metrics, and tool,
 * document and middleware-call activity. TraceDetail takes an already fetched trace object, draws
 * a proportional bar per span, and routes row clicks through DescribeLogSpan into one shared text
 * label. RecCost and RecTools add empty containers to _page at once and fill them inside Run
 * callbacks when the "metrics" or "dashboard" request returns. RecCost reads and then rewrites
 * _lastBudget, so each call sees the budget ratio left by the previous one.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using SF2AI.Agents.AgentBridge;
using UnityEngine;
using UnityEngine.UIElements;

namespace SF2AI.UI.AgentUI
{
    public sealed partial class AgentShellScreen : Screen
    {
        /// <summary>
        /// Appends to into, in order: a header, a summary line, the request, an optional failure
        /// line, a time ruler, one clickable row per span, and finally the info label the rows
        /// write into.
        /// </summary>
        private void TraceDetail(VisualElement into, JObject r)
        {
            // A missing trace_id is treated as "not found", and nothing else is drawn.
            if (r["trace_id"] == null) {
                into.Add(L("trace를 찾지 못했습니다.", "ag-muted"));
                return;
            }

            into.Add(L($"Trace 상세 / {r["trace_id"]}", "ag-h3"));
            var u = r["usage"];
            // The token total is the nullable sum of input and output, so if either is missing the
            // whole sum is null and prints as empty text rather than as a partial count.
            into.Add(L(
                $"{r["agent"]} · 실행 {r["execution_status"]} · 작업 {r["task_outcome"]} · {Sec(r["duration_ms"])} · 단계 {r["step_count"]} · 재시도 {r["retry_count"]} · 토큰 {(long?)u?["input_tokens"] + (long?)u?["output_tokens"]} · {Usd(u?["total_cost_usd"])}",
                "ag-muted"));
            into.Add(L("요청: " + r["request"], null));
            // A JSON null counts as no failure, the same as an absent key.
            if (r["failure_cause"] != null && r["failure_cause"].Type != JTokenType.Null)
                into.Add(L($"실패 원인: {r["failure_cause"]} · {r["error"]}", "ag-bad"));

            var spans = (r["spans"] as JArray) ?? new JArray();
            // total is at least 1 ms, so the percentage maths below never divides by zero even
            // when duration_ms is missing or 0.
            var total = Math.Max(1.0, (double?)r["duration_ms"] ?? 1.0);
            var ruler = Row();
            // This empty 300-wide spacer matches the span label column, so the ruler ticks line up
            // with the bar track.
            var rs = L("", null);
            rs.style.width = 300;
            ruler.Add(rs);
            var tl = Div("ag-row");
            tl.style.flexGrow = 1;
            tl.style.justifyContent = Justify.SpaceBetween;
            tl.style.flexWrap = Wrap.NoWrap;
            // Five ticks at quarters of total; for total 8000 ms they read 0.0s, 2.0s, 4.0s, 6.0s,
            // 8.0s.
            for (int i = 0; i <= 4; i++) tl.Add(L($"{total * i / 4 / 1000.0:0.0}s", "ag-muted"));
            ruler.Add(tl);
            into.Add(ruler);
            // One label is shared by every row and is only added after the loop, so it sits below
            // the timeline.
            var info = L("단계를 선택하면 검사 결과와 입출력이 표시됩니다.", "ag-muted");
            info.style.whiteSpace = WhiteSpace.Normal;
            foreach (var sp in spans)
            {
                var line = Row();
                line.style.flexWrap = Wrap.NoWrap;
                line.style.marginBottom = 4;
                var kindLabel = L($"{sp["kind"]} · {sp["name"]}", null);
                kindLabel.style.width = 300;
                kindLabel.style.overflow = Overflow.Hidden;
                kindLabel.style.whiteSpace = WhiteSpace.NoWrap;
                line.Add(kindLabel);
                var wrap = Div();
                wrap.style.flexGrow = 1;
                wrap.style.flexDirection = FlexDirection.Row;
                wrap.style.height = 22;
                wrap.style.backgroundColor = new Color(0.12f, 0.15f, 0.20f);
                var bar = Div();
                // The offset and width are percentages of total; with total 8000, start_ms 2000
                // and ms 1000, the bar starts at 25% and is 12.5% wide.
                bar.style.marginLeft = Length.Percent((float)(((double?)sp["start_ms"] ?? 0.0) / total * 100));
                // A 0.8% floor keeps very short or zero-length spans visible.
                bar.style.width = Length.Percent(Mathf.Max(0.8f, (float)(((double?)sp["ms"] ?? 0.0) / total * 100)));
                // An error of any non-null type turns the bar red, overriding the per-kind colour.
                var hasError = sp["error"] != null && sp["error"].Type != JTokenType.Null;
                bar.style.backgroundColor = hasError
                    ? new Color(0.85f, 0.38f, 0.36f) : SpanColor((string)sp["kind"]);
                bar.style.borderTopLeftRadius = bar.style.borderTopRightRadius =
                bar.style.borderBottomLeftRadius = bar.style.borderBottomRightRadius = 4;
                wrap.Add(bar);
                line.Add(wrap);
                var time = L($" {((double?)sp["ms"] ?? 0.0) / 1000.0:0.00}s", hasError ? "ag-bad" : "ag-muted");
                time.style.width = 90;
                line.Add(time);
                // The closure captures this span's token, so clicking a row replaces the info text
                // with that span's details.
                line.RegisterCallback<ClickEvent>(_ => info.text = DescribeLogSpan(sp));
                line.AddToClassList("ag-click-row");
                into.Add(line);
            }
            into.Add(info);
        }

        /// <summary>
        /// Builds multi-line text: a kind/name/duration line, one line per check, an error line
        /// only when error is a string, then input and output, where a missing or null value shows
        /// as "기록 없음".
        /// </summary>
        private static string DescribeLogSpan(JToken step) =>
            $"{step["kind"]} · {step["name"]} · {Sec(step["ms"])}"
            + string.Concat(((step["checks"] as JArray) ?? new JArray()).Select(check =>
                $"\n검사 · {check["name"]} · {check["status"]}"
                + (check["detail"]?.Type == JTokenType.String
                    ? $" · {check["detail"]}"
                    : ""))) +
            $"{(step["error"]?.Type == JTokenType.String ? $"\n오류: {step["error"]}" : "")}\n입력: "
            + ((string)step["input"] ?? "기록 없음")
            + "\n출력: "
            + ((string)step["output"] ?? "기록 없음");

        /// <summary>
        /// The KPI row first shows a loading label; the callback clears it and rebuilds every stat
        /// from one "metrics" response.
        /// </summary>
        private void RecCost()
        {
            var kpi = Div("ag-kpis");
            _page.Add(kpi);
            kpi.Add(L("불러오는 중…", "ag-muted"));
            var cards = Div("ag-cards");
            _page.Add(cards);
            var brains = Card("ag-stat");
            brains.style.minWidth = 640;
            var steps = Card("ag-stat");
            cards.Add(brains); cards.Add(steps);
            Run(_agent.GetAsync("metrics"), s =>
            {
                var d = SafeParse(s);
                kpi.Clear();
                var t = d["tokens_total"];
                var unpriced = (d["unpriced"] as JArray) ?? new JArray();
                kpi.Add(Stat("누적 토큰",
                    Num((long?)t?["input"] + (long?)t?["output"]),
                    null,
                    "입력 " + Num(t?["input"]) + " · 캐시 " + Num(t?["cached"]) + " · 출력 " + Num(t?["output"])));
                // Any unpriced brain marks this card as a warning and lists the names in place of
                // the call count.
                kpi.Add(Stat("누적 비용", Usd(t?["cost"]),
                    unpriced.Count > 0 ? "ag-card--warn" : null,
                    unpriced.Count > 0 ? "가격 미입력: " + string.Join(", ", unpriced) : $"호출 {t?["calls"]}회"));
                kpi.Add(Stat("실행 1회당", Usd(d["cost_per_run"]), null, "요청 기준"));
                kpi.Add(Stat("성공 1건당", Usd(d["cost_per_success"]), null, "작업 성공 기준"));
                kpi.Add(Stat("추천 1회당", Usd(d["cost_per_recommend"]), null, "수준 추천 요청"));
                // Defaults apply when the fields are absent: a cap of 10 and nothing spent.
                var cap = (double?)d["cost_cap"] ?? 10.0;
                var loopCost = (double?)d["loop_cost"] ?? 0.0;
                // ratio is the remaining share, clamped at 0; with cap 10 and loopCost 8.5 it is
                // 0.15, and a cap of 0 or less gives 0.
                var ratio = cap > 0 ? (float)Math.Max(0.0, (cap - loopCost) / cap) : 0f;
                // The warning style and colour switch on at 80% of the cap, e.g. at 8.0 spent of
                // 10.
                kpi.Add(Stat("남은 예산 (이번 루프)", Usd(Math.Max(0, cap - loopCost)),
                    loopCost >= cap * 0.8 ? "ag-card--warn" : null,
                    "쓴 돈 " + Usd(loopCost) + " / 상한 " + Usd(cap) + " · API만 셈",
                    ratio,
                    loopCost >= cap * 0.8 ? Kit.Bad : Kit.Warn,
                    _lastBudget));
                // The previous ratio was passed to Stat just above, and this one is kept for the
                // next call.
                _lastBudget = ratio;  // 다음 폴링의 출발점
                if (kpi.childCount > 0) kpi[0].style.borderLeftWidth = 0;
                brains.Add(L("LLM별 사용 (누적)", "ag-h3"));
                var by = (d["by_brain"] as JObject) ?? new JObject();
                // Each brain's bar is its share of all input plus output tokens, with the
                // denominator floored at 1 when no tokens are recorded.
                var totalToken = Math.Max(1, by.Properties().Sum(y => ((long?)y.Value["input"] ?? 0) + ((long?)y.Value["output"] ?? 0)));
                foreach (var p in by.Properties())
                {
                    var tok = ((long?)p.Value["input"] ?? 0) + ((long?)p.Value["output"] ?? 0);
                    // Brains whose name appears in unpriced show "가격 미입력" in place of a cost.
                    var unp = unpriced.Any(x => (string)x == p.Name);
                    brains.Add(Bar(p.Name, (float)tok / totalToken,
                        $"{p.Value["calls"]}회 · 토큰 {Num(tok)} · "
                        + (unp ? "가격 미입력" : Usd(p.Value["cost"])), false));
                }
                if (unpriced.Count > 0)
                    brains.Add(L("API 가격은 설정 > LLM 연결 > 멈춤과 비용에서 넣으면 비용이 계산됩니다(100만 토큰당 달러).",
                        "ag-muted"));
                steps.Add(L("단계별 평균 응답 시간", "ag-h3"));
                var sa = (d["step_avg_ms"] as JObject) ?? new JObject();
                // Bars are scaled to the slowest step; DefaultIfEmpty stops Max from failing on an
                // empty object, and the floor of 1 avoids dividing by zero.
                var mxa = Math.Max(1, sa.Properties().Select(ch => (double)ch.Value).DefaultIfEmpty(1).Max());
                if (!sa.HasValues) steps.Add(L("기록 없음", "ag-muted"));
                // Steps are listed slowest first, and any average over 5000 ms is highlighted.
                foreach (var p in sa.Properties().OrderByDescending(@do => (double)@do.Value))
                    steps.Add(Bar(p.Name, (float)((double)p.Value / mxa),
                        $"{(double)p.Value / 1000.0:0.00}초", (double)p.Value > 5000));
            });
        }

        private void RecTools()
        {
            var cards = Div("ag-cards");
            _page.Add(cards);
            var tools = Card("ag-stat");
            tools.style.minWidth = 640;
            var docs = Card("ag-stat");
            cards.Add(tools); cards.Add(docs);
            var calls = Card();
            _page.Add(calls);
            // The metrics and dashboard requests fill separate cards, so they may complete in
            // either order.
            Run(_agent.GetAsync("metrics"), s =>
            {
                var d = SafeParse(s);
                tools.Add(L("도구별 호출 · 성공 · 실패", "ag-h3"));
                tools.Add(Tr(true, ("도구", 40f), ("호출", 15f), ("실패", 15f), ("평균", 0f)));
                // Tools are listed by call count, highest first.
                foreach (var p in ((JObject)d["tools"] ?? new JObject()).Properties()
                             .OrderByDescending(p => (int)p.Value["calls"]))
                {
                    int n = (int)p.Value["calls"], fail = (int)p.Value["fail"];
                    // Average seconds is total ms over calls, floored at one call; 4500 ms over 3
                    // calls shows 1.50초.
                    var row = Tr(false, (p.Name, 40f), (n.ToString(), 15f), (fail.ToString(), 15f),
                        ($"{(long)p.Value["ms"] / (double)Math.Max(1, n) / 1000.0:0.00}초", 0f));
                    if (fail > 0) row.AddToClassList("ag-row-warn");
                    tools.Add(row);
                }
                docs.Add(L("자료실(RAG)이 참고한 문서", "ag-h3"));
                var dref = (d["docs"] as JObject) ?? new JObject();
                if (!dref.HasValues) docs.Add(L("없음", "ag-muted"));
                foreach (var p in dref.Properties())
                    docs.Add(L($"{p.Value}회 · {p.Name}", null));
            });
            // The call log comes from a separate "dashboard" request, with a per-layer count line
            // above the individual entries.
            Run(_agent.GetAsync("dashboard"), r =>
            {
                var d = SafeParse(r);
                calls.Add(L("미들웨어 호출 기록 (최근 40)", "ag-h3"));
                var byLayer = (JObject)d["calls_by_layer"] ?? new JObject();
                calls.Add(L(string.Join(" · ", byLayer.Properties()
                    .Select(p => $"{LayerKor(p.Name)} {p.Value}회")), "ag-muted"));
                // Entries are shown in the reverse of the array's order.
                foreach (var c in ((JArray)d["calls"] ?? new JArray()).Reverse())
                {
                    var text = $"{c["time"]} · {LayerKor((string)c["layer"])} · {c["caller"]} → {c["name"]} · {c["ms"]}ms {c["error"]}";
                    var lab = L(text, c["error"]?.Type == JTokenType.String ? "ag-mono ag-bad" : "ag-mono");
                    var tr = (string)c["trace"];
                    // Only entries that carry a trace id become clickable and open that trace.
                    if (tr != null)
                    {
                        lab.RegisterCallback<ClickEvent>(_ => OpenTrace(tr));
                        lab.AddToClassList("ag-click-row");
                    }
                    calls.Add(lab);
                }
            });
        }
    }
}
