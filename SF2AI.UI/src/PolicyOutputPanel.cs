/*
 * Shows a two-column panel, one column per player, with up to four of the most probable outputs in
 * each of two groups drawn as labelled bars. The constructor builds the fixed layout once; Show
 * rebuilds every bar from the AiSide distributions on each call and hides a column whose side has
 * no policy. In task mode, d[0] holds task probabilities and an optional d[1] button
 * probabilities; otherwise d[0] is movement and d[1] attack, labelled from MoveNames and
 * AttackNames.
 */
using System.Linq;
using SF2AI.Agents;
using SF2AI.Core.Fighting;
using UnityEngine;
using UnityEngine.UIElements;

namespace SF2AI.UI {
    /// 선택된 정책의 출력 분포를 양측별 바 차트로 보인다. 막대 폭은 퍼센트 단위로 둔다.
    public sealed class PolicyOutputPanel : VisualElement {
        /// <summary>
        /// Each array is indexed by side: 0 for P1, 1 for P2.
        /// </summary>
        private readonly VisualElement[] _cols = new VisualElement[2];
        private readonly VisualElement[] _groupA = new VisualElement[2];   // 태스크·이동
        private readonly VisualElement[] _groupB = new VisualElement[2];   // 버튼·공격
        private readonly Label[] _heads = new Label[2];

        public PolicyOutputPanel() {
            name = "PolicyOutput";
            style.flexDirection = FlexDirection.Row;
            style.height = 100; style.flexShrink = 0;
            for (int i = 0; i < 2; i++) {
                // Grow 1 with basis 0 splits the width evenly between the two columns whatever
                // their content.
                var col = new VisualElement { style = { flexGrow = 1, flexBasis = 0, paddingLeft = 4 } };
                _heads[i] = new Label { style = { fontSize = 12, height = 20, flexShrink = 0,
                    whiteSpace = WhiteSpace.NoWrap, overflow = Overflow.Hidden } };
                col.Add(_heads[i]);
                var groups = new VisualElement { style = { flexDirection = FlexDirection.Row } };
                // minWidth 0 lets a group shrink below its content width, so long labels can't
                // push the columns apart.
                _groupA[i] = new VisualElement { style = { flexGrow = 1, flexBasis = 0, minWidth = 0, marginRight = 12 } };
                _groupB[i] = new VisualElement { style = { flexGrow = 1, flexBasis = 0, minWidth = 0 } };
                groups.Add(_groupA[i]); groups.Add(_groupB[i]);
                col.Add(groups);
                _cols[i] = col; Add(col);
            }
        }

        /// <summary>
        /// Reads sides[0] and sides[1]; a null entry or a null policy hides that column.
        /// </summary>
        public void Show(AiSide[] sides) {
            for (int i = 0; i < 2; i++) {
                var side = sides[i];
                // Bars are cleared even for hidden columns, so stale bars never come back when the
                // column is shown again.
                _groupA[i].Clear(); _groupB[i].Clear();
                bool on = side != null && side.Policy != null;
                _cols[i].style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
                if (!on) continue;
                // A null LastChoice is shown as a dash.
                _heads[i].text = $"P{i + 1} 정책 출력 · {side.Label} · 선택 {side.LastChoice ?? "—"} (확률 추정)";
                var d = side.Distribution;
                // Without a distribution, the header stays but both groups remain empty.
                if (d == null) continue;
                if (side.Policy.Mode == ActionMode.Tasks) {
                    // Each probability is paired with its index before sorting, so the label comes
                    // from its original position: [0.1, 0.6, 0.3] gives indices 1, 2, 0, and ties
                    // keep their original order.
                    foreach (var item in d[0].Select((v, idx) => (v, idx)).OrderByDescending(t => t.v).Take(4))
                        _groupA[i].Add(Bar(FightTasks.Label((FightTask)item.idx), item.v));
                    // The button group is filled only when a second distribution exists.
                    if (d.Length > 1)
                        foreach (var item in d[1].Select((v, idx) => (v, idx)).OrderByDescending(t => t.v).Take(4))
                            _groupB[i].Add(Bar("버튼 " + FightTasks.ButtonLabel((TaskButton)item.idx), item.v));
                } else {
                    // Here the index selects the MoveNames entry, and in the next loop the
                    // AttackNames entry.
                    foreach (var item in d[0].Select((v, idx) => (v, idx)).OrderByDescending(t => t.v).Take(4))
                        _groupA[i].Add(Bar("이동 " + MoveNames[item.idx], item.v));
                    foreach (var item in d[1].Select((v, idx) => (v, idx)).OrderByDescending(t => t.v).Take(4))
                        _groupB[i].Add(Bar("공격 " + AttackNames[item.idx], item.v));
                }
            }
        }

        // 퍼센트 단위의 바다(행 높이 19px 고정). 폭은 비율로, 높이는 픽셀로 지정한다.
        private static VisualElement Bar(string label, float p) {
            var row = new VisualElement { style = { flexDirection = FlexDirection.Row, alignItems = Align.Center,
                height = 19, flexShrink = 0 } };
            row.Add(new Label(label) { style = { width = 100, fontSize = 12, whiteSpace = WhiteSpace.NoWrap, overflow = Overflow.Hidden,
                marginTop = 0, marginBottom = 0, paddingTop = 0, paddingBottom = 0, unityTextAlign = TextAnchor.MiddleLeft, height = 19 } });
            // A grey track at most 90 px wide, with the fill drawn as a percentage of it.
            var track = new VisualElement { style = { flexGrow = 1, maxWidth = 90, height = 10, backgroundColor = new Color(.2f, .2f, .25f) } };
            // The fill is clamped to 0–100%, so p = 1.2 draws a full bar while the number beside
            // it still reads 120%.
            track.Add(new VisualElement { style = { width = Length.Percent(Mathf.Clamp01(p) * 100), height = Length.Percent(100),
                backgroundColor = new Color(.35f, .7f, 1f) } });
            row.Add(track);
            // Formats the raw, unclamped p with P0.
            row.Add(new Label($"{p:P0}") { style = { width = 40, fontSize = 12, marginLeft = 4, marginTop = 0, marginBottom = 0, paddingTop = 0, paddingBottom = 0, unityTextAlign = TextAnchor.MiddleLeft } });
            return row;
        }

        /// <summary>
        /// Labels run like a numpad layout with 5 removed, from ↙ to ↗, and neutral at index 0.
        /// </summary>
        private static readonly string[] MoveNames = { "중립", "↙", "↓", "↘", "←(뒤)", "→(앞)", "↖", "↑", "↗" };
        private static readonly string[] AttackNames = { "없음", "LP", "MP", "HP", "LK", "MK", "HK" };
    }
}
