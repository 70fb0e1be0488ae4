/*
 * Works out how many training slots this machine can run at once, from its logical processors, its
 * free physical memory and whether PyTorch sees CUDA. Current reloads the JSON settings, reads the
 * processor layout with GetLogicalProcessorInformationEx and memory with GlobalMemoryStatusEx,
 * gets a CUDA answer, and passes everything to Compute. Compute ranks threads by efficiency class
 * and picks the slot count and CPU lists. The CUDA answer is cached in _cuda under CudaLock for
 * the life of the process, and CudaRunLock ensures only one Python check runs at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace SF2AI.Core.Training
{
    /// <summary>
    /// 이 컴퓨터가 동시에 돌릴 수 있는 학습 슬롯 수를 하드웨어에서 직접 계산한다.
    ///
    /// 슬롯 수 = min(스레드 기준, 메모리 기준)
    ///  - 스레드 기준: 논리 스레드 수 - 여유 스레드 (기본 2개는 운영체제와 에디터용)
    ///  - 메모리 기준: (여유 메모리 - 예약분 [- CPU 학습기 예비분]) / 환경당 메모리
    ///
    /// GPU(CUDA)가 있으면 학습기는 GPU로 가고 CPU는 환경 전용이라 둘째 줄의 패널티가 빠진다.
    /// 확인에 파이썬을 띄우기 때문에 비동기로 부를 수 있다: CPU 기준으로 먼저 계산해 내보내고,
    /// 끝나면 한 번만 다시 채운다.
    /// </summary>
    public static class MachineLayout
    {
        /// <summary>
        /// CudaLock guards only the short reads and writes of _cuda and _cudaTask, so callers never
        /// wait on it for the length of a Python run.
        /// </summary>
        static readonly object CudaLock = new object();
        static readonly object CudaRunLock = new object();
        /// <summary>
        /// Set once by StartCudaCheck and never cleared, so at most one background check is ever
        /// queued.
        /// </summary>
        static Task _cudaTask;
        /// <summary>
        /// Null means no check has finished yet; true or false is the cached answer.
        /// </summary>
        static bool? _cuda;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx status);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetLogicalProcessorInformationEx(
            int relationship, IntPtr buffer, ref uint length);

        public static string SettingsPath =>
            Path.Combine(ProjectPaths.Root, "Config", "training", "machine_layout.json");

        public sealed class Settings
        {
            /// <summary>
            /// JSON deserialization fills only the fields present in the file, so any missing field
            /// keeps the default shown here.
            /// </summary>
            public int ReserveThreads = 2;
            public int PerEnvMemoryMB = 250;
            public int ReserveMemoryMB = 2048;
            public int SingleLessonEnvMaxThreads = 8;
            public int CpuTrainerMemoryMB = 1536;
            public string note;
        }

        public sealed class Plan
        {
            public int LogicalThreads;
            public int PhysicalCores;
            public int PerformanceThreads;
            public long TotalMemoryMB;
            public long FreeMemoryMB;
            public int ByThreads;
            public int ByMemory;
            public int Slots;
            /// <summary>
            /// These are the CPU numbers of the first Slots threads in preferred order.
            /// </summary>
            public int[] TrainingCpus = Array.Empty<int>();
            /// <summary>
            /// These are the first ByThreads CPU numbers, so this list can be longer than
            /// TrainingCpus when memory is the tighter limit.
            /// </summary>
            public int[] ThreadOrder = Array.Empty<int>();
            /// <summary>
            /// Bit n is set for each CPU n below 64 that falls outside the first Slots threads.
            /// </summary>
            public long IdleMask;
            public bool Detected;
            public bool Cuda;
            public Settings Settings;
            /// <summary>
            /// Current sets this to false only when it did not wait and no CUDA result was cached
            /// yet.
            /// </summary>
            public bool CudaChecked = true;

            /// <summary>
            /// Machines at or below the thread threshold get one env, larger ones get two, and at
            /// least one env is always left free. With 16 threads, threshold 8 and 5 envs the
            /// result is min(2, 4) = 2; with 1 env it is 0.
            /// </summary>
            public int LadderLessonEnvs(int envs)
            {
                int want = LogicalThreads <= Settings.SingleLessonEnvMaxThreads ? 1 : 2;
                return Math.Max(0, Math.Min(want, envs - 1));
            }

            public string Summary()
            {
                // The reserve shown includes CpuTrainerMemoryMB whenever Cuda is false, which also
                // holds while the check is still pending.
                return (Detected ? "" : "(CPU 구성을 읽지 못해 기본값 사용) ") +
                    $"스레드 {LogicalThreads}개 (성능 코어 스레드 {PerformanceThreads}, 물리 코어 {PhysicalCores}), " +
                    $"메모리 {TotalMemoryMB/1024.0:0.0}GB 중 여유 {FreeMemoryMB/1024.0:0.0}GB\n" +
                    "학습 장치: " + (!CudaChecked
                        ? "CUDA 확인 중 (그동안 CPU 기준으로 계산)"
                        : Cuda ? "CUDA (GPU)" : $"CPU (CUDA 없음, 학습 메모리 {Settings.CpuTrainerMemoryMB}MB 추가 확보)") + "\n" +
                    $"학습 슬롯 {Slots}개 = 스레드 기준 {ByThreads}(스레드 {Settings.ReserveThreads}개 남김), " +
                    $"메모리 기준 {ByMemory}(환경당 {Settings.PerEnvMemoryMB}MB, {Settings.ReserveMemoryMB + (Cuda ? 0 : Settings.CpuTrainerMemoryMB)}MB 남김) 중 작은 쪽\n" +
                    "학습 CPU: " + string.Join(",", TrainingCpus);
            }
        }

        /// <summary>
        /// Length must be set to the struct size before GlobalMemoryStatusEx is called, as
        /// ReadMemory does.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MemoryStatusEx
        {
            public uint Length;
            public uint MemoryLoad;
            public ulong TotalPhys;
            public ulong AvailPhys;
            public ulong TotalPageFile;
            public ulong AvailPageFile;
            public ulong TotalVirtual;
            public ulong AvailVirtual;
            public ulong AvailExtendedVirtual;
        }

        /// <summary>
        /// Cpu is the bit index in the group-0 affinity mask. Core is the running index of the core
        /// record it came from.
        /// </summary>
        public struct Thread
        {
            public int Cpu;
            public int Core;
            public int Efficiency;
        }

        /// <summary>
        /// A missing file, a read or parse error, or a JSON null all produce default settings.
        /// </summary>
        public static Settings LoadSettings()
        {
            try
            {
                if (File.Exists(SettingsPath))
                    return JsonConvert.DeserializeObject<Settings>(
                        File.ReadAllText(SettingsPath)) ?? new Settings();
            }
            catch (Exception) { }
            return new Settings();
        }

        /// <summary>
        /// 현재 설정과 하드웨어로 계산한다.
        /// CUDA 확인(파이썬 구동)은 비싸니 기다리지 않을 때는 별도 스레드에서 수행한다.
        /// </summary>
        public static Plan Current(bool waitForCuda = true)
        {
            // Settings are reread on every call, so edits to the JSON file apply to the next plan.
            var s = LoadSettings();
            var threads = ReadThreads(out bool detected);
            ReadMemory(out long totalMB, out long freeMB);
            // 훈련 시작 경로에서만 기다린다. 설정 화면 등은 기다리면 안 된다.
            bool cuda;
            // This can block for the whole Python run, up to the two-minute timeout.
            if (waitForCuda) cuda = CudaAvailable();
            else
            {
                lock (CudaLock)
                {
                    // An unknown result counts as no CUDA, so the plan keeps the CPU trainer
                    // memory reserve until the check completes.
                    cuda = _cuda == true;
                }
                if (!CudaChecked) StartCudaCheck();
            }
            var plan = Compute(threads, totalMB, freeMB, s, cuda);
            plan.Detected = detected;
            plan.CudaChecked = waitForCuda || CudaChecked;
            return plan;
        }

        public static bool CudaChecked
        {
            get
            {
                lock (CudaLock)
                {
                    return _cuda != null;
                }
            }
        }

        /// <summary>CUDA 확인을 백그라운드에서 시작한다(설정 화면 등에서). 결과는 CudaAvailable()이 돌려준다.</summary>
        public static void StartCudaCheck()
        {
            lock (CudaLock)
            {
                // Both the cached result and an existing task stop a second Python launch.
                if (_cudaTask == null && _cuda == null)
                    _cudaTask = Task.Run(() => CudaAvailable());
            }
        }

        public static string PythonExe =>
            Path.Combine(ProjectPaths.Root, "tools", "venv", "Scripts", "python.exe");

        public static bool CudaAvailable()
        {
            lock (CudaRunLock)
            {
                // The run lock is held for the whole check, so concurrent calls wait for one result
                // instead of starting a second Python process.
                lock (CudaLock)
                {
                    // The cache is checked again after taking the run lock, so a caller that
                    // waited behind a running check returns that check's result.
                    if (_cuda != null) return _cuda.Value;
                }
                bool val = false;
                try
                {
                    // Without the venv interpreter the answer is false, and that false is cached.
                    if (File.Exists(PythonExe))
                    {
                        // If torch fails to import, the error goes to stderr and stdout never
                        // contains "CUDA True", so the result is false.
                        var psi = new ProcessStartInfo(PythonExe,
                            "-c \"import torch;print('CUDA', torch.cuda.is_available())\"")
                        {
                            UseShellExecute = false, CreateNoWindow = true,
                            RedirectStandardOutput = true, RedirectStandardError = true,
                        };
                        using (var p = Process.Start(psi))
                        {
                            // Both pipes are drained while waiting, so a full pipe cannot stall
                            // the child.
                            var outTask = p.StandardOutput.ReadToEndAsync();
                            p.StandardError.ReadToEndAsync();
                            // The timeout is 120000 ms, two minutes. A timed-out process is killed
                            // and counts as false.
                            if (p.WaitForExit(120000))
                            {
                                string o = outTask.Result;
                                val = o.Contains("CUDA True");
                            }
                            else
                            {
                                try { p.Kill(); } catch (Exception) { }
                            }
                        }
                    }
                }
                catch (Exception) { val = false; }
                // False results, timeouts included, are cached too, so the check is not retried
                // until the process restarts.
                lock (CudaLock) { _cuda = val; }   // 캐시 (프로세스 수명 동안 유효)
                return val;
            }
        }

        /// <summary>
        /// Compute reads no hardware, so it can be called with any thread list and memory figures.
        /// </summary>
        public static Plan Compute(IReadOnlyList<Thread> threads, long totalMB, long freeMB,
                                   Settings s, bool cuda)
        {
            // 효율 등급이 높은 스레드 → CPU 번호 순으로 정렬
            var ordered = threads
                .OrderByDescending(t => t.Efficiency)
                .ThenBy(t => t.Cpu)
                .ToList();
            // With an empty list, maxEff falls back to 0.
            int maxEff = ordered.Count > 0 ? ordered[0].Efficiency : 0;

            var plan = new Plan
            {
                Settings = s,
                LogicalThreads = ordered.Count,
                PhysicalCores = ordered.Select(t => t.Core).Distinct().Count(),
                PerformanceThreads = ordered.Count(t => t.Efficiency == maxEff),
                TotalMemoryMB = totalMB,
                FreeMemoryMB = freeMB,
                Cuda = cuda
            };

            // Without CUDA the defaults reserve 2048 + 1536 = 3584 MB.
            long reserve = s.ReserveMemoryMB + (cuda ? 0 : s.CpuTrainerMemoryMB);
            // A negative ReserveThreads is treated as 0. With 16 threads and 2 reserved this gives
            // 14, and it never drops below 1.
            plan.ByThreads = Math.Max(1, ordered.Count - Math.Max(0, s.ReserveThreads));
            // Example: 16000 MB free, a 3584 MB reserve and 250 MB per env give 12416 / 250 = 49
            // after integer division. If free memory is below the reserve, the floor of 1 applies.
            // A non-positive per-env size falls back to ByThreads.
            plan.ByMemory = s.PerEnvMemoryMB > 0
                ? (int)Math.Max(1, (freeMB - reserve) / s.PerEnvMemoryMB)
                : plan.ByThreads;
            // Slots is at least 1 even with no threads, which is why the Take calls below cap it
            // at the list length.
            plan.Slots = Math.Max(1, Math.Min(plan.ByThreads, plan.ByMemory));

            var training = ordered.Take(Math.Min(plan.Slots, ordered.Count)).Select(t => t.Cpu).ToList();
            plan.TrainingCpus = training.ToArray();
            var order = ordered.Take(Math.Min(plan.ByThreads, ordered.Count)).Select(t => t.Cpu).ToList();
            plan.ThreadOrder = order.ToArray();
            foreach (var t in ordered.Skip(plan.Slots))
                if (t.Cpu < 64) plan.IdleMask |= 1L << t.Cpu;
            return plan;
        }

        /// <summary>
        /// Bytes are converted to whole MB by integer division. If the call fails or throws, both
        /// figures fall back to 8192 MB.
        /// </summary>
        static void ReadMemory(out long totalMB, out long freeMB)
        {
            totalMB = freeMB = 0;
            try
            {
                var m = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
                if (GlobalMemoryStatusEx(ref m))
                {
                    totalMB = (long)(m.TotalPhys / (1024 * 1024));
                    freeMB = (long)(m.AvailPhys / (1024 * 1024));
                    return;
                }
            }
            catch (Exception) { }
            totalMB = freeMB = 8192;
        }

        public static List<Thread> ReadThreads(out bool detected)
        {
            var result = new List<Thread>();
            detected = false;
            try
            {
                uint len = 0;
                // The first call with a null buffer only reports the required buffer size in len.
                GetLogicalProcessorInformationEx(0 /*RelationProcessorCore*/, IntPtr.Zero, ref len);
                if (len > 0)
                {
                    IntPtr buf = Marshal.AllocHGlobal((int)len);
                    try
                    {
                        if (GetLogicalProcessorInformationEx(0, buf, ref len))
                        {
                            int offset = 0; int core = 0;
                            // Records vary in size. Each starts with a 32-bit relationship and a
                            // 32-bit size, and the loop advances by that size.
                            while (offset < len)
                            {
                                int rel = Marshal.ReadInt32(buf, offset);
                                int size = Marshal.ReadInt32(buf, offset + 4);
                                // A zero or negative size would never advance the offset, so the
                                // walk stops there.
                                if (size <= 0) break;
                                if (rel == 0)   // RelationProcessorCore
                                {
                                    // In the Win32 processor-relationship layout, byte 9 is the
                                    // efficiency class, offset 32 is the first group affinity mask
                                    // and offset 40 is that mask's group number.
                                    int eff = Marshal.ReadByte(buf, offset + 9);
                                    ushort group = (ushort)Marshal.ReadInt16(buf, offset + 40);
                                    long mask = Marshal.ReadInt64(buf, offset + 32);
                                    // Only the first group-affinity entry of each record is read,
                                    // and only processors in group 0 are kept.
                                    if (group == 0)
                                    {
                                        for (int b = 0; b < 64; b++)
                                            if ((mask & (1L << b)) != 0)
                                                result.Add(new Thread { Cpu = b, Core = core, Efficiency = eff });
                                    }
                                    // The core counter advances for every core record, including
                                    // ones outside group 0, so Core values stay distinct per core.
                                    core++;
                                }
                                offset += size;
                            }
                            detected = result.Count > 0;
                        }
                    }
                    finally { Marshal.FreeHGlobal(buf); }
                }
            }
            catch (Exception) { result.Clear(); detected = false; }

            // The fallback lists up to 64 CPUs, each as its own core with class 0, and detected
            // stays false.
            if (result.Count == 0)
            {
                // 대비: 전부 같은 등급으로 취급 (코어당 1스레드 가정)
                for (int i = 0; i < Math.Min(64, Environment.ProcessorCount); i++)
                    result.Add(new Thread { Cpu = i, Core = i, Efficiency = 0 });
            }
            return result;
        }
    }
}
