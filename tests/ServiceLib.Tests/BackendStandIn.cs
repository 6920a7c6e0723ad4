using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

[assembly: AssemblyFixture(typeof(ServiceLib.Tests.BackendStandIn))]

namespace ServiceLib.Tests;

/// <summary>
/// Starts the backend stand-in (stubs/Backend) once for the test assembly, on a free loopback port,
/// and stops it after the tests. Builds it first when its output is missing. Take it as a
/// constructor parameter of a test class.
/// </summary>
public sealed class BackendStandIn : IAsyncLifetime
{
    /// <summary>The subscription a fresh stand-in serves at /sub/{id}.</summary>
    public const string SeededSubId = "0d6f4c1e-6a3b-4b8e-9f55-2f4c7d1a9e01";

    private Process? _process;

    /// <summary>The loopback port the stand-in listens on.</summary>
    public int Port { get; private set; }

    /// <summary>https://127.0.0.1:{Port}</summary>
    public string BaseUrl => $"https://127.0.0.1:{Port}";

    /// <summary>The stand-in's endpoint, for a name that resolves to it.</summary>
    public IPEndPoint EndPoint => new(IPAddress.Loopback, Port);

    /// <summary>The root the stand-in's certificate chains to (stubs/Backend/certs/standin-root.crt).</summary>
    public X509Certificate2 Root { get; private set; } = null!;

    /// <summary>The stand-in's project folder.</summary>
    public static string ProjectDir => Path.Combine(RepoRoot(), "stubs", "Backend");

    public async ValueTask InitializeAsync()
    {
        Root = X509CertificateLoader.LoadCertificateFromFile(Path.Combine(ProjectDir, "certs", "standin-root.crt"));
        var dll = FindBuilt() ?? await BuildAsync();
        Port = FreePort();
        var start = new ProcessStartInfo(Dotnet)
        {
            WorkingDirectory = Path.GetDirectoryName(dll)!,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        start.ArgumentList.Add(dll);
        start.ArgumentList.Add("--urls");
        start.ArgumentList.Add(BaseUrl);
        start.Environment["ASPNETCORE_ENVIRONMENT"] = "Production";
        _process = Process.Start(start) ?? throw new InvalidOperationException("the stand-in did not start");
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        await WaitReadyAsync();
    }

    public ValueTask DisposeAsync()
    {
        if (_process is { HasExited: false })
        {
            _process.Kill(entireProcessTree: true);
            _process.WaitForExit(5000);
        }
        _process?.Dispose();
        Root?.Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>A plain client that trusts the stand-in's root, for checking the stand-in itself.</summary>
    public HttpClient DirectClient() => new(new SocketsHttpHandler
    {
        UseProxy = false,
        SslOptions = new SslClientAuthenticationOptions { RemoteCertificateValidationCallback = (_, cert, _, _) => ChainsToRoot(cert) },
    }) { BaseAddress = new Uri(BaseUrl) };

    /// <summary>
    /// A device's API client as the program builds it: device id and token store in <paramref name="dir"/>,
    /// the bearer handler with re-auth, over a handler that trusts the stand-in's root.
    /// </summary>
    public (ServiceLib.Fennenor.Account.FennenorDeviceId Id, ServiceLib.Fennenor.Account.FennenorTokenStore Tokens,
        ServiceLib.Fennenor.Account.FennenorApiClient Api) NewApi(string dir, string? baseUrl = null)
    {
        var id = new ServiceLib.Fennenor.Account.FennenorDeviceId(dir, null, () => null);
        var tokens = new ServiceLib.Fennenor.Account.FennenorTokenStore(dir);
        ServiceLib.Fennenor.Account.FennenorApiClient? api = null;
        var http = new HttpClient(new ServiceLib.Fennenor.Account.FennenorAuthHandler(tokens, ct => api!.ReAuthAsync(tokens, id, ct))
        {
            InnerHandler = new SocketsHttpHandler
            {
                SslOptions = new SslClientAuthenticationOptions { RemoteCertificateValidationCallback = (_, cert, _, _) => ChainsToRoot(cert) },
            },
        }) { BaseAddress = new Uri(baseUrl ?? BaseUrl), Timeout = TimeSpan.FromSeconds(10) };
        api = new ServiceLib.Fennenor.Account.FennenorApiClient(http);
        return (id, tokens, api);
    }

    private bool ChainsToRoot(X509Certificate? cert)
    {
        if (cert is null) return false;
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(Root);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        return chain.Build(X509CertificateLoader.LoadCertificate(cert.GetRawCertData()));
    }

    private async Task WaitReadyAsync()
    {
        using var client = DirectClient();
        var until = DateTime.UtcNow.AddSeconds(60);
        while (true)
        {
            if (_process!.HasExited) throw new InvalidOperationException($"the stand-in exited with {_process.ExitCode}");
            try
            {
                using var answer = await client.GetAsync("/api/web/ping");
                if (answer.IsSuccessStatusCode) return;
            }
            catch (HttpRequestException) when (DateTime.UtcNow < until) { }
            if (DateTime.UtcNow >= until) throw new TimeoutException("the stand-in did not answer /api/web/ping");
            await Task.Delay(100);
        }
    }

    /// <summary>The dotnet host running the tests (set by the SDK), else the one on PATH.</summary>
    private static string Dotnet => Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") is { Length: > 0 } host ? host : "dotnet";

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private static string? FindBuilt() =>
        new[] { "Debug", "Release" }
            .Select(c => Path.Combine(ProjectDir, "bin", c, "net10.0", "FennenorBackendStandIn.dll"))
            .Where(File.Exists)
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .FirstOrDefault();

    private static async Task<string> BuildAsync()
    {
        var build = new ProcessStartInfo(Dotnet) { UseShellExecute = false };
        build.ArgumentList.Add("build");
        build.ArgumentList.Add(Path.Combine(ProjectDir, "Backend.csproj"));
        using var process = Process.Start(build)!;
        await process.WaitForExitAsync();
        return FindBuilt() ?? throw new InvalidOperationException("the stand-in did not build");
    }

    private static string RepoRoot()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "DorbeTec.sln"))) return dir.FullName;
        throw new DirectoryNotFoundException("DorbeTec.sln not found above the test assembly");
    }
}
