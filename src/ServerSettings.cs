/*
 * Packs the FireChanger settings and its referenced images into a size-limited, hashed file list,
 * and sends it to a long-lived ETCLauncher child process that reads and writes one JSON object per
 * line on stdin/stdout. The session starts lazily; each exchange writes one request and then reads
 * one reply line. A save first fetches a server baseline (an id plus per-file hashes) if none is
 * held, then sends an apply request with a fresh request id. While that id is unconfirmed it stays
 * pending, so later saves only query its status instead of resending. Reload refreshes the
 * baseline without touching the local draft, and any error other than SaveResultException tears
 * the session down.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace TorvaRix.FireChanger
{
    sealed class ServerSettings : IDisposable
    {
        /// <summary>
        /// The child process owns the session; it is null when no session exists, and Dispose
        /// resets it to null.
        /// </summary>
        Process process;
        string baselineId;
        string pendingRequestId;
        /// <summary>
        /// Baseline file hashes keyed case-insensitively, with values that are either null or 64
        /// hex characters; they are sent back with every apply request.
        /// </summary>
        Dictionary<string, object> baselineHashes;
        internal bool HasPendingRequest { get { return pendingRequestId != null; } }
        internal string PendingRequestId { get { return pendingRequestId; } }
        internal string LastRequestId { get; private set; }
        internal string LastStatus { get; private set; }
        internal string LastServerDetails { get; private set; }
        internal Dictionary<string, object> LastReply { get; private set; }
        internal DateTimeOffset? LastReplyObservedAt { get; private set; }
        internal string SubmittedDraftFingerprint { get; private set; }
        /// <summary>
        /// Builds an order-independent identity for a draft by sorting entries case-insensitively
        /// by path and joining "path:sha256" lines. For example, entries b.png and A.json hash as
        /// "A.json:…\nb.png:…" whatever their list order.
        /// </summary>
        internal static string DraftFingerprint(List<Dictionary<string, object>> files)
        {
            using (var sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\n", files.OrderBy(f => Convert.ToString(f["path"]), StringComparer.OrdinalIgnoreCase).Select(f => Convert.ToString(f["path"]) + ":" + Convert.ToString(f["sha256"]))))));
        }
        /// <summary>
        /// True only after a confirmed saved or nochange reply with nothing pending, and when the
        /// submitted fingerprint equals the current one.
        /// </summary>
        internal static bool ConfirmsSameDraft(string status, bool pending, string submitted, string current) { return (status == "saved" || status == "nochange") && !pending && submitted != null && submitted == current; }
        /// <summary>
        /// Returns null while a request is pending, because SaveProtocolAsync then only queries
        /// that request's status and never reads files.
        /// </summary>
        internal List<Dictionary<string, object>> PrepareDraftForSave(Func<List<Dictionary<string, object>>> createDraft)
        {
            if (HasPendingRequest) return null;
            return createDraft();
        }
        internal static string DescribeServers(Dictionary<string, object> reply)
        {
            object value; IEnumerable servers;
            // A string is itself IEnumerable, so it is rejected explicitly rather than iterated
            // character by character.
            if (!reply.TryGetValue("servers", out value) || (servers = value as IEnumerable) == null || value is string) return "\r\n서버별 상세 결과: 아직 확인되지 않았습니다.";
            var lines = new List<string>();
            foreach (object entry in servers)
            {
                // Caps the summary at 50 server lines plus one marker line, so a 60-server reply
                // yields 51 lines.
                if (lines.Count >= 50) { lines.Add("추가 서버 결과 생략"); break; }
                var item = entry as Dictionary<string, object>; if (item == null) { lines.Add("서버별 결과 형식 확인 필요"); continue; }
                var name = item.TryGetValue("server", out value) ? Convert.ToString(value) : "서버";
                // A non-blank node name overrides the "server" value as the display label.
                if (item.TryGetValue("node", out value) && value is Dictionary<string, object> node && node.TryGetValue("name", out object nodeName) && !string.IsNullOrWhiteSpace(nodeName as string)) name = (string)nodeName;
                // Only a boolean "success" counts; a missing value or a "true" string is reported
                // as not checkable.
                string state = item.TryGetValue("success", out value) && value is bool ? ((bool)value ? "저장 확인" : "확인대기") : "확인 불가";
                var message = item.TryGetValue("message", out value) ? Convert.ToString(value) : "상세 응답 없음";
                if (message.Length > 1500) message = message.Substring(0, 1500) + "...(생략)";
                lines.Add(name + " · " + state + " · " + message);
            }
            return lines.Count == 0 ? "\r\n서버별 상세 결과: 아직 확인되지 않았습니다." : "\r\n" + string.Join("\r\n", lines);
        }
        static byte[] CheckedImage(string path)
        {
            return Storage.ReadImage(path);
        }
        static bool IsImage(string path) { return Configuration.ValidFile(Path.GetFileName(path)); }
        internal static bool Available(string directory)
        {
            try { return File.Exists(Launcher(directory)); } catch { return false; }
        }
        /// <summary>
        /// Requires the directory to be &lt;root&gt;\Settings\FireChanger and returns
        /// &lt;root&gt;\ETCLauncher.exe. Any other layout throws, which Available turns into false.
        /// </summary>
        internal static string Launcher(string directory)
        {
            var current = new DirectoryInfo(directory);
            if (current.Name.Equals("FireChanger", StringComparison.OrdinalIgnoreCase) && current.Parent != null && current.Parent.Name.Equals("Settings", StringComparison.OrdinalIgnoreCase))
                return Path.Combine(current.Parent.Parent.FullName, "ETCLauncher.exe");
            throw new IOException("ETC 매장 설정 경로를 확인하세요. 현재 자리 저장은 계속 사용할 수 있습니다.");
        }
        /// <summary>
        /// Validates the settings and returns one entry per distinct image referenced by the rules,
        /// followed by the JSON settings file. Each entry carries a server-relative path, base64
        /// content and an uppercase hex SHA-256.
        /// </summary>
        internal static List<Dictionary<string, object>> Draft(Configuration settings, string directory)
        {
            settings.Validate();
            var files = new List<Dictionary<string, object>>();
            long total = 0;
            // Limits are checked after adding to the running total. A 9 MB file fails on its own,
            // and three 11 MB files fail on the third because the total reaches 33 MB.
            Action<string, byte[]> add = delegate(string path, byte[] bytes) { total += bytes.Length; if (bytes.Length > 8 * 1024 * 1024 || total > 32L * 1024 * 1024 || files.Count >= 1000) throw new IOException("배경 설정은 파일당 8MB, 전체 32MB, 999개 이하로 구성하세요."); using (var sha = SHA256.Create()) files.Add(new Dictionary<string, object> { { "path", path }, { "contentBase64", Convert.ToBase64String(bytes) }, { "sha256", BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "") } }); };
            var root = Path.Combine(directory, "Fire"); Directory.CreateDirectory(root);
            // Rules sharing an image (compared case-insensitively) produce a single upload.
            foreach (var file in settings.Rules.Select(r => Path.Combine(root, r.File)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (File.GetAttributes(file).HasFlag(FileAttributes.ReparsePoint)) throw new IOException("연결된 이미지 원본은 서버에 저장할 수 없습니다: " + file);
                // Turns root\sub\a.png into "sub/a.png", which is sent as
                // FireChanger/Fire/sub/a.png.
                var relative = file.Substring(root.Length).TrimStart('\\', '/').Replace('\\', '/');
                // Empty, "." or ".." segments are refused so the server path cannot step outside
                // the Fire folder.
                if (relative.Split('/').Any(x => x.Length == 0 || x == "." || x == "..")) throw new IOException("이미지 원본 경로를 확인하세요.");
                add("FireChanger/Fire/" + relative, CheckedImage(file));
            }
            // The settings file is always last, so the list is never empty even when there are no
            // rules.
            add("FireChanger/FireChanger.json", Storage.Bytes(settings));
            return files;
        }
        /// <summary>
        /// Awaits a task for at most the given milliseconds; -1 makes Task.Delay wait indefinitely,
        /// leaving only the token to end the wait.
        /// </summary>
        internal static async Task<T> Bounded<T>(Task<T> pending, int milliseconds, CancellationToken token)
        {
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token)) {
            var delay = Task.Delay(milliseconds, timeout.Token);
            // On timeout the abandoned task's exception is observed so it is not left unhandled.
            // Caller cancellation takes precedence, raising OperationCanceledException instead of
            // TimeoutException.
            if (await Task.WhenAny(pending, delay) != pending) { pending.ContinueWith(t => { var ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted); token.ThrowIfCancellationRequested(); throw new TimeoutException("서버 응답 대기시간 초과 · 서버 저장 여부는 미확인입니다. 서버 상태를 확인하세요."); }
            // Stops the delay timer once the real task has won the race.
            timeout.Cancel();
            return await pending; }
        }
        async Task<Dictionary<string,object>> Reply(int milliseconds, CancellationToken token)
        {
            // A null line means the child closed stdout, which is reported as a lost connection.
            var line = await Bounded(process.StandardOutput.ReadLineAsync(), milliseconds, token);
            if (line == null) throw ConnectionEnded();
            return json.Deserialize<Dictionary<string,object>>(line);
        }
        IOException ConnectionEnded(Exception inner = null)
        {
            var code = "확인 불가";
            try { if (process != null && process.HasExited) code = process.ExitCode.ToString(); } catch {}
            // The log path is shown beside the launcher executable when a process exists.
            var log = process == null ? "ETCLauncher.log" : Path.Combine(Path.GetDirectoryName(process.StartInfo.FileName), "ETCLauncher.log");
            return new IOException("ETCLauncher 관리 연결이 종료되었습니다. 종료 코드: " + code + " · FireChanger를 지원하는 ETC 코어가 필요합니다. 로그: " + log, inner);
        }
        internal static void CheckReplyIdentity(Dictionary<string,object> reply, string requestId)
        {
            if (!reply.TryGetValue("requestId", out object id) || !string.Equals(id as string, requestId, StringComparison.Ordinal)) throw new IOException("ETC 코어의 저장 응답 요청번호를 확인할 수 없습니다. 호환 코어와 로그를 확인하세요.");
        }
        void ClearBaseline()
        {
            baselineId = null;
            baselineHashes = null;
        }
        /// <summary>
        /// Installs a new baseline only when the reply echoes the request id, has the expected
        /// status, and carries a non-blank baselineId plus a well-formed hash map. On any failure
        /// the previous baseline stays in place.
        /// </summary>
        void AcceptBaseline(Dictionary<string,object> reply, string requestId, string expectedStatus)
        {
            CheckReplyIdentity(reply, requestId);
            var status = reply.TryGetValue("status", out object s) ? s as string : null;
            // An unknown or partial status marks the outcome as uncertain; other unexpected
            // statuses are treated as definite failures.
            if (status != expectedStatus) throw new SaveResultException(reply.TryGetValue("message", out object m) ? Convert.ToString(m) : "서버 기준 응답을 확인할 수 없습니다.", status == "unknown" || status == "partial");
            if (!reply.TryGetValue("baselineId", out object id) || string.IsNullOrWhiteSpace(id as string) || !reply.TryGetValue("hashes", out object value) || !(value is Dictionary<string,object> hashes)) throw new IOException("ETC 코어가 서버 편집 기준을 제공하지 않았습니다. 초안은 그대로이며 저장하지 않습니다.");
            var clean = new Dictionary<string,object>(StringComparer.OrdinalIgnoreCase);
            // Keys that differ only by case make Add throw, because the copy is case-insensitive.
            foreach (var pair in hashes) { if (pair.Value != null && (!(pair.Value is string h) || !Regex.IsMatch(h, "^[0-9a-fA-F]{64}$"))) throw new IOException("서버 편집 기준 해시 형식 오류"); clean.Add(pair.Key, pair.Value); }
            baselineId = (string)id; baselineHashes = clean;
        }
        /// <summary>
        /// The exchange delegate is injected, so this protocol can run against ExchangeAsync or any
        /// other request/reply function.
        /// </summary>
        internal async Task<string> SaveProtocolAsync(List<Dictionary<string, object>> files, CancellationToken token, Func<Dictionary<string,object>,CancellationToken,Task<Dictionary<string,object>>> exchange)
        {
            token.ThrowIfCancellationRequested();
            // An unconfirmed earlier request is only queried, never resent, and the files argument
            // is ignored in that case.
            if (pendingRequestId != null)
            {
                var pending = pendingRequestId;
                var status = await exchange(new Dictionary<string,object>{{"action","apply-status"},{"requestId",pending}}, token);
                return CompleteReply(status, pending, true);
            }
            // A baseline is fetched only when none is held. Confirmed outcomes and Dispose clear
            // it, so each new save starts with a fresh baseline.
            if (baselineId == null)
            {
                var probe = Guid.NewGuid().ToString("N");
                var baseline = await exchange(new Dictionary<string,object>{{"action","baseline-only"},{"requestId",probe}}, token);
                AcceptBaseline(baseline, probe, "baseline");
            }
            if (files == null) throw new ArgumentNullException("files", "새 저장에는 검증된 초안이 필요합니다.");
            SubmittedDraftFingerprint = DraftFingerprint(files);
            var requestId = Guid.NewGuid().ToString("N");
            // The pending id is recorded before sending, so a failure mid-exchange still leaves it
            // available for a later status query.
            pendingRequestId = requestId; LastRequestId = requestId; LastStatus = "sending"; LastServerDetails = null; LastReply = null; LastReplyObservedAt = null;
            // Copies the baseline hashes into the request so it does not share the field's
            // dictionary.
            var hashes = new Dictionary<string,object>(baselineHashes, StringComparer.OrdinalIgnoreCase);
            var request = new Dictionary<string,object>{{"action","apply"},{"files",files},{"mirrorImages",false},{"requestId",requestId},{"baselineId",baselineId},{"hashes",hashes}};
            var reply = await exchange(request, token);
            return CompleteReply(reply, requestId);
        }
        /// <summary>
        /// Records the reply as the latest observed state, then maps the status to a returned
        /// message or a SaveResultException. Its Uncertain flag is true whenever the pending id is
        /// kept.
        /// </summary>
        string CompleteReply(Dictionary<string,object> reply, string requestId, bool statusOnly = false)
        {
            CheckReplyIdentity(reply, requestId);
            var status = reply.TryGetValue("status", out object s) ? s as string : null;
            var message = reply.TryGetValue("message", out object m) ? Convert.ToString(m) : "서버 응답을 확인하세요.";
            LastRequestId = requestId; LastStatus = status; LastServerDetails = DescribeServers(reply); LastReply = reply; LastReplyObservedAt = DateTimeOffset.UtcNow;
            // The pending id is kept, so the next SaveAsync call becomes an apply-status query.
            if (status == "pending" || status == "partial") return "서버 동기화 대기 · " + message + LastServerDetails + "\r\n원래 요청번호 " + requestId + "를 보존합니다. 다음 결과 확인은 이 요청만 조회하며 새 저장을 보내지 않습니다.";
            if (status == "unknown") throw new SaveResultException(message + LastServerDetails + " · 원래 요청번호 " + requestId + "를 보존하며 다음 저장은 결과만 확인합니다.", true);
            if (status == "saved") {
                // "saved" is accepted only with a non-empty server list in which every entry
                // reports success as boolean true; otherwise it is treated as uncertain.
                if (!reply.TryGetValue("servers", out object serversValue) || !(serversValue is IEnumerable servers)) throw new SaveResultException("서버별 저장 확인이 없습니다. 결과는 미확인입니다.", true);
                int count = 0;
                foreach (object entry in servers) { count++; if (!(entry is Dictionary<string,object> server) || !server.TryGetValue("success", out object ok) || !(ok is bool b) || !b) throw new SaveResultException("일부 서버 저장을 확인하지 못했습니다.", true); }
                if (count == 0) throw new SaveResultException("서버 저장 확인 대상이 없습니다.", true);
            }
            // Only confirmed outcomes release the pending id and drop the baseline.
            if (status == "saved" || status == "nochange")
            {
                pendingRequestId = null;
                ClearBaseline();
                return message + (status == "saved" ? LastServerDetails + " · 서버 저장 확인 완료. 실제 자리 적용은 별도 확인입니다." : " · 서버값과 동일. 새 저장은 하지 않았습니다.");
            }
            if (status == "failed" || status == "cancelled")
            {
                // An explicit not-accepted result means the server took nothing, so the pending id
                // is cleared and the error is marked certain.
                if (reply.TryGetValue("acceptance", out object acceptance) && acceptance as string == "not-accepted")
                {
                    pendingRequestId = null;
                    ClearBaseline();
                    throw new SaveResultException(message + LastServerDetails + " · 서버 미접수 응답을 확인했습니다. 초안은 유지하며 다음 명시적 저장에서 기준을 다시 확인합니다.", false);
                }
                // Failure without proof of non-acceptance keeps the request id and is marked
                // uncertain.
                throw new SaveResultException(message + LastServerDetails + " · 저장 미접수를 확인할 수 없어 원래 요청번호 " + requestId + "를 보존합니다. 다음 결과 확인도 원 요청만 조회합니다.", true);
            }
            throw new SaveResultException("서버 저장 응답 상태를 확인하지 못했습니다. 원래 요청번호 " + requestId, true);
        }
        /// <summary>
        /// Refreshes the baseline through a "loaded" reply and summarizes the server's
        /// FireChanger.json, if present, as text. Local files are left untouched.
        /// </summary>
        internal async Task<string> ReloadProtocolAsync(CancellationToken token, Func<Dictionary<string,object>,CancellationToken,Task<Dictionary<string,object>>> exchange)
        {
            token.ThrowIfCancellationRequested();
            // Refused while a request is pending, because replacing the baseline would detach it
            // from that request.
            if (pendingRequestId != null) throw new SaveResultException("미확인 저장 요청이 있습니다. 먼저 원래 요청 결과를 확인하세요. 초안과 기준을 새로 교체하지 않습니다.", true);
            var requestId = Guid.NewGuid().ToString("N");
            var reply = await exchange(new Dictionary<string,object>{{"action","reload"},{"requestId",requestId}}, token);
            AcceptBaseline(reply, requestId, "loaded");
            var lines = "대표 서버 기준을 다시 확인했습니다. 로컬 초안/이미지는 변경하지 않았습니다.";
            // Every entry whose path matches the settings file is decoded and appended to the
            // summary.
            if (reply.TryGetValue("files", out object filesValue) && filesValue is IEnumerable files)
                foreach (object item in files) if (item is Dictionary<string,object> f && f.TryGetValue("path", out object p) && string.Equals(p as string, "FireChanger/FireChanger.json", StringComparison.OrdinalIgnoreCase) && f.TryGetValue("contentBase64", out object c))
                {
                    var decoded = Storage.ParseBytes(Convert.FromBase64String((string)c));
                    lines += "\r\n서버 사용: " + (decoded.Enabled ? "켜짐" : "꺼짐") + " · 이미지 규칙 " + decoded.Rules.Count + "개\r\n" + string.Join("\r\n", decoded.Rules.Select(r => r.Start + "~" + r.End + " · " + r.File));
                }
            return lines + "\r\n기준 조회만으로 새 저장은 수행하지 않았습니다. 추가로 반영할 변경이 있을 때만 매장 서버 저장하세요.";
        }
        async Task EnsureSessionAsync(string directory, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (process != null && !process.HasExited) return;
            Dispose();
            var launcher = Launcher(directory);
            if (!File.Exists(launcher)) throw new FileNotFoundException("서버 저장에는 ETCLauncher가 필요합니다.");
            if (Version.Parse(FileVersionInfo.GetVersionInfo(launcher).FileVersion) < new Version(2,5,0,0)) throw new IOException("서버 저장에는 호환 ETC 코어가 필요합니다.");
            process = Process.Start(new ProcessStartInfo(launcher, "--editor-session --utility FireChanger") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, StandardOutputEncoding = new UTF8Encoding(false), WorkingDirectory = Path.GetDirectoryName(launcher) });
            var ready = await Reply(15000, token);
            if ((string)ready["status"] != "ready") throw new IOException((string)ready["message"]);
        }
        /// <summary>
        /// The write is limited to 30 s, while the reply read has no timeout and only the token
        /// ends it. Write-side I/O errors are reported as a lost connection.
        /// </summary>
        async Task<Dictionary<string,object>> ExchangeAsync(Dictionary<string,object> request, CancellationToken token)
        {
            try {
                await Bounded(WriteUtf8LineAsync(json.Serialize(request)).ContinueWith(t => { t.GetAwaiter().GetResult(); return true; }), 30000, token);
            } catch (Exception ex) when (ex is IOException || ex is InvalidOperationException || ex is ObjectDisposedException) { throw ConnectionEnded(ex); }
            return await Reply(-1, token);
        }
        /// <summary>
        /// SaveResultException leaves the session open, because the server answered. Any other
        /// error marks a pending request as unknown and disposes of the session; the pending id
        /// survives for the next session to query.
        /// </summary>
        internal async Task<string> SaveAsync(string directory, List<Dictionary<string, object>> files, CancellationToken token)
        {
            try
            {
                await EnsureSessionAsync(directory, token);
                return await SaveProtocolAsync(files, token, ExchangeAsync);
            }
            catch (SaveResultException) { throw; }
            catch
            {
                if (HasPendingRequest) { LastRequestId = pendingRequestId; LastStatus = "unknown"; }
                Dispose();
                throw;
            }
        }
        internal async Task<string> ReloadAsync(string directory, CancellationToken token)
        {
            try { await EnsureSessionAsync(directory, token); return await ReloadProtocolAsync(token, ExchangeAsync); }
            catch (SaveResultException) { throw; }
            catch { Dispose(); throw; }
        }
        /// <summary>
        /// Uncertain is true when the server may still have applied the request and its id has been
        /// kept for a later status check.
        /// </summary>
        internal sealed class SaveResultException : IOException { internal readonly bool Uncertain; internal SaveResultException(string message,bool uncertain):base(message){Uncertain=uncertain;} }
        /// <summary>
        /// Writes UTF-8 without a BOM and ends each message with "\n", matching the
        /// one-line-per-message protocol read by Reply.
        /// </summary>
        async Task WriteUtf8LineAsync(string value) { var bytes = new UTF8Encoding(false).GetBytes(value + "\n"); var stream = process.StandardInput.BaseStream; await stream.WriteAsync(bytes,0,bytes.Length); await stream.FlushAsync(); }
        /// <summary>
        /// Clears the field before shutting down so callers immediately see no session. Closing
        /// stdin lets the child exit on its own; a background task waits 2 s, then kills and
        /// disposes of it.
        /// </summary>
        public void Dispose() { var owned = process; process = null; ClearBaseline(); if (owned == null) return; try { owned.StandardInput.BaseStream.Close(); } catch {} Task.Run(() => { try { if (!owned.WaitForExit(2000)) owned.Kill(); } catch {} finally { owned.Dispose(); } }); }
        /// <summary>
        /// 64 MB allows the largest 32 MB draft, which becomes about 43 MB once base64-encoded,
        /// plus the surrounding JSON.
        /// </summary>
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };
    }
}
