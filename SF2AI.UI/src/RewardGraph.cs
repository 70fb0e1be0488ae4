/*
 * Draws a line chart of mean reward as a UI Toolkit element. SetData copies the given points,
 * rewrites the range label with the max, min, count and last value, and requests a repaint; Draw
 * then runs through generateVisualContent and strokes the line. X comes from each point's Seconds,
 * falling back to Step when the seconds don't spread, and Y comes from MeanReward scaled between
 * the current min and max. A single point is drawn as a small cross instead of a line.
 */
using System.Collections.Generic;
using System.Linq;
using SF2AI.Core.Training;
using UnityEngine;
using UnityEngine.UIElements;

namespace SF2AI.UI
{
    /// <summary>
    /// 리워드 그래프: 처음부터 현재(초 단위 X축)까지의 평균 reward.
    /// </summary>
    public sealed class RewardGraph : VisualElement
    {
        private readonly Label _range;
        /// <summary>
        /// Private copy of the last data passed to SetData, so changes to the caller's list don't
        /// show until the next SetData.
        /// </summary>
        private readonly List<RewardPoint> _points = new List<RewardPoint>();

        public RewardGraph()
        {
            style.backgroundColor = new Color(0.08f, 0.08f, 0.1f);
            style.borderTopWidth = style.borderBottomWidth = style.borderLeftWidth = style.borderRightWidth = 1;
            style.borderTopColor = style.borderBottomColor = style.borderLeftColor = style.borderRightColor =
                new Color(0.3f, 0.3f, 0.35f);
            _range = new Label
            {
                style = { position = Position.Absolute, left = 4, top = 2, fontSize = 11, color = new Color(0.7f, 0.7f, 0.75f) }
            };
            Add(_range);
            // Draw runs on repaint, which SetData requests through MarkDirtyRepaint.
            generateVisualContent += Draw;
        }

        public int Count => _points.Count;

        public void SetData(IReadOnlyList<RewardPoint> pts)
        {
            // Treats the data as unchanged when count, first Step, last Step and last MeanReward
            // all match, and then skips both the label and the repaint; interior points are not
            // compared. Empty input never matches here, so it always reaches the "no data" branch.
            if (pts.Count == _points.Count && pts.Count > 0
                && pts[0].Step == _points[0].Step
                && pts[pts.Count - 1].Step == _points[_points.Count - 1].Step
                && pts[pts.Count - 1].MeanReward == _points[_points.Count - 1].MeanReward)
            {
                return;
            }

            _points.Clear();
            _points.AddRange(pts);
            if (_points.Count > 0)
            {
                var lo = _points.Min(p => p.MeanReward);
                var hi = _points.Max(p => p.MeanReward);
                // Max is printed before min; for rewards spanning 0.2 to 1.5 with last 1.234 the
                // label starts "1.50 … 0.20" and ends "1.234".
                _range.text = $"{hi:0.00} … {lo:0.00}   ({_points.Count}개, 마지막 {_points[_points.Count - 1].MeanReward:0.000})";
            }
            else
            {
                _range.text = "아직 데이터 없음";
            }
            MarkDirtyRepaint();
        }

        private void Draw(MeshGenerationContext ctx)
        {
            if (_points.Count == 0) { return; }
            var r = contentRect;
            if (_points.Count == 1)
            {
                // 평탄하게 점 하나 — 플레이스홀더가 아니라 실제 점이라는 표식
                var p = ctx.painter2D;
                p.strokeColor = new Color(0.35f, 0.75f, 1f);
                p.lineWidth = 3f;
                // The cross sits 10px in from the left at mid height, with arms reaching 4px each
                // way.
                float x = r.xMin + 10f, y = r.yMin + r.height * 0.5f;
                p.BeginPath();
                p.MoveTo(new Vector2(x - 4f, y));
                p.LineTo(new Vector2(x + 4f, y));
                p.Stroke();
                p.BeginPath();
                p.MoveTo(new Vector2(x, y - 4f));
                p.LineTo(new Vector2(x, y + 4f));
                p.Stroke();
                return;
            }

            float lo = _points.Min(p => p.MeanReward), hi = _points.Max(p => p.MeanReward);
            // Widens a flat range so the division below stays non-zero: all rewards at 0.3 give lo
            // -0.2 and hi 0.8, which puts the line at mid height.
            if (hi - lo < 1e-3f) { hi += 0.5f; lo -= 0.5f; }
            long stepLo = _points[0].Step, stepHi = _points[_points.Count - 1].Step;

            var painter = ctx.painter2D;
            painter.strokeColor = new Color(0.35f, 0.75f, 1f);
            painter.lineWidth = 2f;
            painter.BeginPath();
            for (int i = 0; i < _points.Count; i++)
            {
                float secLo = _points[0].Seconds, secHi = _points[_points.Count - 1].Seconds;
                // tx runs from 0 to 1; for Seconds 10, 20 and 40 it gives 0, 1/3 and 1. If both
                // Seconds and Step are equal at the ends, every point gets tx 0.
                float tx = secHi > secLo ? (_points[i].Seconds - secLo) / (secHi - secLo)
                    : stepHi > stepLo ? (float)(_points[i].Step - stepLo) / (stepHi - stepLo) : 0f;
                // Leaves a 6px margin on the left and right.
                float x = r.xMin + 6f + (r.width - 12f) * tx;
                // UI y grows downward, so the scale is inverted: the lowest reward lands 6px above
                // the bottom and the highest 18px below the top, which leaves room for the label.
                float y = r.yMax - 6f - (r.height - 24f) * (_points[i].MeanReward - lo) / (hi - lo);
                if (i == 0) { painter.MoveTo(new Vector2(x, y)); }
                else { painter.LineTo(new Vector2(x, y)); }
            }
            painter.Stroke();
        }
    }
}
