/*
 * Replaces an installed launcher with the contents of a ZIP update package and then restarts it.
 * Main reads the command-line options, checks the install folder, the package size and its SHA-256
 * against the given hash, waits for the calling launcher process to exit, and only then calls
 * ApplyPackage. ApplyPackage uses ExtractAllowed to unpack a whitelisted set of entries into a
 * staging folder, then swaps each file into place with a per-file backup, rolling back in reverse
 * order if any step throws. Success returns 0; any failure is appended to a temp log, optionally
 * shown in a dialog, and returns 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace AIONLauncherUpdater
{
    internal static class Program
    {
        private const string LauncherName = "AION遠征-公益服登入器.exe";
        /// <summary>
        /// 100 MiB (104,857,600 bytes), used both as the limit on the package file size and on the
        /// sum of uncompressed entry lengths.
        /// </summary>
        private const long MaxArchiveBytes = 100L * 1024L * 1024L;
        /// <summary>
        /// Counts every ZIP entry, including the skipped "motion/" folder entry.
        /// </summary>
        private const int MaxEntryCount = 100;

        [STAThread]
        private static int Main(string[] args)
        {
            // Declared outside the try so the catch block can still tell whether the install path
            // was read and whether quiet or no-restart were set.
            string install = null;
            string package = null;
            bool quiet = false;
            bool noRestart = false;
            try
            {
                var options = ParseOptions(args);
                quiet = options.ContainsKey("quiet");
                noRestart = options.ContainsKey("no-restart");
                install = Require(options, "install");
                package = Require(options, "package");
                string expectedHash = Require(options, "sha");
                string launch = Require(options, "launch");
                // The launch name must match LauncherName, ignoring case, since the rest of the
                // code always uses that constant rather than this value.
                if (!string.Equals(launch, LauncherName, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("登入器程式名稱與更新包不符。");
                int parent;
                // Zero is accepted and means there is no parent to wait for (see WaitForParent).
                if (!int.TryParse(Require(options, "parent"), out parent) || parent < 0)
                    throw new InvalidDataException("登入器程序編號無效。");
                if (!Regex.IsMatch(expectedHash, "^[0-9a-fA-F]{64}$"))
                    throw new InvalidDataException("更新包校驗碼無效。");

                install = Path.GetFullPath(install);
                package = Path.GetFullPath(package);
                if (!Directory.Exists(install) || !File.Exists(Path.Combine(install, LauncherName)))
                    throw new DirectoryNotFoundException("找不到完整的登入器安裝資料夾。");
                if (!File.Exists(package) || new FileInfo(package).Length > MaxArchiveBytes)
                    throw new InvalidDataException("找不到有效的登入器更新包。");
                if (!string.Equals(Hash(package), expectedHash, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("登入器更新包 SHA-256 校驗失敗。");

                // Waiting comes after all checks, so a bad package is rejected without waiting,
                // and before ApplyPackage, so the launcher's files are no longer held by the
                // running process.
                WaitForParent(parent);
                ApplyPackage(package, install);
                if (!noRestart) StartLauncher(install);
                return 0;
            }
            catch (Exception ex)
            {
                string log = Path.Combine(Path.GetTempPath(), "AION-Expedition-Launcher-update-error.log");
                // Appends one line per failure, using the sortable "s" timestamp format plus the
                // full exception text; a failure to write the log is ignored so the rest of the
                // handler still runs.
                try { File.AppendAllText(log, DateTime.Now.ToString("s") + " " + ex + Environment.NewLine, Encoding.UTF8); } catch { }
                // After a failure, the launcher is still started again, unless no-restart was given
                // or the install path was never read.
                if (!noRestart && !string.IsNullOrEmpty(install))
                {
                    try { StartLauncher(install); } catch { }
                }
                if (!quiet)
                    MessageBox.Show("登入器更新未完成，原檔已保留或回復。\n\n" + ex.Message + "\n\n詳細記錄：" + log,
                        "AION遠征-公益服登入器", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 1;
            }
        }

        /// <summary>
        /// Every argument must start with "--". The keys quiet and no-restart are flags stored as
        /// "true"; any other key consumes the next argument as its value. For example, "--install
        /// D:\L --quiet" gives install = "D:\L" and quiet = "true". Keys compare without case, so
        /// "--SHA" after "--sha" is rejected as a duplicate.
        /// </summary>
        private static Dictionary<string, string> ParseOptions(string[] args)
        {
            var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < args.Length; i++)
            {
                string key = args[i];
                if (!key.StartsWith("--", StringComparison.Ordinal))
                    throw new ArgumentException("登入器更新參數無效。");
                key = key.Substring(2);
                if (options.ContainsKey(key)) throw new ArgumentException("重複的登入器更新參數。");
                if (key == "quiet" || key == "no-restart") { options.Add(key, "true"); continue; }
                // A valued key as the last argument has nothing to consume, so it is rejected.
                if (++i >= args.Length) throw new ArgumentException("登入器更新參數缺少內容。");
                options.Add(key, args[i]);
            }
            return options;
        }

        /// <summary>
        /// Treats a missing key and a blank value the same way, so an empty string such as --sha ""
        /// fails here rather than in a later check.
        /// </summary>
        private static string Require(Dictionary<string, string> options, string key)
        {
            string value;
            if (!options.TryGetValue(key, out value) || string.IsNullOrWhiteSpace(value))
                throw new ArgumentException("缺少登入器更新參數：" + key);
            return value;
        }

        private static void WaitForParent(int pid)
        {
            // Pid 0 comes from the caller and skips the wait entirely.
            if (pid == 0) return;
            try
            {
                using (var process = Process.GetProcessById(pid))
                {
                    if (!process.WaitForExit(60000))
                        throw new TimeoutException("登入器沒有在 60 秒內正常退出。");
                }
            }
            catch (ArgumentException) { }
        }

        private static void ApplyPackage(string package, string install)
        {
            // Staging lives beside the package; because files there are created with
            // FileMode.CreateNew, a leftover file of the same name makes extraction throw.
            string stage = Path.Combine(Path.GetDirectoryName(package), "unpacked");
            Directory.CreateDirectory(stage);
            var extracted = ExtractAllowed(package, stage);

            // Each run gets its own backup folder under the install directory, named by UTC time
            // to the second plus a 32-digit GUID, so two runs in the same second do not collide.
            string backup = Path.Combine(install, ".launcher-backups",
                DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(backup);
            var changed = new List<ChangedFile>();
            try
            {
                foreach (string relative in extracted)
                {
                    string relativeFile = relative.Replace('/', Path.DirectorySeparatorChar);
                    string source = Path.Combine(stage, relativeFile);
                    string target = Path.Combine(install, relativeFile);
                    string old = Path.Combine(backup, relativeFile);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    Directory.CreateDirectory(Path.GetDirectoryName(old));

                    // The new file is first copied next to the target so that File.Replace or
                    // File.Move works inside one folder; the finally below deletes this copy if it
                    // was not consumed.
                    string incoming = target + ".incoming-" + Guid.NewGuid().ToString("N");
                    File.Copy(source, incoming, false);
                    bool existed = File.Exists(target);
                    try
                    {
                        // File.Replace moves the current target to the backup path and puts the
                        // new file in its place; the last argument tells it to ignore metadata
                        // merge errors.
                        if (existed) File.Replace(incoming, target, old, true);
                        else File.Move(incoming, target);
                        // A file is recorded only after its swap succeeds, so rollback touches
                        // only files this run actually changed.
                        changed.Add(new ChangedFile { Target = target, Backup = old, Existed = existed });
                    }
                    finally { if (File.Exists(incoming)) File.Delete(incoming); }
                }
            }
            catch (Exception ex)
            {
                Exception rollbackError = null;
                // Undoes changes newest first: replaced files get their backup put back, and files
                // that did not exist before are deleted.
                for (int i = changed.Count - 1; i >= 0; i--)
                {
                    var item = changed[i];
                    try
                    {
                        if (item.Existed)
                        {
                            if (File.Exists(item.Target)) File.Replace(item.Backup, item.Target, null, true);
                            else File.Move(item.Backup, item.Target);
                        }
                        else if (File.Exists(item.Target)) File.Delete(item.Target);
                    }
                    catch (Exception rollback) { rollbackError = rollback; }
                }
                // Only the last rollback error is kept; it is paired with the original error so
                // both appear in the log.
                if (rollbackError != null)
                    throw new IOException("登入器更新及回復均未完成；舊檔保存在 " + backup, new AggregateException(ex, rollbackError));
                throw new IOException("登入器更新失敗；原檔已回復。備份位於 " + backup, ex);
            }
        }

        private static List<string> ExtractAllowed(string package, string stage)
        {
            var result = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long totalSize = 0;
            using (var stream = File.OpenRead(package))
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                // An archive with zero entries or more than 100 is rejected before anything is
                // written.
                if (zip.Entries.Count < 1 || zip.Entries.Count > MaxEntryCount)
                    throw new InvalidDataException("登入器更新包檔案數量不正確。");
                foreach (var entry in zip.Entries)
                {
                    string name = entry.FullName;
                    // The directory entry for the motion folder is allowed but produces no file
                    // and is not returned.
                    if (name == "motion/") continue;
                    if (!AllowedName(name) || !seen.Add(name))
                        throw new InvalidDataException("登入器更新包含有不允許或重複的路徑：" + name);
                    if (entry.Length < 0 || entry.Length > 32L * 1024L * 1024L)
                        throw new InvalidDataException("登入器更新包含有過大的檔案。");
                    // checked makes an overflow of the running total throw instead of wrapping
                    // around past the limit.
                    totalSize = checked(totalSize + entry.Length);
                    if (totalSize > MaxArchiveBytes) throw new InvalidDataException("登入器更新包展開後過大。");

                    string output = Path.Combine(stage, name.Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(output));
                    using (var input = entry.Open())
                    using (var file = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        byte[] buffer = new byte[64 * 1024];
                        long actual = 0;
                        int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            actual += read;
                            // Declared lengths come from the archive header, so the bytes actually
                            // read are counted too; reading more than declared or more than 32 MiB
                            // stops extraction.
                            if (actual > entry.Length || actual > 32L * 1024L * 1024L)
                                throw new InvalidDataException("登入器更新檔案長度不符。");
                            file.Write(buffer, 0, read);
                        }
                        if (actual != entry.Length) throw new InvalidDataException("登入器更新檔案未完整解壓。");
                    }
                    result.Add(name);
                }
            }
            // Whatever else is present, the package must include the launcher executable itself.
            if (!seen.Contains(LauncherName))
                throw new InvalidDataException("登入器更新包缺少主程式。");
            // Names are returned in archive order with forward slashes, as ApplyPackage expects.
            return result;
        }

        private static bool AllowedName(string name)
        {
            // Backslashes and colons are refused so that a name cannot carry a Windows separator
            // or drive letter into Path.Combine.
            if (string.IsNullOrWhiteSpace(name) || name.IndexOf('\\') >= 0 || name.IndexOf(':') >= 0) return false;
            // Matches names such as "motion/frame-007.jpg": exactly three digits, lowercase,
            // case-sensitive, unlike the fixed list below.
            if (Regex.IsMatch(name, "^motion/frame-[0-9]{3}\\.jpg$", RegexOptions.CultureInvariant)) return true;
            string[] allowed = {
                LauncherName, LauncherName + ".config", "LauncherUpdater.exe",
                "fallen-tower-bg.jpg", "AION遠征-公益服.ico", "AION-亞洲服.ico",
                "launcher-bg.png", "launcher.config.json", "notice.txt", "a11.mp3"
            };
            foreach (var item in allowed)
                if (string.Equals(name, item, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private static string Hash(string path)
        {
            // Produces 64 lowercase hex characters by removing the dashes BitConverter puts
            // between bytes.
            using (var stream = File.OpenRead(path))
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        private static void StartLauncher(string install)
        {
            string path = Path.Combine(install, LauncherName);
            // Returns without error when the executable is missing, so the restart attempt in
            // Main's catch block cannot fail on that case.
            if (!File.Exists(path)) return;
            var info = new ProcessStartInfo(path);
            info.UseShellExecute = false;
            info.WorkingDirectory = install;
            Process.Start(info);
        }

        /// <summary>
        /// One record per file swapped in by ApplyPackage, holding what rollback needs: where the
        /// file went, where its old copy was moved, and whether there was an old copy at all.
        /// </summary>
        private sealed class ChangedFile
        {
            public string Target;
            public string Backup;
            public bool Existed;
        }
    }
}
