/*
 * Lets the user build an ordered training queue from the character list, showing per-character
 * progress on each row, then hands the same preset object to the training options screen. Each
 * toggle edits the preset's character list and redraws every row. Progress comes from an external
 * Provider hook, or else from counting run folders under the training results directory.
 */
using System;
using System.Collections.Generic;
using SF2AI.Core.Training;
using UnityEngine.UIElements;

namespace SF2AI.UI
{
    /// <summary>
    /// 학습 2단계: 캐릭터 여럿 선택 + 캐릭터별 진도. 확인=대기열에 넣기/빼기, ▶ 다음=학습 옵션.
    /// </summary>
    public sealed class TrainingCharacterScreen : Screen
    {
        private readonly TrainingPreset _preset;
        /// <summary>
        /// Row i always corresponds to PlaySetupScreen.Characters[i], and Refresh depends on that
        /// pairing.
        /// </summary>
        private readonly List<Button> _rows = new List<Button>();

        public TrainingCharacterScreen() : base("TrainingCharacters")
        {
            // The order of _preset.Characters is the queue order, and that order is shown as the
            // row numbers.
            _preset = TrainingScreen.LoadLastPreset();

            Root.AddToClassList("page");
            Root.Add(Title("학습 — 캐릭터 선택", "title"));
            var hint = new Label("확인 = 대기열에 넣기/빼기 (번호 순서대로 학습)   ▶ 다음 = 학습 옵션");
            hint.AddToClassList("hint");
            Root.Add(hint);
            var header = new Label("캐릭터           최고 버전              엔딩 도달률   평균 도달 스테이지");
            header.AddToClassList("hint");
            Root.Add(header);

            var body = new VisualElement();
            Root.Add(body);

            Menu = new MenuList(false);
            foreach (var ch in PlaySetupScreen.Characters)
            {
                var b = MenuButton("", "menu-item");
                b.AddToClassList("mapping-row");
                body.Add(Menu.Add(b, () => Toggle(ch)));
                _rows.Add(b);
            }

            body.Add(Menu.Add(MenuButton("▶ 다음: 학습 옵션", "menu-item"), Next));
            body.Add(Menu.Add(MenuButton("◀ 뒤로", "menu-item"), () => Router.Back()));
            Refresh();
        }

        private void Toggle(string c)
        {
            // Removing an entry shifts the later entries up. For example, with the queue [A, B,
            // C], removing A renumbers B to [1] and C to [2].
            if (_preset.Characters.Contains(c)) _preset.Characters.Remove(c);
            else _preset.Characters.Add(c);
            Refresh();
        }

        private void Next()
        {
            if (_preset.Characters.Count == 0)
            {
                // The dialog's button pops only the dialog, so the user stays on this screen.
                Router.Push(new ConfirmDialog("학습할 캐릭터를 하나 이상 고르세요.",
                    ("확인", () => Router.Back())));
                return;
            }
            Router.Push(new TrainingScreen(TrainingService.Instance, _preset));
        }

        public override void OnEnter()
        {
            // Redraws on return so the rows match the current preset and results folder.
            Refresh();
            base.OnEnter();
        }

        private void Refresh()
        {
            for (int i = 0; i < _rows.Count; i++)
            {
                var ch = PlaySetupScreen.Characters[i];
                // IndexOf is 0-based and gives -1 when absent, which is shown as "[ ]". Otherwise
                // it is shown as idx + 1.
                int idx = _preset.Characters.IndexOf(ch);
                var p = CharacterProgress.Of(ch);
                // Negative alignments left-justify each field to a fixed width so the columns line
                // up under the header label.
                _rows[i].text = string.Format("{0} {1,-10} {2,-22} {3,-12} {4}",
                    idx >= 0 ? $"[{idx + 1}]" : "[ ]",
                    PlaySetupScreen.CharLabel(ch), p.BestVersion, p.EndingRate, p.AvgStage);
            }
        }
    }

    /// <summary>
    /// 캐릭터별 진도. Provider가 없으면 결과 폴더의 run 개수만 표시한다.
    /// </summary>
    public readonly struct CharacterProgress
    {
        public readonly string BestVersion;
        public readonly string EndingRate;
        public readonly string AvgStage;

        private CharacterProgress(string best, string ending, string stage)
        {
            BestVersion = best; EndingRate = ending; AvgStage = stage;
        }

        /// <summary>외부에서 채우는 진도 훅. 없으면 학습 결과 폴더만 본다.</summary>
        public static Func<string, CharacterProgress?> Provider;

        public static CharacterProgress Of(string character)
        {
            // A missing Provider and a Provider returning null both fall through to the folder
            // count.
            var p = Provider?.Invoke(character);
            if (p != null) return p.Value;
            var svc = TrainingService.Instance;
            // Counts the subfolders named with the character followed by "_". For example, two
            // such folders give "run 2개", while none, or a missing results directory, gives "—".
            int runs = System.IO.Directory.Exists(svc.ResultsDir)
                ? System.IO.Directory.GetDirectories(svc.ResultsDir, character + "_*").Length : 0;
            return new CharacterProgress(runs == 0 ? "—" : $"run {runs}개", "—", "—");
        }

        /// <summary>Provider에서 진도 값을 만들 때 쓴다.</summary>
        public static CharacterProgress Make(string best, string ending, string stage)
            => new CharacterProgress(best, ending, stage);
    }
}
