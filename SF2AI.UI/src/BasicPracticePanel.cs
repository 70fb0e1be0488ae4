/*
 * Shows basic-practice training progress from a TrainingService in a Unity UI Toolkit panel.
 * Refresh is meant to be called repeatedly. It throttles itself to once every half second, hides
 * the panel while there is no progress, and otherwise rebuilds either a sectioned lesson queue
 * (queue mode) or a grid of per-environment cards. In queue mode, clicking a lesson row stores its
 * profile in _selected and calls RefreshGraph, which draws that lesson's per-minute success rates
 * from the _progress snapshot kept by the last Refresh. Cell builds the fixed-width, non-wrapping
 * labels that make up each row.
 */
using System.Linq;
using SF2AI.Core.Fighting;
using SF2AI.Core.Training;
using UnityEngine;
using UnityEngine.UIElements;
namespace SF2AI.UI {
  public sealed class BasicPracticePanel : VisualElement {
    /// <summary>
    /// Updated on every unthrottled Refresh, and true only while the service has a
    /// PracticeProgress.
    /// </summary>
    public bool Showing { get; private set; }
    readonly Label _title = new Label(), _last = new Label();
    readonly VisualElement _cards = new VisualElement(), _queue = new VisualElement();
    readonly Label _graphTitle = new Label();
    readonly RewardGraph _graph = new RewardGraph(); readonly Label _graphTime = new Label();
    /// <summary>
    /// Null until a Refresh finds progress; RefreshGraph returns early while it is null.
    /// </summary>
    BasicPracticeProgress _progress;
    /// <summary>
    /// Profile of the lesson whose graph is shown. It is picked once and then kept across
    /// refreshes, so the highlight stays where the user clicked.
    /// </summary>
    string _selected;
    /// <summary>
    /// Time in realtimeSinceStartup seconds before which Refresh returns without doing anything.
    /// </summary>
    float _next;
    public BasicPracticePanel() {
      name="BasicPracticeProgress"; style.marginTop=8; style.paddingLeft=style.paddingRight=8; style.paddingTop=style.paddingBottom=6; style.backgroundColor=new Color(.07f,.1f,.15f); style.flexShrink=0;
      _title.style.fontSize=19; _title.style.color=new Color(.5f,.8f,1f); Add(_title);
      _cards.style.flexDirection=FlexDirection.Row; _cards.style.flexWrap=Wrap.Wrap; Add(_cards);
      // Named so that Refresh can find the scroll view with Q and toggle its display.
      var scroll=new ScrollView(); scroll.name="LessonList"; scroll.style.height=300; scroll.style.marginTop=4; scroll.Add(_queue); Add(scroll);
      _queue.style.flexDirection=FlexDirection.Row; _queue.style.flexWrap=Wrap.Wrap;
      _graphTitle.style.fontSize=16; _graphTitle.style.marginTop=6; _graphTitle.style.color=new Color(.85f,.9f,1f); Add(_graphTitle);
      _graph.style.height=120; Add(_graph);
      _graphTime.style.fontSize=13; _graphTime.style.color=new Color(.65f,.7f,.8f); Add(_graphTime);
      _last.style.fontSize=14; _last.style.color=new Color(.8f,.85f,.9f); _last.style.whiteSpace=WhiteSpace.Normal; Add(_last);
    }
    public void Refresh(TrainingService service) {
      // The throttle: a call at 10.2 s sets the next allowed time to 10.7 s, and any call before
      // then returns without touching the UI, including visibility.
      if (Time.realtimeSinceStartup<_next) return; _next=Time.realtimeSinceStartup+.5f;
      var p=service.PracticeProgress; Showing=p!=null; style.display=Showing?DisplayStyle.Flex:DisplayStyle.None; if (!Showing) return;
      _progress=p;
      this.Q<ScrollView>("LessonList").style.display=p.QueueMode?DisplayStyle.Flex:DisplayStyle.None;
      _graphTitle.style.display=_graph.style.display=_graphTime.style.display=p.QueueMode?DisplayStyle.Flex:DisplayStyle.None;
      _cards.style.display=p.QueueMode?DisplayStyle.None:DisplayStyle.Flex;
      if (p.QueueMode) {
        _title.text=$"기본학습 과제 · 통과 {p.PassedCount}/{p.Lessons.Count} · {(p.Complete?"완료":p.Environments.Count+"환경 자동 배정")}";
        // Rows are rebuilt on every refresh. The default selection is the first unpassed lesson,
        // or the first lesson when all have passed.
        _queue.Clear(); if (_selected==null) _selected=p.Lessons.FirstOrDefault(x=>!x.Passed)?.Profile??p.Lessons[0].Profile;
        // True while any non-combo lesson is still unpassed.
        bool basicLeft=p.Lessons.Any(x=>!x.Passed && !BasicPracticeProgress.IsComboLesson(x.Profile));
        // A section sorts last when its combo flag equals basicLeft. While basics remain, combo
        // goes after basics; once every basic lesson has passed, combo moves to the top.
        foreach (var sec in new[]{("기본기",false),("콤보",true)}.OrderBy(x=>x.Item2==basicLeft?1:0)) {
          // Lessons with an unpassed environment currently assigned come first (key 0), then other
          // unpassed lessons (1), then passed ones (2). OrderBy is stable, so ties keep the order
          // of Lessons.
          var group=p.Lessons.Where(x=>BasicPracticeProgress.IsComboLesson(x.Profile)==sec.Item2).OrderBy(l=>l.Passed?2:p.Environments.Any(x=>x.Profile==l.Profile && !x.Passed)?0:1).ToList();
          if (group.Count==0) continue;
          int groupPassed=group.Count(x=>x.Passed);
          var head=new Label($"{sec.Item1}  ·  통과 {groupPassed}/{group.Count}"+((sec.Item2&&basicLeft)?"  (기본기 통과 후 시작)":"")); head.style.width=Length.Percent(100); head.style.fontSize=17; head.style.unityFontStyleAndWeight=FontStyle.Bold; head.style.color=new Color(.9f,.93f,1f); head.style.marginTop=6; head.style.marginBottom=3; _queue.Add(head);
          foreach (var lesson in group) {
            // Counts unpassed environments working on this profile. The count is forced to zero
            // once the lesson itself has passed.
            string profile=lesson.Profile; int envCount=p.Environments.Count(x=>x.Profile==profile && !x.Passed && !lesson.Passed);
            // A passed lesson shows the full Target. Otherwise it shows the best environment score
            // for this profile, or 0 when none is assigned, because DefaultIfEmpty supplies a
            // zero.
            float top=lesson.Passed?p.Target:(p.Environments.Where(x=>x.Profile==profile).Select(x=>x.Score).DefaultIfEmpty().Max());
            bool attack=BasicPracticeProgress.Mode(profile)=="attack"; bool selected=profile==_selected;
            var row=new VisualElement(); row.style.width=Length.Percent(49.5f); row.style.height=34; row.style.marginRight=Length.Percent(.5f); row.style.marginBottom=3; row.style.flexDirection=FlexDirection.Row; row.style.alignItems=Align.Center; row.style.paddingLeft=row.style.paddingRight=8;
            row.style.backgroundColor=lesson.Passed?new Color(.08f,.22f,.12f):selected?new Color(.16f,.22f,.34f):new Color(.11f,.14f,.2f);
            var edge=selected?new Color(.5f,.8f,1f):new Color(0,0,0,0); row.style.borderLeftWidth=row.style.borderRightWidth=row.style.borderTopWidth=row.style.borderBottomWidth=2f;
            row.style.borderLeftColor=row.style.borderRightColor=row.style.borderTopColor=row.style.borderBottomColor=edge;
            // The lambda captures this iteration's profile. A click only reselects and redraws the
            // graph; the row highlight catches up on the next Refresh.
            row.RegisterCallback<ClickEvent>(_=>{_selected=profile; RefreshGraph();});
            var stateColor=lesson.Passed?new Color(.45f,.95f,.55f):envCount>0?new Color(1,.82f,.35f):new Color(.6f,.65f,.72f);
            row.Add(Cell(lesson.Passed?"✓ 통과":envCount>0?$"학습 {envCount}":"대기",74,stateColor,true));
            bool comboLesson=BasicPracticeProgress.IsComboLesson(profile);
            row.Add(Cell(comboLesson?"콤보":attack?"공격":"가드",46,comboLesson?new Color(.85f,.6f,1):attack?new Color(1,.6f,.45f):new Color(.5f,.75f,1),true));
            var name=Cell(BasicPracticeProgress.Label(profile)+(BasicLessonActions.Default.IsOptional(profile)?"  (선택)":""),0,new Color(.92f,.94f,.98f)); name.style.flexGrow=1; name.style.flexShrink=1; name.style.width=StyleKeyword.Auto; row.Add(name);
            // Best streak among environments on this profile whose streak was earned on the same
            // profile, or 0 if there are none.
            bool throwLesson=profile=="attack_throw"; bool fallingLesson=System.Array.IndexOf(BasicPracticeProgress.FallingLessons,profile)>=0; int throwStreak=p.Environments.Where(x=>x.Profile==profile && x.StreakProfile==profile).Select(x=>x.Streak).DefaultIfEmpty().Max();
            // Successes are summed across every falling lesson, because those lessons share one
            // combined target.
            int fallingTotal=p.Lessons.Where(x=>System.Array.IndexOf(BasicPracticeProgress.FallingLessons,x.Profile)>=0).Sum(x=>x.Successes);
            bool dodgeLesson=profile=="dodge_projectile";
            if (dodgeLesson) {
              // Keeps only the last DodgeWindow outcomes. With 25 recorded and a window of 20, the
              // first 5 are skipped.
              var outcomes=lesson.Recent.Skip(System.Math.Max(0,lesson.Recent.Count-p.DodgeWindow)).ToList();
              // Percentage of successes. For example, 14 true out of 20 gives 70; an empty list
              // gives 0 rather than dividing by zero.
              float rate=outcomes.Count==0?0:outcomes.Count(x=>x)*100f/outcomes.Count;
              row.Add(Cell($"최근 {outcomes.Count}/{p.DodgeWindow}번 {rate:0}% · 목표 {p.DodgeRate*100:0}%",230,rate>=p.DodgeRate*100?new Color(.45f,.95f,.55f):new Color(.75f,.8f,.9f)));
            } else if (profile=="attack_falling") row.Add(Cell($"시도 {System.Math.Min(lesson.Successes+lesson.Failures,p.ForwardAttempts)}/{p.ForwardAttempts} · 연속 {System.Math.Min(lesson.BestStreak,p.ForwardStreak)}/{p.ForwardStreak} · 적중 {System.Math.Min(lesson.Successes,p.ForwardHits)}/{p.ForwardHits}",230,new Color(.75f,.8f,.9f)));
            else if (throwLesson) row.Add(Cell($"연속 {System.Math.Min(throwStreak,p.ThrowStreak)}/{p.ThrowStreak}",170,new Color(.75f,.8f,.9f)));
            else if (fallingLesson) row.Add(Cell($"{System.Math.Min(lesson.Successes,p.FallingEach)}/{p.FallingEach}회 · 합계 {System.Math.Min(fallingTotal,p.FallingTotal)}/{p.FallingTotal}",170,new Color(.75f,.8f,.9f)));
            else row.Add(comboLesson?Cell($"{System.Math.Min(lesson.Successes,p.ComboTotal)}/{p.ComboTotal}회 · {p.ComboStreak}연속 {System.Math.Min(lesson.StreakRuns,p.ComboStreakRuns)}/{p.ComboStreakRuns}",170,new Color(.75f,.8f,.9f)):Cell($"{top:0.0}/{p.Target:0.0}",72,new Color(.75f,.8f,.9f)));
            // Colour bands: 60 % and above is green, 30 % and above is amber, below that is red.
            float pct=lesson.Percent; var pctColor=pct>=60?new Color(.45f,.95f,.55f):pct>=30?new Color(1,.82f,.35f):new Color(1,.5f,.45f);
            row.Add(Cell($"{pct:0.0}%",64,pctColor,true));
            _queue.Add(row);
          }
        }
        _last.text=$"장풍 회피: 최근 {p.DodgeWindow}번 중 {p.DodgeRate*100:0}% · 통과 조건 — 기본기: 연속 {p.Target:0.0}점 · 잡기: 연속 {p.ThrowStreak}회 · 앞점프 하강: 시도 {p.ForwardAttempts} + 연속 적중 {p.ForwardStreak} + 적중 {p.ForwardHits} · 제자리·뒤점프 하강: 과제마다 {p.FallingEach}회 + 3과제 합계 {p.FallingTotal}회 · 콤보: 총 {p.ComboTotal}회 + {p.ComboStreak}연속 {p.ComboStreakRuns}번\n{p.LastEvent}";
        RefreshGraph(); return;
      }
      // Card mode: the title reflects the attack or guard stage, or completion.
      _title.text=(p.Complete?"기본학습 완료 · 저장 종료":"기본학습 "+(p.Stage=="attack"?"1/2 공격":"2/2 가드 (공격 통과)")+$"  ·  통과 {p.PassedCount}/{p.Lessons.Count}");
      _cards.Clear();
      foreach (var row in p.Environments) {
        var card=new VisualElement(); card.style.width=Length.Percent(16.666f); card.style.paddingLeft=3; card.style.paddingRight=3; card.style.paddingTop=3; card.style.paddingBottom=3;
        // Env is zero-based, so it is shown plus one and padded to two digits.
        card.Add(new Label($"{row.Env+1:00} {BasicPracticeProgress.Label(row.Profile)}"){style={fontSize=13}});
        // The bar value is clamped to Target so that overshooting scores just fill the bar, while
        // the title still shows the raw score.
        var bar=new ProgressBar{lowValue=0,highValue=p.Target,value=System.Math.Min(row.Score,p.Target),title=$"{row.Score:0.00} / {p.Target:0.00}"}; bar.style.height=20; card.Add(bar);
        card.Add(new Label(row.Passed?"통과 · 대기":$"리셋 {row.Resets}회"){style={fontSize=12,color=row.Passed?new Color(.4f,.95f,.5f):new Color(1,.8f,.4f)}});
        _cards.Add(card);
      }
      _last.text="실패 → 해당 환경 연속 점수 0 / 12환경 통과 → 다음 단계 자동 전환\n"+p.LastEvent;
    }
    void RefreshGraph() {
      // Returns quietly when there is no progress yet or the selected profile is not among the
      // lessons.
      var lesson=_progress?.Lessons.FirstOrDefault(x=>x.Profile==_selected); if (lesson==null) return;
      _graphTitle.text=$"{BasicPracticeProgress.Label(lesson.Profile)} · 1분 구간 성공률(%) · 성공 {lesson.Successes} / 실패 {lesson.Failures}";
      // Minute values are multiplied by 60 for FromUnixTimeSeconds below, so they are treated as
      // Unix minutes. Each point's x is seconds since the first bucket, so origin+3 maps to 180.
      var rates=lesson.Rates; long origin=rates.Count>0?rates[0].Minute:0;
      _graph.SetData(rates.Select(x=>new RewardPoint(x.Minute,(x.Minute-origin)*60,x.Percent)).ToArray());
      // Shows the span from the first to the last bucket in local time, or a placeholder when
      // there are no rates.
      _graphTime.text=rates.Count==0?"아직 판정 기록 없음":$"{System.DateTimeOffset.FromUnixTimeSeconds(origin*60).LocalDateTime:MM/dd HH:mm} ~ {System.DateTimeOffset.FromUnixTimeSeconds(rates[rates.Count-1].Minute*60).LocalDateTime:MM/dd HH:mm} · 마지막 1분은 집계 중";
    }
    /// <summary>
    /// A width of 0 is passed only for the lesson-name cell, which then switches to auto width with
    /// flexGrow so it takes the row's remaining space.
    /// </summary>
    internal static Label Cell(string t,float w,Color c,bool bold=false){var l=new Label(t);l.style.fontSize=16;l.style.color=c;l.style.width=w;l.style.flexShrink=0;l.style.unityTextAlign=TextAnchor.MiddleLeft;l.style.whiteSpace=WhiteSpace.NoWrap;l.style.overflow=Overflow.Hidden;if(bold)l.style.unityFontStyleAndWeight=FontStyle.Bold;return l;}
  }
}
