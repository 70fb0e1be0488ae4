/*
 * Decides between the agent launcher UI and the classic one. Batch mode and the argument "classic"
 * always give classic. The argument "agent" overrides a saved "classic" choice. Otherwise, a saved
 * "classic" gives classic. In every other case the choice rests on whether the agent is installed.
 */
using System;
using System.IO;
using UnityEngine;
using SF2AI.Core;
using SF2AI.Agents.AgentBridge;

namespace SF2AI.UI.AgentUI
{
    /// <summary>런처 UI(에이전트/클래식) 선택. 실행 인자, 저장된 선택, 에이전트 설치 여부 순으로 정한다.</summary>
    public static class UiChoice
    {
        private static string FilePath => Path.Combine(Application.persistentDataPath, "launcher_ui.txt");

        /// <summary>
        /// The choice is recomputed on each read, so a later Save shows up on the next read.
        /// </summary>
        public static bool UseAgent => agent();

        private static bool agent()
        {
            if (Application.isBatchMode) return false;
            var arg = AppArgs.Current.Get("ui", null);
            if (arg == "classic") return false;
            if (arg != "agent" && Saved() == "classic") return false;
            return AgentClient.Installed;
        }

        private static string Saved()
        {
            // A read failure counts as no saved choice.
            try { return File.Exists(FilePath) ? File.ReadAllText(FilePath).Trim() : null; }
            catch (Exception) { return null; }
        }

        public static void Save(string ui)
        {
            // A write failure is only logged, and the previous choice stays in effect.
            try { File.WriteAllText(FilePath, ui); }
            catch (Exception e) { Debug.LogWarning("[SF2AI] ui choice: " + e.Message); }
        }
    }
}
