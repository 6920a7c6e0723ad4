using System.Globalization;
using System.Text.RegularExpressions;
using ServiceLib.Fennenor.Account.Models;

namespace ServiceLib.Fennenor.Account
{
    // The words and pictures of the payments page, with no IO, so the same logic
    // serves the tests and the page.
    public static class FennenorPaymentsSection
    {
        public const string Title = "Оплата";
        public const string Subtitle = "Автопродление, способы и платежи";

        public const string MethodsCaption = "СПОСОБЫ ОПЛАТЫ";
        public const string MethodsLoadFailed = "Не удалось загрузить способы оплаты";

        public const string AutoRenew = "Автопродление";

        // The badge on the card that is charged at expiry.
        public const string PrimaryBadge = "ОСНОВНОЙ";

        public const string Unlink = "Отвязать";
        public const string UnlinkConfirm = "ОТВЯЗАТЬ";
        public const string Cancel = "Отмена";

        public const string PaymentsCaption = "ПЛАТЕЖИ";
        public const string AllPayments = "Все платежи";

        public const string DigitsDots = "··";

        public const int HistoryPage = 20;

        public const int HistoryPreview = 3;

        // Words the API uses when it means "no value".
        private static readonly HashSet<string> NotData = new(StringComparer.Ordinal)
        {
            "null", "none", "unknown",
        };

        // "Т-Банк" / "T-Bank", with or without the hyphen.
        private static readonly Regex TbankWord =
            new(@"(?<!\p{L})[tт][\s-]?(bank|банк)(?!\p{L})",
                RegexOptions.CultureInvariant);

        // The four digits of a masked title ("··· 4242").
        private static readonly Regex TitleMask = new(@"[*•·]+\s*(\d{4})\b",
            RegexOptions.CultureInvariant);

        // The attempt instants around expiry at which a renewal charge is taken.
        private static readonly TimeSpan[] ChargeAttempts =
        {
            TimeSpan.FromDays(-3),
            TimeSpan.FromDays(-1),
            TimeSpan.FromHours(-1),
            TimeSpan.Zero,
            TimeSpan.FromDays(1),
            TimeSpan.FromDays(3),
        };

        private static readonly TimeSpan AttemptTolerance = TimeSpan.FromMinutes(5);

        // The trimmed value, or null where it is empty or means "no value".
        public static string Known(string value)
        {
            string trimmed = value?.Trim();
            // NotData is matched on the lowercased value, so "NULL" and "None" count as no value
            // too.
            return string.IsNullOrEmpty(trimmed) || NotData.Contains(trimmed.ToLowerInvariant())
                ? null
                : trimmed;
        }

        // The four banks a saved card is read against; any other issuer is kept by its own name.
        public static FennenorMethodBank BankFromIssuer(string issuer)
        {
            string name = Known(issuer);
            if (name == null) return null;

            string lower = name.ToLowerInvariant();
            // Order matters where several names appear: Sber is checked before T-Bank, VTB and
            // Alfa, so the first match in this order wins.
            FennenorBankCode? code =
                lower.Contains("sber") || lower.Contains("сбер") ? FennenorBankCode.Sber :
                lower.Contains("tinkoff") || lower.Contains("тинькофф")
                    || TbankWord.IsMatch(lower) ? FennenorBankCode.Tbank :
                lower.Contains("vtb") || lower.Contains("втб") ? FennenorBankCode.Vtb :
                lower.Contains("alfa") || lower.Contains("альфа") ? FennenorBankCode.Alfa :
                null;

            // A recognised bank gets the fixed Russian title; an unrecognised issuer keeps its
            // trimmed name as given.
            return code is { } c
                ? new FennenorMethodBank(c, BankTitle(c))
                : new FennenorMethodBank(FennenorBankCode.Other, name);
        }

        // A bank's own instrument names its bank; any other method answers to its issuer.
        public static FennenorMethodBank BankOf(string methodType, string issuer)
        {
            return methodType switch
            {
                "sberbank" => new FennenorMethodBank(FennenorBankCode.Sber, BankTitle(FennenorBankCode.Sber)),
                "tinkoff_bank" => new FennenorMethodBank(FennenorBankCode.Tbank, BankTitle(FennenorBankCode.Tbank)),
                _ => BankFromIssuer(issuer),
            };
        }

        public static FennenorMethodFace FaceOf(string methodType, FennenorMethodBank bank)
        {
            // A null bank means neither the method type nor the issuer named a bank, so the face
            // falls back to the method type.
            return bank?.Code switch
            {
                FennenorBankCode.Sber => FennenorMethodFace.Sber,
                FennenorBankCode.Tbank => FennenorMethodFace.Tbank,
                FennenorBankCode.Vtb => FennenorMethodFace.Vtb,
                FennenorBankCode.Alfa => FennenorMethodFace.Alfa,
                FennenorBankCode.Other => FennenorMethodFace.Other,
                _ => methodType == "sbp" ? FennenorMethodFace.Sbp : FennenorMethodFace.Card,
            };
        }

        public static FennenorPayMark? MarkOf(string methodType)
        {
            return methodType switch
            {
                "sbp" => FennenorPayMark.Sbp,
                "sberbank" => FennenorPayMark.SberPay,
                "tinkoff_bank" => FennenorPayMark.TPay,
                "bank_card" => FennenorPayMark.Card,
                _ => null,
            };
        }

        // The mark is drawn white on the four bank faces, except for T-Pay.
        public static bool MarkWhiteOn(FennenorMethodFace face, FennenorPayMark mark)
        {
            return mark != FennenorPayMark.TPay
                && face is FennenorMethodFace.Sber or FennenorMethodFace.Tbank
                    or FennenorMethodFace.Vtb or FennenorMethodFace.Alfa;
        }

        // The masked title's four digits — the API's own last4 where it sent one, the
        // digits the title shows where it did not.
        public static string DigitsOf(FennenorPaymentMethod method)
        {
            // A known last4 wins even where the title shows different digits. The title is
            // searched only for a mask of one or more *, • or · characters followed by four
            // digits.
            return Known(method.Last4)
                ?? (Known(method.Title) is { } title && TitleMask.Match(title) is { Success: true } mask
                    ? mask.Groups[1].Value
                    : null);
        }

        // The method's name in one line: "Карта Visa ··2430 · Сбер", "СБП · <банк>", "SberPay ··0707".
        public static string LabelOf(FennenorPaymentMethod method)
        {
            string digits = DigitsOf(method);
            string mask = digits == null ? string.Empty : " ··" + digits;
            string bank = BankFromIssuer(method.IssuerName) is { } known
                ? " · " + known.Name
                : string.Empty;

            return method.MethodType switch
            {
                "sbp" => "СБП" + bank,
                "sberbank" => "SberPay" + mask,
                "tinkoff_bank" => "T-Pay" + mask,
                "bank_card" => "Карта" + (Known(method.CardType) is { } type ? " " + type : string.Empty)
                               + mask + bank,
                _ => "Способ оплаты" + mask + bank,
            };
        }

        // The caption in capitals: the bank's name where there is one, else the method type's.
        public static string CapOf(FennenorPaymentMethod method)
        {
            FennenorMethodBank bank = BankOf(method.MethodType, method.IssuerName);
            if (bank != null)
            {
                // An unrecognised issuer is shown as its own name in capitals, since BankCap knows
                // only the four banks.
                return bank.Code == FennenorBankCode.Other
                    ? bank.Name.ToUpperInvariant()
                    : BankCap(bank.Code);
            }
            return MethodTypeName(method.MethodType).ToUpperInvariant();
        }

        public static string MethodTypeName(string methodType)
        {
            return methodType switch
            {
                "sbp" => "СБП",
                "sberbank" => "SberPay",
                "tinkoff_bank" => "T-Pay",
                "bank_card" => "Карта",
                _ => "Способ оплаты",
            };
        }

        public static FennenorPaymentMethod MethodOf(PaymentMethodInfo info)
        {
            return new FennenorPaymentMethod
            {
                Id = info.Id,
                MethodType = info.MethodType,
                Last4 = info.Last4,
                IssuerName = info.IssuerName,
                CardType = info.CardType,
            };
        }

        // The optimistic choice where it names a listed method, else the one marked primary,
        // else the account's own where listed, else the first.
        public static int? PrimaryIdOf(IReadOnlyList<FennenorPaymentMethod> methods,
            int? meId, int? optimisticId)
        {
            if (methods.Count == 0) return null;
            // An optimistic choice naming a method no longer listed, e.g. one just unlinked, is
            // ignored so the primary never points at a missing card.
            if (optimisticId is { } o && methods.Any(m => m.Id == o)) return o;
            if (methods.FirstOrDefault(m => m.IsPrimary) is { } main) return main.Id;
            // The account's id is used only where it matches a listed method; otherwise the first
            // method stands in, so any non-empty list always yields an id.
            return meId is { } me && methods.Any(m => m.Id == me) ? me : methods[0].Id;
        }

        // The primary method first, the rest in their own order.
        public static IReadOnlyList<FennenorPaymentMethod> OpeningOrder(
            IReadOnlyList<FennenorPaymentMethod> methods, int? primaryId)
        {
            // OrderByDescending is a stable sort, so every method but the primary keeps its
            // original relative order; a null primaryId matches nothing and leaves the list as
            // given.
            return methods.OrderByDescending(m => m.Id == primaryId).ToList();
        }

        public static string MethodsCountText(int n) =>
            n > 0 ? $"{n} {RuPlural(n, "сохранён", "сохранено", "сохранено")}" : "нет сохранённых";

        public static string LaneHint(int n) =>
            n <= 0 ? null
            : n == 1 ? "Зажмите карту, чтобы отвязать"
            : "Нажмите — основной, зажмите — отвязать";

        public static string AutoRenewLine(bool on, bool hasMethod, int? price, string plan)
        {
            if (!hasMethod) return "Нет способа оплаты";
            if (!on) return "Выключено";
            // With a method and auto-renewal on but no price, only the status word is shown; an
            // unknown plan gives the price with no period.
            if (price is not { } n) return "Включено";
            return $"{n} ₽" + plan switch
            {
                "month" => " в месяц",
                "quarter" => " за 3 месяца",
                "halfyear" => " за полгода",
                "year" => " в год",
                _ => string.Empty,
            };
        }

        // Calendar days one charge renews for, per plan.
        public static int? RenewalDays(string plan) => plan switch
        {
            "month" => 30,
            "quarter" => 90,
            "halfyear" => 180,
            "year" => 365,
            _ => null,
        };

        // The first charge attempt around expiry that is not yet past.
        public static DateTimeOffset? NextChargeAt(DateTimeOffset expiresAt, DateTimeOffset now)
        {
            // Attempts are tried in array order, so the array must stay ascending. An attempt up
            // to five minutes past still counts as next, so a charge that is just running is not
            // skipped; once all six are further past, the result is null.
            return ChargeAttempts
                .Select(expiresAt.Add)
                .Cast<DateTimeOffset?>()
                .FirstOrDefault(t => t > now - AttemptTolerance);
        }

        // Today, the next charge and the day access ends, as day.month strings.
        public static FennenorChargeTimeline TimelineOf(string expiresAt, bool autoRenew,
            bool hasMethod, string renewalPlan, DateTimeOffset now, TimeZoneInfo zone)
        {
            bool charges = autoRenew && hasMethod;
            DateTimeOffset? expiry = FennenorSubscriptionMath.ParseFlexibleUtc(expiresAt);
            // The next charge date is shown even with auto-renewal off (as "Не спишем"), but only
            // where a method exists to charge.
            DateTimeOffset? next = hasMethod && expiry is { } e ? NextChargeAt(e, now) : null;
            int? days = RenewalDays(renewalPlan);

            // When auto-renewal charges, access runs from the later of expiry and the next attempt
            // for one plan period; e.g. expiry 10.05, next attempt 11.05 (the day-after retry),
            // month plan gives 10.06. Otherwise the end date is the expiry itself, or null where
            // it does not parse.
            DateTimeOffset? endsAt = charges && expiry is { } e0 && next is { } n0 && days is { } d
                ? (e0 > n0 ? e0 : n0).AddDays(d)
                : expiry;

            return new FennenorChargeTimeline(
                DayMonth(now, zone),
                next == null ? null : charges ? "Спишем" : "Не спишем",
                next == null ? null : DayMonth(next.Value, zone),
                charges && next != null,
                endsAt == null ? null : DayMonth(endsAt.Value, zone),
                !charges);
        }

        /// <summary>
        /// The invariant culture fixes the digits and the dot whatever the device's locale; the
        /// date is taken in the given zone, so the day can differ from the UTC one.
        /// </summary>
        public static string DayMonth(DateTimeOffset at, TimeZoneInfo zone) =>
            TimeZoneInfo.ConvertTime(at, zone).ToString("dd.MM", CultureInfo.InvariantCulture);

        // The unlink dialog's words: what happens to auto-renewal and to the primary method.
        public static FennenorUnlinkWords UnlinkWordsOf(IReadOnlyList<FennenorPaymentMethod> methods,
            FennenorPaymentMethod target, int? primaryId, bool autoRenew)
        {
            string head = "Отвязать «" + LabelOf(target) + "»?";

            // With no other method left, unlinking leaves nothing to move the primary or
            // auto-renewal to. The warning is split into three parts so the middle one can be
            // styled on its own.
            if (methods.FirstOrDefault(m => m.Id != target.Id) is not { } other)
            {
                return autoRenew
                    ? new FennenorUnlinkWords(head, "Это последний способ — ",
                        "автопродление выключится", ".")
                    : new FennenorUnlinkWords(head, "Это последний способ.", null, string.Empty);
            }

            // Only unlinking the primary card changes anything; the replacement named is the first
            // other method in list order.
            bool wasPrimary = target.Id == primaryId;
            return autoRenew
                ? new FennenorUnlinkWords(head,
                    wasPrimary
                        ? "Автопродление перейдёт на «" + LabelOf(other) + "»."
                        : "Автопродление не изменится.",
                    null, string.Empty)
                : new FennenorUnlinkWords(head,
                    wasPrimary
                        ? "Основным станет «" + LabelOf(other) + "»."
                        : "Больше ничего не изменится.",
                    null, string.Empty);
        }

        // The footer's own count — "последние 20" at the page, "всего 3" under it.
        public static string HistoryCountText(int n) =>
            n < HistoryPage ? $"всего {n}" : $"последние {n}";

        public static FennenorPayState PayStateOf(string status) =>
            status?.Trim().ToLowerInvariant() switch
            {
                "completed" or "succeeded" => FennenorPayState.Paid,
                "pending" or "waiting_for_capture" or "processing" => FennenorPayState.Pending,
                "cancelled" or "failed" or "canceled" or "declined" => FennenorPayState.Failed,
                "refund" or "refunded" => FennenorPayState.Refund,
                _ => FennenorPayState.Other,
            };

        public static string PayStateWord(FennenorPayState state) => state switch
        {
            FennenorPayState.Paid => "оплачено",
            FennenorPayState.Pending => "в обработке",
            FennenorPayState.Failed => "не прошло",
            FennenorPayState.Refund => "возврат",
            _ => string.Empty,
        };

        // The title names what the payment bought, by its plan.
        public static string PayTitle(PaymentRecord record)
        {
            string what = record.IsAuto ? AutoRenew : "Подписка";
            // Device-slot purchases are named the same whether they were paid automatically or
            // not.
            return record.Plan switch
            {
                "slots" => "Места для устройств",
                "month" => what + " на месяц",
                "quarter" => what + " на 3 месяца",
                "halfyear" => what + " на полгода",
                "year" => what + " на год",
                _ => record.IsAuto ? AutoRenew : "Оплата подписки",
            };
        }

        public static string WhenText(string createdAt, TimeZoneInfo zone)
        {
            // An unparseable or missing date gives an empty string rather than a placeholder.
            if (FennenorSubscriptionMath.ParseFlexibleUtc(createdAt) is not { } at) return string.Empty;
            return TimeZoneInfo.ConvertTime(at, zone).ToString("dd.MM · HH:mm", CultureInfo.InvariantCulture);
        }

        public static string LabelOf(PaymentMethodInfo info) => LabelOf(MethodOf(info));

        // The saved method's face and mark as the methods list would draw them.
        public static (FennenorMethodFace Face, FennenorPayMark? Mark) ThumbOf(PaymentMethodInfo info)
        {
            FennenorMethodBank bank = BankOf(info.MethodType, info.IssuerName);
            FennenorMethodFace face = FaceOf(info.MethodType, bank);
            // A recognised bank face already carries its own picture, so no mark is drawn on it;
            // an Other bank or an unknown bank face still gets the method-type mark.
            return (face, bank is { Code: not FennenorBankCode.Other } ? null : MarkOf(info.MethodType));
        }

        public static string PayNote(FennenorPayState state) =>
            state == FennenorPayState.Pending ? "Ждём ответ банка" : null;

        private static string BankTitle(FennenorBankCode code) => code switch
        {
            FennenorBankCode.Sber => "Сбер",
            FennenorBankCode.Tbank => "Т-Банк",
            FennenorBankCode.Vtb => "ВТБ",
            FennenorBankCode.Alfa => "Альфа-Банк",
            _ => string.Empty,
        };

        private static string BankCap(FennenorBankCode code) => code switch
        {
            FennenorBankCode.Sber => "СБЕР",
            FennenorBankCode.Tbank => "Т-БАНК",
            FennenorBankCode.Vtb => "ВТБ",
            FennenorBankCode.Alfa => "АЛЬФА-БАНК",
            _ => string.Empty,
        };

        // The count noun's own ending, after the number: 1 сохранён, 2 сохранено,
        // 5 сохранено, 21 сохранён; 11–14 are always the third.
        private static string RuPlural(int n, string one, string few, string many)
        {
            int n10 = n % 10;
            int n100 = n % 100;
            // 11 ends in 1 but takes the third form, so the hundreds remainder is checked as well;
            // 111 gives "many" too. Negative n falls through to "many".
            if (n10 == 1 && n100 != 11) return one;
            // 12–14 end in 2–4 but are excluded by the teens check; e.g. 22 gives "few", 13 gives
            // "many".
            return n10 is >= 2 and <= 4 && (n100 < 10 || n100 >= 20) ? few : many;
        }
    }

    // A saved card's bank and the bank's own word for it, or — for `Other` — the
    // issuer exactly as the API passed it.
    public sealed record FennenorMethodBank(FennenorBankCode Code, string Name);

    // The charge timeline written by FennenorPaymentsSection.TimelineOf.
    public sealed record FennenorChargeTimeline(string Today, string ChargeWord,
        string ChargeDate, bool Charging, string EndDate, bool EndWarn);
}
