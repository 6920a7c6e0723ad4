namespace ServiceLib.Common;

/// <summary>Appends dated lines to guiLogs/yyyy-MM-dd.txt beside the program; a failed write is dropped.</summary>
public static class Logging
{
    private static readonly object _lock = new();

    public static void SaveLog(string strContent)
    {
        Write(strContent);
    }

    public static void SaveLog(string strTitle, Exception ex)
    {
        Write($"{strTitle}{Environment.NewLine}{ex}");
    }

    private static void Write(string text)
    {
        try
        {
            var dir = Path.Combine(Utils.StartupPath(), "guiLogs");
            Directory.CreateDirectory(dir);
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {text}{Environment.NewLine}";
            lock (_lock)
            {
                File.AppendAllText(Path.Combine(dir, $"{DateTime.Now:yyyy-MM-dd}.txt"), line);
            }
        }
        catch
        {
        }
    }
}
