/*
 * Runs the PrepareMOJO program end to end from tests. Each test builds a disc image in its own
 * temp folder and opens the program's form on a separate STA thread through reflection. It sets
 * the form's private fields, presses buttons and reads the status text. It then checks that the
 * saved .mojo archive holds the disc's source files byte for byte. Start runs external tools and
 * returns their exit codes, and Window routes every control access through Invoke onto the form's
 * thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class PrepareMojoTests : IDisposable
{
    static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Each test gets a fresh folder, because xUnit creates one instance per test and the Guid
    /// makes every name unique.
    /// </summary>
    readonly string temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mojo-test-" + Guid.NewGuid().ToString("N"))).FullName;

    public PrepareMojoTests()
    {
        // The WSL stand-in's distributions and the build's cache live in this test's own folder.
        Environment.SetEnvironmentVariable("WSL_STUB_HOME", Path.Combine(temp, "wsl"));
        // Processes started later inherit these variables, so the tools the tests launch see this
        // instance's folders.
        Environment.SetEnvironmentVariable("XDG_CACHE_HOME", Path.Combine(temp, "cache"));
    }

    /// <summary>
    /// The recursive delete removes the disc, cache and output, and it throws if any file there is
    /// still open.
    /// </summary>
    public void Dispose() { Directory.Delete(temp, true); }

    static int Start(string file, params string[] arguments)
    {
        // Each argument is wrapped in double quotes, so paths with spaces, parentheses, ampersands
        // or apostrophes reach the tool as one argument.
        using (var process = Process.Start(new ProcessStartInfo(file, string.Join(" ", arguments.Select(a => "\"" + a + "\""))) { UseShellExecute = false }))
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    /// <summary>
    /// Most callers ignore the exit code, and only SelfTestWslNeedsUbuntu asserts that it is 0.
    /// </summary>
    static int InstallUbuntu() { return Start("wsl.exe", "--install", "-d", "Ubuntu-24.04"); }

    /// <summary>An ISO 9660 image of two files, one of bigBytes random bytes (large enough to stop a build midway).</summary>
    string Disc(int bigBytes = 100000)
    {
        var files = Directory.CreateDirectory(Path.Combine(temp, "disc files"));
        File.WriteAllText(Path.Combine(files.FullName, "SYSTEM.CNF"), "BOOT2 = cdrom0:\\SLUS_000.00;1\n");
        var data = new byte[bigBytes];
        // The fixed seed makes BIG.BIN the same on every run.
        new Random(7).NextBytes(data);
        File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(files.FullName, "DATA")).FullName, "BIG.BIN"), data);
        // The name mixes '!', '&', an apostrophe and spaces so that the program's handling of such
        // paths gets exercised.
        var iso = Path.Combine(temp, "MOJO! (USA) & 'disc'.iso");
        // The whole "disc files" tree becomes the image's root, and a nonzero exit fails the test.
        Assert.Equal(0, Start("xorriso", "-as", "mkisofs", "-quiet", "-o", iso, files.FullName));
        return iso;
    }

    /// <summary>The same disc as a .cue and its .bin: each 2048-byte sector in a raw 2352-byte MODE2 sector.</summary>
    string Cue(string iso)
    {
        var data = File.ReadAllBytes(iso);
        using (var bin = File.Create(Path.Combine(temp, "MOJO (Track 1).bin")))
            for (int sector = 0; sector < data.Length; sector += 2048)
            {
                // Each raw sector is 24 + 2048 + 280 = 2352 bytes, with the data at offset 24 as
                // in a MODE2 Form 1 sector. The header and error-correction areas are left as
                // zeros.
                bin.Write(new byte[24], 0, 24);
                bin.Write(data, sector, 2048);
                bin.Write(new byte[280], 0, 280);
            }
        var cue = Path.Combine(temp, "MOJO.cue");
        // The cue names the bin by a relative path, so it resolves next to MOJO.cue in the temp
        // folder.
        File.WriteAllText(cue, "FILE \"MOJO (Track 1).bin\" BINARY\r\n  TRACK 01 MODE2/2352\r\n    INDEX 01 00:00:00\r\n");
        return cue;
    }

    static void WaitFor(Func<bool> condition)
    {
        // Polls every 100 ms and fails the test once two minutes pass with the condition still
        // false.
        for (var clock = Stopwatch.StartNew(); !condition(); Thread.Sleep(100))
            Assert.True(clock.Elapsed < TimeSpan.FromMinutes(2), "timed out");
    }

    /// <summary>The program's own window, created as Main creates it, on a UI thread of its own.</summary>
    sealed class Window : IDisposable
    {
        /// <summary>
        /// Passing true makes a missing type throw instead of returning null.
        /// </summary>
        static readonly Type Type = System.Type.GetType("PrepareMojo, PrepareMOJO", true);
        readonly Form form;
        readonly Thread thread;

        public Window(string disc = null, string output = null)
        {
            var shown = new ManualResetEventSlim();
            // Passing true lets CreateInstance use a non-public parameterless constructor.
            form = (Form)Activator.CreateInstance(Type, true);
            form.Shown += delegate { shown.Set(); };
            // Application.Run needs its own STA thread. Making it a background thread means a form
            // that never closes cannot keep the test process alive.
            thread = new Thread(() => Application.Run(form)) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Waiting for Shown guarantees the form's handle exists, which Invoke needs.
            Assert.True(shown.Wait(30000));
            Do(() => { if (disc != null) this["disc"].Text = disc; if (output != null) this["output"].Text = output; });
        }

        /// <summary>
        /// Reads a private instance field by name. The returned control's properties must only be
        /// used inside Do or Get, on the UI thread.
        /// </summary>
        public Control this[string name] { get { return (Control)Type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form); } }
        /// <summary>
        /// Invoke blocks until the delegate has run on the UI thread, then returns its boxed
        /// result.
        /// </summary>
        public T Get<T>(Func<T> read) { return (T)form.Invoke(read); }
        public void Do(Action action) { form.Invoke(action); }
        public string Status { get { return Get(() => this["status"].Text); } }
        public bool Enabled(string button) { return Get(() => this[button].Enabled); }
        public void Click(string button) { Do(() => ((Button)this[button]).PerformClick()); }
        public void Close() { Do(form.Close); }

        /// <summary>Presses Prepare and waits until the run has ended and the button is enabled again.</summary>
        public string Prepare()
        {
            Click("prepare");
            WaitFor(() => Enabled("prepare"));
            return Status;
        }

        public void Dispose()
        {
            // BeginInvoke keeps Dispose from blocking on a busy UI thread, and Join gives up after
            // 10 seconds.
            form.BeginInvoke((Action)form.Close);
            thread.Join(10000);
        }
    }

    static void AssertMojoHolds(string mojo, string files)
    {
        using (var zip = ZipFile.OpenRead(mojo))
        {
            var names = Directory.GetFiles(files, "*", SearchOption.AllDirectories);
            // Directory entries have an empty Name. Excluding them means the counts match only
            // when the archive has no extra files.
            Assert.Equal(names.Length, zip.Entries.Count(e => e.Name != ""));
            foreach (var name in names)
                using (var entry = zip.GetEntry(name.Substring(files.Length + 1)).Open())
                using (var copy = new MemoryStream())
                {
                    entry.CopyTo(copy);
                    Assert.Equal(File.ReadAllBytes(name), copy.ToArray());
                }
        }
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void PrepareBuildsTheMojoFromTheDisc(bool cue)
    {
        // Installs Ubuntu first so that the build can run.
        InstallUbuntu();
        var iso = Disc();
        var mojo = Path.Combine(temp, "saved here", "MOJO-runtime.mojo");
        using (var window = new Window(cue ? Cue(iso) : iso, mojo))
        {
            Assert.Equal("Ready! Open the player and choose your prepared file once.", window.Prepare());
            Assert.True(window.Enabled("play"));
            Assert.Contains("== Building from", window.Get(() => window["details"].Text));
        }
        // The archive is checked only after the window is disposed.
        AssertMojoHolds(mojo, Path.Combine(temp, "disc files"));
    }

    [Fact]
    public void PrepareSaysWhatStopsIt()
    {
        InstallUbuntu();
        var notADisc = Path.Combine(temp, "notes.iso");
        File.WriteAllText(notADisc, "not a disc image");
        using (var window = new Window(output: Path.Combine(temp, "MOJO-runtime.mojo")))
        {
            window.Click("prepare");
            // With no disc chosen, the status is readable right after the click without waiting
            // for a run.
            Assert.Equal("Choose your MOJO! USA disc first.", window.Status);
            window.Do(() => window["disc"].Text = notADisc);
            Assert.StartsWith("Preparation stopped.", window.Prepare());
            Assert.True(window.Enabled("browse") && window.Enabled("save"));
            Assert.False(window.Enabled("play") || window.Enabled("cancel"));
        }
    }

    [Fact]
    public void StopEndsTheBuildAndPrepareResumes()
    {
        InstallUbuntu();
        var mojo = Path.Combine(temp, "MOJO-runtime.mojo");
        using (var window = new Window(Disc(64 << 20), mojo))
        {
            window.Click("prepare");
            WaitFor(() => window.Enabled("cancel"));
            // Closing mid-run is expected to leave the window open, with a status telling the user
            // to Stop.
            window.Close();
            Assert.Equal("Select Stop, wait for preparation to stop, then close this window.", window.Status);
            window.Click("cancel");
            WaitFor(() => window.Enabled("prepare"));
            Assert.Equal("Stopped. Select Prepare again to resume using your local cache.", window.Status);
            Assert.True(window.Enabled("browse") && window.Enabled("save"));
            Assert.False(File.Exists(mojo));
            // pgrep exits 1 when no running command line contains the temp path, so every process
            // working in this test's folder has ended.
            WaitFor(() => Start("pgrep", "-f", temp) == 1);
            // Only top-level files must be gone, so subdirectories of the cache may remain for the
            // resumed run.
            Assert.Empty(Directory.GetFiles(Path.Combine(temp, "cache", "mojo-web-preparer"), "*.*", SearchOption.TopDirectoryOnly));
            Assert.StartsWith("Ready!", window.Prepare());
        }
        AssertMojoHolds(mojo, Path.Combine(temp, "disc files"));
    }

    [Fact]
    public void InstallUbuntuFromTheWindow()
    {
        using (var window = new Window(Disc(), Path.Combine(temp, "MOJO-runtime.mojo")))
        {
            // Without Ubuntu, Prepare ends by asking for the install and showing the install
            // button.
            Assert.StartsWith("One-time requirement: install Ubuntu 24.04", window.Prepare());
            Assert.True(window.Get(() => window["install"].Visible));
            window.Click("install");
            Assert.StartsWith("Finish Ubuntu's setup prompts", window.Status);
            // Completion is detected by os-release appearing for the distribution under the wsl
            // folder set in the constructor.
            WaitFor(() => File.Exists(Path.Combine(temp, "wsl", "Ubuntu-24.04", "os-release")));
            Assert.StartsWith("Ready!", window.Prepare());
            Assert.False(window.Get(() => window["install"].Visible));
        }
    }

    [Fact]
    public void SelfTestChecksTheBundle()
    {
        Assert.Equal(0, Start("mono", Path.Combine(Folder, "PrepareMOJO.exe"), "--self-test"));
        var copy = Directory.CreateDirectory(Path.Combine(temp, "copy")).FullName;
        foreach (var name in new[] { "PrepareMOJO.exe", "prepare.sh", "sources.zip" }) File.Copy(Path.Combine(Folder, name), Path.Combine(copy, name));
        // A single appended newline makes the self-test exit 1, so the check depends on
        // prepare.sh's exact bytes.
        File.AppendAllText(Path.Combine(copy, "prepare.sh"), "\n");
        Assert.Equal(1, Start("mono", Path.Combine(copy, "PrepareMOJO.exe"), "--self-test"));
    }

    [Fact]
    public void SelfTestWslNeedsUbuntu()
    {
        // The self-test exits 2 before Ubuntu is installed and 0 after.
        Assert.Equal(2, Start("mono", Path.Combine(Folder, "PrepareMOJO.exe"), "--self-test-wsl"));
        Assert.Equal(0, InstallUbuntu());
        Assert.Equal(0, Start("mono", Path.Combine(Folder, "PrepareMOJO.exe"), "--self-test-wsl"));
    }
}
