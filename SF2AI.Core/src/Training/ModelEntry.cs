using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SF2AI.Core.Training
{
    // -------------------- 레지스트리 --------------------
    // 학습이 끝난 모델을 캐릭터별로 모아 실행 시 목록으로 쓴다.

    [Serializable]
    public sealed class ModelEntry
    {
        /// <summary>
        /// Id is built from the character and the run id.
        /// </summary>
        public string Id;                 // "<character>/<runId>"
        public string Character;
        public string Name;
        public int Difficulty = -1;
        public string RunId;
        public long Step;
        public string TrainedAt;
        public float? LastMeanReward;
        public string PresetJson;         // 만들 때의 페르소나 값 (다시 만들기용)
        public string Memo = "";
        public ModelEval Eval;            // 체크포인트별 평가 결과 (없으면 null)

        // ----- 바인딩 -----
        public string Onnx = "SF2.onnx";     // ONNX 파일 경로
        /// <summary>
        /// ModeLabel also recognises "tactics" as an older format that needs retraining.
        /// </summary>
        public string ActionMode = "buttons"; // "buttons"(버튼) 또는 "bt"(BT).
        public string Sentis;             // Assets 안의 Sentis 자원 경로 (import 이후 채워짐)
        public string ConvertError;       // Sentis 변환 실패 사유
        public string Checkpoint;         // runs/ 안의 체크포인트 이름

        /// <summary>
        /// Readiness depends only on Sentis being set, not on Onnx or ConvertError.
        /// </summary>
        [JsonIgnore] public bool RuntimeReady => !string.IsNullOrEmpty(Sentis);

        /// <summary>모델 표시 한 줄 — "이름  N스텝" 형식.</summary>
        public string Label => Name + "  " + TrainingStatus.FormatSteps(Step);

        public static string ModeLabel(string mode)
        {
            // Null or any unknown mode is shown as buttons.
            return mode == "bt" ? "BT"
                 : mode == "tactics" ? "구 전술 형식: 재학습 필요"
                 : "버튼";
        }
    }

    /// <summary>체크포인트별 평가 결과.</summary>
    [Serializable]
    public sealed class ModelEval
    {
        public int Runs;
        public float EndingRate;
        public float AvgStage;
        public float AvgHealthLeft;
        public string EvaluatedAt;
        public int MatchesPlayed;
        public int MatchesWon;
        public float DamageDealtPerMin;
        public float DamageTakenPerMin;
        public float GuardRate;
        public float HitRate;
        public float DamageRatio;
        public float PerfectRounds;
        /// <summary>
        /// Both maps start empty rather than null on a freshly constructed instance.
        /// </summary>
        public Dictionary<string, float> OpponentWinRate = new Dictionary<string, float>();
        public Dictionary<string, float> StageClearRate = new Dictionary<string, float>();
    }
}
