using System.Security.Cryptography;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using ServiceLib.Common;
using ServiceLib.Fennenor;
using ServiceLib.Fennenor.Roads;
using ServiceLib.Manager;
using v2rayN.Desktop.Views;

namespace DorbeTec.Tests;

/// <summary>
/// The core-files verb and the window start both run against the real startup path and the shared
/// app.
/// </summary>
public class ProgramStartTests
{
    [Fact]
    public void CoreFilesVerbIsAnsweredWithItsExitCode()
    {
        var manifest = Path.Combine(Utils.StartupPath(), FennenorCoreFiles.ManifestFileName);
        var dir = Path.Combine(Utils.StartupPath(), "bin", "xray");
        var exe = Path.Combine(dir, Utils.GetExeName("xray"));
        string[] args = ["--Fennenor-Check-Core-Files"];
        try
        {
            // With no manifest the verb answers 2.
            File.Delete(manifest);
            Assert.Equal(2, v2rayN.Desktop.Program.Main(args));

            Directory.CreateDirectory(dir);
            // A manifest whose hash and size match the 4-byte file answers 0.
            File.WriteAllBytes(exe, [1, 2, 3, 4]);
            var sha = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(exe)));
            File.WriteAllText(manifest, $$"""{"cores":[{"path":"bin/xray/{{Path.GetFileName(exe)}}","sha256":"{{sha}}","size":4}]}""");
            Assert.Equal(0, v2rayN.Desktop.Program.Main(args));

            // Three bytes against the manifest's size of 4 answers 3.
            File.WriteAllBytes(exe, [1, 2, 3]);
            Assert.Equal(3, v2rayN.Desktop.Program.Main(args));
        }
        finally
        {
            File.Delete(manifest);
            // This removes the whole bin folder under the startup path, not only bin/xray.
            Directory.Delete(Path.Combine(Utils.StartupPath(), "bin"), true);
        }
    }

    [AvaloniaFact]
    public async Task TheWindowOpensOverThePartsMainStarts()
    {
        // The run's config, as the other window tests share it.
        var config = AppManager.Instance.Config ?? ServiceLib.Handler.ConfigHandler.LoadConfig()!;
        v2rayN.Desktop.Program.StartParts(config);
        // The program's App, as its desktop lifetime builds the window (the run's App stands for the resources).
        using var desktop = new ClassicDesktopStyleApplicationLifetime { ShutdownMode = Avalonia.Controls.ShutdownMode.OnExplicitShutdown };
        // Explicit shutdown keeps the run alive after the window closes.
        new v2rayN.Desktop.App { ApplicationLifetime = desktop }.OnFrameworkInitializationCompleted();
        var window = Assert.IsType<MainWindow>(desktop.MainWindow);
        window.Show();
        Dispatcher.UIThread.RunJobs();
        Assert.IsType<FennenorShellView>(window.Content);

        // With roads on, the note ladder has made its first pass, whatever the shipped roads answered.
        for (var i = 0; i < 200 && FennenorNoteRuntime.Current?.Ladder.LastPass is null; i++) await Task.Delay(50);
        Assert.NotNull(FennenorNoteRuntime.Current?.Ladder.LastPass);
        window.Close();
    }
}
