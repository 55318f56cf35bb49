/*
 * Runs a self-test suite over the settings editor, startup gate, command-line options, storage,
 * seat rules, the watcher, the background apply engine, the restart budget and the store-server
 * protocol. Run points the shared scratch field at a folder, then calls each named case in turn. A
 * case passes when it returns and fails when it throws. Cases build their own folders under the
 * scratch folder through Folder, make real image files with Picture, and drive WinForms forms
 * through control lookups, reflection and a timer that answers modal dialogs. Watch cases start
 * real client processes through /bin/sh and read the log from a recorded offset.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TorvaRix.FireChanger {
    /// <summary>
    /// The self-test (--self-test DIR): DIR is the scratch folder, and the test command puts the
    /// stand-ins built from stubs/ there (ETCLauncher.exe, Geto). The watch test needs a host
    /// name with a seat number (the test command runs as PC-012).
    /// </summary>
    static class Tests {
        /// <summary>
        /// Shared by every helper that builds paths; Run sets it before any case runs, and each
        /// case's folders and the client and launcher files copied by the watch and server cases
        /// live under it.
        /// </summary>
        static string scratch;
        internal static void Run(string directory) {
            scratch = directory;
            Directory.CreateDirectory(directory);
            // Each key is the line printed on failure, and each value is a parameterless case.
            // WatchAppliesAndRestarts kills every client process in its finally block, so the
            // later watch cases start with no client running.
            var cases = new Dictionary<string, Action> {
                { "settings editor: edit, toggle, save, reopen, delete, location", EditorSavesAndReopens },
                { "settings editor: overlap refused, changed file compared, close asks, replace backs up", EditorRefusesAndKeepsDraft },
                { "legacy draft: range-named images opened and copied on save", LegacyDraftIsCopiedOnSave },
                { "gui smoke: VerifySelections and RenderSmoke", GuiSmoke },
                { "startup gate: markers block, none passes", StartupGateBlocks },
                { "options: errors exit 1 and are logged", OptionErrorsExitOne },
                { "program: Quote and ValidateIdentity", QuoteAndIdentity },
                { "storage: Bytes and ParseBytes keep unknown keys, refuse bad JSON", BytesRoundTrip },
                { "storage: SaveChecked refuses a file changed behind the draft", SaveCheckedRefusesChangedFile },
                { "storage: Safe refuses a link", SafeRefusesLink },
                { "configuration: Validate and TrySeat", ValidateAndTrySeat },
                { "watch: seat image applied, client restarted, then already the same", WatchAppliesAndRestarts },
                { "watch: disabled settings, settings changed while waiting", WatchDisabledAndChanged },
                { "watch: --stop ends a waiting watcher with 5", StopEndsWatcher },
                { "background change: rollback and outside change", BackgroundChangeRollback },
                { "apply engine: rollback, restart only after stop", ApplyEngineRollsBack },
                { "restart budget: 30 s apart, 3 in 10 minutes", RestartBudgetRule },
                { "store server: save and reload through the ETCLauncher stand-in", ServerSaveAndReload },
                { "server protocol: pending, unknown, not-accepted, unconfirmed saved, bad hash", ServerProtocolRules },
                { "server draft: paths, size limits, link refused", ServerDraftRules },
            };
            int passed = 0, failed = 0;
            foreach (var item in cases) {
                // A failure is caught and counted so the remaining cases still run. Failures
                // reached through reflection (Call, RunMain) arrive wrapped in
                // TargetInvocationException, so the inner exception is printed instead.
                try { item.Value(); passed++; }
                catch (Exception e) { failed++; Console.WriteLine("FAIL " + item.Key + ": " + (e is TargetInvocationException ? e.InnerException : e)); }
            }
            Console.WriteLine(passed + " passed, " + failed + " failed");
            // Throws only after every case has run and the totals are printed, so a caller sees
            // all failures together and still gets an exception.
            if (failed > 0) throw new Exception(failed + " self-test cases failed");
        }

        // ---- helpers ----
        static void Check(bool condition, string what) { if (!condition) throw new Exception("expected: " + what); }
        /// <summary>
        /// Returns the matching exception so callers can inspect it further, for example
        /// SaveResultException.Uncertain. An exception of the wrong type, or one whose message
        /// lacks contains, is reported with the full exception. A null contains accepts any
        /// message.
        /// </summary>
        static T Throws<T>(Action action, string contains = null) where T : Exception {
            try { action(); } catch (Exception e) {
                // Unwraps reflection's wrapper so a case that goes through Call or RunMain is
                // matched on the real exception type.
                var found = (e is TargetInvocationException ? e.InnerException : e) as T;
                if (found != null && (contains == null || found.Message.Contains(contains))) return found;
                throw new Exception("expected " + typeof(T).Name + " with '" + contains + "', got " + e);
            }
            // Reached only when the action returns normally, which is a failure for this helper.
            throw new Exception("expected " + typeof(T).Name + " with '" + contains + "', nothing thrown");
        }
        /// <summary>
        /// Deletes any earlier copy first, so each case starts from an empty folder even when the
        /// scratch folder is reused.
        /// </summary>
        static string Folder(string name) {
            string path = Path.Combine(scratch, name);
            if (Directory.Exists(path)) Directory.Delete(path, true);
            Directory.CreateDirectory(path);
            return path;
        }
        /// <summary>
        /// Writes a solid-colour image in the format chosen by the extension (.bmp, .jpg, otherwise
        /// PNG) and returns the bytes as written. Tests compare those bytes with what the code
        /// under test copies or stores.
        /// </summary>
        static byte[] Picture(string path, Color color, int width = 64, int height = 36) {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var bitmap = new Bitmap(width, height)) using (var g = Graphics.FromImage(bitmap)) {
                g.Clear(color);
                bitmap.Save(path, path.EndsWith(".bmp") ? ImageFormat.Bmp : path.EndsWith(".jpg") ? ImageFormat.Jpeg : ImageFormat.Png);
            }
            return File.ReadAllBytes(path);
        }
        /// <summary>Settings in directory with the rules given as start, end, file; each image is made.</summary>
        static Configuration Settings(string directory, params object[] rules) {
            var config = new Configuration();
            for (int i = 0; i < rules.Length; i += 3) {
                config.Rules.Add(new SeatImage { Start = (int)rules[i], End = (int)rules[i + 1], File = (string)rules[i + 2] });
                // i steps by 3, so the first three rules get red 0, 120 and 240. Adjacent images
                // therefore differ, and a copy of the wrong file would be caught.
                Picture(Path.Combine(directory, "Fire", (string)rules[i + 2]), Color.FromArgb(40 * i % 256, 90, 160));
            }
            // The settings file is written only after every image exists. Some callers change the
            // returned configuration and save it again themselves.
            Storage.Save(directory, config);
            return config;
        }
        static IEnumerable<Control> All(Control parent) { foreach (Control child in parent.Controls) { yield return child; foreach (Control c in All(child)) yield return c; } }
        /// <summary>
        /// Single throws when zero or several controls match, so every predicate used with it must
        /// pick exactly one control on the form. Find&lt;DataGridView&gt;(form, g =&gt; true)
        /// therefore also asserts that the form has a single grid.
        /// </summary>
        static T Find<T>(Control form, Func<T, bool> match) where T : Control { return All(form).OfType<T>().Single(match); }
        static Button ButtonOf(Form form, string text) { return Find<Button>(form, b => b.Text.StartsWith(text)); }
        static object Call(object target, string method, params object[] args) {
            // Looks only for private or internal instance methods, so it reaches form methods such
            // as Save that have no button path the test can use without a dialog. Exceptions come
            // back wrapped in TargetInvocationException.
            return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);
        }
        static SettingsForm Open(string directory, bool managed, string product = null) {
            var form = new SettingsForm(directory, managed, product);
            // DoEvents lets the messages queued by Show, such as the Load handler, run before the
            // caller inspects the controls.
            form.Show(); Application.DoEvents();
            return form;
        }
        /// <summary>Runs action while answering the first modal dialog it opens; returns that dialog's caption or null.</summary>
        static string Answering(DialogResult answer, Action action) {
            // Runs on the UI thread. The timer's Tick fires only while messages are pumped, which
            // happens inside the modal loop that action enters, so the first modal form found gets
            // answer. Setting DialogResult closes it.
            string seen = null;
            using (var timer = new System.Windows.Forms.Timer { Interval = 100 }) {
                timer.Tick += delegate {
                    foreach (Form open in Application.OpenForms.Cast<Form>().ToList())
                        if (open.Modal && seen == null) { seen = open.Text; open.DialogResult = answer; }
                };
                timer.Start();
                action();
            }
            // Null means action opened no modal dialog while the timer was running. Disposing the
            // timer stops it, so no dialog opened later is answered.
            return seen;
        }
        static void Pump(Func<bool> done, string what) {
            var wait = Stopwatch.StartNew();
            // Keeps pumping WinForms messages so work that resumes on the UI thread can finish.
            // The loop gives up with a TimeoutException after 60 seconds.
            while (!done()) { if (wait.Elapsed.TotalSeconds > 60) throw new TimeoutException(what); Application.DoEvents(); Thread.Sleep(10); }
        }
        /// <summary>
        /// Cases record this length as a mark before acting, so LogSince reads only the lines that
        /// the step just logged.
        /// </summary>
        static long LogLength() { return File.Exists(Program.LogPath) ? new FileInfo(Program.LogPath).Length : 0; }
        static string LogSince(long position) {
            byte[] bytes = File.Exists(Program.LogPath) ? File.ReadAllBytes(Program.LogPath) : new byte[0];
            // A mark at or past the end, including a missing log file, yields an empty string
            // rather than an out-of-range read.
            return position >= bytes.Length ? "" : Encoding.UTF8.GetString(bytes, (int)position, bytes.Length - (int)position);
        }
        static int RunMain(params string[] args) {
            // Calls Program's non-public static Main through reflection with the given argument
            // array and returns its exit code. A thrown exception arrives wrapped in
            // TargetInvocationException.
            return (int)typeof(Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { args });
        }

        // ---- settings editor ----
        static void EditorSavesAndReopens() {
            string dir = Path.Combine(Folder("editor"), "Settings", "FireChanger");
            Settings(dir, 1, 10, "a.png", 11, 20, "b.png", 21, 30, "c.png");
            using (var form = Open(dir, false)) {
                // The grid's columns are used as start (cell 0), end (cell 1) and file (cell 2),
                // which is how the later checks read them.
                var grid = Find<DataGridView>(form, g => true);
                Check(grid.Rows.Count == 3 && Find<PictureBox>(form, p => true).Image != null, "rules and preview shown");
                // Row 1 was 11..20; the end becomes 15. Row 2 is then deleted, so the reopened
                // form must show two rows with 15.
                grid.Rows[1].Cells[1].Value = 15;
                Find<CheckBox>(form, c => c.Text.StartsWith("자동 변경")).Checked = false;
                grid.ClearSelection(); grid.Rows[2].Selected = true;
                ButtonOf(form, "선택 삭제").PerformClick();
                Check(grid.Rows.Count == 2, "selected row deleted");
                ButtonOf(form, "현재 자리 저장").PerformClick();
                Check(form.LatestActivity.Message.Contains("현재 자리 저장 완료"), "saved: " + form.LatestActivity.Message);
                var source = Find<TextBox>(form, t => t.AccessibleName != null && t.AccessibleName.StartsWith("제품 폴더"));
                ButtonOf(form, "저장 위치").PerformClick();
                // The location button must reveal the panel that holds the folder text box, and
                // the text must include the full settings-file path.
                Check(source.Parent.Visible && source.Text.Contains(Storage.ConfigPath(dir)), "location shown");
                form.Close();
            }
            using (var form = Open(dir, false)) {
                var grid = Find<DataGridView>(form, g => true);
                Check(grid.Rows.Count == 2 && Convert.ToInt32(grid.Rows[1].Cells[1].Value) == 15, "reopened with the saved range");
                Check(!Find<CheckBox>(form, c => c.Text.StartsWith("자동 변경")).Checked, "reopened with 자동 변경 off");
                form.Close();
            }
        }
        static void EditorRefusesAndKeepsDraft() {
            string dir = Path.Combine(Folder("editor-refuse"), "Settings", "FireChanger");
            Settings(dir, 1, 10, "a.png", 11, 20, "b.png");
            byte[] saved = File.ReadAllBytes(Storage.ConfigPath(dir));
            using (var form = Open(dir, false)) {
                var grid = Find<DataGridView>(form, g => true);
                // Start 5 for the second rule overlaps the first rule's 1..10, so the save that
                // follows has to be refused.
                grid.Rows[1].Cells[0].Value = 5;
                // OK answers the form's error dialog. A non-null caption proves the refusal was
                // shown to the user, not only recorded as the activity.
                string caption = Answering(DialogResult.OK, () => ButtonOf(form, "현재 자리 저장").PerformClick());
                Check(caption != null && form.LatestActivity.State == "실패", "overlap refused with the form's message");
                Check(Convert.ToInt32(grid.Rows[1].Cells[0].Value) == 5 && File.ReadAllBytes(Storage.ConfigPath(dir)).SequenceEqual(saved), "draft kept, file unchanged");
                // 12 removes the overlap, so the next save fails only because the file changes on
                // disk.
                grid.Rows[1].Cells[0].Value = 12;
                // Another editor saves with a key this version doesn't know.
                var other = Storage.ParseBytes(saved); other.Extra["Note"] = "다른 편집기"; other.Rules[0].End = 9;
                // Writes the other editor's bytes directly, so the file no longer matches the
                // bytes the form loaded.
                byte[] behind = Storage.Bytes(other);
                File.WriteAllBytes(Storage.ConfigPath(dir), behind);
                // Save is called through reflection so no dialog appears. The unwrapped
                // IOException must name the changed file.
                Throws<IOException>(() => Call(form, "Save"), "설정 파일 내용 변경");
                // Adopting the new file bytes as the form's baseline is what lets the second Save
                // succeed.
                form.UseLocalBaseline(behind);
                Call(form, "Save");
                var now = Storage.ParseBytes(File.ReadAllBytes(Storage.ConfigPath(dir)));
                // End 10 shows the draft's own value wins over the other editor's 9. The Note key
                // shows that unknown keys in the new baseline survive the save.
                Check(now.Rules[1].Start == 12 && now.Rules[0].End == 10 && (string)now.Extra["Note"] == "다른 편집기", "draft saved over the new baseline, its extensions kept");
                grid.Rows[1].Cells[0].Value = 13;
                // No keeps the form open. A non-null caption shows that closing a changed draft
                // asked first.
                Check(Answering(DialogResult.No, form.Close) != null && form.Visible, "closing an unsaved draft asks first, No keeps it open");
                byte[] original = File.ReadAllBytes(Path.Combine(dir, "Fire", "a.png"));
                byte[] replacement = Picture(Path.Combine(scratch, "replacement.png"), Color.Orange);
                SettingsForm.ReplaceImage(dir, "a.png", replacement);
                Check(File.ReadAllBytes(Path.Combine(dir, "Fire", "a.png")).SequenceEqual(replacement), "image replaced");
                // The backup is named by the hash of the replaced bytes, under Backup\Images with
                // the .png extension of the replaced file.
                Check(File.ReadAllBytes(Path.Combine(dir, "Backup", "Images", ApplyEngine.Hash(original) + ".png")).SequenceEqual(original), "original kept in Backup\\Images");
                // Setting the value back to the saved 12 makes the draft match the file again, so
                // the final Close is expected not to ask, since no timer answers dialogs there.
                grid.Rows[1].Cells[0].Value = 12;
                form.Close();
            }
        }
        static void LegacyDraftIsCopiedOnSave() {
            // Only the product folder holds images, and dir has no settings file yet, so the form
            // must build its draft from the image names.
            string product = Folder("legacy"), dir = Storage.DefaultDirectory(product);
            byte[] first = Picture(Path.Combine(product, "Fire", "1-20.jpg"), Color.Green);
            Picture(Path.Combine(product, "Fire", "21-40.png"), Color.Navy);
            // A name with no seat range, used to show that only range-named images become rules
            // and get copied.
            Picture(Path.Combine(product, "Fire", "로고.png"), Color.Gray);
            using (var form = Open(dir, false, product)) {
                var grid = Find<DataGridView>(form, g => true);
                // 1-20.jpg becomes start 1, end 20 and 21-40.png ends at 40. The logo image adds
                // no row.
                Check(grid.Rows.Count == 2 && (string)grid.Rows[0].Cells[2].Value == "1-20.jpg" && Convert.ToInt32(grid.Rows[1].Cells[1].Value) == 40, "draft of the range-named images");
                ButtonOf(form, "현재 자리 저장").PerformClick();
                Check(File.Exists(Storage.ConfigPath(dir)), "settings saved: " + form.LatestActivity.Message);
                form.Close();
            }
            Check(File.ReadAllBytes(Path.Combine(dir, "Fire", "1-20.jpg")).SequenceEqual(first) && File.Exists(Path.Combine(dir, "Fire", "21-40.png")), "images copied");
            // Saving copies, not moves: the product folder keeps its images, and the non-range
            // image never reaches the settings folder.
            Check(File.Exists(Path.Combine(product, "Fire", "1-20.jpg")) && !File.Exists(Path.Combine(dir, "Fire", "로고.png")), "legacy files stay, others not copied");
        }
        /// <summary>The settings that --gui-smoke builds: 40 ten-seat ranges sharing one image.</summary>
        static void GuiSmoke() {
            string output = Folder("gui-smoke"), dir = Path.Combine(output, "Settings", "FireChanger");
            // The first rule makes the one real image; the loop adds the other 39 rules as copies
            // of it.
            var config = Settings(dir, 1, 10, "배경A.jpg");
            for (int i = 1; i < 40; i++) {
                // For i = 1 this gives 11..20 with file 11-20.jpg, and for i = 39 it gives
                // 391..400, so the 40 ranges cover seats 1..400 with no gap or overlap.
                config.Rules.Add(new SeatImage { Start = i * 10 + 1, End = i * 10 + 10, File = (i * 10 + 1) + "-" + (i + 1) * 10 + ".jpg" });
                File.Copy(Path.Combine(dir, "Fire", "배경A.jpg"), Path.Combine(dir, "Fire", config.Rules[i].File));
            }
            Storage.Save(dir, config);
            // RenderSmoke writes its report files into output, and the loop below requires each to
            // start with PASS.
            using (var form = Open(dir, false)) { form.VerifySelections(); form.RenderSmoke(output); form.Close(); }
            foreach (string name in new[] { "GUI-CHECKS.txt", "SERVER-RECOVERY-CHECKS.txt", "SETTINGS-ONLY-CHECKS.txt" })
                Check(File.ReadAllText(Path.Combine(output, name)).StartsWith("PASS"), name);
        }

        // ---- program ----
        static void StartupGateBlocks() {
            // BlockReason takes a file-exists test as its argument. Answering false for every path
            // means no marker is present, and startup is allowed.
            Check(StartupGate.BlockReason(path => false) == null, "no marker passes");
            // Only the marker file in the application's base folder reports as present.
            string reason = StartupGate.BlockReason(path => path == Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DsShot.exe"));
            Check(reason != null && reason.Contains("DsShot.exe"), "marker named: " + reason);
            // The internal reason names the marker, but what the user sees must be a refusal whose
            // text does not name it.
            Check(!Program.UserMessage(reason).Contains("DsShot") && UserActivity.Runtime(reason).State == "거절" && !UserActivity.Runtime(reason).Message.Contains("DsShot"), "shown as a refusal that hides the marker");
        }
        static void OptionErrorsExitOne() {
            string etc = Folder("options"), shared = Storage.DefaultDirectory(etc);
            // An empty file with the launcher's name in the folder whose shared settings path the
            // last case passes to --settings-dir.
            File.WriteAllText(Path.Combine(etc, "ETCLauncher.exe"), "");
            var cases = new Dictionary<string[], string> {
                { new[] { "--bogus" }, "지원하지 않는 옵션: --bogus" },
                { new[] { "--settings-dir" }, "IndexOutOfRange" },
                { new[] { "--standalone", "--managed" }, "함께 사용할 수 없습니다" },
                { new[] { "--standalone", "--settings-dir", shared }, "ETC 공용 설정 경로" },
            };
            foreach (var item in cases) {
                // The mark is taken again for each argument set, so each check reads only what
                // that Main call logged.
                long mark = LogLength();
                Check(RunMain(item.Key) == 1 && LogSince(mark).Contains(item.Value), string.Join(" ", item.Key) + " exits 1, logged");
            }
        }
        static void QuoteAndIdentity() {
            // The trailing backslash is doubled so it cannot escape the closing quote: C:\a b\
            // becomes "C:\a b\\".
            Check(Program.Quote(@"C:\a b\") == "\"C:\\a b\\\\\"", "trailing backslash doubled");
            // a\"b becomes "a\\\"b": the backslash before the quote is doubled and one more
            // escapes the quote.
            Check(Program.Quote("a\\\"b") == "\"a\\\\\\\"b\"", "backslashes before a quote doubled plus one");
            Check(Program.Quote(@"a\b") == "\"a\\b\"", "other backslashes kept");
            // A null identity in the first pair is accepted whatever the session number. The equal
            // pairs on the next line also pass.
            Program.ValidateIdentity(null, 5, "S-1-5-21-1", 1);
            Program.ValidateIdentity("S-1-5-21-1", 1, "S-1-5-21-1", 1);
            // A different identity string, or on the next line a different session number, after
            // elevation is refused with the same IOException.
            Throws<IOException>(() => Program.ValidateIdentity("S-1-5-21-1", 1, "S-1-5-21-2", 1), "승격 후");
            Throws<IOException>(() => Program.ValidateIdentity("S-1-5-21-1", 1, "S-1-5-21-1", 2), "승격 후");
        }

        // ---- storage and configuration ----
        static void BytesRoundTrip() {
            // Tint inside the rule and Owner at the top are keys the configuration does not model,
            // placed at different depths to test that both survive.
            byte[] text = Encoding.UTF8.GetBytes("{\"Version\":1,\"Enabled\":false,\"GetoImages\":\"ExeImages\",\"Rules\":[{\"Start\":1,\"End\":9,\"File\":\"가.png\",\"Tint\":[1,2]}],\"Owner\":{\"Name\":\"매장\"}}");
            var config = Storage.ParseBytes(text);
            Check(!config.Enabled && config.GetoImages == "ExeImages" && config.Rules[0].File == "가.png", "known keys read");
            // A byte-for-byte match proves the unknown keys are written back in their original
            // positions with the original formatting.
            Check(Storage.Bytes(config).SequenceEqual(text), "unknown keys kept in place");
            Check(Storage.Bytes(Storage.ParseBytes(Storage.Bytes(config))).SequenceEqual(text), "the same configuration gives the same bytes");
            Check(Storage.Bytes(config)[0] == '{', "no BOM");
            // In order: truncated JSON, a string where a boolean belongs, a string where a number
            // belongs, a top-level array, and two rules sharing seat 5. Each must fail as an
            // IOException.
            foreach (string bad in new[] { "{\"Rules\":[", "{\"Enabled\":\"yes\"}", "{\"Rules\":[{\"Start\":\"1\"}]}", "[1]", "{\"Rules\":[{\"Start\":1,\"End\":5,\"File\":\"a.png\"},{\"Start\":5,\"End\":6,\"File\":\"b.png\"}]}" })
                Throws<IOException>(() => Storage.ParseBytes(Encoding.UTF8.GetBytes(bad)));
        }
        static void SaveCheckedRefusesChangedFile() {
            string dir = Folder("save-checked");
            var config = new Configuration();
            bool wrote = false;
            // A null expected baseline is accepted when no file exists yet. The callback runs as
            // part of the write, and the returned bytes are what was written.
            byte[] saved = Storage.SaveChecked(dir, config, null, false, 1000, () => wrote = true);
            Check(wrote && File.ReadAllBytes(Storage.ConfigPath(dir)).SequenceEqual(saved), "first save with no file");
            config.Enabled = false; wrote = false;
            // The file now exists, so a null baseline no longer matches. A wrong baseline on the
            // next line is refused the same way.
            Throws<IOException>(() => Storage.SaveChecked(dir, config, null, false, 1000, () => wrote = true), "설정 파일 내용 변경");
            Throws<IOException>(() => Storage.SaveChecked(dir, config, new byte[] { 1 }, false, 1000, () => wrote = true), "설정 파일 내용 변경");
            // The callback never ran and the file is unchanged, so both refusals happened before
            // any write.
            Check(!wrote && File.ReadAllBytes(Storage.ConfigPath(dir)).SequenceEqual(saved), "refused before writing");
            // Passing the bytes the file actually holds as the baseline lets the save go through.
            Storage.SaveChecked(dir, config, saved, false, 1000, () => { });
            Check(!Storage.Load(dir, out saved).Enabled, "saved over the expected file");
        }
        static void SafeRefusesLink() {
            string dir = Folder("links"), real = Path.Combine(dir, "real"), link = Path.Combine(dir, "link");
            Picture(Path.Combine(real, "a.png"), Color.Red);
            // Makes a symbolic link to the real folder with the system ln command, so a file can
            // be reached through a link on the path.
            Process.Start("ln", "-s \"" + real + "\" \"" + link + "\"").WaitForExit();
            Storage.Safe(Path.Combine(real, "a.png"));
            // The same file, reached through the link, is refused by Safe and by ReadImage.
            Throws<IOException>(() => Storage.Safe(Path.Combine(link, "a.png")), "연결된 경로");
            Throws<IOException>(() => Storage.ReadImage(Path.Combine(link, "a.png")), "연결된 경로");
        }
        static void ValidateAndTrySeat() {
            // Every configuration built here starts with rule 1..10 on a.png, so the second rule's
            // values alone decide the outcome.
            Func<int, int, string, Configuration> config = (start, end, file) => new Configuration { Rules = { new SeatImage { Start = 1, End = 10, File = "a.png" }, new SeatImage { Start = start, End = end, File = file } } };
            config(11, 20, "b.png").Validate();
            // Start 10 shares seat 10 with the first rule.
            Throws<IOException>(() => config(10, 20, "b.png").Validate(), "겹칩니다");
            Throws<IOException>(() => config(20, 11, "b.png").Validate(), "좌석 범위");
            // A .gif file name and a path that climbs a folder are refused with the same range
            // message as a reversed range.
            Throws<IOException>(() => config(11, 20, "b.gif").Validate(), "좌석 범위");
            Throws<IOException>(() => config(11, 20, "../b.png").Validate(), "좌석 범위");
            Throws<IOException>(() => new Configuration { Version = 2 }.Validate(), "설정 버전");
            // No rule covers seat 21, and Select must say which seat had no rule.
            Throws<IOException>(() => config(11, 20, "b.png").Select(21), "21번");
            // 0 marks a name that must be refused: digits not at the end, two numbers, no prefix,
            // seat zero, and a number that is too large.
            var seats = new Dictionary<string, int> { { "PC-012", 12 }, { "PC12", 12 }, { "A1B", 0 }, { "PC-1-2", 0 }, { "-12", 0 }, { "PC-0", 0 }, { "PC-100000", 0 } };
            foreach (var seat in seats) {
                int number; string reason;
                // On success the seat number comes back and reason is null. On refusal number is 0
                // and a reason is given.
                Check(Configuration.TrySeat(seat.Key, out number, out reason) == (seat.Value > 0) && number == seat.Value && (reason == null) == (seat.Value > 0), "TrySeat " + seat.Key);
            }
        }

        // ---- watch ----
        /// <summary>Settings whose rule for this PC's seat names seat.png, beside a rule for other seats.</summary>
        static string WatchSettings(string root, bool enabled = true) {
            // The seat comes from this machine's name, so the rule Monitor picks is the seat.png
            // rule.
            int seat = Configuration.Seat(Environment.MachineName);
            string dir = Path.Combine(root, "Settings", "FireChanger");
            // For seat 12 this gives 12..12 on seat.png and 13..21 on other.png.
            var config = Settings(dir, seat, seat, "seat.png", seat + 1, seat + 9, "other.png");
            config.Enabled = enabled;
            // Saved again because Settings already saved before Enabled was set.
            Storage.Save(dir, config);
            return dir;
        }
        /// <summary>
        /// Starts the stand-in as a seat PC has it, not as this process's child: through a shell
        /// that prints its PID and reaps it once it is ended.
        /// </summary>
        static Process StartClient(string folder, out int pid) {
            // A fresh copy per folder, so the client's path, and the working folder it writes
            // into, are inside the case's own folder.
            string exe = Path.Combine(folder, "Geto");
            File.Copy(Path.Combine(scratch, "Geto"), exe);
            // $0 is the exe path argument. The shell starts it in the background, prints its PID
            // with echo $!, and waits, so the shell exits only when that client ends. The client's
            // parent is the shell, not this process.
            Process shell = Process.Start(new ProcessStartInfo("/bin/sh", "-c '\"$0\" & echo $!; wait' \"" + exe + "\"") { UseShellExecute = false, WorkingDirectory = folder, RedirectStandardOutput = true });
            // The first output line is the PID the shell printed.
            pid = int.Parse(shell.StandardOutput.ReadLine());
            return shell;
        }
        static void WatchAppliesAndRestarts() {
            string root = Folder("watch"), dir = WatchSettings(root), client = Path.Combine(root, "Client"), fire = Path.Combine(client, "Images", "Fire.jpg");
            // The expected bytes are the seat image after ApplyEngine.Jpeg converts it, which is
            // the form written to Images/Fire.jpg.
            byte[] original = Picture(fire, Color.Gray), wanted = ApplyEngine.Jpeg(File.ReadAllBytes(Path.Combine(dir, "Fire", "seat.png")));
            Process shell = StartClient(client, out int first);
            try {
                // Gives the started client time to appear in the process list before Find runs.
                Thread.Sleep(200);
                var runtime = new WindowsClients();
                ClientIdentity found = WindowsClients.Find();
                // Find must pick the client started here by PID and by full path, and Current must
                // accept it.
                Check(found != null && found.Pid == first && found.Path == Path.Combine(client, "Geto") && runtime.Current(found), "the stand-in found as the client");
                long mark = LogLength();
                using (var monitor = new Monitor(dir, false)) Check(monitor.Run(delegate { }) == 0, "result 0");
                // The shell ends only when the first client does, so its exit proves the stop. The
                // old identity then fails Current while the newly found client passes.
                Check(shell.WaitForExit(5000) && !runtime.Current(found) && runtime.Current(WindowsClients.Find()), "the client was stopped, the restarted one runs");
                Check(File.ReadAllBytes(fire).SequenceEqual(wanted), "Images/Fire.jpg holds the seat's JPEG");
                // shown.jpg is written in the client folder by the restarted client, so it proves
                // the new client saw the new image.
                Check(File.ReadAllBytes(Path.Combine(client, "shown.jpg")).SequenceEqual(wanted), "the restarted client shows it");
                // Backups are searched in every subfolder, since the name under Backup\Background
                // is not fixed here.
                Check(Directory.GetFiles(Path.Combine(dir, "Backup", "Background"), "*.bak", SearchOption.AllDirectories).Any(f => File.ReadAllBytes(f).SequenceEqual(original)), "original kept under Backup\\Background");
                string log = LogSince(mark);
                foreach (string line in new[] { "감지 실행 정보", "단발 실행 준비", "감지 대상 확인 · Geto PID " + first, "동일 사용자 확인 · 세션", "원본 배경 적용 · PID " + first, "재실행 생존 확인", "단발 작업 완료" })
                    Check(log.Contains(line), "log holds " + line);
                mark = LogLength();
                // A second run finds the image already in place and must log that it is the same,
                // still returning 0.
                using (var monitor = new Monitor(dir, false)) Check(monitor.Run(delegate { }) == 0 && LogSince(mark).Contains("이미 동일"), "run again: already the same");
            } finally {
                // Kills every process with the client name, including the restarted one this
                // process did not start, so later watch cases begin with no client.
                foreach (Process running in Process.GetProcessesByName(WindowsClients.ProcessName)) using (running) { running.Kill(); running.WaitForExit(5000); }
            }
        }
        /// <summary>Starts a watcher on another thread and returns once it waits for a client.</summary>
        static Task<int> Watching(string dir) {
            var ready = new ManualResetEventSlim();
            // The watcher runs on a thread-pool thread, and Monitor calls ready.Set once it is
            // waiting. The task's result is the watcher's exit code.
            var task = Task.Run(() => { using (var monitor = new Monitor(dir, false)) return monitor.Run(ready.Set); });
            Check(ready.Wait(20000), "watcher ready");
            // Gives the watcher time past the ready signal before the caller acts on it.
            Thread.Sleep(700);
            return task;
        }
        static void WatchDisabledAndChanged() {
            string root = Folder("watch-settings"), dir = WatchSettings(root, false);
            long mark = LogLength();
            // With automatic change switched off, the run logs that it is off and returns 0
            // without waiting for a client.
            using (var monitor = new Monitor(dir, false)) Check(monitor.Run(delegate { }) == 0 && LogSince(mark).Contains("자동 변경 꺼짐"), "disabled: 0 and the 꺼짐 line");
            // Rebuilds the same folder with enabled settings. The path matches dir because Folder
            // returns the same name under the scratch folder.
            WatchSettings(Folder("watch-settings"));
            Task<int> watcher = Watching(dir);
            // Appending a space leaves the JSON's meaning unchanged, yet the waiting watcher must
            // still stop, reporting the file as changed.
            File.AppendAllText(Storage.ConfigPath(dir), " ");
            Throws<IOException>(() => watcher.GetAwaiter().GetResult(), "설정 파일 내용 변경");
        }
        static void StopEndsWatcher() {
            string dir = WatchSettings(Folder("watch-stop"));
            Task<int> watcher = Watching(dir);
            long mark = LogLength();
            // --stop is run as its own Main call while the watcher is waiting on another thread,
            // and must itself exit 0.
            Check(RunMain("--stop") == 0, "--stop exits 0");
            // 5 is the exit code a cancelled watcher returns, and it logs the cancellation.
            Check(watcher.Wait(10000) && watcher.Result == 5 && LogSince(mark).Contains("취소"), "the watcher ends with 5 and logs 취소");
        }
        static void BackgroundChangeRollback() {
            string dir = Folder("change"), kept = Path.Combine(dir, "a", "Fire.jpg"), created = Path.Combine(dir, "b", "Fire.jpg"), backup = Path.Combine(dir, "Backup");
            // kept exists with original bytes, while created has no file yet, so one change covers
            // both an overwrite and a new file.
            byte[] original = Picture(kept, Color.Gray), wanted = { 1, 2, 3 };
            var change = new FileBackgroundChange(new[] { kept, created }, wanted, backup);
            Check(change.Changed, "changed");
            change.Apply();
            Check(File.ReadAllBytes(kept).SequenceEqual(wanted) && File.ReadAllBytes(created).SequenceEqual(wanted), "applied");
            change.Rollback();
            // Rollback restores kept from its original bytes and deletes the file that Apply
            // created.
            Check(File.ReadAllBytes(kept).SequenceEqual(original) && !File.Exists(created), "rolled back: original restored, created file deleted");
            File.WriteAllBytes(kept, new byte[] { 9 });
            // kept now holds bytes that neither the original nor the wanted image has, so Apply
            // refuses rather than overwrite another program's change.
            Throws<IOException>(() => change.Apply(), "다른 프로그램");
            Check(File.ReadAllBytes(kept)[0] == 9, "outside change left in place on apply");
            change = new FileBackgroundChange(new[] { kept }, wanted, backup);
            change.Apply();
            File.WriteAllBytes(kept, new byte[] { 7 });
            // Rollback also finds kept changed since its own Apply, so it refuses and leaves the
            // new byte in place.
            Throws<AggregateException>(() => change.Rollback());
            Check(File.ReadAllBytes(kept)[0] == 7, "outside change left in place on rollback");
        }
        /// <summary>
        /// A client runtime driven by flags: Gone makes Current fail, FailStop and FailStart make
        /// those calls throw, and every Stop and Start call is recorded in order.
        /// </summary>
        sealed class ScriptedClients : IClientRuntime {
            internal bool FailStop, FailStart, Gone; internal readonly List<string> Calls = new List<string>();
            public bool Current(ClientIdentity client) { return !Gone; }
            public void Stop(ClientIdentity client) { Calls.Add("stop"); if (FailStop) throw new IOException("stop failed"); }
            /// <summary>
            /// The started client gets PID + 1, so a result of 11 for client 10 shows a restart
            /// happened.
            /// </summary>
            public ClientIdentity Start(ClientIdentity client) { Calls.Add("start"); if (FailStart) throw new IOException("start failed"); return new ClientIdentity { Pid = client.Pid + 1 }; }
        }
        static void ApplyEngineRollsBack() {
            string dir = Folder("engine"), target = Path.Combine(dir, "Images", "Fire.jpg");
            byte[] original = Picture(target, Color.Gray), wanted = { 1, 2, 3 };
            var client = new ClientIdentity { Pid = 10 };
            // Each run builds a new FileBackgroundChange over the same target, so the file left by
            // the last run becomes the starting point for the next.
            Func<ScriptedClients, Func<bool>, ClientIdentity> run = (clients, allowed) => ApplyEngine.Run(client, clients, new FileBackgroundChange(new[] { target }, wanted, Path.Combine(dir, "Backup")), allowed);
            var stopFails = new ScriptedClients { FailStop = true };
            Throws<AggregateException>(() => run(stopFails, () => true));
            // Only stop was called and the file is back to the original, so a failed stop rolls
            // back and starts nothing.
            Check(stopFails.Calls.SequenceEqual(new[] { "stop" }) && File.ReadAllBytes(target).SequenceEqual(original), "stop failed: rolled back, never started");
            var startFails = new ScriptedClients { FailStart = true };
            Throws<AggregateException>(() => run(startFails, () => true));
            // stop, start, start: the first start fails, rollback restores the file and starts the
            // client once more, and the AggregateException carries the failures.
            Check(startFails.Calls.SequenceEqual(new[] { "stop", "start", "start" }) && File.ReadAllBytes(target).SequenceEqual(original), "start failed after stop: rolled back, restarted once more");
            var gone = new ScriptedClients { Gone = true };
            // A client that is no longer current is refused before stop. The guard returning false
            // on the next line is refused too.
            Throws<IOException>(() => run(gone, () => true), "PID/시작시간");
            Throws<IOException>(() => run(new ScriptedClients(), () => false), "보호조건");
            Check(gone.Calls.Count == 0 && File.ReadAllBytes(target).SequenceEqual(original), "refused before any write");
            var works = new ScriptedClients();
            // Calls stop then start, returns PID 11, and the file holds the wanted bytes.
            Check(run(works, () => true).Pid == 11 && works.Calls.SequenceEqual(new[] { "stop", "start" }) && File.ReadAllBytes(target).SequenceEqual(wanted), "applied and restarted");
            // The file already holds the wanted bytes, so no stop or start is added and the same
            // client, PID 10, comes back.
            Check(run(works, () => true).Pid == 10 && works.Calls.Count == 2, "unchanged: no restart");
        }
        static void RestartBudgetRule() {
            var budget = new RestartBudget();
            var t = new DateTime(2026, 1, 1);
            // At t a restart is taken, at t+29 s it is refused as under 30 s apart, and at t+30 s
            // and t+60 s it is taken: three in all.
            Check(budget.Take(t) && !budget.Take(t.AddSeconds(29)) && budget.Take(t.AddSeconds(30)) && budget.Take(t.AddSeconds(60)), "30 s apart");
            // At t+5 min and at one second short of t+10 min three restarts are still inside the
            // 10-minute window and it is refused. At t+10 min the one at t leaves the window and
            // it is taken again.
            Check(!budget.Take(t.AddMinutes(5)) && !budget.Take(t.AddMinutes(10).AddSeconds(-1)) && budget.Take(t.AddMinutes(10)), "3 in 10 minutes");
        }

        // ---- store server ----
        static void ServerSaveAndReload() {
            // dir is the shared settings folder under the product folder, and stored is where the
            // launcher copy stores server copies.
            string etc = Folder("server"), dir = Storage.DefaultDirectory(etc), stored = Path.Combine(etc, "Server", "FireChanger");
            // The launcher file built in the scratch folder is copied in, so the form and
            // ServerSettings can reach the server through it.
            File.Copy(Path.Combine(scratch, "ETCLauncher.exe"), Path.Combine(etc, "ETCLauncher.exe"));
            var config = Settings(dir, 1, 10, "a.png", 11, 20, "b.png");
            using (var form = Open(dir, true)) {
                Button save = ButtonOf(form, "매장 서버 저장");
                save.PerformClick();
                // The save runs asynchronously, so messages are pumped until the button is enabled
                // again and the state is no longer the request state.
                Pump(() => save.Enabled && form.LatestActivity.State != "요청", "server save");
                Check(form.LatestActivity.State == "완료" && form.LatestActivity.Message.Contains("매장 대표 서버 완료"), "result 완료 with the server's line: " + form.LatestActivity.Message);
                // The label that starts with this machine's name must say the draft matches the
                // server baseline the form now holds.
                Check(Find<Label>(form, l => l.Text.StartsWith(Environment.MachineName)).Text.Contains("서버 확인 기준과 동일"), "the form's baseline is the saved draft");
                form.Close();
            }
            Check(File.ReadAllBytes(Path.Combine(stored, "FireChanger.json")).SequenceEqual(Storage.Bytes(config)) && File.Exists(Path.Combine(stored, "Fire", "b.png")), "draft stored on the server");
            var server = new ServerSettings();
            // Runs the async call on a thread-pool thread and blocks on it, so its awaits don't
            // resume on the calling thread's WinForms context while it is blocked.
            Func<Func<Task<string>>, string> wait = call => Task.Run(call).GetAwaiter().GetResult();
            try {
                // Sending the same draft again is answered with no change.
                Check(wait(() => server.SaveAsync(dir, ServerSettings.Draft(config, dir), CancellationToken.None)).Contains("서버값과 동일"), "same draft again: nochange");
                Check(wait(() => server.ReloadAsync(dir, CancellationToken.None)).Contains("11~20 · b.png"), "reload lists the server's rules");
                File.Delete(Path.Combine(stored, "Fire", "b.png"));
                config.Enabled = false;
                // Deleting an image from the stored copy makes the server differ from the baseline
                // ServerSettings holds. The refusal is a definite non-acceptance, not an uncertain
                // one.
                Check(!Throws<ServerSettings.SaveResultException>(() => wait(() => server.SaveAsync(dir, ServerSettings.Draft(config, dir), CancellationToken.None)), "서버 미접수").Uncertain, "a changed server refuses the old baseline");
                // After the refusal the next save fetches a fresh baseline and completes.
                Check(wait(() => server.SaveAsync(dir, ServerSettings.Draft(config, dir), CancellationToken.None)).Contains("서버 저장 확인 완료"), "the next save fetches the new baseline");
                Check(File.ReadAllBytes(Path.Combine(stored, "FireChanger.json")).SequenceEqual(Storage.Bytes(config)), "new draft stored");
            } finally { server.Dispose(); }
        }
        static void ServerProtocolRules() {
            var sent = new List<Dictionary<string, object>>();
            Dictionary<string, object> next = null;
            // Answers a baseline-only request with baseline b1 and a 64-character hash for the
            // settings JSON. Every other action gets a copy of next, and the reply always echoes
            // the requestId so it matches the request.
            Func<Dictionary<string, object>, CancellationToken, Task<Dictionary<string, object>>> exchange = (request, token) => {
                sent.Add(request);
                var reply = (string)request["action"] == "baseline-only"
                    ? new Dictionary<string, object> { { "status", "baseline" }, { "baselineId", "b1" }, { "hashes", new Dictionary<string, object> { { "FireChanger/FireChanger.json", new string('a', 64) } } } }
                    : new Dictionary<string, object>(next);
                reply["requestId"] = request["requestId"];
                return Task.FromResult(reply);
            };
            // Its hash differs from the baseline's, so the draft is a change the save has to send.
            var files = new List<Dictionary<string, object>> { new Dictionary<string, object> { { "path", "FireChanger/FireChanger.json" }, { "sha256", new string('b', 64) } } };
            var server = new ServerSettings();
            Func<List<Dictionary<string, object>>, string> save = draft => server.SaveProtocolAsync(draft, CancellationToken.None, exchange).GetAwaiter().GetResult();
            next = new Dictionary<string, object> { { "status", "pending" } };
            // A pending reply ends the save without a result but keeps the request open.
            Check(save(files).Contains("서버 동기화 대기") && server.HasPendingRequest, "pending keeps the request");
            string id = server.PendingRequestId;
            // The first save asks for the baseline and then sends apply carrying the request id
            // that stays pending.
            Check(sent.Select(r => r["action"]).SequenceEqual(new[] { "baseline-only", "apply" }) && (string)sent[1]["requestId"] == id, "baseline, then apply");
            next = new Dictionary<string, object> { { "status", "unknown" } };
            Check(Throws<ServerSettings.SaveResultException>(() => save(files)).Uncertain && server.PendingRequestId == id, "unknown keeps the request");
            // With a request open, the save sends only apply-status for that id and no new apply.
            Check(sent.Count == 3 && (string)sent[2]["action"] == "apply-status" && (string)sent[2]["requestId"] == id, "an open request is only queried with apply-status");
            next = new Dictionary<string, object> { { "status", "failed" }, { "acceptance", "not-accepted" } };
            // A null draft is enough here, since an open request is only queried. A definite
            // not-accepted releases the request, and the failure is not uncertain.
            Check(!Throws<ServerSettings.SaveResultException>(() => save(null)).Uncertain && !server.HasPendingRequest, "not-accepted releases the request");
            next = new Dictionary<string, object> { { "status", "saved" } };
            // sent[4] is a fresh baseline-only because the request was released. A saved status
            // with no server list leaves the result uncertain and the new request open.
            Check(Throws<ServerSettings.SaveResultException>(() => save(files)).Uncertain && server.HasPendingRequest, "saved without servers stays uncertain");
            Check((string)sent[4]["action"] == "baseline-only", "not-accepted released the baseline");
            next["servers"] = new object[] { new Dictionary<string, object> { { "success", true } }, new Dictionary<string, object> { { "success", false } } };
            // One server out of two reporting failure also keeps it uncertain.
            Check(Throws<ServerSettings.SaveResultException>(() => save(files)).Uncertain && server.HasPendingRequest, "saved with a failed server stays uncertain");
            next["servers"] = new object[] { new Dictionary<string, object> { { "success", true } } };
            // With every listed server successful the save completes and the request is closed.
            Check(save(files).Contains("서버 저장 확인 완료") && !server.HasPendingRequest, "saved by every server completes");
            server = new ServerSettings(); sent.Clear();
            // A fresh ServerSettings with no baseline, facing a server whose baseline hash is not
            // in the expected format.
            exchange = (request, token) => { sent.Add(request); return Task.FromResult(new Dictionary<string, object> { { "requestId", request["requestId"] }, { "status", "baseline" }, { "baselineId", "b2" }, { "hashes", new Dictionary<string, object> { { "x", "abc" } } } }); };
            Throws<IOException>(() => save(files), "해시 형식");
            // Only the baseline request was sent, so a malformed hash stops the save before any
            // apply.
            Check(sent.Count == 1, "no apply after a bad baseline hash");
        }
        static void ServerDraftRules() {
            string dir = Folder("draft");
            var config = Settings(dir, 1, 10, "a.png", 21, 30, "b.png");
            // A.png differs from a.png only in case and has no file of its own, so the draft must
            // list it once under a.png.
            config.Rules.Add(new SeatImage { Start = 11, End = 20, File = "A.png" });
            var draft = ServerSettings.Draft(config, dir);
            // Paths are relative to the FireChanger folder and come in the order shown, with the
            // settings JSON last.
            Check(draft.Select(f => (string)f["path"]).SequenceEqual(new[] { "FireChanger/Fire/a.png", "FireChanger/Fire/b.png", "FireChanger/FireChanger.json" }), "paths, a shared image once");
            // The JSON entry hashes the in-memory configuration's bytes, including the A.png rule
            // that was never saved to disk.
            Check((string)draft[2]["sha256"] == ApplyEngine.Hash(Storage.Bytes(config)), "settings JSON hash");
            // A 1800 by 1600 bitmap saved as BMP, made large enough to hit the per-image limit
            // that the error names.
            Picture(Path.Combine(dir, "Fire", "large.bmp"), Color.White, 1800, 1600);
            config.Rules = new List<SeatImage> { new SeatImage { Start = 1, End = 1, File = "large.bmp" } };
            Throws<IOException>(() => ServerSettings.Draft(config, dir), "8MB");
            int size = Picture(Path.Combine(dir, "Fire", "0.bmp"), Color.White, 1400, 1400).Length;
            config.Rules.Clear();
            // Adds floor(32 MiB / size) + 1 copies of the same BMP, one per seat, so their total
            // must exceed the overall 32MB limit even though each image alone is under the
            // per-image limit.
            for (int i = 0; i <= 32 * 1024 * 1024 / size; i++) {
                if (i > 0) File.Copy(Path.Combine(dir, "Fire", "0.bmp"), Path.Combine(dir, "Fire", i + ".bmp"));
                config.Rules.Add(new SeatImage { Start = i + 1, End = i + 1, File = i + ".bmp" });
            }
            Throws<IOException>(() => ServerSettings.Draft(config, dir), "전체 32MB");
            // link.png is a symbolic link to a.png inside the Fire folder, and a draft that names
            // it must be refused.
            Process.Start("ln", "-s \"" + Path.Combine(dir, "Fire", "a.png") + "\" \"" + Path.Combine(dir, "Fire", "link.png") + "\"").WaitForExit();
            config.Rules = new List<SeatImage> { new SeatImage { Start = 1, End = 1, File = "link.png" } };
            Throws<IOException>(() => ServerSettings.Draft(config, dir), "연결된 이미지");
        }
    }
}
