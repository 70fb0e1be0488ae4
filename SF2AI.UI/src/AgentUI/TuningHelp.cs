/*
 * Looks up help text for tuning items from an optional JSON file and shows it in a modal dialog.
 * TuningHelp.Load merges the file's "items" and "skill_fields" objects into two lookup tables.
 * Lookups return null for unknown keys, and Name falls back to the id itself. TuningHelpDialog
 * builds one labelled row per field it is given, skips empty fields, and returns through Router on
 * both the close button and cancel.
 */
using System;
using System.Globalization;
using System.IO;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using SF2AI.Core;

namespace SF2AI.UI.AgentUI
{
    /// <summary>튜닝 항목 설명서(Config/agent/tuning_help.json) 조회. 영어 이름이 열쇠.</summary>
    public sealed class TuningHelp
    {
        private readonly JObject _items = new JObject();
        private readonly JObject _skill = new JObject();

        public static TuningHelp Load()
        {
            var o = new TuningHelp();
            var path = Path.Combine(ProjectPaths.Config, "agent", "tuning_help.json");
            // Without the file the tables stay empty, so every Item or Skill lookup returns null
            // and Name returns the id unchanged.
            if (!File.Exists(path)) return o;
            var j = JObject.Parse(File.ReadAllText(path));
            // The section is merged only when it is a JSON object; any other shape is silently
            // ignored.
            if (j["items"] is JObject its) o._items.Merge(its);
            if (j["skill_fields"] is JObject skf) o._skill.Merge(skf);
            return o;
        }

        public JObject Item(string id) => _items[id] as JObject;
        public JObject Skill(string field) => _skill[field] as JObject;
        /// <summary>
        /// An id with no entry, or an entry without "name", comes back as the id itself.
        /// </summary>
        public string Name(string id) => (string)Item(id)?["name"] ?? id;

        public static string Range(JToken min, JToken max) => "최소 " + Num(min) + " · 최대 " + Num(max);
        /// <summary>
        /// A missing or JSON-null bound prints as "-". Other bounds print with up to six decimals
        /// in invariant culture, and the hyphen becomes a true minus sign, so -0.5 prints as "−0.5"
        /// and 2 prints as "2".
        /// </summary>
        private static string Num(JToken t) => t == null || t.Type == JTokenType.Null ? "-" :
            ((double)t).ToString("0.######", CultureInfo.InvariantCulture).Replace("-", "−");
    }

    /// <summary>튜닝 항목의 설명 창: 영어 이름·하는 일·효과의 방향·값 예시·범위를 한 화면에.</summary>
    public sealed class TuningHelpDialog : Screen
    {
        public TuningHelpDialog(string id, JObject help, string current, string range) : base("TuningHelpDialog")
        {
            Root.AddToClassList("dialog-backdrop");
            var box = new VisualElement();
            box.AddToClassList("dialog");
            box.style.maxWidth = 1100;
            Root.Add(box);
            // The title falls back to the id when help is null or has no name.
            box.Add(Title((string)help?["name"] ?? id, "dialog-message"));
            line("영어 이름", id);
            line("하는 일", (string)help?["desc"] ?? "설명이 아직 없습니다 (Config/agent/tuning_help.json에 추가).");
            line("효과", (string)help?["sign"]);
            line("값을 바꾸면", (string)help?["how"]);
            line("지금 값", current);
            line("범위", range);
            line("코드 위치", (string)help?["source"]);
            var buttons = new VisualElement();
            buttons.AddToClassList("dialog-buttons");
            box.Add(buttons);
            Menu = new MenuList(true);
            // The close button and OnCancel both call Router.Back, so the mouse and the cancel key
            // leave the dialog the same way.
            buttons.Add(Menu.Add(MenuButton("닫기", "dialog-button"), () => Router.Back()));

            // Rows are appended to box in call order, and null or empty text skips the row, so
            // fields missing from the help JSON do not appear.
            void line(string head, string text)
            {
                if (string.IsNullOrEmpty(text)) return;
                var row = new VisualElement();
                row.style.flexDirection = FlexDirection.Row;
                row.style.marginBottom = 14;
                var h = new Label(head);
                h.style.width = 190;
                h.style.color = new Color(0.6f, 0.64f, 0.7f);
                h.style.fontSize = 26;
                var b = new Label(text);
                b.style.flexShrink = 1;
                b.style.whiteSpace = WhiteSpace.Normal;
                b.style.fontSize = 28;
                row.Add(h);
                row.Add(b);
                box.Add(row);
            }
        }
        public override bool IsModal => true;

        protected override void OnCancel() => Router.Back();
    }
}
