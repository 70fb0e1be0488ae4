/*
 * Builds two tab pages of the agent shell and appends them to _page. RecordsMisc fetches the
 * "brains" and "dashboard" JSON from the agent bridge and fills cards with per-LLM cost, safety
 * counters, experiment lineage, feedback and middleware call traces. PageSettings draws a left nav
 * column and a content pane. Each nav button stores its index in _settingsSub and reopens the
 * settings tab through Show. The button highlight and the sub-page switch both read that index.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using SF2AI.Agents.AgentBridge;
using UnityEngine;
using UnityEngine.UIElements;

namespace SF2AI.UI.AgentUI
{
    public sealed partial class AgentShellScreen : Screen
    {
        /// <summary>Show(int)가 여는 탭 번호.</summary>
        private static class Page { public const int Settings = 6; }

        private void RecordsMisc()
        {
            // The row is added to _page before either request runs, so the cost card sits first
            // and the safety card, added later in the dashboard callback, lands after it in the
            // same row.
            var stats = Div("ag-cards");
            _page.Add(stats);
            var costBox = Card("ag-stat");
            costBox.Add(L("비용 · LLM별", "ag-h3"));
            stats.Add(costBox);
            // A missing by_brain yields an empty object, so the card keeps only its heading. The
            // cache segment appears only when cached is above zero, and a missing cost prints as
            // zero dollars.
            Run(_agent.GetAsync("brains"), body =>
            {
                foreach (JProperty p in ((JObject)SafeParse(body)["by_brain"]
                    ?? new JObject()).Properties())
                    costBox.Add(L($"{p.Name}: {p.Value["calls"]}회 · 입력 {Num(p.Value["input"])} · 출력 {Num(p.Value["output"])}" +
                        (((long?)p.Value["cached"] ?? 0) > 0 ? " · 캐시 " + Num(p.Value["cached"]) : "")
                        + " · " + Usd((double?)p.Value["cost"] ?? 0) + $" · {p.Value["status"] ?? "-"}"));
            });
            Run(_agent.GetAsync("dashboard"), body =>
            {
                var d = SafeParse(body);
                // Any missing safety field renders as an empty value, because of the
                // null-conditional reads.
                var safety = d["safety"];
                var statsBox = Card("ag-stat");
                statsBox.Add(L("안전 (승인 · 차단 · 대기)", "ag-h3"));
                statsBox.Add(L($"승인 {safety?["approvals"]}회 · 거절 {safety?["rejections"]}회 · 막힌 값 {safety?["blocked_values"]}개"));
                // Absent waiting lists default to empty arrays and print as none. A non-empty list
                // gets the ag-warn class.
                var wd = safety?["waiting_direction"] as JArray ?? new JArray();
                var wa = safety?["waiting_approval"] as JArray ?? new JArray();
                statsBox.Add(L($"방향 대기 {wd.Count}: " + (wd.Count == 0 ? "없음" : string.Join(", ", wd.Select(x => LadderPanel.Kor((string)x)))), wd.Count > 0 ? "ag-warn" : null));
                statsBox.Add(L($"승인 대기 {wa.Count}: " + (wa.Count == 0 ? "없음" : string.Join(", ", wa.Select(x => $"{LadderPanel.Kor((string)x["character"])}({x["direction"]})"))), wa.Count > 0 ? "ag-warn" : null));
                statsBox.Add(L("허용 명령: " + string.Join(", ", (JArray)(d["allowed_commands"] ?? new JArray())), "ag-muted"));
                stats.Add(statsBox);

                var exps = Card();
                exps.Add(L("실험 (run 계보 · 바꾼 값)", "ag-h3"));
                foreach (JToken e in (JArray)(d["experiments"] ?? new JArray()))
                {
                    exps.Add(L($"{e["created"]} {e["run"]} ← {e["start"]} · 프리셋 {e["preset"]}", "ag-strong"));
                    var ch = (JArray)(e["changes"] ?? new JArray());
                    exps.Add(L(ch.Count == 0 ? "   조정값 변경 없음" : "   " + string.Join(" · ", ch.Select(c => $"{c["id"]}: {c["from"] ?? "기본"} → {c["to"]}")), "ag-muted"));
                }
                _page.Add(exps);

                var fb = Card();
                fb.Add(L("피드백 (승인 · 거절과 이유)", "ag-h3"));
                // Reverse then Take keeps the last ten array entries, printing the final one
                // first. With 25 entries, entries 25 down to 16 are shown.
                foreach (JToken f in ((JArray)(d["feedback"] ?? new JArray())).Reverse().Take(10))
                    fb.Add(L($"{f["time"]} {f["kind"]} {f["character"]} {f["by"]} {f["reason"]}"));
                _page.Add(fb);

                var dbg = Card();
                dbg.Add(L("미들웨어 호출 기록 (Traces · Tool)", "ag-h3"));
                // Shows one summary line of per-layer call counts, with the layer names passed
                // through LayerKor.
                dbg.Add(L(string.Join(" · ", ((JObject)(d["calls_by_layer"] ?? new JObject())).Properties()
                    .Select(p => $"{LayerKor(p.Name)} {p.Value}회")), "ag-muted"));
                // Same pattern as feedback, limited to the last fifteen calls.
                foreach (JToken c in ((JArray)(d["calls"] ?? new JArray())).Reverse().Take(15))
                    dbg.Add(L($"{c["time"]} · {LayerKor((string)c["layer"])} · {c["caller"]} → {c["name"]} · {c["ms"]}ms {c["error"]}", "ag-mono"));
                _page.Add(dbg);
            });
        }

        private void PageSettings()
        {
            var root = Div("ag-row");
            root.style.alignItems = Align.FlexStart;
            root.style.flexWrap = Wrap.NoWrap;             // 안쪽(ROM 자료실 등)이 밀려 바깥 여백이 생기는 현상 방지

            var nav = Div("ag-nav");
            string[] labels = { "LLM 연결", "게임 연결", "자료실 (RAG)", "승인 · 기록" };
            for (int i = 0; i < labels.Length; i++)
            {
                // C# shares the for variable across iterations. Without this copy, every button's
                // lambda would read i after the loop ends, which is 4, so every button would fall
                // to the default case.
                int idx = i;
                var b = new Button(() => { _settingsSub = idx; Show(Page.Settings); }) { text = labels[i] };
                b.AddToClassList("ag-nav-item");
                if (i == _settingsSub) b.AddToClassList("ag-nav-item--on");
                nav.Add(b);
            }
            root.Add(nav);
            var content = Div();
            // The pane grows to fill the row width left over beside the nav column.
            content.style.flexGrow = 1;
            content.style.paddingLeft = 24;
            root.Add(content);
            _page.Add(root);

            // Index 3, or any other value outside 0 to 2, opens the records sub-page through the
            // default branch.
            switch (_settingsSub)
            {
                case 0: SettingsBrains(content); break;
                case 1: SettingsGame(content); break;
                case 2: SettingsRag(content); break;
                default: SettingsRecords(content); break;
            }
        }
    }
}
