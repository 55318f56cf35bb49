/*
 * Entry point of a Windows Forms tool that opens the settings editor, runs a self-test or a GUI
 * smoke render, stops a running background worker, or hands a settings directory to a background
 * Monitor. A normal run checks the startup gate, then RunOnceAndWait relaunches this same
 * executable with --watch, requesting elevation when not already an administrator, and polls it
 * while relaying its log lines as progress. The --watch instance checks it still runs as the
 * caller's user and session, then holds a per-session mutex and a JSON state file so only one
 * worker runs per session. All processes write to one size-rotated log beside the executable.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace TorvaRix.FireChanger {
    internal static class Program {
        internal const string Version = "1.0.0";
        internal const int DevelopmentBuild = 14;
        /// <summary>
        /// Serializes log writes between threads of this process; the named mutex in WriteLog does
        /// the same across processes in the session.
        /// </summary>
        internal static readonly object LogLock = new object();
        /// <summary>
        /// Date of the last block this process wrote, so LogBlock is told to emit a day header only
        /// when the date changes or after rotation clears it.
        /// </summary>
        private static DateTime? logDay;
        internal static string LogPath {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FireChanger.log"); }
        }
        /// <summary>
        /// The session ID is part of the file name, so each logged-on session tracks its own
        /// worker, matching the Local\ mutex scope used in Main.
        /// </summary>
        private static string WatchState {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FireChanger-watch-" + Process.GetCurrentProcess().SessionId + ".json"); }
        }
        [STAThread]
        private static int Main(string[] args) {
            // Both switches turn off legacy path handling and long-path blocking so paths longer
            // than MAX_PATH can be used.
            AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
            AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
            string directory = Storage.DefaultDirectory(AppDomain.CurrentDomain.BaseDirectory), selfTest = null, guiSmoke = null, readyName = null;
            bool settings = false, watch = false, stop = false, settingsDirGiven = false, standalone = false, managed = false;
            string expectedSid = null;
            int expectedSession = -1;
            try {
                // Options that take a value read args[++i]; a missing value throws
                // IndexOutOfRangeException, and a non-numeric --expected-session throws
                // FormatException, both ending in the catch below with exit code 1.
                for (int i = 0; i < args.Length; i++) {
                    switch (args[i]) {
                    case "--settings":
                    case "--config": settings = true; break;
                    case "--watch": watch = true; break;
                    case "--expected-sid": expectedSid = args[++i]; break;
                    case "--expected-session": expectedSession = int.Parse(args[++i]); break;
                    case "--stop": stop = true; break;
                    case "--settings-dir":
                        directory = Path.GetFullPath(args[++i]);
                        settingsDirGiven = true;
                        break;
                    case "--standalone": standalone = true; break;
                    case "--managed": managed = true; break;
                    case "--ready-event": readyName = args[++i]; break;
                    case "--self-test": selfTest = Path.GetFullPath(args[++i]); break;
                    case "--gui-smoke":
                        guiSmoke = Path.GetFullPath(args[++i]);
                        settings = true;
                        break;
                    default: throw new ArgumentException("지원하지 않는 옵션: " + args[i]);
                    }
                }
                // Exit codes from Main: 0 done, 1 any exception, 2 blocked by StartupGate, 3 a
                // matching worker already runs, 5 cancelled, otherwise the worker's own code.
                if (standalone && managed) throw new ArgumentException("독립 실행과 ETC 연동 옵션을 함께 사용할 수 없습니다.");
                // An explicit --settings-dir overrides the standalone default folder.
                if (standalone && !settingsDirGiven)
                    directory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings", "FireChanger");
                // Managed mode is used when --managed is given or Storage recognises the directory
                // as managed, unless --standalone forces it off.
                bool useManaged = !standalone && (managed || Storage.ManagedDirectory(directory, AppDomain.CurrentDomain.BaseDirectory));
                if (!useManaged && Storage.SharedSettingsLocation(directory, AppDomain.CurrentDomain.BaseDirectory))
                    throw new IOException("독립 실행은 ETC 공용 설정 경로를 저장 대상으로 사용할 수 없습니다. 별도 --settings-dir를 지정하세요.");
                // Self-test and stop are handled before the session 0 check, so both still work
                // from a service session.
                if (selfTest != null) { Tests.Run(selfTest); return 0; }
                if (stop) { StopMonitor(); return 0; }
                if (Process.GetCurrentProcess().SessionId == 0)
                    throw new IOException("로그인 사용자 세션에서 실행하세요. SYSTEM 서비스에서는 실행하지 않습니다.");
                // Builds a throwaway settings tree: 40 rules covering seats 1-400 in steps of ten
                // (i=1 gives 11-20 with file 11-20.jpg), one drawn 640x360 JPEG, and identical
                // copies for the other 39 files.
                if (guiSmoke != null) {
                    Directory.CreateDirectory(guiSmoke);
                    directory = Path.Combine(guiSmoke, "Settings", "FireChanger");
                    useManaged = false;
                    var config = new Configuration();
                    for (int i = 0; i < 40; i++) config.Rules.Add(new SeatImage { Start = i * 10 + 1, End = i * 10 + 10,
                        File = i == 0 ? "배경A.jpg" : ((i * 10) + 1) + "-" + ((i + 1) * 10) + ".jpg" });
                    Storage.Save(directory, config);
                    string fireDir = Path.Combine(directory, "Fire"); Directory.CreateDirectory(fireDir);
                    using (Bitmap bmp = new Bitmap(640, 360)) using (Graphics g = Graphics.FromImage(bmp)) {
                        g.Clear(Color.FromArgb(16, 28, 48));
                        using (Font f = new Font("맑은 고딕", 26))
                            g.DrawString("배경 이미지 미리보기", f, Brushes.White, 40, 145);
                        bmp.Save(Path.Combine(fireDir, "배경A.jpg"), System.Drawing.Imaging.ImageFormat.Jpeg);
                    }
                    byte[] imageBytes = Storage.ReadImage(Path.Combine(fireDir, "배경A.jpg"));
                    foreach (SeatImage image in config.Rules.Skip(1))
                        Storage.Atomic(Path.Combine(fireDir, image.File), imageBytes);
                }
                if (settings) {
                    Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
                    using (var form = new SettingsForm(directory, useManaged)) {
                        if (guiSmoke == null) Application.Run(form);
                        else {
                            // Without a message loop, DoEvents lets the form finish its first
                            // layout before the checks and the render run, then the form is
                            // closed.
                            form.Show(); Application.DoEvents();
                            form.VerifySelections(); form.RenderSmoke(guiSmoke); form.Close();
                        }
                    }
                    return 0;
                }
                string startupReason = StartupGate.BlockReason(File.Exists);
                if (startupReason != null) { Log(startupReason); return 2; }
                // Without --watch, this process only launches and waits for a --watch worker; the
                // identity, admin and mutex checks below run inside that worker.
                if (!watch) return RunOnceAndWait(directory, useManaged);
                // Guards against elevation switching to another account: the launcher passed its
                // own SID and session, and the elevated copy must match both.
                ValidateIdentity(expectedSid, expectedSession, CurrentSid, Process.GetCurrentProcess().SessionId);
                if (!IsAdministrator) throw new IOException("관리자 권한 확인 실패 · 다른 사용자 계정으로 기능을 실행하지 않습니다.");
                using (Mutex mutex = new Mutex(false, @"Local\SU.Solution.FireChanger.Watch")) {
                    bool owned = false;
                    // An abandoned mutex still grants ownership, so a worker that crashed does not
                    // block the next one.
                    try { owned = mutex.WaitOne(0); } catch (AbandonedMutexException) { owned = true; }
                    if (!owned) {
                        // Another worker holds the mutex; it is accepted as a duplicate only if
                        // its state file shows the same mode and the same full directory path,
                        // compared case-insensitively.
                        WatchInfo active = File.Exists(WatchState) ? Storage.Json.Deserialize<WatchInfo>(File.ReadAllText(WatchState)) : null;
                        if (active == null || active.Managed != useManaged || !Path.GetFullPath(active.Directory).Equals(Path.GetFullPath(directory), StringComparison.OrdinalIgnoreCase))
                            throw new IOException("다른 설정 경로의 배경 작업이 실행 중입니다. 기존 작업을 종료한 후 다시 시작하세요.");
                        // The launcher's ready event is still set so a caller waiting on it is
                        // released even though this process does no work.
                        Signal(readyName);
                        Log("기존 배경 작업 유지 · 중복 실행 생략");
                        return 3;
                    }
                    try {
                        // The state file is written before Monitor starts so a second instance can
                        // compare settings while this one runs.
                        Storage.Atomic(WatchState, Encoding.UTF8.GetBytes(Storage.Json.Serialize(new WatchInfo {
                            Pid = Process.GetCurrentProcess().Id, Directory = directory, Managed = useManaged
                        })));
                        using (var monitor = new Monitor(directory, useManaged)) return monitor.Run(() => Signal(readyName));
                    } finally {
                        // The state file is removed before the mutex is released; a failed delete
                        // is only logged, and the nested finally still releases the mutex.
                        try { if (File.Exists(WatchState)) File.Delete(WatchState); }
                        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { Log("작업 상태 정리 보류 · 실제 적용 결과는 기존 기록 확인: " + e); }
                        finally { mutex.ReleaseMutex(); }
                    }
                }
            } catch (Exception e) {
                // Logging is wrapped again so a logging failure cannot stop the exit code or the
                // message box.
                try { Log("오류: " + e); } catch { }
                // A dialog is shown only for settings or smoke runs; worker and launcher failures
                // go to the log alone.
                if (settings) MessageBox.Show(UserActivity.Failure("설정 편집기 실행", e, false).Display + "\r\n자세한 원인은 프로그램 옆 실행 기록에서 확인하세요.",
                    "관리프로그램 배경 변경", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return 1;
            }
        }
        /// <summary>
        /// A null message is treated as empty; an unknown-option error gets its own fixed prompt
        /// before the term check.
        /// </summary>
        internal static string UserMessage(string message) {
            if ((message ?? "").StartsWith("지원하지 않는 옵션:", StringComparison.Ordinal)) return "실행 옵션을 확인하지 못했습니다. 실행 방법을 확인한 뒤 다시 시도하세요.";
            // Messages naming one of these internal run conditions become a generic prompt, so
            // the user never sees them. Anything else is shown after passing through SafeMessage.
            return !new[] { "Apply.exe", "SuperFlag", "DsClient", "DsShot", "실행 조건", "실행조건", "재시작 제한", "30초", "10분",
                "0.5초", "프로세스 시작 이벤트", "대기 중 차단", "검사 실패", "보호조건 검사", "공통 정책", "설정 파일 삭제",
                "설정 파일 내용 변경", "원본 이미지 삭제", "원본 이미지 해시 변경", "PID/시작시간/실행 경로/세션" }
                .Any(term => (message ?? "").IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0)
                ? UserActivity.SafeMessage(message)
                : "현재 실행 환경을 확인해야 합니다. 자세히 보기에서 원인을 확인한 뒤 관리자에게 문의하세요.";
        }
        private static string CurrentSid { get { return WindowsIdentity.GetCurrent().User.Value; } }
        private static bool IsAdministrator { get { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); } }
        /// <summary>
        /// No check runs when expectedSid is null, even if a session was given; otherwise both SID
        /// and session must match exactly.
        /// </summary>
        internal static void ValidateIdentity(string expectedSid, int expectedSession, string actualSid, int actualSession) {
            if (expectedSid != null && (expectedSid != actualSid || expectedSession != actualSession))
                throw new IOException("승격 후 사용자 또는 세션이 변경되었습니다. 기능 적용을 중단합니다.");
        }
        /// <summary>
        /// Re-checks the startup gate before launching so a block is raised here instead of after
        /// an elevation prompt.
        /// </summary>
        private static ProcessStartInfo WorkerStart(string directory, bool managed, string readyName = null) {
            string blocker = StartupGate.BlockReason(File.Exists);
            if (blocker != null) throw new IOException(blocker);
            // The caller's SID and session are embedded so the elevated worker can run
            // ValidateIdentity against them.
            string args = "--watch " + (managed ? "--managed " : "--standalone ") + "--settings-dir " + Quote(directory) +
                " --expected-sid " + Quote(CurrentSid) + " --expected-session " + Process.GetCurrentProcess().SessionId;
            if (readyName != null) args += " --ready-event " + Quote(readyName);
            // Elevation needs shell execute with the runas verb; CreateNoWindow only takes effect
            // on the direct, non-shell start used when already an administrator.
            bool elevate = !IsAdministrator;
            Log(elevate ? "동일 사용자 관리자 승격 요청" : "관리자 실행 확인");
            return new ProcessStartInfo(Application.ExecutablePath, args) { UseShellExecute = elevate, Verb = elevate ? "runas" : "",
                CreateNoWindow = !elevate, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory };
        }
        /// <summary>
        /// Returns the worker's exit code, or 5 when cancelled before starting or when the
        /// elevation prompt is declined.
        /// </summary>
        internal static int RunOnceAndWait(string directory, bool managed, CancellationToken cancellation = default(CancellationToken), Action<string> progress = null) {
            if (cancellation.IsCancellationRequested) return 5;
            try {
                // The manual-reset stop event is created before the worker starts, so both
                // cancellation here and StopMonitor can set it.
                using (EventWaitHandle stopSignal = new EventWaitHandle(false, EventResetMode.ManualReset, @"Local\SU.Solution.FireChanger.Stop"))
                using (Process worker = Process.Start(WorkerStart(directory, managed))) {
                    if (worker == null) throw new IOException("적용 프로세스 시작 실패");
                    string lastVisibleMessage = null;
                    string prefix = "[PID " + worker.Id + "] ";
                    // Polls every 100 ms; cancellation only signals the event and keeps waiting
                    // until the worker exits on its own.
                    while (!worker.WaitForExit(100)) {
                        if (cancellation.IsCancellationRequested) stopSignal.Set();
                        if (progress != null) {
                            try {
                                // Progress is read from the shared log, keeping only lines tagged
                                // with this worker's PID; an unreadable or missing log is skipped
                                // until the next poll.
                                string[] text = File.ReadAllLines(LogPath);
                                int last = Array.FindLastIndex(text, s => s.Contains(prefix));
                                // When the newest tagged line contains the 자세히 보기 marker, the line
                                // above it is shown instead, but only if one exists (last > 0).
                                string message = last > 0 && text[last].Contains("자세히 보기") ? text[last-1] : (last >= 0 ? text[last] : null);
                                if (message != null && message != lastVisibleMessage) {
                                    lastVisibleMessage = message;
                                    // Only tagged lines are stripped of the PID prefix and passed
                                    // through UserMessage; an untagged preceding line is shown as
                                    // is, and unchanged text is not repeated.
                                    progress(message.Contains(prefix) ? UserMessage(message.Substring(message.IndexOf(prefix, StringComparison.Ordinal) + prefix.Length)) : message);
                                }
                            } catch (IOException) { }
                        }
                    }
                    return worker.ExitCode;
                }
            } catch (Win32Exception e) when (e.NativeErrorCode == 1223) {
                Log("관리자 승격 취소 · 적용하지 않고 종료");
                return 5;
            }
        }
        /// <summary>
        /// Quotes one argument for the Windows command-line parser: backslashes count literally
        /// unless they precede a quote.
        /// </summary>
        internal static string Quote(string text) {
            if (text == null) throw new ArgumentNullException("text");
            StringBuilder result = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in text) {
                if (c == '\\') { slashes++; continue; }
                // Before a quote, n backslashes become 2n+1 so the quote stays literal: a"b
                // becomes "a\"b".
                result.Append('\\', c == '"' ? slashes * 2 + 1 : slashes).Append(c);
                slashes = 0;
            }
            // Trailing backslashes are doubled so they do not escape the closing quote: C:\a\
            // becomes "C:\a\\".
            return result.Append('\\', slashes * 2).Append('"').ToString();
        }
        /// <summary>
        /// If no stop event exists, no worker or launcher is running in this session and nothing
        /// happens.
        /// </summary>
        internal static void StopMonitor() {
            try {
                using (EventWaitHandle stopSignal = EventWaitHandle.OpenExisting(@"Local\SU.Solution.FireChanger.Stop"))
                    stopSignal.Set();
            } catch (WaitHandleCannotBeOpenedException) { }
        }
        /// <summary>
        /// Unlike StopMonitor, a missing named event is not caught here and propagates to the
        /// caller.
        /// </summary>
        private static void Signal(string name) {
            if (name == null) return;
            using (EventWaitHandle handle = EventWaitHandle.OpenExisting(name)) handle.Set();
        }
        /// <summary>
        /// Logging never throws I/O, access or security errors; those lines are dropped.
        /// </summary>
        internal static void Log(string text) {
            try { WriteLog(text); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is System.Security.SecurityException) { }
        }
        private static void WriteLog(string text) {
            // If the mutex is not acquired within three seconds the line is dropped; the return
            // comes before the try, so no release is attempted.
            lock (LogLock) using (Mutex mutex = new Mutex(false, @"Local\SU.Solution.FireChanger.Log")) {
                try { if (!mutex.WaitOne(3000)) return; }
                catch (AbandonedMutexException) { }
                try {
                    // Above 1 MiB (1048576 bytes) the log moves to a single .1 backup, replacing
                    // any older one, and the day header is forced again.
                    if (File.Exists(LogPath) && new FileInfo(LogPath).Length > 1048576) {
                        string previous = LogPath + ".1";
                        if (File.Exists(previous)) File.Delete(previous);
                        File.Move(LogPath, previous);
                        logDay = null;
                    }
                    UserActivity activity = UserActivity.Runtime(text);
                    string line = activity.LogBlock(Process.GetCurrentProcess().Id, logDay == null || logDay.Value != activity.At.Date);
                    logDay = activity.At.Date;
                    File.AppendAllText(LogPath, line, Encoding.UTF8);
                } finally { mutex.ReleaseMutex(); }
            }
        }
        /// <summary>
        /// Serialized into the per-session state file to describe the running worker's PID,
        /// settings directory and mode.
        /// </summary>
        internal sealed class WatchInfo { public int Pid { get; set; } public string Directory { get; set; } public bool Managed { get; set; } }
    }
}
