using System.Diagnostics;

namespace Rennetor.Tests;

public class UpdaterTests
{
    // Copies the built updater into a fresh folder with a _staging beside it; no Client/Admin exe, so nothing is launched.
    private static string MakeAppDir()
    {
        var dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "003_Updater"))) dir = Path.GetDirectoryName(dir)!;
        var exe = Directory.GetFiles(Path.Combine(dir, "003_Updater", "bin"), "Rennetor.Updater.exe", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();
        var app = Directory.CreateTempSubdirectory("rennetor-updater-").FullName;
        foreach (var f in Directory.GetFiles(Path.GetDirectoryName(exe)!)) File.Copy(f, Path.Combine(app, Path.GetFileName(f)));
        Directory.CreateDirectory(Path.Combine(app, "_staging", "sub"));
        File.WriteAllText(Path.Combine(app, "a.txt"), "old");
        File.WriteAllText(Path.Combine(app, "_staging", "a.txt"), "new");
        File.WriteAllText(Path.Combine(app, "_staging", "sub", "b.txt"), "added");
        File.WriteAllText(Path.Combine(app, "leftover.old"), "x");
        return app;
    }

    private static void RunUpdater(string app)
    {
        // int.MaxValue is above any pid_max, so the parent is never found and not waited on.
        var psi = new ProcessStartInfo("xvfb-run", ["-a", "mono", Path.Combine(app, "Rennetor.Updater.exe"), int.MaxValue.ToString()]);
        using var p = Process.Start(psi)!;
        if (!p.WaitForExit(60_000)) { p.Kill(true); Assert.Fail("updater did not exit"); }
    }

    [Fact]
    public void Updater_AppliesStagedFiles_AndRemovesStaging()
    {
        var app = MakeAppDir();
        RunUpdater(app);
        Assert.Equal("new", File.ReadAllText(Path.Combine(app, "a.txt")));
        Assert.Equal("added", File.ReadAllText(Path.Combine(app, "sub", "b.txt")));
        Assert.False(File.Exists(Path.Combine(app, "leftover.old")));
        Assert.False(Directory.Exists(Path.Combine(app, "_staging")));
        Directory.Delete(app, true);
    }

    [Fact]
    public void Updater_KeepsStaging_AndLogs_WhenAFileCannotBeCopied()
    {
        var app = MakeAppDir();
        // A plain file where the staged file's folder should be: the copy fails even as root.
        File.WriteAllText(Path.Combine(app, "blocked"), "");
        Directory.CreateDirectory(Path.Combine(app, "_staging", "blocked"));
        File.WriteAllText(Path.Combine(app, "_staging", "blocked", "c.txt"), "new");
        RunUpdater(app);
        Assert.True(Directory.Exists(Path.Combine(app, "_staging")));
        Assert.Contains("error updating blocked/c.txt", File.ReadAllText(Path.Combine(app, "Data", "update.log")));
        Directory.Delete(app, true);
    }
}
