// Part of the plain backend stand-in (stubs/Backend): the account, billing, support and news
// routes. Not the real backend. A created payment stays pending and a saved-card charge is
// declined unless a test's own call (the /test/ routes below, which the program never calls)
// marks the payment paid; the trial, expiry and seat rules are checked as the backend would.
using System.Text.Json;

namespace Stubs.Backend;

/// <summary>The account, billing, support and news routes.</summary>
public static class AccountRoutes
{
    private const int MessagesPage = 20;
    private const long MaxMediaBytes = 20 * 1024 * 1024;

    public static void Map(WebApplication app, BackendState state)
    {
        var api = app.MapGroup("/api/web");

        api.MapPost("/auth/device", (JsonElement body) =>
        {
            var deviceId = Str(body, "device_id");
            if (string.IsNullOrWhiteSpace(deviceId)) return Results.BadRequest(new { error = "device_id_required" });
            lock (state.Gate)
            {
                state.SignIn(deviceId, out var token);
                return Results.Json(new { token });
            }
        });

        api.MapGet("/me", (HttpRequest request) => Authed(state, request, user => Results.Json(Me(state, user))));

        api.MapGet("/plans", () => Results.Json(new
        {
            plans = BackendState.Plans.Select(p => new
            {
                id = p.Key,
                plan = p.Key,
                price_rub = p.Value.Price,
                price = p.Value.Price,
                discount_percent = p.Key == "year" && state.YearDiscountUntil > DateTimeOffset.UtcNow ? 13 : 0,
                discounted_price = p.Key == "year" && state.YearDiscountUntil > DateTimeOffset.UtcNow ? BackendState.YearDiscounted : (int?)null,
                discount_valid_until = p.Key == "year" ? BackendState.Iso(state.YearDiscountUntil) : null,
            }),
            devices_max = BackendState.DevicesMax,
        }));

        api.MapPost("/activate-code", (HttpRequest request, JsonElement body) => Authed(state, request, user =>
        {
            var code = Str(body, "code")?.Trim().ToUpperInvariant();
            var owner = state.UsersByDevice.Values.FirstOrDefault(u => u.ShareCode == code);
            string? error =
                owner is null ? "code_not_found" :
                owner == user ? "own_code" :
                user.SharedFrom == owner || user.UsedCodes.Contains(code!) ? "already_activated" :
                !BackendState.IsActive(owner) || owner.SharedFrom is not null ? "subscription_inactive" :
                state.DevicesCount(owner) >= owner.DevicesLimit ? "no_slots" : null;
            if (error is not null) return Results.Json(new { ok = false, error }, statusCode: 400);
            user.SharedFrom = owner;
            user.UsedCodes.Add(code!);
            return Results.Json(new { ok = true, subscription = Subscription(state, user) });
        }));

        api.MapPost("/auto-renew/toggle", (HttpRequest request, JsonElement body) => Authed(state, request, user =>
        {
            user.AutoRenew = body.TryGetProperty("enabled", out var e) && e.ValueKind == JsonValueKind.True;
            return Results.Json(new { auto_renew = user.AutoRenew });
        }));

        api.MapGet("/payments/history", (HttpRequest request) => Authed(state, request, user => Results.Json(new
        {
            payments = user.Payments.OrderByDescending(p => p.Number).Select(p => new
            {
                id = p.Number, plan = p.Kind == "slots" ? "slots" : p.Plan, amount_rub = p.AmountRub, status = p.Status,
                is_auto = false, created_at = BackendState.Iso(p.CreatedAt),
                paid_with = p.PaidWith is null ? null : BackendState.CardJson(p.PaidWith),
            }),
        })));

        api.MapGet("/payment-methods", (HttpRequest request) => Authed(state, request, user =>
            Results.Json(new { methods = user.Cards.Select(BackendState.CardJson) })));

        api.MapDelete("/payment-methods/{id:int}", (HttpRequest request, int id) => Authed(state, request, user =>
        {
            var card = user.Cards.FirstOrDefault(c => c.Id == id);
            if (card is null) return Results.NotFound(new { error = "not_found" });
            user.Cards.Remove(card);
            if (card.IsPrimary && user.Cards.Count > 0) user.Cards[0].IsPrimary = true;
            if (user.Cards.Count == 0) user.AutoRenew = false;
            return Results.Json(new { ok = true });
        }));

        api.MapPost("/payment-methods/{id:int}/primary", (HttpRequest request, int id) => Authed(state, request, user =>
        {
            if (user.Cards.All(c => c.Id != id)) return Results.NotFound(new { error = "not_found" });
            foreach (var c in user.Cards) c.IsPrimary = c.Id == id;
            return Results.Json(new { ok = true });
        }));

        api.MapPost("/payment/create", (HttpRequest request, JsonElement body) => Authed(state, request, user =>
        {
            var kind = Str(body, "kind") == "slots" ? "slots" : "plan";
            var plan = Str(body, "plan") ?? string.Empty;
            var devices = Int(body, "devices") ?? 0;
            var method = Str(body, "payment_method_type") ?? "sbp";
            int amount;
            if (kind == "slots")
            {
                if (user.SharedFrom is not null || !BackendState.IsActive(user)) return Results.BadRequest(new { error = "subscription_inactive" });
                // Seats already paid for: nothing to bill.
                if (devices <= user.DevicesLimit) return Results.Conflict(new { error = "already_paid" });
                if (devices > BackendState.DevicesMax) return Results.BadRequest(new { error = "devices_max" });
                amount = SlotPrice(user, devices).Amount;
                plan = user.Plan;
            }
            else
            {
                if (!BackendState.Plans.ContainsKey(plan)) return Results.BadRequest(new { error = "unknown_plan" });
                if (devices < 1 || devices > BackendState.DevicesMax) return Results.BadRequest(new { error = "devices_max" });
                amount = PlanPrice(state, plan) * devices;
            }

            var payment = state.NewPayment(user, plan, kind, devices, amount, method);
            return Results.Json(new
            {
                payment_id = payment.Id,
                confirmation_url = "https://pay.fennenor.test/checkout/payments/" + payment.Id,
            });
        }));

        api.MapPost("/quick-pay", (HttpRequest request, JsonElement body) => Authed(state, request, user =>
        {
            var plan = Str(body, "plan") ?? string.Empty;
            var devices = Int(body, "devices") ?? 0;
            var card = user.Cards.FirstOrDefault(c => c.Id == Int(body, "payment_method_id"));
            if (card is null) return Results.Json(new { paid = false, error_message = "Способ оплаты не найден", method_deactivated = true });
            if (!BackendState.Plans.ContainsKey(plan) || devices < 1 || devices > BackendState.DevicesMax)
                return Results.BadRequest(new { paid = false, error_message = "Неверный тариф" });
            return Charge(state, user, card, state.NewPayment(user, plan, "plan", devices, PlanPrice(state, plan) * devices, card.MethodType));
        }));

        api.MapGet("/payment/status", (HttpRequest request, string? payment_id) => Authed(state, request, user =>
        {
            if (payment_id is null || !state.Payments.TryGetValue(payment_id, out var p) || p.User != user)
                return Results.NotFound(new { status = "not_found", paid = false, error = "not_found" });
            return Results.Json(new { status = p.Status, paid = p.Status == "succeeded" });
        }));

        api.MapGet("/slots/quote", (HttpRequest request, int devices) => Authed(state, request, user =>
        {
            if (user.SharedFrom is not null || !BackendState.IsActive(user)) return Results.BadRequest(new { error = "subscription_inactive" });
            if (devices <= user.DevicesLimit || devices > BackendState.DevicesMax) return Results.BadRequest(new { error = "devices_max" });
            var (amount, days) = SlotPrice(user, devices);
            return Results.Json(new { devices, amount_rub = amount, billed_days = days, days_left = days, quick_pay = user.Cards.Count > 0 });
        }));

        api.MapPost("/slots/quick-pay", (HttpRequest request, JsonElement body) => Authed(state, request, user =>
        {
            var devices = Int(body, "devices") ?? 0;
            var card = user.Cards.FirstOrDefault(c => c.Id == Int(body, "payment_method_id"));
            if (card is null) return Results.Json(new { paid = false, error_message = "Способ оплаты не найден", method_deactivated = true });
            if (user.SharedFrom is not null || !BackendState.IsActive(user) || devices <= user.DevicesLimit || devices > BackendState.DevicesMax)
                return Results.BadRequest(new { paid = false, error_message = "Места не добавить" });
            var amount = SlotPrice(user, devices).Amount;
            if (Int(body, "amount_rub") != amount) return Results.Json(new { paid = false, error_message = "Цена изменилась" });
            return Charge(state, user, card, state.NewPayment(user, user.Plan, "slots", devices, amount, card.MethodType));
        }));

        api.MapGet("/support/messages", (HttpRequest request, long? before_id, long? after_id) => Authed(state, request, user =>
        {
            IEnumerable<StandInMessage> list = user.Messages.OrderBy(m => m.Id);
            List<StandInMessage> page;
            bool hasMore;
            if (after_id is { } after)
            {
                page = list.Where(m => m.Id > after).ToList();
                hasMore = false;
            }
            else
            {
                var older = before_id is { } before ? list.Where(m => m.Id < before).ToList() : list.ToList();
                page = older.Skip(Math.Max(0, older.Count - MessagesPage)).ToList();
                hasMore = older.Count > page.Count;
            }

            return Results.Json(new { messages = page.Select(BackendState.MessageJson), has_more = hasMore, effects = user.Effects.Select(e => new { id = e.Id, kind = e.Kind }) });
        }));

        api.MapPost("/support/messages", (HttpRequest request, JsonElement body) => Authed(state, request, user =>
        {
            var text = Str(body, "text")?.Trim();
            if (string.IsNullOrEmpty(text)) return Results.BadRequest(new { error = "empty" });
            return Results.Json(new { message = BackendState.MessageJson(state.AddMessage(user, "client", text, "sent")) });
        }));

        api.MapPost("/support/quick-reply", (HttpRequest request, JsonElement body) => Authed(state, request, user =>
        {
            var (question, answer) = Str(body, "question_id") switch
            {
                "vpn_not_working" => ("Не работает VPN", "Попробуйте переподключиться и выбрать другой сервер. Если не поможет — опишите, что видите."),
                "second_device" => ("Второе устройство", "Поделитесь кодом из профиля: на втором устройстве введите его в разделе «Код подключения»."),
                "trial" => ("Пробный период", "Пробный период длится 3 дня с первого входа."),
                "operator" => ("Помощь оператора", "Оператор ответит в этом чате."),
                _ => (null, null),
            };
            if (question is null) return Results.BadRequest(new { error = "unknown_question" });
            return Results.Json(new
            {
                client_message = BackendState.MessageJson(state.AddMessage(user, "client", question, "sent")),
                response_message = BackendState.MessageJson(state.AddMessage(user, "support", answer!)),
            });
        }));

        api.MapPost("/support/read", (HttpRequest request) => Authed(state, request, user =>
        {
            foreach (var m in user.Messages.Where(m => m.SenderType != "client")) m.Status = "read";
            return Results.Json(new { ok = true });
        }));

        api.MapGet("/support/media/{name}", (HttpRequest request, string name) =>
        {
            lock (state.Gate)
            {
                if (state.UserOf(request) is null) return Results.Json(new { error = "unauthorized" }, statusCode: 401);
            }

            var type = Path.GetExtension(name).ToLowerInvariant() switch
            {
                ".png" => "image/png",
                ".jpg" or ".jpeg" => "image/jpeg",
                ".webp" => "image/webp",
                _ => null,
            };
            var file = Path.Combine(AppContext.BaseDirectory, "media", Path.GetFileName(name));
            if (type is null || !File.Exists(file) || new FileInfo(file).Length > MaxMediaBytes) return Results.NotFound();
            return Results.File(file, type);
        });

        api.MapGet("/servers", (HttpRequest request) => Authed(state, request, _ => Results.Json(new
        {
            servers = state.Servers.Select(s => new { code = s.Code, country = s.Country, country_flag = s.CountryFlag, city = s.City, load_percent = s.LoadPercent, is_recommended = s.IsRecommended }),
            current_server = state.Servers.FirstOrDefault()?.Code,
            pinned_server = (string?)null,
            mode = "auto",
        })));

        api.MapGet("/connection", (HttpRequest request) => Authed(state, request, user =>
        {
            if (!BackendState.IsActive(user)) return Results.Json(new { error = "subscription_inactive" }, statusCode: 403);
            return Results.Json(new
            {
                uuid = BackendState.SeededSubId,
                vless_link = (string?)null,
                instructions = new Dictionary<string, string>(),
                auto_renew = user.AutoRenew,
            });
        }));

        api.MapGet("/news", () => Results.Json(new
        {
            items = new object[]
            {
                new { id = 3, title = "Плановые работы", body = "В ночь на субботу возможны короткие перерывы. Подробности: https://fennenor.test/status", created_at = "2026-12-10T09:00:00Z", important = true },
                new { id = 2, title = "Новые серверы", body = "Добавили серверы в Европе.", created_at = "2026-12-05T09:00:00Z", important = false },
                new { id = 1, title = "Добро пожаловать", body = "Спасибо, что вы с нами.", created_at = "2026-12-01T09:00:00Z", important = false },
            },
        }));

        // ---- Test-only routes: a test's own calls; nothing in the program calls them. ----

        app.MapPost("/test/payments/{id}/paid", (string id) =>
        {
            lock (state.Gate)
            {
                if (!state.Payments.TryGetValue(id, out var p)) return Results.NotFound();
                if (p.Status == "pending") state.Settle(p, null);
                return Results.Json(new { status = p.Status });
            }
        });

        app.MapPost("/test/quick-pay/approve-next", () =>
        {
            lock (state.Gate) state.ApproveNextQuickPay = true;
            return Results.Ok();
        });

        // Only that device's user's tokens, so a test does not sign out the devices of tests running beside it.
        app.MapPost("/test/devices/{deviceId}/tokens/expire", (string deviceId) =>
        {
            lock (state.Gate)
            {
                if (!state.UsersByDevice.TryGetValue(deviceId, out var user)) return Results.NotFound();
                foreach (var (key, t) in state.Tokens.Where(t => t.Value.User == user).ToList()) state.Tokens[key] = (user, DateTimeOffset.UtcNow.AddSeconds(-1));
            }
            return Results.Ok();
        });

        app.MapPost("/test/devices/{deviceId}/trial-ends", (string deviceId) =>
        {
            lock (state.Gate)
            {
                if (!state.UsersByDevice.TryGetValue(deviceId, out var user)) return Results.NotFound();
                user.ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(-1);
                return Results.Ok();
            }
        });

        // A support answer with an effect of that kind; the effect's id is the answer's.
        app.MapPost("/test/devices/{deviceId}/support-effect/{kind}", (string deviceId, string kind) =>
        {
            lock (state.Gate)
            {
                if (!state.UsersByDevice.TryGetValue(deviceId, out var user)) return Results.NotFound();
                var answer = state.AddMessage(user, "support", "Рады помочь!");
                user.Effects.Add((answer.Id, kind));
                return Results.Json(new { id = answer.Id });
            }
        });
    }

    /// <summary>Runs the route under the state's lock for the token's user, or answers 401.</summary>
    private static IResult Authed(BackendState state, HttpRequest request, Func<StandInUser, IResult> route)
    {
        lock (state.Gate)
        {
            var user = state.UserOf(request);
            return user is null ? Results.Json(new { error = "unauthorized" }, statusCode: 401) : route(user);
        }
    }

    /// <summary>A saved-card charge: declined unless a test approved the next one.</summary>
    private static IResult Charge(BackendState state, StandInUser user, StandInCard card, StandInPayment payment)
    {
        if (!state.ApproveNextQuickPay)
        {
            payment.Status = "canceled";
            payment.PaidWith = card;
            return Results.Json(new { paid = false, error_message = "Банк отклонил списание", method_deactivated = false });
        }

        state.ApproveNextQuickPay = false;
        state.Settle(payment, card);
        return Results.Json(new { paid = true, activated = true });
    }

    private static object Me(BackendState state, StandInUser user)
    {
        var primary = user.Cards.FirstOrDefault(c => c.IsPrimary);
        var renewal = BackendState.Plans.TryGetValue(user.Plan, out var plan) ? plan.Price * user.DevicesLimit : (int?)null;
        return new
        {
            user = new { id = user.Id, first_name = user.FirstName, email = (string?)null },
            subscription = Subscription(state, user),
            payment_method = primary is null ? null : new { id = primary.Id, method_type = primary.MethodType, last4 = primary.Last4, issuer_name = primary.IssuerName, card_type = (string?)null },
            auto_renew = user.AutoRenew,
            renewal_price = renewal,
            renewal_plan = renewal is null ? null : user.Plan,
            unread_support = user.Messages.Count(m => m.SenderType != "client" && m.Status != "read"),
            features = Array.Empty<string>(),
        };
    }

    private static object Subscription(BackendState state, StandInUser user)
    {
        var owner = BackendState.Owner(user);
        return new
        {
            status = BackendState.IsActive(user) ? "active" : "expired",
            plan = owner.Plan,
            expires_at = BackendState.Iso(owner.ExpiresAt),
            started_at = BackendState.Iso(owner.StartedAt),
            devices_count = state.DevicesCount(owner),
            devices_limit = owner.DevicesLimit,
            devices_max = BackendState.DevicesMax,
            auto_renew = owner.AutoRenew,
            share_code = user.SharedFrom is null ? user.ShareCode : null,
            is_shared = user.SharedFrom is not null,
            quick_pay = user.Cards.Count > 0,
        };
    }

    private static int PlanPrice(BackendState state, string plan) =>
        plan == "year" && state.YearDiscountUntil > DateTimeOffset.UtcNow ? BackendState.YearDiscounted : BackendState.Plans[plan].Price;

    /// <summary>Extra seats cost the month price per seat per 30 days, for the days left.</summary>
    private static (int Amount, int Days) SlotPrice(StandInUser user, int devices)
    {
        var days = Math.Max(1, (int)Math.Ceiling((user.ExpiresAt - DateTimeOffset.UtcNow).TotalDays));
        var perSeat = BackendState.Plans["month"].Price;
        return ((int)Math.Ceiling(perSeat * (devices - user.DevicesLimit) * days / 30.0), days);
    }

    private static string? Str(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static int? Int(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var v) && v.TryGetInt32(out var i) ? i : null;
}
