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
    readonly string temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mojo-test-" + Guid.NewGuid().ToString("N"))).FullName;

    public PrepareMojoTests()
    {
        // The WSL stand-in's distributions and the build's cache live in this test's own folder.
        Environment.SetEnvironmentVariable("WSL_STUB_HOME", Path.Combine(temp, "wsl"));
        Environment.SetEnvironmentVariable("XDG_CACHE_HOME", Path.Combine(temp, "cache"));
    }

    public void Dispose() { Directory.Delete(temp, true); }

    static int Start(string file, params string[] arguments)
    {
        using (var process = Process.Start(new ProcessStartInfo(file, string.Join(" ", arguments.Select(a => "\"" + a + "\""))) { UseShellExecute = false }))
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    static int InstallUbuntu() { return Start("wsl.exe", "--install", "-d", "Ubuntu-24.04"); }

    /// <summary>An ISO 9660 image of a few files, one of them large enough for a build to take a while.</summary>
    string Disc(int bigBytes = 100000)
    {
        var files = Directory.CreateDirectory(Path.Combine(temp, "disc files"));
        File.WriteAllText(Path.Combine(files.FullName, "SYSTEM.CNF"), "BOOT2 = cdrom0:\\SLUS_000.00;1\n");
        var data = new byte[bigBytes];
        new Random(7).NextBytes(data);
        File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(files.FullName, "DATA")).FullName, "BIG.BIN"), data);
        var iso = Path.Combine(temp, "MOJO! (USA) & 'disc'.iso");
        Assert.Equal(0, Start("xorriso", "-as", "mkisofs", "-quiet", "-o", iso, files.FullName));
        return iso;
    }

    [Fact]
    public void SelfTestChecksTheBundle()
    {
        Assert.Equal(0, Start("mono", Path.Combine(Folder, "PrepareMOJO.exe"), "--self-test"));
        var copy = Directory.CreateDirectory(Path.Combine(temp, "copy")).FullName;
        foreach (var name in new[] { "PrepareMOJO.exe", "prepare.sh", "sources.zip" }) File.Copy(Path.Combine(Folder, name), Path.Combine(copy, name));
        File.AppendAllText(Path.Combine(copy, "prepare.sh"), "\n");
        Assert.Equal(1, Start("mono", Path.Combine(copy, "PrepareMOJO.exe"), "--self-test"));
    }

    [Fact]
    public void SelfTestWslNeedsUbuntu()
    {
        Assert.Equal(2, Start("mono", Path.Combine(Folder, "PrepareMOJO.exe"), "--self-test-wsl"));
        Assert.Equal(0, InstallUbuntu());
        Assert.Equal(0, Start("mono", Path.Combine(Folder, "PrepareMOJO.exe"), "--self-test-wsl"));
    }
}
