using System;
using System.IO;
using System.Linq;

namespace TorvaRix.FireChanger {
    /// <summary>
    /// A marker beside the program means another tool owns the background, so no change starts.
    /// </summary>
    static class StartupGate {
        static readonly string[] Markers = { "SuperFlag", "Apply.exe", "DsClient.exe", "DsShot.exe" };
        internal static string BlockReason(Func<string, bool> exists) {
            string marker = Markers.FirstOrDefault(name => exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name)));
            return marker == null ? null : "실행 조건 차단 · " + marker + " 표식 발견 · 배경 변경을 시작하지 않습니다.";
        }
    }
}
