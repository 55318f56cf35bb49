using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace TorvaRix.FireChanger {
    /// <summary>
    /// The --watch worker: waits for the management client of this session, writes the seat's
    /// image as its background and restarts it, then checks that the restarted client kept it.
    /// </summary>
    sealed class Monitor : IDisposable {
        readonly string directory;
        readonly bool managed;
        // Created or opened, so the event that RunOnceAndWait made and StopMonitor sets is this one.
        readonly EventWaitHandle stop = new EventWaitHandle(false, EventResetMode.ManualReset, @"Local\SU.Solution.FireChanger.Stop");
        internal Monitor(string directory, bool managed) { this.directory = directory; this.managed = managed; }
        public void Dispose() { stop.Dispose(); }
        /// <summary>
        /// Exit codes as in Program: 0 done or nothing to do, 1 no client in time, 5 cancelled;
        /// anything that must stop the work is thrown.
        /// </summary>
        internal int Run(Action ready) {
            byte[] settings;
            Configuration config = Storage.Load(directory, out settings);
            if (settings == null) throw new FileNotFoundException("설정 파일이 없습니다. 설정 편집기에서 현재 자리 저장을 먼저 하세요.", Storage.ConfigPath(directory));
            if (!config.Enabled) { Program.Log("자동 변경 꺼짐 · 적용하지 않고 종료"); ready(); return 0; }
            int seat; string reason;
            if (!Configuration.TrySeat(Environment.MachineName, out seat, out reason)) { Program.Log(reason); ready(); return 0; }
            string file = config.Select(seat), source = Path.Combine(directory, "Fire", file);
            byte[] image = Storage.ReadImage(source), wanted = ApplyEngine.Jpeg(image);
            string sourceHash = ApplyEngine.Hash(image);
            Program.Log("감지 실행 정보 · " + seat + "번 자리 · " + file + " · " + (managed ? "ETC 관리형" : "독립"));
            ready();
            Program.Log("단발 실행 준비 · 관리프로그램 감지 대기");
            // The settings and the source image must stay as they were read above until the change is made.
            Func<string> sourceProblem = delegate {
                string path = Storage.ConfigPath(directory);
                if (!File.Exists(path)) return "설정 파일 삭제 · 배경 작업을 중단합니다.";
                if (!File.ReadAllBytes(path).SequenceEqual(settings)) return "설정 파일 내용 변경 · 배경 작업을 중단합니다.";
                if (!File.Exists(source)) return "원본 이미지 삭제 · 배경 작업을 중단합니다: " + file;
                return ApplyEngine.Hash(File.ReadAllBytes(source)) == sourceHash ? null : "원본 이미지 해시 변경 · 배경 작업을 중단합니다: " + file;
            };
            var runtime = new WindowsClients();
            var budget = new RestartBudget();
            while (true) {
                ClientIdentity client = null;
                for (Stopwatch waited = Stopwatch.StartNew(); client == null; ) {
                    if (stop.WaitOne(500)) return Cancelled();
                    string blocked = StartupGate.BlockReason(File.Exists);
                    if (blocked != null) throw new IOException("대기 중 차단 · " + blocked);
                    string problem = sourceProblem();
                    if (problem != null) throw new IOException(problem);
                    client = WindowsClients.Find();
                    if (client == null && waited.Elapsed >= TimeSpan.FromMinutes(10)) {
                        Program.Log("관리프로그램 감지 시간 초과 · 최종 관측: 10분 동안 " + WindowsClients.ProcessName + " 프로세스 없음");
                        return 1;
                    }
                }
                Program.Log("감지 대상 확인 · " + client.Target + " PID " + client.Pid);
                Program.Log("동일 사용자 확인 · 세션 " + client.Session);
                string[] targets = Targets(config.GetoImages, client.Path);
                using (var change = new FileBackgroundChange(targets, wanted, Path.Combine(directory, "Backup", "Background"))) {
                    if (!change.Changed) { Program.Log("이미 동일 · 변경과 재시작 생략"); return 0; }
                    if (!budget.Take(DateTime.UtcNow)) throw new IOException("재시작 제한 · 30초 간격, 10분에 3회");
                    ClientIdentity restarted = ApplyEngine.Run(client, runtime, change, () => sourceProblem() == null, () => StartupGate.BlockReason(File.Exists));
                    Program.Log("원본 배경 적용 · PID " + client.Pid + " → PID " + restarted.Pid);
                    if (stop.WaitOne(3000)) return Cancelled();
                    if (runtime.Current(restarted) && targets.All(t => File.Exists(t) && File.ReadAllBytes(t).SequenceEqual(wanted))) {
                        Program.Log("재실행 생존 확인 · PID " + restarted.Pid);
                        Program.Log("단발 작업 완료 · " + seat + "번 자리 · " + file);
                        return 0;
                    }
                }
                Program.Log("재실행 후 배경 또는 대상 변경 관측 · 관리프로그램 감지 대기");
            }
        }
        int Cancelled() { Program.Log("배경 작업 취소 · 중지 요청 확인"); return 5; }
        /// <summary>
        /// GetoImages names the Images folder: beside the client's exe, in the folder above it,
        /// or (Auto) each of the two that exists.
        /// </summary>
        static string[] Targets(string mode, string exe) {
            string folder = Path.GetDirectoryName(exe), beside = Path.Combine(folder, "Images"), parent = Path.Combine(Path.GetDirectoryName(folder), "Images");
            string[] folders = (mode == "ExeImages" ? new[] { beside } : mode == "ParentImages" ? new[] { parent } : new[] { beside, parent }).Where(Directory.Exists).ToArray();
            if (folders.Length == 0) throw new IOException("관리프로그램 이미지 폴더를 찾지 못했습니다 · " + mode + " · " + folder);
            return folders.Select(f => Path.Combine(f, "Fire.jpg")).ToArray();
        }
    }
}
