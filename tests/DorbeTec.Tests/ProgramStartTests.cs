using System.Security.Cryptography;
using ServiceLib.Common;
using ServiceLib.Fennenor;

namespace DorbeTec.Tests;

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
            File.Delete(manifest);
            Assert.Equal(2, v2rayN.Desktop.Program.Main(args));

            Directory.CreateDirectory(dir);
            File.WriteAllBytes(exe, [1, 2, 3, 4]);
            var sha = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(exe)));
            File.WriteAllText(manifest, $$"""{"cores":[{"path":"bin/xray/{{Path.GetFileName(exe)}}","sha256":"{{sha}}","size":4}]}""");
            Assert.Equal(0, v2rayN.Desktop.Program.Main(args));

            File.WriteAllBytes(exe, [1, 2, 3]);
            Assert.Equal(3, v2rayN.Desktop.Program.Main(args));
        }
        finally
        {
            File.Delete(manifest);
            Directory.Delete(Path.Combine(Utils.StartupPath(), "bin"), true);
        }
    }
}
