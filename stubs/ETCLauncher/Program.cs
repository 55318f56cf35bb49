// Stand-in for the ETC core's launcher (ETCLauncher.exe) and the store server behind it; it is not
// the real launcher. `ETCLauncher --editor-session --utility FireChanger` speaks one JSON object a
// line on stdin/stdout, as FireChanger's ServerSettings does, until stdin closes. Its "server" is
// the folder Server beside this exe: the files under their wire paths (Server/FireChanger/...) and
// the reply to each apply under Server/requests/<requestId>.json.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>
/// Answers with one "ready" line, then answers each request line with one JSON line that carries
/// back its requestId. The baseline id is a SHA-256 over the sorted "path:hash" lines of every
/// stored file, so baseline-only, reload and apply all compute it the same way. Apply refuses a
/// stale baselineId, any path outside FireChanger/ or with an empty, "." or ".." segment, and any
/// file whose sha256 differs from its content. If the sent file set matches the stored one, apply
/// gives nochange; otherwise it deletes the whole FireChanger folder and rewrites it. Apply's reply
/// is saved under its requestId, and apply-status later returns that saved reply.
/// </summary>
static class Program {
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };
    static readonly string Server = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Server");

    static int Main() {
        var utf8 = new UTF8Encoding(false);
        var input = new StreamReader(Console.OpenStandardInput(), utf8);
        var output = new StreamWriter(Console.OpenStandardOutput(), utf8) { AutoFlush = true, NewLine = "\n" };
        output.WriteLine(Json.Serialize(new Dictionary<string, object> { { "status", "ready" } }));
        for (string line; (line = input.ReadLine()) != null; ) {
            var request = Json.Deserialize<Dictionary<string, object>>(line);
            object id, action;
            request.TryGetValue("requestId", out id);
            request.TryGetValue("action", out action);
            Dictionary<string, object> reply;
            switch (action as string) {
            case "baseline-only": reply = Baseline("baseline"); break;
            case "reload":
                reply = Baseline("loaded");
                reply["files"] = Stored().Select(f => new Dictionary<string, object> { { "path", f.Key }, { "contentBase64", Convert.ToBase64String(File.ReadAllBytes(f.Value)) } }).ToList();
                break;
            case "apply":
                reply = Apply(request);
                reply["requestId"] = id;
                Directory.CreateDirectory(Path.Combine(Server, "requests"));
                File.WriteAllText(Path.Combine(Server, "requests", id + ".json"), Json.Serialize(reply), utf8);
                break;
            case "apply-status":
                string kept = Path.Combine(Server, "requests", id + ".json");
                reply = File.Exists(kept) ? Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(kept, utf8)) : NotAccepted("해당 요청번호의 저장 기록이 없습니다.");
                break;
            default: reply = new Dictionary<string, object> { { "status", "failed" }, { "message", "지원하지 않는 요청입니다: " + action } }; break;
            }
            reply["requestId"] = id;
            output.WriteLine(Json.Serialize(reply));
        }
        return 0;
    }

    /// <summary>Wire path → file of everything stored under Server/FireChanger.</summary>
    static SortedDictionary<string, string> Stored() {
        var files = new SortedDictionary<string, string>(StringComparer.Ordinal);
        string root = Path.Combine(Server, "FireChanger");
        if (Directory.Exists(root))
            foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
                files.Add(file.Substring(Server.Length + 1).Replace('\\', '/'), file);
        return files;
    }

    static string Hash(byte[] bytes) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", ""); }

    static Dictionary<string, object> Hashes() { return Stored().ToDictionary(f => f.Key, f => (object)Hash(File.ReadAllBytes(f.Value))); }

    /// <summary>Any change of a stored path or content gives another id.</summary>
    static string BaselineId(Dictionary<string, object> hashes) {
        return Hash(Encoding.UTF8.GetBytes(string.Join("\n", hashes.OrderBy(h => h.Key, StringComparer.Ordinal).Select(h => h.Key + ":" + h.Value))));
    }

    static Dictionary<string, object> Baseline(string status) {
        var hashes = Hashes();
        return new Dictionary<string, object> { { "status", status }, { "baselineId", BaselineId(hashes) }, { "hashes", hashes } };
    }

    static Dictionary<string, object> NotAccepted(string message) {
        return new Dictionary<string, object> { { "status", "failed" }, { "acceptance", "not-accepted" }, { "message", message } };
    }

    static Dictionary<string, object> Apply(Dictionary<string, object> request) {
        var hashes = Hashes();
        object baselineId, filesValue;
        if (!request.TryGetValue("baselineId", out baselineId) || baselineId as string != BaselineId(hashes))
            return NotAccepted("서버 기준이 바뀌어 저장을 접수하지 않았습니다. 기준을 다시 확인한 뒤 저장하세요.");
        request.TryGetValue("files", out filesValue);
        var files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (Dictionary<string, object> file in (IEnumerable)filesValue ?? new object[0]) {
            string path = file["path"] as string;
            byte[] content = Convert.FromBase64String((string)file["contentBase64"]);
            if (path == null || !path.StartsWith("FireChanger/", StringComparison.Ordinal) || path.Split('/').Any(p => p.Length == 0 || p == "." || p == ".."))
                return NotAccepted("저장할 수 없는 경로입니다: " + path);
            if (!string.Equals(Hash(content), file["sha256"] as string, StringComparison.OrdinalIgnoreCase))
                return NotAccepted("파일 해시가 내용과 달라 저장을 접수하지 않았습니다: " + path);
            files[path] = content;
        }
        if (files.Count == hashes.Count && files.All(f => hashes.ContainsKey(f.Key) && Hash(f.Value) == (string)hashes[f.Key]))
            return new Dictionary<string, object> { { "status", "nochange" }, { "message", "매장 서버 설정과 같습니다." } };
        string root = Path.Combine(Server, "FireChanger");
        if (Directory.Exists(root)) Directory.Delete(root, true);
        foreach (var file in files) {
            string target = Path.Combine(Server, file.Key.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.WriteAllBytes(target, file.Value);
        }
        return new Dictionary<string, object> { { "status", "saved" }, { "message", "매장 서버에 저장했습니다." }, { "servers", new[] {
            new Dictionary<string, object> { { "server", "store" }, { "node", new Dictionary<string, object> { { "name", "매장 대표 서버" } } }, { "success", true }, { "message", "FireChanger 파일 " + files.Count + "개 저장" } } } } };
    }
}
