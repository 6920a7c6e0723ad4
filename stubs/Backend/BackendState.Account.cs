// Part of the plain backend stand-in (stubs/Backend): the state behind the account, billing,
// support and news routes. Not the real backend: it signs devices in, keeps their subscriptions,
// payments, saved cards and support chat in memory, and never reports a payment paid by itself.
namespace Stubs.Backend;

/// <summary>A signed-in device's account.</summary>
public sealed class StandInUser
{
    public required long Id { get; init; }
    public required string DeviceId { get; init; }
    public string FirstName { get; set; } = "Гость";
    public string Plan { get; set; } = "trial";
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
    public int DevicesLimit { get; set; } = 1;
    public bool AutoRenew { get; set; }
    public required string ShareCode { get; init; }
    /// <summary>The owner whose subscription this account shares through a code, if any.</summary>
    public StandInUser? SharedFrom { get; set; }
    public HashSet<string> UsedCodes { get; } = new(StringComparer.Ordinal);
    public List<StandInCard> Cards { get; } = [];
    public List<StandInPayment> Payments { get; } = [];
    public List<StandInMessage> Messages { get; } = [];
    /// <summary>Effects support attached to this chat (id, kind), sent with every page of messages.</summary>
    public List<(long Id, string Kind)> Effects { get; } = [];
}

public sealed class StandInCard
{
    public required int Id { get; init; }
    public required string MethodType { get; init; }
    public string? Last4 { get; init; }
    public string? IssuerName { get; init; }
    public bool IsPrimary { get; set; }
}

public sealed class StandInPayment
{
    public required string Id { get; init; }
    public required int Number { get; init; }
    public required StandInUser User { get; init; }
    public required string Plan { get; init; }
    /// <summary>"plan" or "slots".</summary>
    public required string Kind { get; init; }
    public required int Devices { get; init; }
    public required int AmountRub { get; init; }
    public required string MethodType { get; init; }
    public string Status { get; set; } = "pending";
    public DateTimeOffset CreatedAt { get; init; }
    public StandInCard? PaidWith { get; set; }
}

public sealed class StandInMessage
{
    public required long Id { get; init; }
    public required string SenderType { get; init; }
    public required string Text { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public string? Status { get; set; }
    public string? MediaType { get; init; }
    public string? MediaUrl { get; init; }
}

public sealed partial class BackendState
{
    /// <summary>How long a fresh device's trial lasts.</summary>
    public static readonly TimeSpan TrialLength = TimeSpan.FromDays(3);
    public const int DevicesMax = 10;

    /// <summary>Plan prices in roubles per device, and the days each plan adds.</summary>
    public static readonly IReadOnlyDictionary<string, (int Price, int Days)> Plans = new Dictionary<string, (int, int)>
    {
        ["month"] = (199, 30),
        ["quarter"] = (499, 90),
        ["halfyear"] = (899, 180),
        ["year"] = (1490, 365),
    };

    /// <summary>The year plan's discounted price while the discount lasts.</summary>
    public const int YearDiscounted = 1290;
    public DateTimeOffset YearDiscountUntil { get; set; } = DateTimeOffset.UtcNow.AddDays(7);

    public Dictionary<string, StandInUser> UsersByDevice { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, (StandInUser User, DateTimeOffset ExpiresAt)> Tokens { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, StandInPayment> Payments { get; } = new(StringComparer.Ordinal);
    public TimeSpan TokenLifetime { get; set; } = TimeSpan.FromHours(1);
    /// <summary>Set by a test's own call: the next saved-card charge is approved once.</summary>
    public bool ApproveNextQuickPay { get; set; }

    private long _nextUserId = 1000;
    private int _nextPaymentNumber;
    private int _nextCardId = 1;
    private long _nextMessageId;

    public StandInUser SignIn(string deviceId, out string token)
    {
        if (!UsersByDevice.TryGetValue(deviceId, out var user))
        {
            var id = ++_nextUserId;
            var now = DateTimeOffset.UtcNow;
            user = new StandInUser
            {
                Id = id, DeviceId = deviceId, StartedAt = now, ExpiresAt = now + TrialLength,
                ShareCode = "FEN" + id.ToString(System.Globalization.CultureInfo.InvariantCulture),
            };
            user.Messages.Add(new StandInMessage
            {
                Id = ++_nextMessageId, SenderType = "support", CreatedAt = now,
                Text = "Здравствуйте! Это поддержка Fennenor. Напишите, если что-то не работает.",
                MediaType = "image/png", MediaUrl = "/api/web/support/media/welcome.png",
            });
            UsersByDevice[deviceId] = user;
        }

        token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
        Tokens[token] = (user, DateTimeOffset.UtcNow + TokenLifetime);
        return user;
    }

    /// <summary>The user of a live bearer token, or null.</summary>
    public StandInUser? UserOf(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
        return Tokens.TryGetValue(header[7..], out var t) && t.ExpiresAt > DateTimeOffset.UtcNow ? t.User : null;
    }

    /// <summary>The subscription an account uses: its own, or the one it shares.</summary>
    public static StandInUser Owner(StandInUser user) => user.SharedFrom ?? user;

    public static bool IsActive(StandInUser user) => Owner(user).ExpiresAt > DateTimeOffset.UtcNow;

    /// <summary>Devices on the owner's subscription: its own device and every account sharing it.</summary>
    public int DevicesCount(StandInUser owner) => 1 + UsersByDevice.Values.Count(u => u.SharedFrom == owner);

    public StandInPayment NewPayment(StandInUser user, string plan, string kind, int devices, int amount, string methodType)
    {
        var n = ++_nextPaymentNumber;
        var payment = new StandInPayment
        {
            Id = "pay_" + n.ToString(System.Globalization.CultureInfo.InvariantCulture), Number = n, User = user,
            Plan = plan, Kind = kind, Devices = devices, AmountRub = amount, MethodType = methodType,
            CreatedAt = DateTimeOffset.UtcNow,
        };
        Payments[payment.Id] = payment;
        user.Payments.Add(payment);
        return payment;
    }

    /// <summary>Applies a paid payment: the plan extends the subscription, slots raise the seats; a card paid with is saved.</summary>
    public void Settle(StandInPayment payment, StandInCard? paidWith)
    {
        payment.Status = "succeeded";
        var user = payment.User;
        if (payment.Kind == "slots")
        {
            user.DevicesLimit = Math.Max(user.DevicesLimit, payment.Devices);
        }
        else
        {
            var now = DateTimeOffset.UtcNow;
            // Counted from the end of the access still running, a trial's included, as the purchase sheet
            // promises (FennenorPurchaseFormat.EndDateLabel).
            var from = user.ExpiresAt > now ? user.ExpiresAt : now;
            if (user.Plan == "trial" || user.ExpiresAt <= now) user.StartedAt = now;
            user.Plan = payment.Plan;
            user.ExpiresAt = from.AddDays(Plans[payment.Plan].Days);
            user.DevicesLimit = payment.Devices;
        }

        if (paidWith is null && payment.MethodType is "bank_card" or "sberbank" or "tinkoff_bank")
        {
            paidWith = new StandInCard
            {
                Id = _nextCardId++, MethodType = payment.MethodType,
                Last4 = payment.MethodType == "bank_card" ? (4000 + payment.Number).ToString(System.Globalization.CultureInfo.InvariantCulture) : null,
                IssuerName = payment.MethodType == "tinkoff_bank" ? "Т-Банк" : "Сбербанк",
                IsPrimary = user.Cards.Count == 0,
            };
            user.Cards.Add(paidWith);
        }

        payment.PaidWith = paidWith;
    }

    public StandInMessage AddMessage(StandInUser user, string senderType, string text, string? status = null)
    {
        var message = new StandInMessage
        {
            Id = ++_nextMessageId, SenderType = senderType, Text = text, CreatedAt = DateTimeOffset.UtcNow, Status = status,
        };
        user.Messages.Add(message);
        return message;
    }

    public static object MessageJson(StandInMessage m) => new
    {
        id = m.Id, sender_type = m.SenderType, text = m.Text, created_at = Iso(m.CreatedAt),
        status = m.Status, media_type = m.MediaType, media_url = m.MediaUrl,
    };

    public static object CardJson(StandInCard c) => new
    {
        id = c.Id, method_type = c.MethodType, last4 = c.Last4, title = (string?)null, is_active = true,
        is_primary = c.IsPrimary, issuer_name = c.IssuerName, card_type = c.MethodType == "bank_card" ? "Visa" : null,
    };

    public static string Iso(DateTimeOffset at) => at.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
}
