/*
 * Builds a match setup page and an in-game pause dialog. On the setup page, each menu row edits
 * one field of a MatchConfig when Left or Right is pressed. The constructor adds five adjustable
 * rows, then Start and Back buttons. `_adjust` receives one entry per menu item in the same order,
 * so OnCommand can map the selected menu index to that row's adjuster; plain buttons get null.
 * Controller choices are rebuilt on every read from the current character, so the RL entries
 * follow whichever character is chosen. Starting the game saves the config as JSON in PlayerPrefs,
 * which the constructor reloads when no config is passed.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine.UIElements;

namespace SF2AI.UI
{
    /// <summary>일반 플레이 사전 설정. ◀▶로 한 줄씩 바꾸고 시작 버튼을 선택해 확인한다.
    /// "RL" 조종은 캐릭터별 학습 버전(체크포인트)을 직접 고른다.</summary>
    public sealed class PlaySetupScreen : Screen
    {
        /// <summary>
        /// This is the live object every row edits; StartGame writes the panel, audio and mode
        /// overrides onto a clone rather than onto this object.
        /// </summary>
        public MatchConfig Config { get; }

        /// <summary>
        /// The order of these ids is the cycling order, and each index also picks the display name
        /// in CharacterNames, so both arrays must keep the same length and order.
        /// </summary>
        public static readonly string[] Characters =
            { "ryu", "honda", "blanka", "guile", "ken", "chunli",
              "zangief", "dhalsim", "balrog", "vega", "sagat", "bison" };
        static readonly string[] CharacterNames =
            { "류", "혼다", "블랑카", "가일", "켄", "춘리", "장기에프", "달심",
              "바이슨(복서)", "발로그(클로)", "사가트", "베가(독재자)" };

        /// <summary>
        /// This is the PlayerPrefs key under which Save stores the config as JSON and Load reads it
        /// back.
        /// </summary>
        const string PrefsKey = "SF2AI.playSetup";
        readonly Button _p1Side, _p1Char, _p2Side, _p2Char, _start;
        /// <summary>
        /// Holds one entry per menu item, added in the same order as Menu.Add, so it can be indexed
        /// by Menu.Index; buttons without an adjuster get null.
        /// </summary>
        readonly List<Action<int>> _adjust = new();

        public PlaySetupScreen(MatchConfig config = null) : base("PlaySetup")
        {
            // A null argument restores the last saved setup, or defaults if none can be read.
            Config = config ?? Load();
            Root.AddToClassList("page");
            Root.Add(Title("일반 플레이 — 대전 설정", "title"));
            var hint = new Label("◀ ▶ 변경   확인 = 시작   취소 = 뒤로      " +
                                 "조종: 사람 / BT / 학습 버전(RL) / 내장 CPU");
            hint.AddToClassList("hint");
            Root.Add(hint);

            var list = new VisualElement();
            Root.Add(list);
            Menu = new MenuList(wrap: false);

            // Each adjuster receives a direction, +1 for Right and -1 for Left.
            _p1Side = Row(list, d => { CycleSide(0, d); });
            _p1Char = Row(list, d => { Config.P1Char = CycleChar(Config.P1Char, d); });
            _p2Side = Row(list, d => { CycleSide(1, d); });
            _p2Char = Row(list, d => { Config.P2Char = CycleChar(Config.P2Char, d); });
            // The start mode has only two values, so this adjuster ignores the direction and just
            // toggles.
            _start = Row(list, d => { Config.Start = Config.Start == StartMode.QuickMatch
                ? StartMode.Arcade : StartMode.QuickMatch; });
            var go = MenuButton("▶ 시작", "menu-item");
            list.Add(Menu.Add(go, StartGame));
            // This null keeps `_adjust` aligned with the menu, so Left or Right on Start falls
            // through to the base handling.
            _adjust.Add(null);
            list.Add(Menu.Add(MenuButton("◀ 뒤로", "menu-item"), () => Router.Back()));
            _adjust.Add(null);

            Refresh();
        }

        /// <summary>
        /// The button starts with empty text and Refresh fills it in; confirming a row behaves like
        /// pressing Right, then redraws.
        /// </summary>
        Button Row(VisualElement parent, Action<int> adjust)
        {
            var b = MenuButton("", "menu-item");
            b.AddToClassList("mapping-row");
            parent.Add(Menu.Add(b, () => { adjust(1); Refresh(); }));
            _adjust.Add(adjust);
            return b;
        }

        /// <summary>내장 CPU(P2만), 사람, BT, 그 뒤는 이 캐릭터의 학습 버전.</summary>
        List<(Controller kind, string model, string label)> Choices(int player)
        {
            // The internal CPU entry exists only for player 1 (P2), followed by Human, BT, then
            // one RL entry per trained version of that player's current character.
            var list = new List<(Controller, string, string)>();
            if (player == 1) list.Add((Controller.Cpu, null, "내장 CPU"));
            list.Add((Controller.Human, null, "사람"));
            list.Add((Controller.BT, null, "BT"));
            var ch = player == 0 ? Config.P1Char : Config.P2Char;
            foreach (var v in AiSide.Versions(ch))
                list.Add((Controller.RL, v.Id, "RL " + v.Name));
            return list;
        }

        int ChoiceIndex(int player)
        {
            var choices = Choices(player);
            var kind = player == 0 ? Config.P1 : Config.P2;
            var model = player == 0 ? Config.P1Model : Config.P2Model;
            // RL entries match only when the model id also matches; every other kind matches on
            // kind alone.
            int idx = choices.FindIndex(c => c.kind == kind &&
                (kind != Controller.RL || c.model == model));
            // A stored choice missing from the list falls back to the first entry, for example an
            // RL version the newly picked character lacks.
            return idx < 0 ? 0 : idx;
        }

        void CycleSide(int player, int d)
        {
            var choices = Choices(player);
            var cur = ChoiceIndex(player);
            // The double modulo keeps the index non-negative: with 4 choices, cur 0 and d = -1,
            // (-1 % 4 + 4) % 4 = 3, which wraps to the last entry.
            var next = choices[((cur + d) % choices.Count + choices.Count) % choices.Count];
            // Kind and model are written together, so a non-RL choice stores a null model and
            // clears any earlier version id.
            if (player == 0) { Config.P1 = next.kind; Config.P1Model = next.model; }
            else { Config.P2 = next.kind; Config.P2Model = next.model; }
        }

        /// <summary>
        /// Through ChoiceIndex's fallback, the label can show the first entry while Config still
        /// holds an unmatched value, until the side is cycled.
        /// </summary>
        string SideLabel(int player) => Choices(player)[ChoiceIndex(player)].label;

        static Controller Cycle(Controller c, int d, bool allowCpu)
        {
            var order = allowCpu
                ? new[] { Controller.Cpu, Controller.Human, Controller.BT }
                : new[] { Controller.Human, Controller.BT };
            int i = Array.IndexOf(order, c);
            return order[((i < 0 ? 0 : i) + d + order.Length) % order.Length];
        }

        static string CycleChar(string c, int d)
        {
            int i = Array.IndexOf(Characters, c);
            // An unknown id counts as index 0; adding Length keeps d = -1 valid, so index 0
            // becomes (0 - 1 + 12) % 12 = 11.
            return Characters[((i < 0 ? 0 : i) + d + Characters.Length) % Characters.Length];
        }

        public static string CharLabel(string c)
        {
            int i = Array.IndexOf(Characters, c);
            // Ids not in Characters are shown as they are.
            return i < 0 ? c : CharacterNames[i];
        }

        void Refresh()
        {
            _p1Side.text = "P1 조종: " + SideLabel(0);
            _p1Char.text = "P1 캐릭터: " + CharLabel(Config.P1Char);
            _p2Side.text = "P2 조종: " + SideLabel(1);
            // With the internal CPU on P2 the row shows the arcade order instead of P2Char,
            // although adjusting it still changes P2Char.
            _p2Char.text = Config.P2 == Controller.Cpu
                ? "P2 캐릭터: (아케이드 순서)"
                : "P2 캐릭터: " + CharLabel(Config.P2Char);
            _start.text = Config.Start == StartMode.QuickMatch
                ? "시작: 빠른 대전 (라운드 시작부터)"
                : "시작: 처음부터 (코인 넣고 스타트)";
        }

        public override void OnCommand(MenuCommand cmd)
        {
            // The pattern `is { } f` skips the rows that have no adjuster.
            if ((cmd == MenuCommand.Left || cmd == MenuCommand.Right) &&
                _adjust[Menu.Index] is { } f)
            {
                f(cmd == MenuCommand.Right ? 1 : -1);
                Refresh();
                return;
            }
            base.OnCommand(cmd);
        }

        public void StartGame()
        {
            // Saving happens before cloning, so the stored setup never contains the play-only
            // overrides set below.
            Save(Config);
            var c = Config.Clone();
            c.PanelsVisible = false;
            c.Audio = true;
            c.Mode = MatchMode.Normal;
            Router.Push(new DemoScreen(c, "Play"));
        }

        static MatchConfig Load()
        {
            try
            {
                // An empty value, an exception or a null deserialization result all lead to a
                // fresh default MatchConfig.
                var json = UnityEngine.PlayerPrefs.GetString(PrefsKey, "");
                if (!string.IsNullOrEmpty(json))
                    return JsonConvert.DeserializeObject<MatchConfig>(json) ?? new MatchConfig();
            }
            catch (Exception) { }
            return new MatchConfig();
        }

        static void Save(MatchConfig c)
            => UnityEngine.PlayerPrefs.SetString(PrefsKey, JsonConvert.SerializeObject(c));
    }

    /// <summary>게임 중 Esc 메뉴.</summary>
    public sealed class PauseMenu : Screen
    {
        /// <summary>
        /// The order of these labels matches the order of the handlers added in the constructor.
        /// </summary>
        public static readonly string[] Items =
            { "계속", "라운드 리셋", "조종 주체 변경", "컨트롤러 설정", "메인 메뉴로" };

        public override bool IsModal => true;

        public PauseMenu(DemoScreen game) : base("PauseMenu")
        {
            Root.AddToClassList("dialog-backdrop");
            var panel = new VisualElement();
            panel.AddToClassList("dialog");
            Root.Add(panel);
            panel.Add(Title("일시정지", "dialog-message"));
            Menu = new MenuList(wrap: false);
            panel.Add(Menu.Add(MenuButton(Items[0], "menu-item"), () => Router.Back()));
            // Back runs first to close this dialog, then the game action runs.
            panel.Add(Menu.Add(MenuButton(Items[1], "menu-item"), () => { Router.Back(); game.ResetRound(); }));
            panel.Add(Menu.Add(MenuButton(Items[2], "menu-item"), () => { Router.Back(); game.ChangeControllers(); }));
            panel.Add(Menu.Add(MenuButton(Items[3], "menu-item"), () => Router.Push(new ControllerScreen())));
            // Pops screens until only the bottom one remains.
            panel.Add(Menu.Add(MenuButton(Items[4], "menu-item"), () =>
            {
                while (Router.Depth > 1) Router.Back();
            }));
        }
    }
}
