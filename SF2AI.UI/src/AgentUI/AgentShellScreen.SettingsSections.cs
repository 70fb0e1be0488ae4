/*
 * Builds the settings sub-pages of the agent shell screen: the LLM page, the game-connection page
 * and the RAG search page. Each section adds UI Toolkit elements to the given body and fills them
 * from the cached _brains JSON or from asynchronous _agent requests, whose results are applied in
 * Run callbacks. Writes post to the server, then either rebuild the whole page with
 * Show(Page.Settings) or re-read only the brains view through FillBrainsLater, which keeps typed
 * field values. BindModelList and TestBrain are shared by the default picker, the API rows and the
 * CLI cards, each keyed by a brain name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SF2AI.Agents.AgentBridge;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace SF2AI.UI.AgentUI
{
    public sealed partial class AgentShellScreen : Screen
    {
        // ---------------------------------------------------------------- settings

        // The API providers come from the server's brains list so this screen sees every
        // one of them, not just a hand-written shortlist.
        private void SettingsBrains(VisualElement body)
        {
            body.Add(L("기본 LLM", "ag-h2"));
            body.Add(L("새 작업을 시작할 때 쓰는 LLM입니다. 위쪽 머리줄에서 작업마다 바꿀 수 있습니다.", "ag-muted"));
            // When _brains is null or has no "brains" entry, an empty array is used, so the picker
            // and the API table come out empty instead of throwing.
            var brains = (JArray)_brains?["brains"] ?? new JArray();
            var names = brains.Select(b => (string)b["name"]).ToList();

            var pick = Row();
            body.Add(pick);
            // IndexOf gives -1 when _brain is null or not listed; Math.Max turns that into 0, so
            // with names ["a","b"] and _brain "x" the first name is shown selected.
            var dd = new DropdownField("연결", names, Math.Max(0, names.IndexOf(_brain ?? ""))) { style = { width = 360 } };
            // Picking a brain updates the brain views and info first, then rebuilds the page.
            dd.RegisterValueChangedCallback(e =>
            {
                _brain = e.newValue;
                FillBrains();
                UpdateBrainInfo();
                // Show(Page.Settings) rebuilds the whole page, so the model dropdown below is bound again to
                // the newly chosen brain.
                Show(Page.Settings);
            });
            pick.Add(dd);
            // Starts with no choices; BindModelList fills them when its request returns, and with
            // a null note a failed list load shows no message.
            var model = new DropdownField("모델", new List<string>(), 0) { style = { width = 360 } };
            pick.Add(model);
            BindModelList(_brain, model, null);

            // -------- API providers (the server's brains list)
            body.Add(L("API 연결", "ag-h2"));
            body.Add(L("키는 tools/agent_venv/.env 에 저장됩니다(git에 올라가지 않음). 키는 화면·기록에 다시 보이지 않습니다.", "ag-muted"));
            var table = Div("ag-table");
            body.Add(table);
            table.Add(Tr(true, ("이름", 18), ("모델", 24), ("사용량", 30), ("상태", 12), ("", 0)));

            // Only brains whose kind is "api" get a row here; CLI brains come from a separate
            // request further down.
            foreach (var b in brains.Where(b => (string)b["kind"] == "api"))
            {
                var name = (string)b["name"];
                // u is null when by_brain has no entry for this name; the interpolated calls and
                // remaining values then render as empty text.
                var u = _brains?["by_brain"]?[name];
                var row = Tr(false, (name + ((bool?)b["default"] == true ? " (기본)" : ""), 18));

                // Seeded with the brain's stored model as the only choice so something is visible
                // until BindModelList replaces the list.
                var ddm = new DropdownField(new List<string> { (string)b["model"] ?? "" }, 0)
                    { style = { width = Length.Percent(24) } };
                row.Add(ddm);
                var used = L($"{u?["calls"]}회 · 입력 {Num(u?["input"])} · 출력 {Num(u?["output"])} · {u?["remaining"]}", "ag-muted");
                used.style.width = Length.Percent(30);
                row.Add(used);
                bool ready = (bool?)b["ready"] == true;
                var ready_label = L(ready ? "● 연결됨" : "○ 키 없음", ready ? "ag-good" : "ag-muted");
                ready_label.style.width = Length.Percent(12);
                row.Add(ready_label);
                // The note is added to the table as its own line after the row; the test button
                // and BindModelList both write into it, so whichever finishes last is shown.
                var note = L("", "ag-muted"); note.style.paddingLeft = 14;
                row.Add(Btn("연결 시험", null, () => TestBrain(name, note)));
                table.Add(row);
                table.Add(note);
                BindModelList(name, ddm, note);
            }

            var card = Card();
            card.Add(L("키 넣기", "ag-h3"));
            var prov = new DropdownField("종류", new List<string> { "openai", "anthropic", "gemini" }, 0);
            var key = new TextField("키") { isPasswordField = true }; key.AddToClassList("ag-input");
            card.Add(prov);
            card.Add(key);
            card.Add(Row(Btn("저장 (.env, 없으면 만듦)", "ag-btn--primary", () =>
            {
                // A blank key posts nothing and leaves the field as it is.
                if (string.IsNullOrWhiteSpace(key.value)) return;
                Run(_agent.PostAsync("key", new JObject { ["provider"] = prov.value, ["key"] = key.value }.ToString()),
                    _ => { Notice("키 저장(.env): " + prov.value); _nextPoll = 0f; Show(Page.Settings); });
                // This runs right after the request is started, not in its callback; the key was
                // already copied into the JSON body, so clearing the field does not affect what is
                // sent.
                key.value = ""; // never keep a key in a UI field
            }),
                L("저장 뒤 화면에 다시 보이지 않습니다", "ag-muted")));
            body.Add(card);

            // -------- CLIs
            body.Add(L("CLI 연결", "ag-h2"));
            body.Add(L("설치된 위치는 PC마다 다르므로 켤 때마다 자동으로 찾습니다. 구독 요금 안에서 쓰고, API 키는 필요 없습니다.", "ag-muted"));
            var clis = Div("ag-col");
            body.Add(clis);
            // The CLI cards arrive after the rest of the page is built, because they are appended
            // into clis only when this response returns.
            Run(_agent.GetAsync("brains/cli"), c =>
            {
                foreach (var b in SafeArray(c))
                {
                    var name = (string)b["name"];
                    // Only a string path counts as found; a null or missing path shows "not found"
                    // and "-" in the path line.
                    bool found = b["path"]?.Type == JTokenType.String;
                    var box = Card();
                    // The "CLI · " prefix is stripped only for the heading; the full name is still
                    // the key for usage, tests and the model list.
                    var head = Row(L(name.Replace("CLI · ", ""), "ag-h3"), Grow(),
                        L(found ? "● 찾음" : "○ 못 찾음", found ? "ag-good" : "ag-bad"));
                    head.style.marginBottom = 8;
                    box.Add(head);
                    box.Add(KV("경로", (string)b["path"] ?? "-"));
                    box.Add(KV("찾은 곳", (string)b["where"] ?? "-"));
                    box.Add(KV("버전", (string)b["version"] ?? "-"));
                    var u = _brains?["by_brain"]?[name];
                    // The cost part is added only when cost is above zero; a missing cost compares
                    // false and is left out.
                    box.Add(KV("사용량", $"{u?["calls"]}회 · 입력 {Num(u?["input"])} · 캐시 {Num(u?["cached"])} · 출력 {Num(u?["output"])}"
                        + ((double?)u?["cost"] > 0 ? " · " + Usd(u?["cost"]) : "")));
                    box.Add(L("남은 한도: 앱에서 확인 (CLI는 남은 한도를 알려 주지 않음)", "ag-muted"));

                    var ddm = new DropdownField("모델", new List<string> { (string)b["model"] ?? "" }, 0);
                    ddm.AddToClassList("ag-field"); ddm.style.maxWidth = 640;
                    box.Add(ddm);
                    var note = L("", "ag-muted");
                    box.Add(Row(Btn("연결 시험", null, () => TestBrain(name, note))));
                    box.Add(note);
                    BindModelList(name, ddm, note);
                    clis.Add(box);
                }
            });

            // -------- retries + cost cap
            body.Add(L("멈춤과 비용", "ag-h2"));
            var limits = Card();
            // The second argument limits the typed length, not the value; the 0 to 10 range in the
            // hint is applied by the server, and the save result shows what it kept. Missing
            // settings default to 3 retries and a 10 dollar cap.
            var retries = new IntegerField("자동 재시도 (회)", 1000) { value = (int?)_brains?["retries"] ?? 3 };
            retries.AddToClassList("ag-input"); retries.style.maxWidth = ColName; // long label needs room
            var cap = new FloatField("비용 상한 (달러, 학습 루프 1회당)", 1000) { value = (float?)_brains?["cost_cap_usd"] ?? 10f };
            cap.AddToClassList("ag-input"); cap.style.maxWidth = 520; // long label needs room
            limits.Add(retries);
            limits.Add(L("LLM이 답을 못 만들면 이만큼 다시 시도합니다 (0 ~ 10).", "ag-muted"));
            limits.Add(cap);
            limits.Add(L("API 호출 비용만 셉니다 (0 ~ 1000달러). 이번 루프 사용 "
                + Usd((double?)_brains?["usage"]?["cost"] ?? 0d) + ". 닿으면 멈추고 알립니다.", "ag-muted"));

            // -------- token prices (override: the numbers use these, not a guess)
            limits.Add(L("API 가격 (100만 토큰당 달러, 0 = 비용 계산 안 함)", "ag-h3"));
            limits.Add(L("가격은 회사가 정하고 수시로 바뀝니다. 런처가 에이전트에 접속할 때마다 공식 가격표에서 다시 읽습니다. 오래 켜 두었으면 '가격 새로고침'을 누르세요.", "ag-muted"));
            // One line per provider in price_status; a status beginning with "확인됨" gets the muted
            // style, any other status, including a missing one, gets the warning style.
            foreach (var ps in ((JObject)_brains?["price_status"] ?? new JObject()).Properties())
                limits.Add(L($"{ps.Name}: {ps.Value["status"] ?? "확인 전"}"
                    + (ps.Value["checked"]?.Type == JTokenType.String ? $" · {ps.Value["checked"]} 확인" : ""),
                    ((string)ps.Value["status"] ?? "").StartsWith("확인됨") ? "ag-muted" : "ag-warn"));
            limits.Add(Btn("가격 새로고침 (공식 가격표 다시 읽기)", null, () =>
            {
                Notice("공식 가격표를 다시 읽는 중…");
                Run(_agent.PostAsync("brains/prices", "{}"), resp =>
                {
                    // A missing or non-array "result" becomes an empty list, so the notice shows
                    // only its prefix.
                    var arr = SafeParse(resp)["result"] as JArray ?? new JArray();
                    Notice("가격 새로고침: " + string.Join(" · ", arr.Select(i => $"{i["name"]} {i["status"]}")));
                    // After the refresh, the brains view is fetched again and the page rebuilt, so
                    // the price fields and status lines show the newly read numbers.
                    Run(_agent.GetAsync("brains"), b => { _brains = SafeParse(b); Show(Page.Settings); });
                });
            }));
            // Keeps each provider's input and output fields by name so the save button can rebuild
            // the prices object from whatever is typed at that moment.
            var priceFields = new Dictionary<string, (FloatField i, FloatField o)>();
            foreach (var p in ((JObject)_brains?["prices"] ?? new JObject()).Properties())
            {
                // A missing price shows as 0, which the heading defines as no cost calculation.
                var i = new FloatField("입력", 1000) { value = (float?)p.Value["input"] ?? 0 };
                i.AddToClassList("ag-input"); i.style.width = 260;
                var o = new FloatField("출력", 1000) { value = (float?)p.Value["output"] ?? 0 };
                o.AddToClassList("ag-input"); o.style.width = 260;
                var lab = L(p.Name, null); lab.style.width = 220;
                limits.Add(Row(lab, i, o));
                priceFields[p.Name] = (i, o);
            }
            var saved = L("", "ag-muted");
            limits.Add(Row(Btn("저장", "ag-btn--primary", () =>
            {
                var prices = new JObject();
                // Every listed provider is sent on each save, changed or not.
                foreach (var kv in priceFields) prices[kv.Key] = new JObject { ["input"] = kv.Value.i.value, ["output"] = kv.Value.o.value };
                Run(_agent.PostAsync("brains/limits", new JObject
                {
                    ["retries"] = retries.value, ["cost_cap_usd"] = cap.value, ["prices"] = prices,
                }.ToString()), r =>
                {
                    var j = SafeParse(r);
                    // The server clamps and says so; show what was actually saved, not what was typed.
                    saved.text = (bool?)j["ok"] == true
                        ? $"저장됨: 재시도 {j["retries"]}회 · 상한 ${j["cost_cap_usd"]}"
                        : "저장 안 됨: " + (j["detail"] ?? r);
                    // Toggled both ways, so a red style from an earlier failed save is cleared on
                    // success.
                    saved.EnableInClassList("ag-bad", (bool?)j["ok"] != true);
                    // Re-read the brains view so the red box and status go away without a screen switch.
                    FillBrainsLater();
                });
            }),
                saved));
            // A danger card is shown for each brain whose status is a string other than "정상"; a
            // missing or non-string status gets no card.
            foreach (var pr in ((JObject)_brains?["by_brain"] ?? new JObject()).Properties()
                .Where(p => p.Value["status"]?.Type == JTokenType.String && (string)p.Value["status"] != "정상"))
            {
                var box = Card("ag-card--danger");
                box.Add(Row(L($"{pr.Name} · {pr.Value["status"]} · {pr.Value["status_at"]}", "ag-bad"), Grow(),
                    Btn("LLM 바꾸기", "ag-btn--primary", () => { _settingsSub = 0; Show(Page.Settings); })));
                limits.Add(box);
            }
            limits.Add(L("응답 없음 / 한도 소진 / 오류가 나면 어떤 LLM이 언제 왜 멈췄는지 알립니다. LLM은 자동으로 바꾸지 않고 사람이 고릅니다.", "ag-muted"));
            body.Add(limits);
        }

        /// Fill a model dropdown from the server's brains/models endpoint; picking a
        /// model saves it. The list and the current pick both come from the server.
        private void BindModelList(string name, DropdownField dd, Label note)
        {
            // With a null or empty name nothing is fetched and no change handler is attached, so
            // the dropdown stays as given.
            if (string.IsNullOrEmpty(name)) return;
            Run(_agent.GetAsync("brains/models?name=" + Uri.EscapeDataString(name)), m =>
            {
                var j = SafeParse(m);
                // If "models" is not an array, the existing choices are kept and only the note
                // reports the failure.
                if (j["models"] is JArray arr)
                {
                    dd.choices = arr.Select(x => (string)x).ToList();
                    // SetValueWithoutNotify keeps loading the server's current pick from firing
                    // the change handler below and posting it straight back.
                    dd.SetValueWithoutNotify((string)j["current"]);
                    if (note != null) note.text = $"모델 {arr.Count}개 (제공사 목록)";
                }
                else if (note != null) note.text = "모델 목록을 받지 못함: " + ((string)j["detail"] ?? "").Replace("모델 목록을 받지 못함: ", "");
            });
            // Attached at once, before the list arrives, so a pick made from the seed choice is
            // also posted.
            dd.RegisterValueChangedCallback(e =>
            {
                // Empty values and re-picks of the same model are ignored, so no request is sent
                // for them.
                if (string.IsNullOrEmpty(e.newValue) || e.newValue == e.previousValue) return;
                Run(_agent.PostAsync("brains/model", new JObject { ["name"] = name, ["model"] = e.newValue }.ToString()),
                    _ => { Notice("LLM 모델: " + name + " → " + e.newValue); FillBrainsLater(); });
            });
        }

        // Re-read the brains view after a write, so the UI reflects what was
        // stored even before its next automatic poll.
        private void FillBrainsLater() => Run(_agent.GetAsync("brains"), b =>
        {
            // Replaces the whole cached brains object with the server's latest view.
            _brains = SafeParse(b);
            // Unlike Show(Page.Settings), this refreshes only the brain views and info, so fields the user is
            // editing on this page stay as typed.
            FillBrains();
            UpdateBrainInfo();
        });

        private void TestBrain(string name, Label note)
        {
            // Shown at once and replaced by the result when the response arrives.
            note.text = "연결 시험 중…";
            Run(_agent.PostAsync("brains/test", new JObject { ["name"] = name }.ToString()), r =>
            {
                var j = SafeParse(r);
                bool ok = (bool?)j["ok"] == true;
                note.text = ok
                    ? $"연결됨 · 답 \"{j["answer"]}\" · {j["seconds"]}초"
                    : $"실패: {j["why"]} {j["detail"]}";
                // Toggled both ways so a previous failure's red style clears when a later test
                // succeeds.
                note.EnableInClassList("ag-bad", !ok);
                FillBrainsLater(); // last_used moved
            });
        }

        private void SettingsGame(VisualElement body)
        {
            body.Add(L("게임 연결", "ag-h2"));
            // Opens the older settings screen by pushing it onto the router rather than replacing
            // this screen.
            var link = Btn("컨트롤러 · 에뮬레이터 · 환경 · 화면 (기존 설정) →", "ag-btn--link", () => Router.Push(new SettingsScreen()));
            link.style.marginBottom = 16;
            body.Add(link);
            var e = Card();
            body.Add(e);
            // Installed is read only when the page is built, so the label changes after installing
            // only once the page is rebuilt.
            e.Add(L("에이전트 venv: " + (AgentClient.Installed ? "설치됨" : "없음")));
            e.Add(Btn("에이전트 venv 설치", null, InstallAgentVenv));

            var fb = Card();
            body.Add(fb);
            fb.Add(L("기존 화면(비상용)", "ag-h3"));
            fb.Add(L("다음 실행부터 기존 메뉴 화면으로 시작합니다. 되돌리기: SF2AI.exe -ui agent", "ag-muted"));
            // Saves the "classic" choice; per the notice it takes effect on the next launch, and
            // UpdateFrame refreshes the current frame.
            fb.Add(Btn("기존 화면으로 다시 시작", null, () => { UiChoice.Save("classic"); Notice("다음 실행부터 기존 화면으로 시작합니다"); UpdateFrame(); }));
        }

        // ---------------------------------------------------------------- RAG
        private void SettingsRag(VisualElement body)
        {
            body.Add(L("자료실 (RAG)", "ag-h2"));
            body.Add(L("설계·측정 문서, decisions.md, History, 기술 데이터, 용어 사전에서 뜻과 이유를 찾습니다. 숫자는 가져오지 않습니다. '대체됨' 문서는 빼고, 답에 출처를 붙입니다.", "ag-muted"));
            var q = new TextField("찾을 말"); q.AddToClassList("ag-input"); body.Add(q);
            var res = Div();
            body.Add(Btn("찾기", "ag-btn--primary", () =>
            {
                // Old results are cleared before the request, so they disappear even if the search
                // fails.
                res.Clear();
                // A null query is sent as an empty string, escaped for use in the URL.
                Run(_agent.GetAsync("rag?q=" + Uri.EscapeDataString(q.value ?? "")), r =>
                {
                    var j = SafeParse(r);
                    res.Add(L($"조각 {j["chunks"]}개에서 찾음", "ag-muted"));
                    // A missing "hits" array gives no cards, leaving only the chunk count line.
                    foreach (var h in (JArray)j["hits"] ?? new JArray())
                    {
                        var card = Card();
                        var s = (string)h["text"] ?? "";
                        card.Add(L($"{h["source"]} · 점수 {h["score"]}", "ag-blue"));
                        // The excerpt is cut to the first 400 characters: a 1000-character hit
                        // shows 400, a 120-character hit shows all 120.
                        card.Add(L(s.Substring(0, Math.Min(400, s.Length))));
                        res.Add(card);
                    }
                });
            }));
            body.Add(res);
        }
    }
}
