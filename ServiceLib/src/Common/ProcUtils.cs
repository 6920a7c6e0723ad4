using System.Diagnostics;

namespace ServiceLib.Common;

public static class ProcUtils
{
    /// <summary>Opens a file or address with the system's handler (xdg-open and the like off Windows).</summary>
    public static void ProcessStart(string? fileName, string arguments = "")
    {
        if (fileName.IsNullOrEmpty())
        {
            return;
        }
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = arguments,
                UseShellExecute = true,
                WorkingDirectory = Utils.StartupPath(),
            });
        }
        catch (Exception ex)
        {
            Logging.SaveLog("ProcessStart", ex);
        }
    }
}
