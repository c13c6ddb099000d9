/*
 * Tests run the built updater as a separate process against an install folder and a zip package
 * that each test builds in its own temp folder. Args assembles the command line and Run starts it
 * under mono. Each test then checks the install files, the one log file and whether the launcher
 * wrote its start file. Run points TMPDIR at the test's folder, and Log expects exactly one .log
 * file there. Dispose deletes that folder after each test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

// Runs the built LauncherUpdater.exe under mono, as the launcher starts it, on installs and
// packages made in a temp folder of each test's own.
public sealed class UpdaterTests : IDisposable
{
    private static readonly DirectoryInfo Output = new DirectoryInfo(AppContext.BaseDirectory);
    /// <summary>
    /// For an output folder of &lt;root&gt;/tests/bin/Debug/&lt;tfm&gt;, the four parents climb
    /// through Debug, bin and tests to the repo root, and Config becomes "Debug". The updater and
    /// launcher must therefore be built with the test project's configuration.
    /// </summary>
    private static readonly string Root = Output.Parent.Parent.Parent.Parent.FullName;
    private static readonly string Config = Output.Parent.Name;
    private static readonly string Updater = Path.Combine(Root, "src", "bin", Config, "net48", "LauncherUpdater.exe");
    /// <summary>
    /// Single throws unless that bin folder holds exactly one .exe, so any build output beyond the
    /// launcher breaks every test.
    /// </summary>
    private static readonly string StubLauncher =
        Directory.GetFiles(Path.Combine(Root, "stubs", "Launcher", "bin", Config, "net48"), "*.exe").Single();
    private static readonly string LauncherName = Path.GetFileName(StubLauncher);

    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets a fresh folder.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("updater-test-").FullName;
    private string Install => Path.Combine(dir, "install");
    /// <summary>
    /// Files leaves this out, so a restart does not change the compared contents. LauncherStarted
    /// polls for it.
    /// </summary>
    private string Started => Path.Combine(Install, "launcher-started.txt");

    public void Dispose() => Directory.Delete(dir, true);

    private static byte[] Text(string text) => Encoding.UTF8.GetBytes(text);

    /// <summary>
    /// The "old" text in notice.txt is what later assertions look for in backups and after
    /// refusals.
    /// </summary>
    private void MakeInstall(byte[] launcher)
    {
        Directory.CreateDirectory(Install);
        File.WriteAllBytes(Path.Combine(Install, LauncherName), launcher);
        File.WriteAllText(Path.Combine(Install, "notice.txt"), "old");
    }

    // Each package sits in a folder of its own, since the updater unpacks beside it. A null
    // content makes a bare directory entry.
    private string MakeZip(params (string Name, byte[] Content)[] entries)
    {
        string path = Path.Combine(dir, "package", "update.zip");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            foreach (var (name, content) in entries)
            {
                // Every entry is opened and disposed, so a null content still creates the entry,
                // just with no bytes.
                using var stream = zip.CreateEntry(name).Open();
                if (content != null) stream.Write(content);
            }
        return path;
    }

    /// <summary>
    /// Gives 64 uppercase hex characters, which the sha refusal cases overwrite by position.
    /// </summary>
    private static string Sha(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));

    /// <summary>
    /// Starts a process and waits for it to end, so the id passed as --parent is one whose process
    /// has already exited.
    /// </summary>
    private static int ExitedPid()
    {
        using var process = Process.Start("true");
        process.WaitForExit();
        return process.Id;
    }

    /// <summary>
    /// The hash is computed from the package already on disk, so MakeZip must run first.
    /// --no-restart is added only when restart is false.
    /// </summary>
    private List<string> Args(string package, bool restart) => new List<string> {
        "--install", Install, "--package", package, "--sha", Sha(package),
        "--launch", LauncherName, "--parent", ExitedPid().ToString(), "--quiet" }
        .Concat(restart ? new string[0] : new[] { "--no-restart" }).ToList();

    private int Run(IEnumerable<string> args)
    {
        var info = new ProcessStartInfo("mono") { ArgumentList = { Updater } };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        info.Environment["TMPDIR"] = dir;
        using var process = Process.Start(info);
        // After 60 seconds the assertion fails the test instead of hanging.
        Assert.True(process.WaitForExit(60000), "the updater did not finish");
        return process.ExitCode;
    }

    private string Log => File.ReadAllText(Directory.GetFiles(dir, "*.log").Single());

    /// <summary>
    /// Includes the backup folders, so a refusal that created a backup would fail the equality
    /// check.
    /// </summary>
    private Dictionary<string, string> Files() => Directory.GetFiles(Install, "*", SearchOption.AllDirectories)
        .Where(f => f != Started).ToDictionary(f => f, File.ReadAllText);

    private bool LauncherStarted()
    {
        // Polls up to 100 times, 100 ms apart, for about ten seconds in total.
        for (int i = 0; i < 100 && !File.Exists(Started); i++) Thread.Sleep(100);
        return File.Exists(Started);
    }

    [Fact]
    public void UpdateSwapsFilesKeepsBackupAndRestartsLauncher()
    {
        // The package carries the real launcher bytes so that the restarted program can run.
        MakeInstall(File.ReadAllBytes(StubLauncher));
        string package = MakeZip((LauncherName, File.ReadAllBytes(StubLauncher)), ("notice.txt", Text("new")),
            ("motion/", null), ("motion/frame-001.jpg", Text("frame")));

        Assert.Equal(0, Run(Args(package, restart: true)));

        Assert.Equal("new", File.ReadAllText(Path.Combine(Install, "notice.txt")));
        Assert.Equal("frame", File.ReadAllText(Path.Combine(Install, "motion", "frame-001.jpg")));
        string backup = Directory.GetDirectories(Path.Combine(Install, ".launcher-backups")).Single();
        Assert.Equal("old", File.ReadAllText(Path.Combine(backup, "notice.txt")));
        Assert.True(LauncherStarted());
    }

    [Theory]
    [InlineData("no sha", "缺少登入器更新參數：sha")]
    [InlineData("other launch", "登入器程式名稱與更新包不符")]
    [InlineData("option twice", "重複的登入器更新參數")]
    [InlineData("sha not hex", "更新包校驗碼無效")]
    [InlineData("sha mismatch", "SHA-256 校驗失敗")]
    [InlineData("entry outside", "不允許或重複的路徑：../notice.txt")]
    [InlineData("no launcher", "登入器更新包缺少主程式")]
    public void RefusalLeavesInstallAsItWas(string refusal, string message)
    {
        MakeInstall(File.ReadAllBytes(StubLauncher));
        // The launcher entry here is plain text. Only the sha mismatch case restarts, and in that
        // case the install still holds the real launcher.
        var entries = new List<(string, byte[])> { (LauncherName, Text("new")), ("notice.txt", Text("new")) };
        if (refusal == "entry outside") entries.Add(("../notice.txt", Text("new")));
        if (refusal == "no launcher") entries.RemoveAt(0);
        string package = MakeZip(entries.ToArray());
        // Only the sha mismatch runs without --no-restart: the launcher is started again after it.
        var args = Args(package, restart: refusal == "sha mismatch");
        // RemoveRange(sha, 2) drops both the option and its value.
        int sha = args.IndexOf("--sha");
        if (refusal == "no sha") args.RemoveRange(sha, 2);
        if (refusal == "other launch") args[args.IndexOf("--launch") + 1] = "other.exe";
        // The option name differs only in case, and the expected message treats it as a repeat of
        // --install.
        if (refusal == "option twice") args.AddRange(new[] { "--Install", Install });
        // 'g' is not a hex digit, while the length of 64 still matches a SHA-256 hex string.
        if (refusal == "sha not hex") args[sha + 1] = new string('g', 64);
        // Sixty-four zeros are well-formed hex that differ from the package's real hash.
        if (refusal == "sha mismatch") args[sha + 1] = new string('0', 64);
        var before = Files();

        Assert.Equal(1, Run(args));

        // The dictionaries are compared by path and content.
        Assert.Equal(before, Files());
        Assert.Contains(message, Log);
        if (refusal == "sha mismatch") Assert.True(LauncherStarted());
    }

    [Fact]
    public void FailedSwapRollsBackChangedFiles()
    {
        // The folder named notice.txt makes the third swap fail after two have succeeded.
        MakeInstall(Text("old"));
        // A directory now stands where notice.txt would be swapped in, which is the third entry of
        // the package.
        File.Delete(Path.Combine(Install, "notice.txt"));
        Directory.CreateDirectory(Path.Combine(Install, "notice.txt"));
        string package = MakeZip((LauncherName, Text("new")), ("a11.mp3", Text("mp3")), ("notice.txt", Text("new")));

        Assert.Equal(1, Run(Args(package, restart: false)));

        // The launcher had been replaced and must be back to its old bytes.
        Assert.Equal("old", File.ReadAllText(Path.Combine(Install, LauncherName)));
        Assert.False(File.Exists(Path.Combine(Install, "a11.mp3")));
        // The backup folder is kept even though the swap was rolled back.
        Assert.Single(Directory.GetDirectories(Path.Combine(Install, ".launcher-backups")));
        Assert.Contains("原檔已回復", Log);
    }
}
