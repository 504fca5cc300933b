/*
 * A Windows Forms window that runs a two-stage build inside WSL: it checks two bundled files
 * against SHA-256 hashes held in an embedded resource, finds a Ubuntu 24.04 distribution, runs
 * prepare.sh as root with "install", then as the default user with "build", and streams all output
 * into the details box. Every wsl.exe command line is built by Arguments, which quotes each value
 * with Quote so paths reach bash unchanged. The busy, installing and cancelled flags are set on
 * the UI thread and read by Run on worker threads. Stop writes a cancel marker and signals the
 * build through a second wsl.exe call keyed by runId. Two command-line switches run self-tests and
 * return exit codes instead of showing the window.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class PrepareMojo : Form
{
    const string PlayerUrl = "https://player.example/mojo-ps2-web/";
    /// <summary>
    /// Not readonly: UbuntuReady overwrites it with whichever candidate passed, and every later
    /// wsl.exe call uses that name.
    /// </summary>
    static string Distro = "Ubuntu-24.04";
    /// <summary>
    /// Full path under the Windows system directory, so the launched wsl.exe does not depend on
    /// PATH.
    /// </summary>
    static string WslExe { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "wsl.exe"); } }
    readonly TextBox disc, output, details;
    readonly Label status;
    readonly Button prepare, cancel, install, browse, save, play;
    bool busy, installing, cancelled;
    string runId;
    string script;
    string sources;
    /// <summary>
    /// Holds the process while Run is executing and is reset to null in Run's finally block;
    /// volatile because Run executes on thread-pool threads.
    /// </summary>
    volatile Process active;

    [STAThread]
    static int Main(string[] args)
    {
        // Sends two awkward paths (spaces, quotes, non-ASCII, &, $()) through Arguments and
        // wsl.exe into python3, which prints each argument base64-encoded, so equality with the
        // locally computed base64 proves the quoting survived. Exit codes: 0 pass, 1 exception, 2
        // mismatch, 3 prepare.sh "check" failed.
        if (args.Length == 1 && args[0] == "--self-test-wsl")
        {
            try
            {
                string disc = @"C:\Game Folder\MOJO! (USA).cue";
                string output = @"D:\Game '日本語' & $(literal)\image.iso";
                string probe = "import base64,sys;print('\\n'.join(base64.b64encode(x.encode()).decode() for x in sys.argv[1:]))";
                using (Process p = Process.Start(new ProcessStartInfo(WslExe, Arguments("--distribution", Distro, "--exec", "python3", "-c", probe, disc, output)) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 }))
                {
                    // Carriage returns are removed and the ends trimmed, so only two base64 lines
                    // joined by "\n" are compared with expected.
                    var echoed = p.StandardOutput.ReadToEnd().Replace("\r", "").Trim();
                    p.WaitForExit();
                    var expected = Convert.ToBase64String(Encoding.UTF8.GetBytes(disc)) + "\n" + Convert.ToBase64String(Encoding.UTF8.GetBytes(output));
                    if (p.ExitCode != 0 || echoed != expected) return 2;
                }

                string preparer = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "prepare.sh");
                // Under bash -c, "--" becomes $0 and the Windows path becomes $1; wslpath -u
                // converts it to a Linux path before the script is exec'd with "check". The
                // install and build steps use the same pattern.
                using (Process p = Process.Start(new ProcessStartInfo(WslExe, Arguments("--distribution", Distro, "--exec", "bash", "-c", "exec bash \"$(wslpath -u \"$1\")\" check", "--", preparer)) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true }))
                {
                    // Standard output is drained before WaitForExit so a full redirected pipe
                    // cannot stall the child.
                    p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    return p.ExitCode == 0 ? 0 : 3;
                }
            }
            catch { return 1; }
        }
        if (args.Length == 1 && args[0] == "--self-test")
        {
            // Verifies the bundle hashes, then three Quote cases: plain text passes unchanged, an
            // embedded quote is escaped, and a trailing backslash is doubled before the closing
            // quote. Returns 2 for wrong quoting and 1 for any exception, including a hash
            // mismatch.
            try { VerifyBundle(); if (Quote("abc") != "abc" || Quote("a\"b") != "\"a\\\"b\"" || Quote("C:\\game folder\\") != "\"C:\\game folder\\\\\"") return 2; return 0; }
            catch { return 1; }
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new PrepareMojo());
        return 0;
    }

    /// <summary>
    /// Reads an embedded manifest resource as trimmed text; a missing name yields a null stream,
    /// which the StreamReader constructor rejects with an exception.
    /// </summary>
    static string Resource(string name)
    {
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
        using (var reader = new StreamReader(stream)) return reader.ReadToEnd().Trim();
    }

    /// <summary>
    /// Produces lowercase hex SHA-256 of the file contents (64 characters), matching the format of
    /// the resource lines.
    /// </summary>
    static string Hash(string path) { using (var sha = SHA256.Create())using (var file = File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// The resource's first line is the hash of sources.zip and its second is the hash of
    /// prepare.sh; each line is trimmed so CRLF endings still match. A missing file or a resource
    /// with fewer than two lines throws, and the exception propagates to the caller.
    /// </summary>
    static void VerifyBundle()
    {
        var expected = Resource("mojo.bundle-hashes").Split('\n');
        var folder = AppDomain.CurrentDomain.BaseDirectory;
        if (Hash(Path.Combine(folder, "sources.zip")) != expected[0].Trim() || Hash(Path.Combine(folder, "prepare.sh")) != expected[1].Trim())
            throw new InvalidOperationException("The preparation download is incomplete or damaged. Download and extract a fresh copy.");
    }

    // Preserve spaces, quotes, trailing slashes, and every non-ASCII character.
    internal static string Quote(string value)
    {
        // Values with no whitespace or quote are returned as is; the empty string is excluded so
        // it becomes "" and still counts as one argument.
        if (value.Length > 0 && value.IndexOfAny(new[] { ' ', '\t', '\n', '\r', '"' }) < 0) return value;
        var result = new StringBuilder("\"");
        // Backslashes are only counted here, because under Windows argument parsing their meaning
        // depends on whether a quote follows them.
        int backslashes = 0;
        foreach (var ch in value)
        {
            if (ch == '\\') { backslashes++; continue; }
            // Before a quote, each pending backslash is doubled and one more escapes the quote:
            // a\"b becomes "a\\\"b" (three backslashes, then the quote).
            if (ch == '"') { result.Append('\\', (backslashes * 2) + 1); result.Append(ch); }
            else { result.Append('\\', backslashes); result.Append(ch); }
            backslashes = 0;
        }
        // Pending backslashes at the end are doubled because the closing quote follows: C:\game
        // folder\ becomes "C:\game folder\\".
        result.Append('\\', backslashes * 2);
        return result.Append('"').ToString();
    }
    static string Arguments(params string[] values) { return string.Join(" ", Array.ConvertAll(values, Quote)); }
    /// <summary>
    /// Queues the action onto the UI thread without waiting, and skips it once the form has been
    /// disposed.
    /// </summary>
    void UpdateUi(Action action) { if (!IsDisposed) BeginInvoke(action); }
    void Log(string line)
    {
        // The redirected-stream events deliver null at end of stream; null and empty lines are
        // dropped.
        if (String.IsNullOrEmpty(line)) return;
        UpdateUi(delegate
        {
            // When the log passes 100,000 characters it is cleared before the append, so only
            // recent output stays visible.
            if (details.TextLength > 100000) details.Clear();
            details.AppendText(line + Environment.NewLine);
        });
    }
    void State(string text) { UpdateUi(delegate { status.Text = text; }); }

    /// <summary>
    /// Blocks its worker thread until wsl.exe exits, with both streams read line by line into Log.
    /// The cancellation check comes before the exit-code check, so a stopped build ends in
    /// OperationCanceledException, not in a failure. A non-zero exit throws an
    /// InvalidOperationException whose message the prepare handler shows as the status.
    /// </summary>
    void Run(params string[] arguments)
    {
        var process = new Process();
        process.StartInfo = new ProcessStartInfo(WslExe, Arguments(arguments)) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
        process.OutputDataReceived += (sender, e) => Log(e.Data);
        process.ErrorDataReceived += (sender, e) => Log(e.Data);
        // Assigned before Start and cleared in finally, so it is only non-null while this call
        // runs.
        active = process;
        try
        {
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            process.WaitForExit();
            if (cancelled) throw new OperationCanceledException();
            if (process.ExitCode != 0) throw new InvalidOperationException("Preparation stopped. The details below explain which step needs attention. Your existing game files and saves are kept.");
        }
        finally
        {
            active = null;
            process.Dispose();
        }
    }
    /// <summary>
    /// Tries "Ubuntu-24.04" and then "Ubuntu". Each must report ID ubuntu and VERSION_ID 24.04 from
    /// /etc/os-release within 15 seconds, or it is killed. The first that passes is stored in
    /// Distro. Exceptions are swallowed and the next candidate is tried; returns false if none
    /// pass.
    /// </summary>
    static bool UbuntuReady()
    {
        foreach (var candidate in new[] { "Ubuntu-24.04", "Ubuntu" })
        {
            try
            {
                using (Process p = Process.Start(new ProcessStartInfo(WslExe, Arguments("--distribution", candidate, "--exec", "sh", "-c", ". /etc/os-release; [ \"$ID\" = ubuntu ] && [ \"$VERSION_ID\" = 24.04 ]")) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true }))
                    if (p.WaitForExit(15000) && p.ExitCode == 0) { Distro = candidate; return true; }
                    else if (!p.HasExited) p.Kill();
            }
            catch { }
        }
        return false;
    }

    PrepareMojo()
    {
        disc = new TextBox { ReadOnly = true, Width = 420 };
        output = new TextBox { ReadOnly = true, Width = 420 };
        details = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Font = new Font("Consolas", 9f) };
        status = new Label { Text = "Choose your MOJO! USA disc to begin.", AutoSize = true, MaximumSize = new Size(540, 0) };
        prepare = new Button { Text = "Prepare my game", AutoSize = true };
        cancel = new Button { Text = "Stop", AutoSize = true, Enabled = false };
        install = new Button { Text = "Install Ubuntu for Windows...", AutoSize = true, Visible = false };
        browse = new Button { Text = "Choose disc...", AutoSize = true };
        save = new Button { Text = "Save location...", AutoSize = true };
        play = new Button { Text = "Open the player", AutoSize = true, Enabled = false };

        Text = "Prepare MOJO!";
        ClientSize = new Size(620, 610);
        MinimumSize = new Size(630, 600);
        Font = new Font("Segoe UI", 10f);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(20, 27, 32);
        ForeColor = Color.FromArgb(242, 240, 230);

        // The ten rows are the title, intro, disc heading, disc row, output heading, output row,
        // buttons, status row, log and footer; the log row takes the remaining height at 100
        // percent.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(25), ColumnCount = 1, RowCount = 10 };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 55));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 35));
        layout.Controls.Add(new Label { Text = "Make your game ready.", AutoSize = true, Font = new Font("Segoe UI", 23f, FontStyle.Bold) }, 0, 0);
        layout.Controls.Add(new Label { Text = "Choose your own MOJO! USA PS2 image. This downloads build tools and prepares your private file locally. First setup can take a while.", AutoSize = true, MaximumSize = new Size(550, 0) }, 0, 1);
        layout.Controls.Add(new Label { Text = "1 / YOUR DISC", AutoSize = true, Padding = new Padding(0, 8, 0, 0) }, 0, 2);
        var chooseRow = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
        chooseRow.Controls.Add(disc); chooseRow.Controls.Add(browse);
        layout.Controls.Add(chooseRow, 0, 3);
        layout.Controls.Add(new Label { Text = "2 / YOUR PREPARED FILE", AutoSize = true, Padding = new Padding(0, 8, 0, 0) }, 0, 4);
        var saveRow = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
        saveRow.Controls.Add(output); saveRow.Controls.Add(save);
        layout.Controls.Add(saveRow, 0, 5);
        var actions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(0, 12, 0, 0) };
        actions.Controls.Add(prepare); actions.Controls.Add(cancel); actions.Controls.Add(play); layout.Controls.Add(actions, 0, 6);
        var statusRow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
        statusRow.Controls.Add(status); statusRow.Controls.Add(install); layout.Controls.Add(statusRow, 0, 7);
        layout.Controls.Add(details, 0, 8);
        layout.Controls.Add(new Label { Text = "No game uploads. No changes to your saves. Keep the resulting .mojo file private.", AutoSize = true, Padding = new Padding(0, 10, 0, 0), Font = new Font("Segoe UI", 9f) }, 0, 9);
        Controls.Add(layout);

        foreach (var button in new[] { prepare, cancel, install, browse, save, play }) { button.ForeColor = Color.Black; button.BackColor = Color.FromArgb(212, 239, 99); button.FlatStyle = FlatStyle.Flat; }
        // The default destination is Downloads\MOJO-runtime.mojo under the user profile.
        output.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "MOJO-runtime.mojo");
        browse.Click += delegate
        {
            using (var dialog = new OpenFileDialog { Filter = "MOJO! disc image|*.iso;*.bin;*.cue;*.img", Title = "Choose your own MOJO! USA PS2 disc" })
                if (dialog.ShowDialog(this) == DialogResult.OK) disc.Text = dialog.FileName;
        };
        save.Click += delegate
        {
            using (var dialog = new SaveFileDialog { Filter = "Private MOJO! runtime|*.mojo", FileName = "MOJO-runtime.mojo", DefaultExt = "mojo", AddExtension = true, InitialDirectory = Path.GetDirectoryName(output.Text) })
                if (dialog.ShowDialog(this) == DialogResult.OK) output.Text = dialog.FileName;
        };
        play.Click += delegate
        {
            // Opens the player page in the default browser, then Explorer with the prepared file
            // selected.
            Process.Start(new ProcessStartInfo(PlayerUrl) { UseShellExecute = true });
            Process.Start(new ProcessStartInfo("explorer.exe", "/select," + Quote(output.Text)) { UseShellExecute = true });
        };
        install.Click += delegate
        {
            try
            {
                // The runas verb asks for elevation; declining the prompt throws, and the catch
                // below shows the message in the status.
                Process.Start(new ProcessStartInfo("powershell.exe", "-NoProfile -NoExit -Command \"& wsl.exe --install -d Ubuntu-24.04\"") { UseShellExecute = true, Verb = "runas" });
                status.Text = "Finish Ubuntu's setup prompts, restart if asked, then reopen this helper.";
            }
            catch (Exception error) { status.Text = error.Message; }
        };
        prepare.Click += async delegate
        {
            // Repeated clicks during a run are ignored; the button is also disabled below.
            if (busy) return;
            if (!File.Exists(disc.Text)) { status.Text = "Choose your MOJO! USA disc first."; return; }
            // The text box values are copied to locals here, on the UI thread, because the worker
            // lambdas below must not read controls.
            string image = disc.Text, destination = output.Text;
            busy = true; cancelled = false; prepare.Enabled = browse.Enabled = save.Enabled = play.Enabled = false; details.Clear();
            try
            {
                VerifyBundle();
                status.Text = "Checking Ubuntu for the local build tools...";
                bool ready = await Task.Run(() => UbuntuReady());
                // The install button appears only when no candidate distribution passes; the throw
                // ends the run through the general catch.
                if (!ready) { install.Visible = true; throw new InvalidOperationException("One-time requirement: install Ubuntu 24.04 on WSL2, finish its first-run prompts, then reopen this helper."); }
                install.Visible = false;
                string folder = AppDomain.CurrentDomain.BaseDirectory;
                // Each run gets a new 32-hex-digit runId; the build receives it and StopBuild uses
                // it to find that run's pid and cancel files.
                script = Path.Combine(folder, "prepare.sh"); sources = Path.Combine(folder, "sources.zip"); runId = Guid.NewGuid().ToString("N");
                // While true, Stop clicks are ignored and closing the window is refused with the
                // install-specific message.
                installing = true;
                status.Text = "Setting up build tools in Ubuntu. Your game stays local.";
                await Task.Run(delegate { Run("--distribution", Distro, "--user", "root", "--exec", "bash", "-c", "exec bash \"$(wslpath -u \"$1\")\" install", "--", script); });
                installing = false;
                cancel.Enabled = true;
                status.Text = "Preparing your game. You can leave this window open while it works.";
                // The expected hash of sources.zip is passed to the build script as an argument.
                var expected = Resource("mojo.bundle-hashes").Split('\n')[0].Trim();
                // setsid starts the build in a new session with its own process group, which
                // StopBuild signals as a whole with kill -- -pid. "${@:2}" forwards every argument
                // after the script path unchanged.
                await Task.Run(delegate { Run("--distribution", Distro, "--exec", "bash", "-c", "exec setsid bash \"$(wslpath -u \"$1\")\" \"${@:2}\"", "--", script, "build", image, destination, sources, expected, runId); });
                status.Text = "Ready! Open the player and choose your prepared file once."; play.Enabled = true;
            }
            catch (OperationCanceledException) { status.Text = "Stopped. Select Prepare again to resume using your local cache."; }
            catch (Exception error) { status.Text = error.Message; }
            finally { busy = installing = false; cancel.Enabled = false; prepare.Enabled = browse.Enabled = save.Enabled = true; }
        };
        cancel.Click += async delegate
        {
            // Ignored when idle or during tool installation; only the build stage can be stopped.
            if (!busy || installing) return;
            cancel.Enabled = false;
            // Set before stopping, so Run throws OperationCanceledException once the build process
            // exits.
            cancelled = true;
            status.Text = "Stopping preparation...";
            await Task.Run(delegate { StopBuild(); });
        };
        // Closing is refused while a run is active, so a build process is never left running
        // without this window.
        FormClosing += delegate(object sender, FormClosingEventArgs e) { if (busy) { e.Cancel = true; status.Text = installing ? "Wait for tool installation to finish before closing." : "Select Stop, wait for preparation to stop, then close this window."; } };
    }

    /// <summary>
    /// In the cache directory it creates &lt;runId&gt;.cancel, then polls up to 15 times at 0.2 s
    /// (about 3 s) for &lt;runId&gt;.pid. A numeric pid gets SIGTERM sent to its process group, and
    /// a non-numeric one exits with code 1. It waits at most 5 s for that call, and errors are
    /// ignored.
    /// </summary>
    void StopBuild()
    {
        try
        {
            string stopCommand = "d=\"${XDG_CACHE_HOME:-$HOME/.cache}/mojo-web-preparer\"; mkdir -p \"$d\"; : > \"$d/$1.cancel\"; p=\"$d/$1.pid\"; for n in {1..15}; do if [ -r \"$p\" ]; then read -r pid < \"$p\"; case $pid in ''|*[!0-9]*) exit 1;; esac; kill -TERM -- \"-$pid\"; exit; fi; sleep .2; done";
            using (Process p = Process.Start(new ProcessStartInfo(WslExe, Arguments("--distribution", Distro, "--exec", "bash", "-c", stopCommand, "--", runId)) { UseShellExecute = false, CreateNoWindow = true }))
                p.WaitForExit(5000);
        }
        catch { }
    }
}
