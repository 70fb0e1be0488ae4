using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SF2AI.Core;
using SF2AI.Core.Training;
using SF2AI.Emulation.MameBridge;

namespace SF2AI.Agents.AgentBridge
{
    /// <summary>
    /// The Unity side of the sf2agent process: start it (random token + free loopback port, token
    /// on stdin, 127.0.0.1 only), health-check with the protocol schema version, and map the small
    /// API.
    /// </summary>
    public sealed class AgentClient : IDisposable
    {
        public static AgentClient Instance { get; } = new AgentClient();
        public const int SchemaVersion = 1;

        Process _proc;
        HttpClient _http;
        public int Port { get; private set; }
        public string Token { get; private set; }
        public string LastError { get; private set; }
        public bool Connected { get; private set; }

        public static string PythonExe => Path.Combine(ProjectPaths.Root, "tools", "agent_venv", "Scripts", "python.exe");
        public static bool Installed => File.Exists(PythonExe);

        /// <summary>Spawn the process; returns false (LastError set) when it cannot start. The token
        /// goes over stdin — never on a command line.</summary>
        public bool Start()
        {
            // A running child is reused as is, so its port and token stay valid.
            if (_proc != null && !_proc.HasExited) return true;
            if (!Installed) { LastError = "에이전트 venv가 없습니다(설정 > 환경에서 설치)"; return false; }
            // The OS picks an unused loopback port. The listener is released so the child can bind
            // it.
            Port = FreePort();
            var token = new byte[24];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(token);
            // BitConverter gives dash-separated uppercase hex pairs, so 24 bytes become 48 hex
            // characters. For example, bytes 0A FF become "0AFF".
            Token = BitConverter.ToString(token).Replace("-", "");
            // Only the port goes on the command line. The token follows on stdin.
            var psi = new ProcessStartInfo(PythonExe, $"-m sf2agent.server --port {Port}")
            {
                WorkingDirectory = Path.Combine(ProjectPaths.Root, "Agent"),
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardInput = true,
            };
            // Forces the child's stdio to UTF-8 so the Korean text it prints stays readable.
            psi.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
            _proc = Process.Start(psi);
            if (_proc == null) { LastError = "에이전트를 시작하지 못했습니다"; return false; }
            ChildProcessJob.Add(_proc); // unity.exe ending also ends this process (crash/task-manager)
            // The child reads the token as one line. Flush pushes it out now rather than leaving
            // it in the pipe buffer.
            _proc.StandardInput.WriteLine(Token);
            _proc.StandardInput.Flush();
            // Every ordinary request gets 15 seconds. Shutdown uses its own client because saving
            // can take longer.
            _http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Port}/"), Timeout = TimeSpan.FromSeconds(15) };
            // Every request through _http carries the token the child was given.
            _http.DefaultRequestHeaders.Add("Authorization", "Bearer " + Token);
            return true;
        }
        public bool Alive => _proc != null && !_proc.HasExited;

        /// <summary>Polls /version until the schema matches; returns false and sets LastError
        /// otherwise.</summary>
        public async Task<bool> ConnectAsync(int seconds = 30)
        {
            // With 500 ms between failed tries, the default 30 seconds allows about 60 attempts.
            // Each attempt can also wait on the 15 s request timeout.
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
            {
                try
                {
                    var body = await GetAsync("version");
                    // This is a text match on the compact form "schema":1. A wrong schema fails at
                    // once, since retrying cannot change it.
                    if (!body.Contains("\"schema\":" + SchemaVersion))
                    { LastError = "에이전트 메시지 형식 버전이 다릅니다: " + body; return Connected = false; }
                    return Connected = true;
                }
                catch (Exception) { await Task.Delay(500); }
            }
            LastError = "에이전트에 연결하지 못했습니다";
            return Connected = false;
        }

        /// <summary>Start + connect; idempotent when already connected.</summary>
        public async Task<bool> EnsureAsync()
        {
            if (Alive && Connected) return true;
            Connected = false; // a crashed child's token/http belong to the dead process
            bool ok = Start();
            if (ok) ok = await ConnectAsync();
            return ok;
        }

        public Task<string> StatusAsync() => GetAsync("status");
        public Task<string> EventsAsync(int after) => GetAsync("events?after=" + after);
        public Task<string> VersionsAsync(string character, string mode) => GetAsync("versions/" + character + "/" + mode);
        public Task<string> StartTrainingAsync(string[] characters, string mode, double hours, string startVersion = null,
                                               long? maxSteps = null, bool keepLessons = false, string endAt = null)
        {
            // The whole machine goes to the one run: every slot, and the lesson envs sized to
            // those slots.
            var layout = MachineLayout.Current(true);
            var sb = new StringBuilder("{\"characters\":[");
            for (int i = 0; i < characters.Length; i++) sb.Append(i > 0 ? "," : "").Append(Json(characters[i]));
            // Invariant culture writes 1.5 hours as "1.5", never "1,5", whatever the machine's
            // locale.
            sb.Append("],\"mode\":" + Json(mode) + ",\"hours\":" + hours.ToString(System.Globalization.CultureInfo.InvariantCulture));
            sb.Append($",\"slots\":{layout.Slots},\"lesson_envs\":{layout.LadderLessonEnvs(layout.Slots)}");
            // A missing start version is sent as JSON null. end_at is left out entirely when it is
            // null.
            sb.Append(",\"start_version\":" + (startVersion == null ? "null" : Json(startVersion)));
            if (endAt != null) sb.Append(",\"end_at\":" + Json(endAt));
            sb.Append(",\"max_steps\":" + (maxSteps.HasValue ? maxSteps.Value.ToString() : "null")
                       + ",\"keep_lessons\":" + (keepLessons ? "true" : "false") + "}");
            return PostAsync("train/start", sb.ToString());
        }
        public Task<string> StopTrainingAsync() => PostAsync("train/stop", "{}");
        /// <summary>Cancels a queued or running request and the steps and evaluations left in it.</summary>
        public Task<string> CancelRequestAsync(string threadId) => PostAsync("ask/cancel", "{\"thread\":" + Json(threadId) + "}");
        /// <summary>Stops a running evaluation job or drops a queued one.</summary>
        public Task<string> CancelEvaluationJobAsync(string jobId) => PostAsync("evaljobs/cancel", "{\"id\":" + Json(jobId) + "}");

        /// <summary>Ask the agent to save and shut down, then wait for that completion. Returns false
        /// when the agent is gone or unreachable: a definitive save cannot be confirmed, and the
        /// caller says so instead of reporting success.</summary>
        public bool ShutdownAndWait(int seconds = 600)
        {
            if (!Alive) { LastError = "에이전트 연결이 끊겨 저장 완료를 확인할 수 없습니다"; return false; }
            try
            {
                // The wait is up to `seconds` (600 by default, i.e. 10 minutes) for the save to
                // finish.
                using var c = new HttpClient { Timeout = TimeSpan.FromSeconds(seconds) };
                c.DefaultRequestHeaders.Add("Authorization", "Bearer " + Token);
                var url = $"http://127.0.0.1:{Port}/shutdown";
                // .Result blocks the calling thread until the agent answers or the timeout fires.
                var r = c.PostAsync(url, new StringContent("{}", Encoding.UTF8, "application/json")).Result;
                return r.IsSuccessStatusCode;
            }
            catch (Exception e) { LastError = "저장 완료를 받지 못했습니다: " + e.Message; return false; }
        }

        public async Task<string> GetAsync(string path)
        {
            // "version" skips this check. ConnectAsync calls it before Connected is set, and
            // EnsureAsync would otherwise start and connect again from inside connecting.
            if (path != "version" && !Connected && !await EnsureAsync())
                throw new InvalidOperationException(LastError ?? "에이전트에 연결하지 못했습니다");
            using var r = await _http.GetAsync(path);
            return await ReadResponseAsync(r);
        }
        public async Task<string> PostAsync(string path, string json)
        {
            if (!Connected && !await EnsureAsync())
                throw new InvalidOperationException(LastError ?? "에이전트에 연결하지 못했습니다");
            using var body = new StringContent(json, Encoding.UTF8, "application/json");
            using var r = await _http.PostAsync(path, body);
            return await ReadResponseAsync(r);
        }

        /// <summary>Returns the body on success, otherwise throws with the agent's own error
        /// ({"detail": ...}) — a conflict or a rejected option must surface as a message, not
        /// as a bare HTTP status.</summary>
        static async Task<string> ReadResponseAsync(HttpResponseMessage response)
        {
            // The body is read before the status check so a failed response can still supply its
            // detail text.
            var body = await response.Content.ReadAsStringAsync();
            if (response.IsSuccessStatusCode) return body;
            string detail = "요청이 거절됐습니다";
            // A body that is not a JSON object keeps the generic message.
            try
            {
                var o = JObject.Parse(body);
                // "detail" wins over "error" when both are present.
                var msg = o["detail"] ?? o["error"];
                if (msg != null && msg.Type == JTokenType.String) detail = (string)msg;
                // A 422 body is a JSON array of validation errors, not a JSON object.
                else if (msg is JArray) detail = "입력값이 올바르지 않습니다";
            }
            catch (Exception) { }
            // Never echo a secret from the agent's response.
            detail = System.Text.RegularExpressions.Regex.Replace(detail,
                @"sk-[A-Za-z0-9_\-]{8,}|AIza[0-9A-Za-z_\-]{10,}|Bearer\s+[A-Za-z0-9._\-]+", "[가림]");
            // The message carries the numeric status, e.g. "(409)", followed by the masked detail.
            throw new HttpRequestException($"에이전트 요청 실패 ({(int)response.StatusCode}): {detail}");
        }
        /// <summary>
        /// Escapes only backslash and quote, then wraps the text in quotes: a"b becomes "a\"b".
        /// </summary>
        static string Json(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        public void Dispose()
        {
            // The child can exit between the check and Kill, so that exception is ignored.
            try { if (Alive && _proc != null) _proc.Kill(); } catch (Exception) { }
            _http?.Dispose();
        }
    }
}
