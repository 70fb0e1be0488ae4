/*
 * Keeps a per-character archive of trained models on disk: each model gets its own folder holding
 * a copied ONNX file, an optional checkpoint and, after conversion, a runtime file, listed in a
 * models.json index per character. Register reads the run's log and preset to fill in step, reward
 * and mode, copies the files into the model folder, adds the entry to the in-memory cache, saves
 * the index and can start a background conversion. Index access goes through Load and Save under
 * one lock, and Load caches each character's list until Reload clears it. Edits, deletions and
 * conversion results all go through Edit or Delete, which save the index and raise Changed with
 * the character name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace SF2AI.Core.Training
{
    // 모델 보관함 — Models/<character>/<id>/ 아래에 ONNX(+ Sentis, 체크포인트, 메타).
    //   등록은 "사본"을 만든다. 학습이 계속되면서 results/ 가 덮이므로 원본에 기대지 않는다.
    public sealed class ModelRegistry
    {
        static ModelRegistry _instance;
        /// <summary>
        /// Created on first access with ProjectPaths.Root as its root folder.
        /// </summary>
        public static ModelRegistry Instance => _instance ?? (_instance = new ModelRegistry(ProjectPaths.Root));

        public enum SortOrder { Latest, EndingRate }

        readonly string _root;
        /// <summary>
        /// Cache keyed by character name. Load returns these same list objects and Save serializes
        /// them, so changing a list and then calling Save is how the index on disk gets updated.
        /// </summary>
        readonly Dictionary<string, List<ModelEntry>> _byChar = new Dictionary<string, List<ModelEntry>>();
        readonly object _lock = new object();

        public ModelRegistry(string root) { _root = root; }

        public string ModelsDir { get { return Path.Combine(_root, "Models"); } }
        public string CharDir(string character) { return Path.Combine(ModelsDir, character); }
        public string Dir(ModelEntry e) { return Path.Combine(CharDir(e.Character), e.Id); }
        public string OnnxPath(ModelEntry e) { return Path.Combine(Dir(e), e.Onnx); }
        public string SentisPath(ModelEntry e) { return e.RuntimeReady ? Path.Combine(Dir(e), e.Sentis) : null; }
        public string CheckpointPath(ModelEntry e) { return string.IsNullOrEmpty(e.Checkpoint) ? null : Path.Combine(Dir(e), e.Checkpoint); }

        string IndexPath(string character) { return Path.Combine(CharDir(character), "models.json"); }

        // 보관함이 바뀌면 알린다.
        public event Action<string> Changed;

        public IReadOnlyList<ModelEntry> List(string character)
        {
            // Copies the cached list while holding the lock, so callers get a snapshot they can
            // enumerate while Register or Edit change the cached list.
            lock (_lock) return Load(character).ToList();
        }

        public int CountAll()
        {
            if (!Directory.Exists(ModelsDir)) return 0;
            // Treats each subfolder name of Models as a character; loading its index also fills
            // the cache.
            return Directory.GetDirectories(ModelsDir).Sum(d => List(Path.GetFileName(d)).Count);
        }

        public ModelEntry Find(string character, string id) { return List(character).FirstOrDefault(e => e.Id == id); }

        // "마지막"은 종료율이 아니라 최신 학습이 만든 모델이다.
        public ModelEntry Latest(string character)
        {
            // TrainedAt is a fixed-width "yyyy-MM-dd HH:mm" string, so sorting it as a string
            // follows time order.
            return List(character).OrderByDescending(e => e.TrainedAt).FirstOrDefault();
        }

        public ModelEntry Best(string character)
        {
            // Models with no evaluation rank at -1, so any evaluated model beats every unevaluated
            // one. Ties go to the higher AvgStage and then to the higher step.
            return List(character)
                .OrderByDescending(e => e.Eval != null ? e.Eval.EndingRate : -1)
                .ThenByDescending(e => e.Eval != null ? e.Eval.AvgStage : -1)
                .ThenByDescending(e => e.Step)
                .FirstOrDefault();
        }

        public static IEnumerable<ModelEntry> Sort(IEnumerable<ModelEntry> list, SortOrder order)
        {
            if (order == SortOrder.EndingRate)
                return list.OrderByDescending(e => e.Eval != null ? e.Eval.EndingRate : -1)
                           .ThenByDescending(e => e.Eval != null ? e.Eval.AvgStage : -1)
                           .ThenByDescending(e => e.TrainedAt);
            // Default order: newest first, and higher step first within the same minute.
            return list.OrderByDescending(e => e.TrainedAt).ThenByDescending(e => e.Step);
        }

        // results/<runId> 의 ONNX 를 보관함으로 가져온다 — 사본을 뜬다.
        public ModelEntry Register(string runId, string character, string onnxPath, bool convert = true)
        {
            // The source ONNX must exist before anything is created or copied.
            if (!File.Exists(onnxPath)) throw new FileNotFoundException("ONNX not found", onnxPath);

            var resultsRun = Path.Combine(_root, "Training", "results", runId);
            var runLog = Path.Combine(_root, "Training", "runs", runId, "learn.log");
            // Step comes from the file name, the run log, or a nearby results folder, in that
            // order (see StepOf).
            long step = StepOf(onnxPath, runLog);

            // id 에 학습 진행이벤트 여부를 담지 않는다. 진행이벤트가 해금되는 순간
            // 그 체크포인트의 id 가 달라지면 이미 등록한 항목이 증발한다.
            string id = runId + "_" + step;

            // Registering the same runId and step again returns the stored entry without copying
            // anything.
            var existing = Find(character, id);
            if (existing != null) return existing;

            var e = new ModelEntry
            {
                Id = id,
                Character = character,
                RunId = runId,
                Step = step,
                Name = runId + " " + TrainingStatus.FormatSteps(step),
                TrainedAt = File.GetLastWriteTime(onnxPath).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                LastMeanReward = LastMeanReward(runLog)
            };

            // The run's preset is copied as text into the entry. If it fails to parse, Difficulty
            // stays unset and ActionMode is not set.
            var preset = Path.Combine(_root, "Training", "runs", runId, "preset.json");
            if (File.Exists(preset))
            {
                e.PresetJson = File.ReadAllText(preset);
                try
                {
                    var p = TrainingPreset.FromJson(e.PresetJson);
                    e.Difficulty = p.Difficulty;
                    e.ActionMode = "bt";
                }
                catch (Exception) { }
            }

            // 파일명에 학습 종류를 넣는다 — 여러 종류를 한 폴더에 모아도 ONNX 로 단독 식별된다.
            // 종류는 프리셋에서 읽는다.
            Directory.CreateDirectory(Dir(e));
            string mode = "unknown";
            if (!string.IsNullOrEmpty(e.PresetJson))
            {
                // Mode for the file name: "basic" when Practice is true or PracticeMode is
                // non-empty, otherwise EpisodeMode, or "stage-pool" when that is missing. With no
                // preset it stays "unknown". For example, character "ryu", EpisodeMode "arcade"
                // and step 500000 give SF2-ryu-arcade-500000.onnx.
                var json = JObject.Parse(e.PresetJson);
                bool practice = ((bool?)json["Practice"]).GetValueOrDefault() || !string.IsNullOrEmpty((string)json["PracticeMode"]);
                mode = practice ? "basic" : ((string)json["EpisodeMode"] ?? "stage-pool");
            }
            e.Onnx = string.Format("SF2-{0}-{1}-{2}.onnx", character, mode, step);
            // Overwrites any file already at the target, so a partly finished earlier copy does
            // not block registration.
            File.Copy(onnxPath, OnnxPath(e), true);

            // The checkpoint is always stored under the fixed name checkpoint.pt, whichever source
            // file it came from.
            var ckpt = FindCheckpoint(resultsRun, step);
            if (ckpt != null)
            {
                e.Checkpoint = "checkpoint.pt";
                File.Copy(ckpt, Path.Combine(Dir(e), e.Checkpoint), true);
            }

            // The entry is added to the index only after its files are in place.
            lock (_lock)
            {
                Load(e.Character).Add(e);
                Save(e.Character);
            }
            Debug.Log("[SF2AI] model registered: " + character + "/" + id);
            if (Changed != null) Changed(character);
            // Conversion runs on the thread pool, and its result reaches the entry only through
            // Edit.
            if (convert) ConvertAsync(e);
            return e;
        }

        // 학습 실행 하나의 모든 단계 ONNX.
        public List<(long step, string onnx)> Checkpoints(string runId)
        {
            var resultsRun = Path.Combine(_root, "Training", "results", runId, "SF2");
            if (!Directory.Exists(resultsRun)) return new List<(long, string)>();
            // Step is read from names like SF2-1200.onnx or SF2-basic-1200.onnx, which both give
            // 1200. A name the pattern does not match, or digits too large for a long, gives step
            // 0. The list is sorted by ascending step.
            return Directory.GetFiles(resultsRun, "SF2-*.onnx")
                .Select(f => { long s; return (long.TryParse(Regex.Match(Path.GetFileName(f), @"SF2-(?:[a-z0-9_-]+-)?(\d+)\.onnx$").Groups[1].Value, out s) ? s : 0L, f); })
                .OrderBy(t => t.Item1).ToList();
        }

        /// <summary>
        /// Same file-name pattern, applied to log lines that report an export, ignoring case.
        /// </summary>
        static readonly Regex ExportedRe = new Regex(@"Exported .*SF2-(?:[a-z0-9_-]+-)?(\d+)\.onnx", RegexOptions.IgnoreCase);
        static readonly Regex RewardRe = new Regex(@"Mean Reward: (-?\d+(?:\.\d+)?)", RegexOptions.IgnoreCase);

        // ONNX step: 파일명 > 실행 로그의 마지막 "Exported"
        static long StepOf(string onnx, string runLog)
        {
            // The file-name match wins. For example, SF2-ryu-basic-1200.onnx gives 1200 without
            // reading the log.
            var m = Regex.Match(Path.GetFileName(onnx), @"SF2-(?:[a-z0-9_-]+-)?(\d+)\.onnx$");
            if (m.Success) return long.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            if (File.Exists(runLog))
            {
                // Takes the last successful match, so the most recent export in the log decides.
                var last = ReadShared(runLog).Select(l => ExportedRe.Match(l)).LastOrDefault(x => x.Success);
                if (last != null) return long.Parse(last.Groups[1].Value, CultureInfo.InvariantCulture);
            }
            // GetDirectoryName returns null for a root path, which is why "" is used instead. The
            // last fallback picks the most recently written ONNX in an SF2 folder next to the
            // file, or 0 if there is none.
            var results = Path.Combine(Path.GetDirectoryName(onnx) ?? "", "SF2");
            var newest = Directory.Exists(results) ? Directory.GetFiles(results, "SF2-*.onnx").OrderBy(File.GetLastWriteTime).LastOrDefault() : null;
            return newest == null ? 0 : StepOf(newest, null);
        }

        // 실행 로그의 마지막 평균 보상.
        static float? LastMeanReward(string runLog)
        {
            if (!File.Exists(runLog)) return null;
            var last = ReadShared(runLog).Select(l => RewardRe.Match(l)).LastOrDefault(x => x.Success);
            // Invariant culture, so "-12.5" parses the same way whatever the machine's locale.
            return last == null ? (float?)null : float.Parse(last.Groups[1].Value, CultureInfo.InvariantCulture);
        }

        // ml-agents 가 쓰는 중이어도 읽는다 — 쓰기 공유를 허용한다.
        static IEnumerable<string> ReadShared(string path)
        {
            // The share flags let the open succeed while the trainer still has the log open for
            // writing or deletion. All lines are read into memory, so the file is closed before
            // callers enumerate them.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var r = new StreamReader(fs))
            {
                var lines = new List<string>();
                string l;
                while ((l = r.ReadLine()) != null) lines.Add(l);
                return lines;
            }
        }

        /// <summary>
        /// Prefers the checkpoint matching the exact step, then falls back to the generic
        /// checkpoint.pt in the same folder, otherwise null.
        /// </summary>
        static string FindCheckpoint(string resultsRun, long step)
        {
            var dir = Path.Combine(resultsRun, "SF2");
            var exact = Path.Combine(dir, "SF2-" + step + ".pt");
            if (File.Exists(exact)) return exact;
            var n = Path.Combine(dir, "checkpoint.pt");
            return File.Exists(n) ? n : null;
        }

        /// <summary>
        /// A blank or whitespace name keeps the current name. Other names are trimmed.
        /// </summary>
        public void Rename(ModelEntry e, string name) { Edit(e, x => x.Name = string.IsNullOrWhiteSpace(name) ? x.Name : name.Trim()); }
        public void SetMemo(ModelEntry e, string memo) { Edit(e, x => x.Memo = memo ?? ""); }
        public void SetEval(ModelEntry e, ModelEval eval)
        {
            Edit(e, x => x.Eval = eval);
            // A copy of the evaluation is also written next to the model. If that write fails, the
            // index is still updated.
            try { File.WriteAllText(Path.Combine(Dir(e), "eval.json"), JsonConvert.SerializeObject(eval, Formatting.Indented)); }
            catch (Exception) { }
        }

        /// <summary>
        /// Finds the cached entry by id and applies the change to it. If the caller holds a
        /// different instance (for example one loaded before a Reload), the change is applied to
        /// that instance too, so both agree. An id missing from the index causes no save and no
        /// Changed event.
        /// </summary>
        void Edit(ModelEntry e, Action<ModelEntry> change)
        {
            lock (_lock)
            {
                var stored = Load(e.Character).FirstOrDefault(x => x.Id == e.Id);
                if (stored == null) return;
                change(stored);
                if (!ReferenceEquals(stored, e)) change(e);
                Save(e.Character);
            }
            if (Changed != null) Changed(e.Character);
        }

        public void Delete(ModelEntry e)
        {
            lock (_lock)
            {
                // The index is saved before the folder is deleted, so the entry is gone even if
                // file removal fails. That failure is only logged.
                Load(e.Character).RemoveAll(x => x.Id == e.Id);
                Save(e.Character);
            }
            try { if (Directory.Exists(Dir(e))) Directory.Delete(Dir(e), true); }
            catch (Exception ex) { Debug.LogWarning("[SF2AI] model delete: " + ex.Message); }
            if (Changed != null) Changed(e.Character);
        }

        // ---- SF2.sentis 변환 — 유니티 에디터를 배치 모드로 띄운다 ----------

        public string ConverterProject { get { return Path.Combine(_root, "Converter", "OnnxToSentis"); } }

        // ProjectVersion.txt 와 맞는 에디터를 Hub 에서 찾는다. 없으면 null — ONNX 만 등록한다.
        public string FindEditor()
        {
            try
            {
                // An environment variable that points to an existing file overrides everything
                // else.
                var env = Environment.GetEnvironmentVariable("SF2AI_UNITY_EDITOR");
                if (!string.IsNullOrEmpty(env) && File.Exists(env)) return env;
                // Reads the editor version from the m_EditorVersion line and looks for it under
                // two Hub install folders. Any failure, including a missing version line, falls
                // through to null.
                var ver = File.ReadAllLines(Path.Combine(_root, "ProjectSettings", "ProjectVersion.txt"))
                    .First(l => l.StartsWith("m_EditorVersion:")).Split(':')[1].Trim();
                foreach (var hub in new[] { @"C:\Program Files\Unity\Hub\Editor", @"C:\Program Files\Unity Hub\Editor" })
                {
                    var p = Path.Combine(hub, ver, "Editor", "Unity.exe");
                    if (File.Exists(p)) return p;
                }
            }
            catch (Exception) { }
            return null;
        }

        public void ConvertAsync(ModelEntry e) { Task.Run(() => Convert(e)); }

        // 한 번에 하나만 — 동시 Unity 배치 변환을 하나의 잠금 객체로 직렬화한다.
        static readonly object ConvertLock = new object();

        // 변환 Unity 를 남는 코어로 — 포그라운드 학습이 전 코어를 써서 배경 변환이 멎는 문제 방지.
        public static long IdleCoreMask
        {
            get
            {
                return MachineLayout.Current(true).IdleMask;
            }
        }

        public bool Convert(ModelEntry e, bool idleCores = false)
        {
            // The lock is static, so conversions run one at a time across all registry instances.
            lock (ConvertLock) return ConvertLocked(e, idleCores);
        }

        bool ConvertLocked(ModelEntry e, bool idleCores)
        {
            var editor = FindEditor();
            if (editor == null)
            {
                // Only the error is recorded, and any earlier Sentis value stays as it was.
                Edit(e, x => x.ConvertError = "유니티 에디터를 찾을 수 없어 런타임 형식으로 변환하지 못했습니다 (ONNX만 등록됨)");
                return false;
            }
            var outPath = Path.Combine(Dir(e), "SF2.sentis");
            var log = Path.Combine(Dir(e), "convert.log");
            // 경로의 공백은 -xxx "값" 으로 감싸서 처리한다.
            var psi = new ProcessStartInfo(editor,
                "-batchmode -nographics -projectPath \"" + ConverterProject + "\" " +
                "-executeMethod OnnxConvert.Run -in \"" + OnnxPath(e) + "\" -out \"" + outPath + "\"" +
                " -logFile \"" + log + "\"")
            { UseShellExecute = false, CreateNoWindow = true };
            try
            {
                // Starts the editor in batch mode without graphics. It runs OnnxConvert.Run in the
                // converter project, passing the ONNX in, the .sentis output and a log file in the
                // model folder.
                using (var p = Process.Start(psi))
                {
                    // 남는 코어에 묶고 우선순위를 BelowNormal 로 낮춘다.
                    if (p != null && idleCores)
                    {
                        try
                        {
                            // Affinity is set only when some core is idle. Failures to set
                            // affinity or priority are ignored and the conversion still runs.
                            if (IdleCoreMask != 0) p.ProcessorAffinity = (IntPtr)IdleCoreMask;
                            p.PriorityClass = ProcessPriorityClass.BelowNormal;
                        }
                        catch (Exception) { }
                    }

                    // Waits at most 900000 ms (15 minutes). A process that failed to start is
                    // handled like a timeout.
                    if (p == null || !p.WaitForExit(900000))
                    {
                        try { if (p != null) p.Kill(); } catch (Exception) { }
                        Edit(e, x => x.ConvertError = "변환 시간 초과");
                        return false;
                    }
                    // Success needs both exit code 0 and the output file. Sentis is stored as a
                    // name relative to the model folder, and the error is cleared on success.
                    bool ok = p.ExitCode == 0 && File.Exists(outPath);
                    Edit(e, x => { x.Sentis = ok ? "SF2.sentis" : null; x.ConvertError = ok ? null : "변환 실패 (exit " + p.ExitCode + ", 로그 " + log + ")"; });
                    Debug.Log("[SF2AI] model convert " + e.Character + "/" + e.Id + ": " + (ok ? "ok" : "failed"));
                    return ok;
                }
            }
            catch (Exception ex)
            {
                Edit(e, x => x.ConvertError = "변환 실행 실패: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Callers hold _lock. The first call per character reads models.json. A missing file, or a
        /// file that deserializes to null, gives an empty list. A read or parse failure is logged,
        /// and an empty list is cached in its place.
        /// </summary>
        List<ModelEntry> Load(string character)
        {
            if (_byChar.TryGetValue(character, out var list)) return list;
            list = new List<ModelEntry>();
            try
            {
                if (File.Exists(IndexPath(character)))
                    list = JsonConvert.DeserializeObject<List<ModelEntry>>(File.ReadAllText(IndexPath(character))) ?? list;
            }
            catch (Exception ex) { Debug.LogWarning("[SF2AI] " + IndexPath(character) + ": " + ex.Message); }
            _byChar[character] = list;
            return list;
        }

        void Save(string character)
        {
            Directory.CreateDirectory(CharDir(character));
            var path = IndexPath(character);
            // 쓰기 중 다른 스레드가 반쯤 쓰인 파일을 읽으면 전부 날아간다 → 임시 파일에 쓰고 교체.
            var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // The index is written fully to a unique temporary file and then swapped in,
                // replacing the old file or moving into place if there is none.
                File.WriteAllText(tmp, JsonConvert.SerializeObject(_byChar[character], Formatting.Indented));
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
            }
            finally
            {
                // Removes the temporary file if writing or swapping failed before it was moved.
                if (File.Exists(tmp)) File.Delete(tmp);
            }
        }

        // 캐시를 버리고 디스크에서 다시 읽게 한다.
        public void Reload() { lock (_lock) _byChar.Clear(); }
    }
}
