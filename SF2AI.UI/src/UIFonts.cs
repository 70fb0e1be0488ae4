using UnityEngine;
using UnityEngine.UIElements;

namespace SF2AI.UI
{
    /// <summary>
    /// 한글 표시용 동적 폰트. PanelSettings.textSettings.defaultFont에 넣지 않고
    /// 문서 루트의 style.unityFontDefinition으로 상속한다. OS 폰트가 없으면 Unity 기본 서체로 둔다.
    /// </summary>
    public static class UIFonts
    {
        /// <summary>
        /// The names are tried in order, so the Korean-capable faces come before Arial.
        /// </summary>
        private static readonly string[] Candidates = { "Malgun Gothic", "맑은 고딕", "Gulim", "Arial Unicode MS", "Arial" };
        private static Font _font;

        public static Font Korean
        {
            get
            {
                // The font is created once and cached. While creation gives null, it is retried on
                // every access.
                if (_font == null) { _font = Font.CreateDynamicFontFromOSFont(Candidates, 32); }
                return _font;
            }
        }

        public static void Apply(VisualElement root)
        {
            // The font is set on the root so all descendants inherit it.
            if (Korean != null) { root.style.unityFontDefinition = FontDefinition.FromFont(Korean); }
        }
    }
}
