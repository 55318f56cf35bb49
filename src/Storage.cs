using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace TorvaRix.FireChanger {
    /// <summary>
    /// The settings file FireChanger.json, the images beside it in Fire, and the file rules that
    /// every writer shares: no linked paths, 8 MiB per image, and writes that replace a file whole.
    /// </summary>
    static class Storage {
        internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        internal static string ConfigPath(string directory) { return Path.Combine(directory, "FireChanger.json"); }
        internal static string DefaultDirectory(string product) { return Path.Combine(product, "Settings", "FireChanger"); }
        internal static bool SharedSettingsLocation(string directory, string product) { return ServerSettings.Available(directory); }
        internal static bool ManagedDirectory(string directory, string product) {
            return Full(directory).Equals(Full(DefaultDirectory(product)), StringComparison.OrdinalIgnoreCase) && File.Exists(Path.Combine(product, "ETCLauncher.exe"));
        }
        static string Full(string path) { return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
        /// <summary>
        /// Known keys come first in a fixed order and the Extra values keep the order they were
        /// read in, so the same configuration always gives the same bytes.
        /// </summary>
        internal static byte[] Bytes(Configuration config) {
            var rules = config.Rules.Select(r => With(new Dictionary<string, object> { { "Start", r.Start }, { "End", r.End }, { "File", r.File } }, r.Extra)).ToList();
            var root = With(new Dictionary<string, object> { { "Version", config.Version }, { "Enabled", config.Enabled }, { "GetoImages", config.GetoImages }, { "Rules", rules } }, config.Extra);
            return new UTF8Encoding(false).GetBytes(Json.Serialize(root));
        }
        static Dictionary<string, object> With(Dictionary<string, object> known, Dictionary<string, object> extra) {
            foreach (var pair in extra) if (!known.ContainsKey(pair.Key)) known.Add(pair.Key, pair.Value);
            return known;
        }
        /// <summary>
        /// Keys it doesn't know go into Extra, so a save keeps what a newer version wrote. A value
        /// of the wrong type fails its cast and is reported like malformed JSON.
        /// </summary>
        internal static Configuration ParseBytes(byte[] bytes) {
            var config = new Configuration();
            try {
                var root = (Dictionary<string, object>)Json.DeserializeObject(new UTF8Encoding(false, true).GetString(bytes));
                foreach (var pair in root) {
                    switch (pair.Key) {
                    case "Version": config.Version = (int)pair.Value; break;
                    case "Enabled": config.Enabled = (bool)pair.Value; break;
                    case "GetoImages": config.GetoImages = (string)pair.Value; break;
                    case "Rules":
                        foreach (Dictionary<string, object> item in (IList)pair.Value) {
                            var rule = new SeatImage();
                            foreach (var field in item) {
                                if (field.Key == "Start") rule.Start = (int)field.Value;
                                else if (field.Key == "End") rule.End = (int)field.Value;
                                else if (field.Key == "File") rule.File = (string)field.Value;
                                else rule.Extra[field.Key] = field.Value;
                            }
                            config.Rules.Add(rule);
                        }
                        break;
                    default: config.Extra[pair.Key] = pair.Value; break;
                    }
                }
            } catch (Exception e) when (e is ArgumentException || e is InvalidOperationException || e is InvalidCastException || e is NullReferenceException) {
                throw new IOException("설정 파일 형식을 확인하세요. JSON 구문 또는 값의 형식이 올바르지 않습니다.", e);
            }
            config.Validate();
            return config;
        }
        internal static Configuration Load(string directory, out byte[] observed) {
            string path = ConfigPath(directory);
            observed = File.Exists(path) ? File.ReadAllBytes(path) : null;
            return observed == null ? new Configuration() : ParseBytes(observed);
        }
        /// <summary>
        /// Without a saved file, images in product\Fire named as ranges ("1-20.jpg") become the
        /// draft's rules, and legacyImages points at that folder so that a save can copy them.
        /// </summary>
        internal static Configuration LoadForEditor(string directory, bool managed, string product, out byte[] diskBaseline, out string legacyImages) {
            var config = Load(directory, out diskBaseline);
            legacyImages = null;
            string legacy = Path.Combine(product, "Fire");
            if (diskBaseline != null || !Directory.Exists(legacy)) return config;
            foreach (string name in Directory.GetFiles(legacy).Select(Path.GetFileName).Where(Configuration.ValidFile)) {
                string[] parts = Path.GetFileNameWithoutExtension(name).Split('-');
                int start, end;
                if (parts.Length == 2 && int.TryParse(parts[0], out start) && int.TryParse(parts[1], out end)) config.Rules.Add(new SeatImage { Start = start, End = end, File = name });
            }
            config.Rules = config.Rules.OrderBy(r => r.Start).ThenBy(r => r.End).ToList();
            if (config.Rules.Count > 0) legacyImages = legacy;
            return config;
        }
        internal static void Save(string directory, Configuration config) {
            config.Validate();
            Directory.CreateDirectory(directory);
            Atomic(ConfigPath(directory), Bytes(config));
        }
        /// <summary>
        /// The file must still hold expected (null: no file), so a save never overwrites what was
        /// written behind the draft. The named mutex keeps two editors from passing the check at once.
        /// </summary>
        internal static byte[] SaveChecked(string directory, Configuration config, byte[] expected, bool managed, int milliseconds, Action beforeWrite) {
            using (var mutex = new Mutex(false, @"Local\SU.Solution.FireChanger.Settings")) {
                try { if (!mutex.WaitOne(milliseconds)) throw new IOException("다른 설정 저장이 진행 중입니다. 잠시 후 다시 저장하세요."); }
                catch (AbandonedMutexException) { }
                try {
                    string path = ConfigPath(directory);
                    byte[] current = File.Exists(path) ? File.ReadAllBytes(path) : null;
                    if (current == null ? expected != null : expected == null || !current.SequenceEqual(expected))
                        throw new IOException("설정 파일 내용 변경 · 편집 중 다른 곳에서 저장했습니다. 초안은 유지되며 로컬 기준 비교로 확인하세요.");
                    config.Validate();
                    beforeWrite();
                    byte[] bytes = Bytes(config);
                    Directory.CreateDirectory(directory);
                    Atomic(path, bytes);
                    return bytes;
                } finally { mutex.ReleaseMutex(); }
            }
        }
        /// <summary>
        /// Copies each rule's image that this session didn't import or replace and that Fire lacks
        /// from the legacy folder; the legacy files stay where they are.
        /// </summary>
        internal static void PreserveLegacyImages(string directory, Configuration config, string legacy, Func<string, bool> editedHere) {
            if (legacy == null) return;
            string fire = Path.Combine(directory, "Fire");
            foreach (string name in config.Rules.Select(r => r.File).Distinct(StringComparer.OrdinalIgnoreCase)) {
                string target = Path.Combine(fire, name);
                if (editedHere(name) || File.Exists(target)) continue;
                byte[] bytes = ReadImage(Path.Combine(legacy, name));
                Safe(fire); Directory.CreateDirectory(fire);
                Atomic(target, bytes);
            }
        }
        internal static void ValidateImages(string directory, Configuration config) {
            foreach (string name in config.Rules.Select(r => r.File)) {
                string path = Path.Combine(directory, "Fire", name);
                if (!File.Exists(path)) throw new FileNotFoundException("규칙의 이미지 파일이 없습니다: " + name, path);
                ReadImage(path);
            }
        }
        internal static byte[] ReadImage(string path) {
            Safe(path);
            if (new FileInfo(path).Length > 8 * 1024 * 1024) throw new IOException("이미지는 파일당 8MB 이하로 구성하세요.");
            byte[] bytes = File.ReadAllBytes(path);
            ApplyEngine.Jpeg(bytes);
            return bytes;
        }
        /// <summary>
        /// Refuses a path that is, or lies below, a symbolic link or junction.
        /// </summary>
        internal static void Safe(string path) {
            for (string current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
                if ((File.Exists(current) || Directory.Exists(current)) && File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint))
                    throw new IOException("연결된 경로(링크·정션)는 사용할 수 없습니다: " + current);
        }
        /// <summary>
        /// Readers see the old file or the new one, never a partly written file.
        /// </summary>
        internal static void Atomic(string path, byte[] bytes) {
            string temporary = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
            try {
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
                if (File.Exists(path)) File.Replace(temporary, path, null);
                else File.Move(temporary, path);
            } finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
    }
}
