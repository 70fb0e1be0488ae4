/*
 * Builds two agent-shell pages: a reward editor and a training-start and status page. The reward
 * editor fetches the preset for the current character (_char) and mode (_mode), lays out a table
 * of preset items and a table of per-skill rewards, then SaveRewards turns changed values into an
 * approved patch. Skill cells are recorded in _skillEdits as a getter plus their original text,
 * while preset items go into a local id-to-textbox map handed to SaveRewards. Most rows are
 * created inside the callback given to Run, so they exist only once the fetched text is parsed.
 * ModeField and TabPanel change the shared _mode and _page that these builders read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SF2AI.Agents.AgentBridge;
using UnityEngine.UIElements;

namespace SF2AI.UI.AgentUI
{
    // 보상 탭: 프리셋 항목 표 + 캐릭터별 기술 보상 표 + 전부 기본값 버튼
    // (값은 승인에서만 저장된다).
    public sealed partial class AgentShellScreen
    {
        private void TrainingRewards()
        {
            // _skillEdits is cleared first so a redraw does not keep getters for rows from an
            // earlier character or mode, which SaveRewards would otherwise still read.
            _skillEdits.Clear();
            VisualElement card = Card(); _page.Add(card);
            // Maps each preset item id to its new-value box; only the review button's call to
            // SaveRewards reads it.
            Dictionary<string, TextField> edits = new();
            Run(_agent.GetAsync($"preset/{_char}/{_mode}"), raw =>
            {
                JObject body = SafeParse(raw);
                card.Add(Row(L("프리셋 ", "ag-muted"), L((string)body["preset"] ?? "")));
                card.Add(L("값 변경은 다음 학습 시작 때 적용됩니다. 학습 도중에는 값을 바꾸지 않습니다.", "ag-muted"));
                card.Add(L("항목 이름 옆 ? 를 누르면 하는 일과 값을 바꿀 때의 효과를 볼 수 있습니다.", "ag-muted"));

                // Collects one fill action per preset item that has a default and one per skill
                // row, so the all-defaults button can run them in a single pass.
                List<Action> resets = new();
                VisualElement bar = Row(Btn("전부 기본값으로", null, () =>
                {
                    foreach (Action r in resets) r();
                    Notice("새 값 칸을 모두 기본값으로 채웠습니다. 저장하려면 아래 승인을 누르세요.");
                    UpdateFrame();
                }), L("  새 값 칸만 채웁니다. 아래 '승인(값 저장만)'을 눌러야 새 프리셋 버전으로 저장됩니다.", "ag-muted"));
                bar.style.marginTop = 8; bar.style.marginBottom = 16; card.Add(bar);

                VisualElement head = Div("ag-tr");
                head.style.alignItems = Align.Center;
                head.Add(Cell(L("항목", "ag-th"), ColName));
                head.Add(Cell(L("지금", "ag-th"), ColCur));
                head.Add(Cell(L("새 값", "ag-th"), ColNew));
                head.Add(Cell(L("초기화", "ag-th"), ColReset));
                head.Add(Cell(L("범위 · 기본값", "ag-th"), 0));
                card.Add(head);
                TuningHelp help = TuningHelp.Load();
                // A missing items array falls back to an empty array, so the table is left with
                // just its header instead of throwing.
                foreach (JToken it in (JArray)body["items"] ?? new JArray())
                {
                    string id = (string)it["id"];
                    if (_mode == "basic" && (string)it["applies"] == "ladder_lessons") continue; // 과제 진행표는 단계별 대전 쪽

                    // For example, current 0.5 with is_default true shows "0.5 (기본)", and a
                    // missing or null current shows "-".
                    string cur = it["current"] != null && it["current"].Type != JTokenType.Null
                        ? it["current"] + ((bool?)it["is_default"] == true ? " (기본)" : "") : "-";
                    // The box starts empty on purpose, because SaveRewards treats a blank box as
                    // "leave unchanged" rather than as zero.
                    TextField box = new() { value = "" };
                    box.AddToClassList("ag-input");
                    box.style.width = ColCur; box.style.marginLeft = 0;
                    // Bool items show the on/off text instead of a numeric range. Other items get
                    // a range built by TuningHelp.Range from min and max.
                    string range = (string)it["type"] == "bool" ? "켬 / 끔" : TuningHelp.Range(it["min"], it["max"]);
                    // 서버가 막은 항목은 그 이유를, 장풍 항목은 해당 캐릭터 안내를 붙인다
                    string block = it["blocked"]?.Type == JTokenType.String
                        ? $" ({it["blocked"]})"
                        : (string)it["applies"] == "fireball" ? " (장풍 있는 캐릭터만)" : "";

                    VisualElement tr = Div("ag-tr"); tr.style.alignItems = Align.Center;
                    VisualElement nameCol = Div("ag-col");
                    VisualElement nameRow = Div("ag-row");
                    nameRow.style.alignItems = Align.Center;
                    nameRow.Add(L(help.Name(id), "ag-strong"));
                    JObject hj = help.Item(id);
                    string hRange = range + block;
                    // The help dialog gets the current value and the range plus block note
                    // captured for this row, so each ? button shows its own item.
                    Button hb = Btn("?", "ag-help", () => Router.Push(new TuningHelpDialog(id, hj, cur, hRange)));
                    nameRow.Add(hb);
                    nameCol.Add(nameRow);
                    nameCol.Add(L(id + (hj?["sign"] != null ? $" · {hj["sign"]}" : ""), "ag-muted"));
                    tr.Add(Cell(nameCol, ColName));
                    tr.Add(Cell(L(cur), ColCur));
                    tr.Add(Cell(box, ColNew));
                    JToken dv = it["default"];
                    VisualElement reset = Div("ag-row");
                    // Items without a default get an empty reset cell and are not added to resets,
                    // so the all-defaults button leaves their box alone.
                    if (dv != null && dv.Type != JTokenType.Null)
                    {
                        // The default is converted to text once here and captured by the fill
                        // action, so later clicks do not re-read the JSON.
                        string dval = Val(dv);
                        Action fill = () => box.value = dval;
                        resets.Add(fill);
                        reset.Add(Btn("기본값", null, fill));
                    }
                    tr.Add(Cell(reset, ColReset));
                    VisualElement detail = Div("ag-col");
                    detail.Add(L(range, "ag-muted"));
                    // block has the form " (text)". Trimming the space and the parentheses leaves
                    // only the reason or note for the detail column.
                    if (block != "") detail.Add(L(block.Trim().Trim('(', ')'), "ag-muted"));
                    if (dv != null && dv.Type != JTokenType.Null) detail.Add(L("기본 " + Val(dv), "ag-muted"));
                    tr.Add(Cell(detail, 0));
                    card.Add(tr);
                    // If an id appears twice in items, the later box replaces the earlier one, so
                    // only the last row's value is saved.
                    edits[id] = box;
                }

                // 캐릭터별 기술 보상(moves.json) — 그 캐릭터의 기술만, 칸마다 입력 + 초기화
                VisualElement skills = Card();
                skills.Add(L("캐릭터별 기술 보상 · " + LadderPanel.Kor(_char), "ag-h3"));
                skills.Add(L("그 캐릭터의 기술(moves.json)만 나옵니다. 시전 보상은 마이너스(감점)도 됩니다. 한 칸을 고치면 그 기술의 칸 전체를 함께 저장합니다(류·켄 용권은 그때부터 예전 규칙 대신 이 값).", "ag-muted"));
                // In skill_fields, each field whose value is a string is treated as a bool column.
                // Any other field is read as a [min, max] pair that gives its range.
                JObject fields = (JObject)body["skill_fields"] ?? new JObject();
                VisualElement shead = Div("ag-tr");
                shead.style.alignItems = Align.FlexEnd;
                shead.Add(Cell(L("기술", "ag-th"), ColSkillName));
                foreach (JProperty f in fields.Properties())
                {
                    // For example, a field value of [-1, 5] passes index 0 and 1 to
                    // TuningHelp.Range, while a string value shows the on/off text.
                    string range = f.Value.Type == JTokenType.String ? "켬 / 끔" : TuningHelp.Range(f.Value[0], f.Value[1]);
                    VisualElement fc = Div("ag-col");
                    VisualElement fhead = Div("ag-row");     // ? 버튼이 칸 머리 상자 밖으로 빠지지 않게
                    fhead.style.alignItems = Align.Center;
                    fhead.style.flexWrap = Wrap.NoWrap;      // 칸 폭보다 길어도 두 줄로 접지 않는다
                    fhead.Add(L(SkillLabel(f.Name), "ag-th"));
                    JObject sj = help.Skill(f.Name);
                    fhead.Add(Btn("?", "ag-help", () => Router.Push(new TuningHelpDialog("SkillRewards.<기술>." + f.Name, sj, "기술마다 다름 (아래 표)", range))));
                    fc.Add(fhead);
                    fc.Add(L(range.Replace(" · ", "\n"), "ag-muted"));
                    shead.Add(Cell(fc, ColSkill));
                }
                // The fixed 240 width matches the reset cell width used in every skill row below,
                // so the columns line up.
                shead.Add(Cell(L("초기화", "ag-th"), 240));
                // 표가 창보다 넓으면 가로로 스크롤한다
                ScrollView shScroll = new(ScrollViewMode.Horizontal);
                shScroll.horizontalScrollerVisibility = ScrollerVisibility.Auto;
                skills.Add(shScroll);
                VisualElement rows = Div("ag-col"); shScroll.Add(rows);
                rows.Add(shead);

                foreach (JToken r in (JArray)body["skill_table"] ?? new JArray())
                {
                    string sid = (string)r["id"];
                    VisualElement tr = Div("ag-tr"); tr.style.alignItems = Align.Center;
                    VisualElement nm = Div("ag-col");
                    nm.Add(L(sid, "ag-strong"));
                    nm.Add(L((string)r["source"], "ag-muted"));
                    tr.Add(Cell(nm, ColSkillName));
                    // setters holds one writer per skill column for this row, keyed by field name,
                    // and the Fill actions below replay values through it.
                    Dictionary<string, Action<JToken>> setters = new();
                    // 이 줄의 칸마다 values의 같은 이름 값을 채운다(없는 칸은 비움·끔)
                    Action Fill(JObject values) => () => { foreach (var kv in setters) kv.Value(values?[kv.Key]); };
                    foreach (JProperty f in fields.Properties())
                    {
                        JToken v = r["values"]?[f.Name];
                        if (f.Value.Type == JTokenType.String)
                        {
                            Toggle tg = new() { value = (bool?)v == true };
                            tr.Add(Cell(tg, ColSkill));
                            // Only an actual JSON boolean true turns the toggle on. Null, strings
                            // and numbers leave it off.
                            setters[f.Name] = x => tg.value = x is JValue xv && xv.Value is bool ob && ob;
                            // The key has the form SkillRewards.<skill>.<field>. SaveRewards
                            // splits it on '.' and uses the second part to group cells by skill.
                            _skillEdits["SkillRewards." + sid + "." + f.Name] = (() => tg.value ? "true" : "false", (bool?)v == true ? "true" : "false");
                        }
                        else
                        {
                            TextField tf = new() { value = v == null ? null : v.ToString() };
                            tf.AddToClassList("ag-input");
                            tf.style.width = ColSkill - 16; tf.style.marginLeft = 0;
                            tr.Add(Cell(tf, ColSkill));
                            // Val turns null into an empty text box, and prints floats in
                            // round-trip form, so a filled default can match the original text
                            // exactly.
                            setters[f.Name] = x => tf.value = Val(x);
                            // The original text is stored next to the getter. A cell counts as
                            // edited only when the current text differs from it, so typing a value
                            // back to its original undoes the edit.
                            _skillEdits["SkillRewards." + sid + "." + f.Name] = (() => tf.value, v == null ? null : v.ToString());
                        }
                    }
                    JObject legacy = r["legacy"] as JObject, def = r["default"] as JObject;
                    // 예전 규칙 값이 있는 기술은 '기본값'이 그 값을 채우고, '효과 없음'이 칸 기본값을 채운다
                    VisualElement reset = Div("ag-row");
                    // When the row has a legacy object, this button restores the legacy values,
                    // otherwise the defaults. The all-defaults button uses the same choice.
                    Button cellReset = Btn("기본값", null, Fill(legacy ?? def));
                    reset.Add(cellReset);
                    resets.Add(Fill(legacy ?? def));
                    // The extra button appears only when legacy exists. It fills the plain
                    // defaults, which replaces the legacy behaviour with the field defaults once
                    // saved.
                    if (legacy != null) reset.Add(Btn("효과 없음", null, Fill(def)));
                    tr.Add(Cell(reset, 240));
                    rows.Add(tr);
                }
                // If situation_ids is missing, the count prints as an empty string instead of
                // throwing.
                skills.Add(L($"상황 보상 {((JArray)body["situation_ids"])?.Count}개 중 값이 있는 것: {body["situations"]}", "ag-muted"));
                _page.Add(skills);

                VisualElement reviewBar = Card();
                reviewBar.Add(L("바꾼 항목 · 적용 승인", "ag-h3"));
                reviewBar.Add(L("승인하면 새 프리셋 버전으로 저장만 합니다. 학습은 실행 제어에서 사람이 시작합니다.", "ag-muted"));
                reviewBar.Add(Row(
                    Btn("작업 진행에서 변경값 검토", "ag-btn--warn", () => SaveRewards(edits)),
                    Btn("취소", null, () => Show(1))));
                _page.Add(reviewBar);
            });
        }

        private static VisualElement Cell(VisualElement child, float width)
        {
            VisualElement c = new();
            c.style.flexDirection = FlexDirection.Row;
            c.style.alignItems = Align.Center;
            c.style.paddingRight = 10;
            // A positive width gives a fixed, non-shrinking column so rows line up. A width of 0
            // instead makes the cell grow to take the leftover space, as the last column does.
            if (width > 0)
            {
                c.style.width = width;          // 고정 칸 — 표 줄들이 한 열에 선다
                c.style.flexShrink = 0;
            }
            else c.style.flexGrow = 1;
            c.Add(child);
            return c;
        }

        // 학습 방식 고르기 — 바꾸면 시작점을 비우고 지금 탭을 다시 그린다
        private DropdownField ModeField()
        {
            // Index 0 means ladder. Any other stored mode opens on the second entry, basic.
            DropdownField mode = new("학습 방식", new List<string> { "단계별 대전", "기본기 학습" },
                _mode == "ladder" ? 0 : 1);
            mode.AddToClassList("ag-mode");
            mode.AddToClassList("ag-field");
            mode.RegisterValueChangedCallback(e =>
            {
                // The start version is cleared because versions are listed per character and mode,
                // and a version picked for the old mode may not exist in the new one.
                _mode = mode.index == 0 ? "ladder" : "basic";
                _startVersion = null;
                Show(_tab);
            });
            return mode;
        }

        private VisualElement ModeRow()
        {
            VisualElement row = Row(ModeField());
            row.style.marginBottom = 12;
            return row;
        }

        // 탭 내용이 들어갈 상자를 만들고 이후 내용은 그 안에 쌓는다
        private void TabPanel()
        {
            VisualElement box = Div("ag-tabpanel");
            _page.Add(box);
            // After this call, later _page.Add calls land inside the tab box, so TabPanel must run
            // before the tab content is built.
            _page = box;
        }

        private static string Val(JToken t)
        {
            // Null or missing values become "", which Fill uses to clear a cell.
            if (t == null || t.Type == JTokenType.Null) return "";
            if (t.Type == JTokenType.Boolean) return (bool)t ? "true" : "false";
            // 실수는 되읽어도 같은 값이 나오는 표기(R)로 보인다
            if (t.Type == JTokenType.Float) return ((double)t).ToString("R", CultureInfo.InvariantCulture);
            // Integers and strings fall through to ToString. For a string token this gives the
            // bare text.
            return t.ToString();
        }

        // 기술 칸 이름의 한글 표기(모르는 칸은 이름 그대로)
        private static string SkillLabel(string f) => f switch
        {
            "CastValue" => "시전 보상",
            "FromNth" => "N번째부터",
            "ExcludeCombo" => "콤보 제외",
            "FullDamageCasts" => "전액 횟수",
            "AfterDamageMultiplier" => "이후 배율",
            "DamageMultiplier" => "데미지 배율",
            "IgnoreChip" => "가드 깎기 무시",
            "PerRound" => "라운드 상한",
            _ => f,
        };

        // 값을 바꾼 항목만 모아 승인 화면으로 넘긴다
        private void SaveRewards(Dictionary<string, TextField> edits)
        {
            // Range rules are loaded once per save and used for both skill cells and preset items.
            TuningRanges ranges = TuningRanges.Load();
            JObject patch = new();
            // 기술 칸은 기술 단위로 묶는다: 한 칸이라도 바뀐 기술은 그 기술의 칸 전부를 현재 값으로 보낸다
            foreach (string sid in _skillEdits.Keys.Where(k => _skillEdits[k].Item1() != _skillEdits[k].Item2)
                                              .Select(k => k.Split('.')[1]).Distinct())
                foreach (KeyValuePair<string, (Func<string> Get, string Orig)> f in _skillEdits.Where(k => k.Key.Split('.')[1] == sid))
                {
                    string val = f.Value.Get();
                    // Blank cells are skipped even inside a changed skill, so an emptied field is
                    // left out of the patch instead of being sent as zero.
                    if (string.IsNullOrWhiteSpace(val)) continue;
                    string bad = ranges.Check(f.Key, val);
                    // The first value that fails the range check stops the whole save. A message
                    // is shown and nothing is stored in _manualRewards.
                    if (bad != null) { Notice("저장 막힘: " + f.Key + " " + bad); UpdateFrame(); return; }
                    // Text "true" or "false" becomes a JSON boolean. Any other text is parsed as
                    // an invariant-culture double, so "1.5" is read the same in every locale.
                    patch[f.Key] = val == "true" || val == "false" ? (JToken)(val == "true") : double.Parse(val, CultureInfo.InvariantCulture);
                }
            foreach (KeyValuePair<string, TextField> e in edits.Where(e => !string.IsNullOrWhiteSpace(e.Value.value)))
            {
                string bad = ranges.Check(e.Key, e.Value.value);
                if (bad != null) { Notice("저장 막힘: " + e.Key + " " + bad); UpdateFrame(); return; }
                // 비우면 0이 아니라 "건드리지 않기" — 숫자는 숫자로, 참/거짓만 그대로 맞춰 보낸다
                patch[e.Key] = double.TryParse(e.Value.value, NumberStyles.Float, CultureInfo.InvariantCulture, out double n)
                    ? n
                    : e.Value.value == "true" || e.Value.value == "false" ? e.Value.value == "true" : (JToken)e.Value.value;
            }
            // If no preset box was filled and no skill cell changed, nothing is stored.
            if (!patch.HasValues) { Notice("바뀐 값이 없습니다"); UpdateFrame(); return; }
            // The entry is stored per character and mode, so saving again for the same pair
            // replaces the earlier patch, and approvals then open.
            _manualRewards[_char + "/" + _mode] = new JObject { ["character"] = _char, ["mode"] = _mode, ["values"] = patch, ["approved"] = true };
            OpenApprovals();
        }

        // 학습 시작 1곳: 프리셋 1개(캐릭터) + 방식 + 끝나는 시각. 시작점은 버전 선택.
        private void TrainingControl()
        {
            VisualElement row = Div("ag-cards"); _page.Add(row);
            VisualElement start = Card("ag-stat"); row.Add(start);
            start.Add(L("학습 시작", "ag-h2"));
            start.Add(KV("캐릭터", LadderPanel.Kor(_char)));
            start.Add(KV("학습 방식", _mode == "ladder" ? "단계별 대전" : "기본기 학습"));
            // _hoursIdx keeps the chosen length across redraws. The change callback writes it back
            // whenever the index moves.
            DropdownField hours = new("학습 시간", HourChoices.Select(Hours).ToList(), _hoursIdx);
            hours.AddToClassList("ag-field");
            hours.style.flexGrow = 1;
            hours.style.marginBottom = 0;
            hours.RegisterValueChangedCallback(e => _hoursIdx = hours.index);
            // 30분 단위로 한 칸씩 옮긴다(위 콜백이 _hoursIdx를 맞춘다)
            Button TimeBtn(int step, float width, string label)
            {
                // Clamp keeps the index inside HourChoices. For example, at index 0 a step of -1
                // stays at 0, and at the last index a step of +1 stays there.
                Button b = Btn(label, null, () => hours.index = Math.Clamp(hours.index + step, 0, HourChoices.Length - 1));
                b.style.width = width;
                return b;
            }
            VisualElement bump = Row(hours, TimeBtn(1, width: 90f, label: "30분 늘리기"),
                TimeBtn(-1, width: 90f, label: "30분 줄이기"));
            bump.style.flexWrap = Wrap.NoWrap;
            bump.style.marginBottom = 6;
            // When an end time is already set, the duration picker is hidden. The button below
            // clears _endAt and redraws tab 1 to bring the picker back.
            if (_endAt == null) start.Add(bump);
            else
            {
                start.Add(Row(L("종료 시각 " + _endAt.Replace('T', ' ')),
                    Btn("기간으로 변경", null, () => { _endAt = null; Show(1); })));
            }
            start.Add(L("30분 ~ 168시간, 매시 평가 포함", "ag-muted"));
            // versions is kept parallel to the dropdown choices, shifted by one because choice 0
            // is "처음부터".
            List<string> versions = new();
            DropdownField vd = new("시작점", new List<string> { _startVersion ?? "처음부터" }, 0);
            Run(_agent.VersionsAsync(_char, _mode), raw =>
            {
                JArray arr = (JArray)JsonConvert.DeserializeObject(raw);
                // Entries with a missing or null version are dropped, so the choices and the
                // versions list stay aligned.
                List<JToken> found = arr.Where(v => v["version"] != null && v["version"].Type != JTokenType.Null).ToList();
                versions.Clear();
                versions.AddRange(found.Select(v => (string)v["version"]));
                List<string> choices = new() { "처음부터" };
                choices.AddRange(found.Select(v => $"{v["version"]} ({v["reward"]})"));
                vd.choices = choices;
                // If the stored version is no longer listed, IndexOf gives -1, so the index
                // becomes 0 and the dropdown falls back to "처음부터".
                vd.index = _startVersion == null ? 0 : versions.IndexOf(_startVersion) + 1;
            });
            // Index 0, or any index past the list, maps back to null, which means starting from
            // scratch.
            vd.RegisterValueChangedCallback(e => _startVersion = vd.index > 0 && vd.index <= versions.Count ? versions[vd.index - 1] : null);
            start.Add(vd);
            start.Add(L("평가 기록이 있는 버전만", "ag-muted"));
            Toggle keep = new() { text = "과제 진행도도 남기기", value = _keepLessons };
            keep.RegisterValueChangedCallback(e => _keepLessons = e.newValue);
            start.Add(keep);
            start.Add(L("옵션은 마지막 방식에서 쓰는 것만 있습니다. 예전 시험 방식은 기존 화면(비상용)에만 있습니다.", "ag-muted"));
            start.Add(Btn("학습 시작 (사람만)", "ag-btn--primary", StartTraining));

            VisualElement state = Card("ag-stat"); row.Add(state);
            state.Add(L("실행", "ag-h2"));
            // The status card reads the loop object from the last status reply. When it is missing
            // or not an object, the card reports that no agent training is running.
            JObject lp = _status?["loop"] as JObject;
            state.Add(L(lp == null ? "돌고 있는 에이전트 학습 없음"
                : $"상태 {lp["state"]} · {LadderPanel.Kor((string)lp["character"])} · run {lp["run"]}"));
            // The second line is added only while a loop exists. Its start and end times are
            // shortened with Short.
            if (lp != null) state.Add(L($"시작 {Short((string)lp["started"])} · 끝 {Short((string)lp["end_at"])} · 스텝 {lp["step"]}", "ag-muted"));
            state.Add(Btn("학습 중지 (확인창)", "ag-btn--danger", ConfirmStop));
            state.Add(L("학습 시작은 사람만, 중지는 확인창, 에이전트는 지표 정리와 추천만", "ag-muted"));
        }
    }
}
