namespace ServiceLib.Fennenor.Account;

/// <summary>
/// Mapping between the user-visible <see cref="FennenorPaymentType"/> selection and the
/// <c>payment_method</c> value sent to the API, plus the display titles of the methods.
/// </summary>
public static class FennenorPaymentTypes
{
    /// <summary>
    /// Any value outside the four named members falls back to "sbp". This matches the "СБП"
    /// fallback in DisplayTitle, so an unmapped selection is both shown and sent as СБП. Keep the
    /// two switches in step when adding a method, so the title the user sees always matches the
    /// payment_method that is sent.
    /// </summary>
    public static string ApiValue(FennenorPaymentType type) => type switch
    {
        FennenorPaymentType.Sbp => "sbp",
        FennenorPaymentType.SberPay => "sberbank",
        FennenorPaymentType.TPay => "tinkoff_bank",
        FennenorPaymentType.Card => "bank_card",
        _ => "sbp",
    };

    /// <summary>
    /// Russian display title for a payment method: СБП / SberPay / T-Pay / Карта.
    /// </summary>
    public static string DisplayTitle(FennenorPaymentType type) => type switch
    {
        FennenorPaymentType.Sbp => "СБП",
        FennenorPaymentType.SberPay => "SberPay",
        FennenorPaymentType.TPay => "T-Pay",
        FennenorPaymentType.Card => "Карта",
        _ => "СБП",
    };

    /// <summary>
    /// Display order for the payment methods: СБП first, then SberPay, T-Pay, and Card.
    /// </summary>
    public static readonly IReadOnlyList<FennenorPaymentType> All =
    [
        FennenorPaymentType.Sbp,
        FennenorPaymentType.SberPay,
        FennenorPaymentType.TPay,
        FennenorPaymentType.Card,
    ];
}
