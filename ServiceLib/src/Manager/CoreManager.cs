using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ServiceLib.Fennenor;

namespace ServiceLib.Manager;

/// <summary>How a core start ended: the loopback SOCKS port the core listens on, or why it did not start.</summary>
public sealed record CoreStartResult(bool Started, int? SocksPort, string? Error, EFennenorLinkFailureReason? Reason = null);

/// <summary>
/// Runs the proxy core: one process at a time, started with the selected profile's full config,
/// its loopback SOCKS inbound moved to this session's port and guarded by this session's credential.
/// </summary>
public sealed class CoreManager
{
    private static readonly Lazy<CoreManager> _instance = new(() => new CoreManager());
    public static CoreManager Instance => _instance.Value;

    public const string CoreConfigFileName = "core_config.json";

    /// <summary>How long a started core may take to listen before the start counts as failed.</summary>
    private const int StartWaitMs = 8000;

    /// <summary>Starts after the first one that fail because the port is taken, each on a new port.</summary>
    private const int PortInUseRetries = 2;

    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly StringBuilder _output = new();
    private Process? _process;

    /// <summary>Raised when the running core exits without being stopped.</summary>
    public event Action? CoreExited;

    public bool IsRunning => _process is { HasExited: false };

    internal int? ProcessId => _process?.Id;

    /// <summary>The running core's loopback SOCKS port; null when no core runs.</summary>
    public int? SocksPort { get; private set; }

    /// <summary>
    /// Stops any running core, checks the shipped core files, then starts the core with the
    /// profile's config. A start the core refuses because the port is taken moves to another port.
    /// </summary>
    public async Task<CoreStartResult> StartAsync(Config config, ProfileItem node)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            StopLocked();
            if (node.CoreConfig.IsNullOrEmpty())
            {
                return new(false, null, $"profile {node.Remarks} has no core config");
            }

            var coreType = node.CoreType ?? ECoreType.Xray;
            var verdict = FennenorCoreFiles.CheckInstalled([coreType]);
            if (verdict.State == FennenorCoreFilesState.Mismatch)
            {
                var marks = FennenorCoreRepairMarks.Production();
                return new(false, null, verdict.Describe(),
                    FennenorCoreRepair.ReasonFor(FennenorUpdateWatcher.Instance.Current, marks.AttemptedFor(verdict)));
            }

            var exe = CoreExe(coreType);
            if (exe is null)
            {
                return new(false, null, $"no {coreType} core found");
            }

            var configured = config.Inbound.FirstOrDefault(i => i.Protocol == nameof(EInboundProtocol.socks))?.LocalPort ?? 0;
            var hasSocks = FennenorCorePorts.LoopbackSocksPort(node.CoreConfig, null) is not null;
            var port = FennenorCorePorts.Current.Choose(configured > 0 ? configured : Global.DefaultSocksPort);
            var file = Utils.GetConfigPath(CoreConfigFileName);
            for (var attempt = 0; ; attempt++)
            {
                var json = FennenorCorePorts.RetargetLoopbackSocks(node.CoreConfig, null, port) ?? node.CoreConfig;
                json = FennenorCorePorts.GuardLoopbackSocks(json, AppManager.Instance.LoopbackSocksCredential) ?? json;
                await File.WriteAllTextAsync(file, json).ConfigureAwait(false);

                var process = Launch(exe, coreType, file);
                var listening = await WaitListeningAsync(process, hasSocks ? port : null).ConfigureAwait(false);
                var output = Output();
                if (listening)
                {
                    _process = process;
                    SocksPort = hasSocks ? port : null;
                    Logging.SaveLog($"CoreManager: {Path.GetFileName(exe)} started, socks port {SocksPort?.ToString() ?? "-"}");
                    return new(true, SocksPort, null);
                }

                Kill(process);
                if (FennenorCorePorts.IsBindFailure(output) && attempt < PortInUseRetries)
                {
                    Logging.SaveLog($"CoreManager: port {port} in use, moving off");
                    port = FennenorCorePorts.Current.MoveOff(port);
                    continue;
                }

                Logging.SaveLog("CoreManager: core did not start: " + output);
                return new(false, null, output.IsNullOrEmpty() ? "core did not start" : output);
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog("CoreManager start", ex);
            return new(false, null, ex.Message);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Stops the running core, if any.</summary>
    public async Task StopAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            StopLocked();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// The core's executable: under bin/&lt;core&gt;/ beside the program (the manifest's listed
    /// name first), else the system's core of one of the core's names on PATH.
    /// </summary>
    public static string? CoreExe(ECoreType coreType)
    {
        var info = CoreInfoManager.Instance.GetCoreInfo(coreType);
        var dir = Path.Combine(Utils.StartupPath(), "bin", coreType.ToString().ToLowerInvariant());
        var shipped = CoreInfoManager.CoreExeToStart(dir, info?.CoreExes, Utils.GetExeName, FennenorCoreFiles.ListedFileNameInstalled(coreType));
        if (shipped != null)
        {
            return shipped;
        }

        var paths = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
        return (info?.CoreExes ?? [])
            .SelectMany(n => paths.Select(p => Path.Combine(p, Utils.GetExeName(n))))
            .FirstOrDefault(File.Exists);
    }

    private Process Launch(string exe, ECoreType coreType, string file)
    {
        lock (_output)
        {
            _output.Clear();
        }

        var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = exe,
                // sing-box takes the run verb; the Xray-family cores read -c on their own.
                Arguments = (coreType == ECoreType.sing_box ? "run -c " : "-c ") + Extension.AppendQuotes(file),
                WorkingDirectory = Path.GetDirectoryName(exe),
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            },
            EnableRaisingEvents = true,
        };
        DataReceivedEventHandler collect = (_, e) =>
        {
            if (e.Data != null)
            {
                lock (_output)
                {
                    _output.AppendLine(e.Data);
                }
            }
        };
        process.OutputDataReceived += collect;
        process.ErrorDataReceived += collect;
        process.Exited += (_, _) =>
        {
            // Only the running core's own exit counts; a stopped or replaced one is not reported.
            if (ReferenceEquals(_process, process))
            {
                _process = null;
                SocksPort = null;
                Logging.SaveLog("CoreManager: core exited: " + Output());
                CoreExited?.Invoke();
            }
        };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    /// <summary>
    /// True once the core accepts connections on its SOCKS port (with no SOCKS inbound: once it
    /// says it started); false when it exits or the wait runs out.
    /// </summary>
    private async Task<bool> WaitListeningAsync(Process process, int? port)
    {
        var deadline = Environment.TickCount64 + StartWaitMs;
        while (Environment.TickCount64 < deadline)
        {
            if (process.HasExited)
            {
                return false;
            }

            if (port is null ? Output().Contains("started", StringComparison.OrdinalIgnoreCase) : await AcceptsAsync(port.Value).ConfigureAwait(false))
            {
                // The core exits at once when its port is taken, so a port answered by another
                // program is seen here.
                await Task.Delay(100).ConfigureAwait(false);
                return !process.HasExited && !FennenorCorePorts.IsBindFailure(Output());
            }

            await Task.Delay(100).ConfigureAwait(false);
        }

        return false;
    }

    private static async Task<bool> AcceptsAsync(int port)
    {
        try
        {
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            await socket.ConnectAsync(IPAddress.Loopback, port).ConfigureAwait(false);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    private string Output()
    {
        lock (_output)
        {
            return _output.ToString().Trim();
        }
    }

    private void StopLocked()
    {
        var process = _process;
        _process = null;
        SocksPort = null;
        if (process != null)
        {
            Kill(process);
            Logging.SaveLog("CoreManager: core stopped");
        }
    }

    private static void Kill(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
                process.WaitForExit(5000);
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog("CoreManager stop", ex);
        }
        finally
        {
            process.Dispose();
        }
    }
}
