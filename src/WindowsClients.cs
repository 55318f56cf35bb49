using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace TorvaRix.FireChanger {
    /// <summary>
    /// The management client (관리프로그램) as real processes named Geto, read through
    /// System.Diagnostics only.
    /// </summary>
    sealed class WindowsClients : IClientRuntime {
        internal const string ProcessName = "Geto";
        /// <summary>
        /// The oldest Geto in this session, or null. System.Diagnostics can't read another
        /// process's command line, so a detected client is restarted without arguments.
        /// </summary>
        internal static ClientIdentity Find() {
            ClientIdentity oldest = null;
            int session = Process.GetCurrentProcess().SessionId;
            foreach (Process process in Process.GetProcessesByName(ProcessName)) {
                using (process) {
                    try {
                        if (process.SessionId != session) continue;
                        var client = new ClientIdentity { Pid = process.Id, Session = process.SessionId, Started = process.StartTime.ToUniversalTime().Ticks,
                            Target = process.ProcessName, Path = process.MainModule.FileName, Arguments = "" };
                        if (oldest == null || client.Started < oldest.Started) oldest = client;
                    } catch (Exception e) when (e is InvalidOperationException || e is Win32Exception || e is ArgumentException) { }
                }
            }
            return oldest;
        }
        public bool Current(ClientIdentity client) {
            try {
                using (Process process = Process.GetProcessById(client.Pid))
                    return !process.HasExited && process.StartTime.ToUniversalTime().Ticks == client.Started && process.SessionId == client.Session &&
                        string.Equals(process.MainModule.FileName, client.Path, StringComparison.OrdinalIgnoreCase);
            } catch (Exception e) when (e is InvalidOperationException || e is Win32Exception || e is ArgumentException) { return false; }
        }
        public void Stop(ClientIdentity client) {
            using (Process process = Process.GetProcessById(client.Pid)) {
                process.Kill();
                // Polled: under Mono, WaitForExit on a process this runtime did not start returns false at once.
                for (int waited = 0; !process.HasExited; waited += 100) {
                    if (waited >= 10000) throw new IOException("대상 종료 확인 실패 · PID " + client.Pid);
                    Thread.Sleep(100);
                }
            }
        }
        /// <summary>
        /// The path is the one started here, since a process that has just started may not yet
        /// report its main module.
        /// </summary>
        public ClientIdentity Start(ClientIdentity client) {
            using (Process process = Process.Start(new ProcessStartInfo(client.Path, client.Arguments) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(client.Path) })) {
                if (process == null) throw new IOException("관리프로그램 재실행 실패: " + client.Path);
                return new ClientIdentity { Pid = process.Id, Session = process.SessionId, Started = process.StartTime.ToUniversalTime().Ticks,
                    Target = client.Target, Path = client.Path, Arguments = client.Arguments };
            }
        }
    }
}
