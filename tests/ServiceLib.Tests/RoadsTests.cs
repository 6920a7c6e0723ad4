using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using ServiceLib.Fennenor;
using ServiceLib.Fennenor.Freshness;
using ServiceLib.Fennenor.Roads;
using ServiceLib.Services;

namespace ServiceLib.Tests;

public class RoadsTests(BackendStandIn standIn)
{
    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    [Fact]
    public async Task LadderTakesAndCachesTheNewerNote_RefusesABadSignatureAndAnOlderNote()
    {
        using var roads = new StandInRoads(standIn);
        Assert.Equal(1, roads.Service.Floor);

        var pass = await roads.Ladder.PassAsync(Ct);

        Assert.Equal(FennenorNotePassResult.New, pass.Result);
        Assert.Equal(2, roads.Service.Floor);
        Assert.Equal(2, roads.Books.Current.Book.NoteVersion);
        // A second service instance loads version 2 from the cache, which proves the pass
        // persisted the note and did not only hold it in memory.
        var cached = roads.NewService().Load();
        Assert.Equal((2L, FennenorNoteSource.Cache), (cached.Version, cached.Source));

        var envelope = JsonNode.Parse(roads.Service.InForce.EnvelopeJson)!;
        var payload = Convert.FromBase64String((string)envelope["payload"]!);
        // Flipping one bit near the end of the payload while keeping the original signature must
        // fail on the signature check, giving "bad_signature".
        payload[^2] ^= 1;
        envelope["payload"] = Convert.ToBase64String(payload);
        var forged = roads.Service.AcceptFromNetwork(envelope.ToJsonString());
        // The baked note is older than the floor of 2, so it is reported as unchanged rather than
        // rejected, and the floor must not move for either input.
        var older = roads.Service.AcceptFromNetwork(FennenorBaked.NoteEnvelope);

        Assert.Equal((FennenorNoteAcceptResult.Rejected, "bad_signature"), (forged.Result, forged.Reason));
        Assert.Equal((FennenorNoteAcceptResult.Unchanged, FennenorNoteGate.OlderThanFloor), (older.Result, older.Reason));
        Assert.Equal(2, roads.Service.Floor);
    }

    [Fact]
    public async Task RoadClientReachesTheStandInOverItsPinnedRoad()
    {
        using var roads = new StandInRoads(standIn);
        // The pass installs the road book before the client is built; without it the client has no
        // roads to pick from.
        await roads.Ladder.PassAsync(Ct);
        using var client = FennenorRoadClient.Personal(roads.Runtime);

        using var response = await client.GetAsync("/api/web/ping", Ct);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.True(FennenorPingAnswer.Parse(await response.Content.ReadAsStringAsync(Ct)).IsOurs);
        Assert.Equal(FennenorRoadTrust.Pin, FennenorSubFetcherViaRoads.TrustOf(response));
        Assert.True(FennenorSubFetcherViaRoads.DecidesOf(response));
        Assert.Contains("road=I:127.0.0.1:" + standIn.Port, File.ReadAllText(roads.Journal.FilePath));
    }

    [Fact]
    public async Task SubscriptionFetchViaRoadsReturnsTheBodyAndItsUserinfo()
    {
        using var roads = new StandInRoads(standIn);
        await roads.Ladder.PassAsync(Ct);
        var fetcher = new FennenorSubFetcherViaRoads(roads.Runtime, new FennenorSubOrigin(Path.Combine(roads.Dir, "origin.json")));

        var result = await fetcher.FetchResultAsync($"https://{FennenorBaked.MainHost}/sub/{BackendStandIn.SeededSubId}");

        Assert.Equal((FennenorSubTransport.Answered, 200, true), (result.Outcome, result.Status, result.IsProvenTrust));
        Assert.Equal(System.Text.Json.JsonValueKind.Array, System.Text.Json.JsonDocument.Parse(result.Body!).RootElement.ValueKind);
        Assert.Contains("Amsterdam-1", result.Body);
        Assert.Matches(@"^upload=\d+; download=\d+; total=\d+; expire=\d+$", result.UserinfoHeader);
    }

    [Fact]
    public async Task AfterACutTheMoneyCallIsNotReplayedWhileAGetIsReplayedOnTheOtherServer()
    {
        using var cutter = new Cutter();
        var (keys, envelope) = Note(cutter.Port);

        // Both blocks use fresh roads built from the same keys and envelope, so each call starts
        // with the cutter as its first road.
        using (var roads = new StandInRoads(standIn, keys, envelope))
        using (var client = FennenorRoadClient.Personal(roads.Runtime))
        {
            using var pay = new StringContent("""{"plan":"pro"}""", Encoding.UTF8, "application/json");
            await Assert.ThrowsAnyAsync<HttpRequestException>(() => client.PostAsync("/api/web/payment/create", pay, Ct));
            Assert.Equal(1, cutter.Requests);
        }
        using (var roads = new StandInRoads(standIn, keys, envelope))
        using (var client = FennenorRoadClient.Personal(roads.Runtime))
        {
            using var response = await client.GetAsync("/api/web/ping", Ct);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.True(cutter.Requests > 1);
            Assert.Contains($"att=2 fn=probe method=GET path=/api/web/ping road=I:127.0.0.1:{standIn.Port} ", File.ReadAllText(roads.Journal.FilePath));
        }
    }

    [Fact]
    public async Task AMoneyCallNoRoadCarriedGoesToTheOtherServer()
    {
        int closed;
        // Stopping the listener frees a port with nothing behind it, so the connect fails before
        // any request bytes are sent.
        using (var listener = new TcpListener(IPAddress.Loopback, 0))
        {
            listener.Start();
            closed = ((IPEndPoint)listener.LocalEndpoint).Port;
        }
        var (keys, envelope) = Note(closed);
        using var roads = new StandInRoads(standIn, keys, envelope);
        using var client = FennenorRoadClient.Personal(roads.Runtime);
        using var pay = new StringContent("""{"plan":"pro"}""", Encoding.UTF8, "application/json");

        using var response = await client.PostAsync("/api/web/payment/create", pay, Ct);

        var journal = File.ReadAllText(roads.Journal.FilePath);
        // The refused first road carried nothing, so moving the payment call to the second road is
        // allowed here, unlike after a cut.
        Assert.Contains($"att=1 fn=pay.create method=POST path=/api/web/payment/create road=I:127.0.0.1:{closed} ", journal);
        Assert.Contains($"att=2 fn=pay.create method=POST path=/api/web/payment/create road=I:127.0.0.1:{standIn.Port} ", journal);
    }

    [Fact]
    public async Task UpdateDownloadFetchesTheOfferedPackageOverTheRoadsAndRefusesOneByteOff()
    {
        using var roads = new StandInRoads(standIn);
        await roads.Ladder.PassAsync(Ct);
        var reports = new List<(bool Handoff, string Text)>();
        var deps = FennenorUpdateService.BuildProductionDeps();
        var service = new FennenorUpdateService(new Models.Configs.Config(), (handoff, text) =>
        {
            reports.Add((handoff, text));
            return Task.CompletedTask;
        }, deps with { Sources = new FennenorUpdateRoadSources(roads.Runtime, _ => Task.FromResult<IReadOnlyList<FennenorUpdateRoute>>([]), () => roads.Journal) });

        Assert.Equal(FennenorUpdateRunOutcome.Downloaded, await service.CheckAsync(false, Ct));

        using var direct = standIn.DirectClient();
        // On a handoff the report text is the escaped local path of the downloaded package.
        var package = Uri.UnescapeDataString(reports[^1].Text);
        Assert.True(reports[^1].Handoff);
        Assert.Equal(await direct.GetByteArrayAsync("/m/DorbeTec-1.0.1.zip", Ct), File.ReadAllBytes(package));
        Assert.Matches(@"path=/m/DorbeTec-1\.0\.1\.zip road=[IN]:.* decision=done", File.ReadAllText(roads.Journal.FilePath));
        File.Delete(package);

        (await direct.PostAsync("/test/update/package-off-by-one", null, Ct)).EnsureSuccessStatusCode();
        Assert.Equal(FennenorUpdateRunOutcome.DownloadFailed, await service.CheckAsync(false, Ct));
        Assert.Equal((false, Resx.ResUI.FennenorUpdateDownloadFailed), reports[^1]);
    }

    [Fact]
    public void APinnedAddressOfANoteOnlyNameCarriesNoPersonalCall()
    {
        // The only road in this note is a name road with an ip pin.
        var note = FennenorNote.TryParse(Encoding.UTF8.GetBytes("""
            {"schema_version":1,"version":5,"issued_at":"2026-12-01T00:00:00Z","soft_expires_at":"2027-01-01T00:00:00Z",
             "hard_expires_at":"2027-03-01T00:00:00Z","key_id":"t","servers":[{"code":"lo","ip":"127.0.0.1","port":443}],
             "control_planes":[{"host":"api.fennenor.test"}],"domain_pool":[],
             "roads":[{"id":"notes","kind":"name","host":"notes.fennenor.test","ip_pin":"127.0.0.2"}]}
            """), out _);
        Assert.NotNull(note);

        var book = FennenorRoadBook.FromInForce(new FennenorNoteInForce(note, "", FennenorNoteSource.Network), FennenorBaked.MainHost);

        // The id a pinned road gets when built from the note's name road and its ip_pin.
        var pinned = FennenorRoad.MakeId(FennenorRoadKind.P, "notes.fennenor.test", "127.0.0.2", FennenorRoad.DefaultPort);
        Assert.NotNull(book.Find(pinned, FennenorRoadUse.SignedOrPublic));
        // Only signed or public calls may use this road; looking it up for all uses, which covers
        // personal calls, finds nothing.
        Assert.Null(book.Find(pinned, FennenorRoadUse.All));
    }

    /// <summary>A note signed with a key of the test's own: a first road to the given port, then the stand-in.</summary>
    private (Dictionary<string, string> Keys, string Envelope) Note(int firstPort)
    {
        // A fresh key per call. The keys map key_id "t" to its hex public key, so these roads
        // accept only notes this test signs.
        var key = new Ed25519PrivateKeyParameters(new SecureRandom());
        var keys = new Dictionary<string, string> { ["t"] = Convert.ToHexStringLower(key.GeneratePublicKey().GetEncoded()) };
        using var cert = Cutter.StandInCertificate();
        var pin = FennenorRoadIdentity.SpkiPin(cert);
        // In a $$ raw string only {{ }} interpolates, so the JSON's single braces stay literal.
        var note = $$"""
            {"schema_version":1,"version":5,"issued_at":"2026-12-01T00:00:00Z","soft_expires_at":"2027-01-01T00:00:00Z",
             "hard_expires_at":"2027-03-01T00:00:00Z","key_id":"t","servers":[{"code":"lo","ip":"127.0.0.1","port":{{standIn.Port}}}],
             "control_planes":[{"host":"{{FennenorBaked.MainHost}}"}],"domain_pool":[],
             "roads":[{"id":"first","kind":"ip","host":"127.0.0.1","port":{{firstPort}},"weight":3,"pin":"{{pin}}"},
                      {"id":"lo","kind":"ip","host":"127.0.0.1","port":{{standIn.Port}},"weight":2,"pin":"{{pin}}"}]}
            """;
        return (keys, Sign(key, "t", Encoding.UTF8.GetBytes(note)));
    }

    /// <summary>
    /// The envelope holds the base64 payload, an Ed25519 signature over the raw payload bytes, and
    /// the key id that names the verifying key.
    /// </summary>
    private static string Sign(Ed25519PrivateKeyParameters key, string keyId, byte[] payload)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, key);
        signer.BlockUpdate(payload, 0, payload.Length);
        return new JsonObject
        {
            ["payload"] = Convert.ToBase64String(payload),
            ["sig"] = Convert.ToBase64String(signer.GenerateSignature()),
            ["key_id"] = keyId,
        }.ToJsonString();
    }

    /// <summary>A TLS server with the stand-in's certificate that reads each request whole and closes without an answer.</summary>
    private sealed class Cutter : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free loopback port; Port reads it back.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        private int _requests;

        public Cutter()
        {
            Certificate = StandInCertificate();
            _listener.Start();
            // The accept loop runs without being awaited. It ends when Stop makes the pending
            // accept throw.
            _ = AcceptAsync();
        }

        public static X509Certificate2 StandInCertificate()
        {
            using var pem = X509Certificate2.CreateFromPemFile(
                Path.Combine(BackendStandIn.ProjectDir, "certs", "standin.crt"), Path.Combine(BackendStandIn.ProjectDir, "certs", "standin.key"));
            // The PEM-loaded certificate is re-imported through PKCS#12 so its private key is a
            // persisted one, which SslStream can use on platforms that refuse ephemeral keys.
            return X509CertificateLoader.LoadPkcs12(pem.Export(X509ContentType.Pkcs12), null);
        }

        public X509Certificate2 Certificate { get; }
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
        /// <summary>
        /// Increments happen on thread-pool tasks, so the count is read with Volatile.
        /// </summary>
        public int Requests => Volatile.Read(ref _requests);

        private async Task AcceptAsync()
        {
            while (true)
            {
                TcpClient tcp;
                try { tcp = await _listener.AcceptTcpClientAsync(); } catch (Exception) { return; }
                _ = Task.Run(async () =>
                {
                    // Disposing the client closes the connection without any response being
                    // written, which is the cut.
                    using var _ = tcp;
                    try
                    {
                        await using var tls = new SslStream(tcp.GetStream());
                        await tls.AuthenticateAsServerAsync(Certificate);
                        var seen = new StringBuilder();
                        var buffer = new byte[4096];
                        int read;
                        while ((read = await tls.ReadAsync(buffer)) > 0)
                        {
                            seen.Append(Encoding.ASCII.GetString(buffer, 0, read));
                            var text = seen.ToString();
                            // Reading stops once the header end is seen and the body has reached
                            // Content-Length, or 0 when there is no such header. ASCII decoding
                            // keeps one character per byte, so the character count equals the byte
                            // count.
                            var end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                            if (end < 0) continue;
                            var length = System.Text.RegularExpressions.Regex.Match(text, @"Content-Length:\s*(\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                            if (text.Length - end - 4 >= (length.Success ? int.Parse(length.Groups[1].Value) : 0)) break;
                        }
                        // Only a request that was read whole is counted. A peer that closed first
                        // leaves read at 0.
                        if (read > 0) Interlocked.Increment(ref _requests);
                    }
                    catch (Exception) { }
                });
            }
        }

        public void Dispose()
        {
            _listener.Stop();
            Certificate.Dispose();
        }
    }
}
