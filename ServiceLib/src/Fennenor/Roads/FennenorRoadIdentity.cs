using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ServiceLib.Fennenor.Freshness;

namespace ServiceLib.Fennenor.Roads;

/// <summary>
/// 自有路证书身份。
///
/// 从握手回调的所见（证书、链、SslPolicyErrors）整理出握手事实，
/// 再按路的种类、pin 与根材料判出接纳（带 trust）或拒绝（带判决码）。
/// </summary>
public static class FennenorRoadIdentity
{
    // 身份判决可能给出的拒绝码。
    public const string TlsPin = "tls_pin";
    public const string TlsRoot = "tls_root";
    public const string TlsExpired = "tls_expired";
    public const string TlsName = "tls_name";
    public const string TlsOther = "tls_other";

    /// <summary>
    /// 判出一条路的身份。kind 是路的种类；roadPins 是本条路的叶子 pin；
    /// facts 是握手事实；rules 是根材料；noteLadder 为 true 时，
    /// 未命中 pin 但系统根建链成功的 I 路按 SysRoot 接纳。
    /// </summary>
    public static FennenorIdentityVerdict Decide(FennenorRoadKind kind,
                                               IReadOnlyCollection<string> roadPins,
                                               FennenorHandshakeFacts facts,
                                               FennenorIdentityRules rules,
                                               bool noteLadder)
    {
        // I 路：叶子 SPKI 命中本条路的 pin。
        var pinned = kind == FennenorRoadKind.I
                     && facts.LeafPin is not null
                     && roadPins.Contains(facts.LeafPin, StringComparer.Ordinal);

        // Any remaining policy error refuses the road, even when the leaf pin matches; a pin match
        // is only honoured on a handshake with no errors.
        if (facts.Errors != SslPolicyErrors.None)
        {
            // 时间无效优先判为过期。
            if (facts.TimeInvalid)
                return FennenorIdentityVerdict.Refuse(TlsExpired);

            // I 路未命中 pin 即 tls_pin。
            if (kind == FennenorRoadKind.I && !pinned)
                return FennenorIdentityVerdict.Refuse(TlsPin);

            // 其余错误：名字不符为 tls_name，否则 tls_other。
            return FennenorIdentityVerdict.Refuse(
                facts.Errors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch) ? TlsName : TlsOther);
        }

        // 无错误：I 路命中 pin 即 Pin；未命中时只有 noteLadder 才接纳为 SysRoot。
        if (kind == FennenorRoadKind.I)
        {
            if (pinned)
                return FennenorIdentityVerdict.Accept(FennenorRoadTrust.Pin);
            return noteLadder
                ? FennenorIdentityVerdict.Accept(FennenorRoadTrust.SysRoot)
                : FennenorIdentityVerdict.Refuse(TlsPin);
        }

        // 其他路：链上命中固定根即 LE-root，命中 NOTE 根即 NOTE-root；
        // 都不命中时，非严格模式接纳为 SysRoot，严格模式按外来根拒绝。
        if (facts.ChainPins.Any(p => rules.PinnedRoots.Contains(p, StringComparer.Ordinal)))
            return FennenorIdentityVerdict.Accept(FennenorRoadTrust.LeRoot);
        // Pinned roots are checked before NOTE roots, so a chain that holds both is reported as
        // LeRoot.
        if (facts.ChainPins.Any(p => rules.NoteRoots.Contains(p, StringComparer.Ordinal)))
            return FennenorIdentityVerdict.Accept(FennenorRoadTrust.NoteRoot);
        if (!rules.Strict)
            return FennenorIdentityVerdict.Accept(FennenorRoadTrust.SysRoot);
        // A strict refusal still carries ForeignRoot as its trust, so callers can see which level
        // was reached.
        return FennenorIdentityVerdict.Refuse(TlsRoot, FennenorRoadTrust.ForeignRoot);
    }

    /// <summary>trust 的线格式词。</summary>
    public static string WireName(FennenorRoadTrust trust) => trust switch
    {
        FennenorRoadTrust.Pin => "pin",
        FennenorRoadTrust.LeRoot => "leroot",
        FennenorRoadTrust.NoteRoot => "noteroot",
        FennenorRoadTrust.SysRoot => "sysroot",
        FennenorRoadTrust.NameOnly => "nameonly",
        FennenorRoadTrust.ForeignRoot => "foreignroot",
        _ => "-"
    };

    /// <summary>本条路上身份被证过：pin、LE-root 与 NOTE-root 算数；系统根与名字口都不算。</summary>
    public static bool IsProven(FennenorRoadTrust trust)
        => trust is FennenorRoadTrust.LeRoot or FennenorRoadTrust.NoteRoot or FennenorRoadTrust.Pin;

    /// <summary>两个 trust 里更弱的那个；一方为 None 时取另一方。</summary>
    public static FennenorRoadTrust Worse(FennenorRoadTrust a, FennenorRoadTrust b)
    {
        // None means nothing has been judged yet, so it never pulls the other side down.
        if (a == FennenorRoadTrust.None)
            return b;
        if (b == FennenorRoadTrust.None)
            return a;
        // On equal rank the first argument is kept. For example, Worse(Pin, SysRoot) gives
        // SysRoot, because 1 <= 5.
        return Rank(a) <= Rank(b) ? a : b;
    }

    /// <summary>
    /// Rank orders trust from weakest to strongest. NameOnly outranks SysRoot here, yet IsProven
    /// counts neither of them. ForeignRoot and None rank 0, the same as unknown values.
    /// </summary>
    private static int Rank(FennenorRoadTrust trust) => trust switch
    {
        FennenorRoadTrust.Pin => 5,
        FennenorRoadTrust.LeRoot => 4,
        FennenorRoadTrust.NoteRoot => 3,
        FennenorRoadTrust.NameOnly => 2,
        FennenorRoadTrust.SysRoot => 1,
        _ => 0
    };

    /// <summary>SPKI 指纹（叶子公钥信息的 SHA-256）。</summary>
    public static string SpkiPin(X509Certificate2 certificate)
        => "sha256/" + Convert.ToBase64String(
            SHA256.HashData(certificate.PublicKey.ExportSubjectPublicKeyInfo()));

    /// <summary>
    /// 把握手回调的所见化成握手事实：叶子的 SPKI pin；
    /// chain_pins（链里每张证书的 SPKI，自下而上）；链顶证书的一行名字与 pin。
    ///
    /// testChainRoots：建链出错时，用这些证书作自定义根、不查吊销，
    /// 在重放的链上再建一次；建成则去掉 RemoteCertificateChainErrors。
    /// </summary>
    public static FennenorHandshakeFacts FactsOf(X509Certificate? certificate,
                                               X509Chain? chain,
                                               SslPolicyErrors errors,
                                               DateTime now,
                                               IReadOnlyCollection<X509Certificate2>? testChainRoots = null)
    {
        // A certificate that is not already an X509Certificate2 is reloaded from its raw bytes so
        // SPKI and validity can be read from it.
        var leaf = certificate as X509Certificate2
                   ?? (certificate is null ? null
                       : X509CertificateLoader.LoadCertificate(certificate.GetRawCertData()));
        // With no certificate there is no leaf pin, no chain pins and no root, and
        // RemoteCertificateNotAvailable is forced into the errors, so Decide always refuses.
        if (leaf is null)
            return new FennenorHandshakeFacts(
                errors | SslPolicyErrors.RemoteCertificateNotAvailable, false, null,
                Array.Empty<string>(), null, null);

        X509Chain? replay = null;
        try
        {
            var source = chain;
            if (testChainRoots is { Count: > 0 }
                && errors.HasFlag(SslPolicyErrors.RemoteCertificateChainErrors))
            {
                replay = new X509Chain();
                replay.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                replay.ChainPolicy.CustomTrustStore.AddRange(testChainRoots.ToArray());
                replay.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                replay.ChainPolicy.VerificationTime = now;
                if (chain is not null)
                {
                    // The replay chain gets the original extra store plus every element of the
                    // original chain, so intermediates it already found stay available when
                    // building against the test roots.
                    replay.ChainPolicy.ExtraStore.AddRange(chain.ChainPolicy.ExtraStore);
                    foreach (var element in chain.ChainElements)
                        replay.ChainPolicy.ExtraStore.Add(element.Certificate);
                }
                // Only the custom-root rebuild can lift the chain error; when it fails the
                // original error flags stay, but the facts below are still read from the replay
                // chain.
                if (replay.Build(leaf))
                    errors &= ~SslPolicyErrors.RemoteCertificateChainErrors;
                source = replay;
            }

            // An empty or missing chain falls back to the leaf alone, so the root name and pin
            // then describe the leaf itself.
            var chainCerts = source is { ChainElements.Count: > 0 }
                ? source.ChainElements.Select(e => e.Certificate).ToList()
                : new List<X509Certificate2> { leaf };
            // ChainElements run from leaf to root, so the last entry is the top of the chain.
            var root = chainCerts[^1];

            // 时间无效有两处来源：叶子的有效期，以及链状态里的 NotTimeValid。
            var timeInvalid = now < leaf.NotBefore || now > leaf.NotAfter
                              || source is not null
                                 && (source.ChainStatus.Any(s =>
                                        s.Status.HasFlag(X509ChainStatusFlags.NotTimeValid))
                                     || source.ChainElements.Any(e => e.ChainElementStatus.Any(
                                        s => s.Status.HasFlag(X509ChainStatusFlags.NotTimeValid))));

            return new FennenorHandshakeFacts(
                errors,
                timeInvalid,
                SpkiPin(leaf),
                chainCerts.Select(SpkiPin).ToList(),
                IssuerOf(root),
                SpkiPin(root));
        }
        finally
        {
            // 重放的链只活到本次调用的末尾。
            replay?.Dispose();
        }
    }

    /// <summary>证书主题的一行：`O=组织[, CN=名]`，各取第一个出现的值。</summary>
    public static string IssuerOf(X509Certificate2 certificate)
    {
        string? organization = null, commonName = null;
        foreach (var line in certificate.SubjectName.Decode(
                     X500DistinguishedNameFlags.DoNotUseQuotes | X500DistinguishedNameFlags.UseNewLines)
                     .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Only the first O= and first CN= lines count; later repeats are ignored. Splitting on
            // new lines relies on the UseNewLines flag above.
            if (line.StartsWith("O=", StringComparison.Ordinal))
                organization ??= line[2..];
            else if (line.StartsWith("CN=", StringComparison.Ordinal))
                commonName ??= line[3..];
        }
        var parts = new List<string>(2);
        if (!string.IsNullOrEmpty(organization)) parts.Add("O=" + organization);
        if (!string.IsNullOrEmpty(commonName)) parts.Add("CN=" + commonName);
        // When the subject has neither an O= nor a CN= value, the result is an empty string.
        return string.Join(", ", parts);
    }
}
