using ServiceLib.Fennenor.Account.Models;

namespace ServiceLib.Fennenor.Account;

/// <summary>Phase of the account screen's data (see <see cref="AccountState"/>).</summary>
public enum AccountPhase
{
    Idle,
    Loading,
    Loaded,
    Offline,
    Error,
}

/// <summary>Where a purchase poll ended: still waiting, applied (paid and re-read) or failed.</summary>
public enum PurchasePhase
{
    Waiting,
    Applied,
    Failed,
}

/// <summary>
/// Outcome of a payment watch. Declined and NotFound are stored as a number in
/// UndeliveredOutcomeKind, where 0 means nothing is stored, so both stay non-zero.
/// Paid is the views' name for Activated.
/// </summary>
public enum FennenorPaymentWatchOutcome
{
    Activated = 0,
    Declined = 1,
    NotFound = 2,
    StillProcessing = 3,
    Paid = Activated,
}

/// <summary>Published on AppEvents.FennenorPaymentWatchChanged when a watch settles or is replayed.</summary>
public sealed record FennenorPaymentWatchState(
    FennenorPaymentWatchOutcome Outcome,
    string PaymentId,
    AccountState? State,
    bool AwaitsReceipt);

/// <summary>Verdict of one payment status check. Succeeded is the views' name for Paid.</summary>
public enum FennenorPaymentCheck
{
    Unknown,
    Pending,
    Paid,
    Declined,
    Cancelled,
    NotFound,
    Unauthorized,
    Succeeded = Paid,
}

/// <summary>One status check: the verdict and, when paid, the account state re-read after it.</summary>
public sealed record PaymentCheckOutcome(FennenorPaymentCheck Verdict, AccountState? State);

/// <summary>State of a history row. Refunded and Rejected are the views' names for Refund and Failed.</summary>
public enum FennenorPayState
{
    Other,
    Paid,
    Pending,
    Queued,
    Provisional,
    Failed,
    Refund,
    Refunded = Refund,
    Rejected = Failed,
}

/// <summary>The payment method picked in the purchase sheet; LocalCard and New select a new method.</summary>
public enum FennenorPaymentType
{
    Sbp,
    SberPay,
    TPay,
    Card,
    LocalCard,
    New,
}

public enum FennenorBankCode
{
    Sber,
    Tbank,
    Vtb,
    Alfa,
    Other,
}

public enum FennenorMethodFace
{
    Sbp,
    Card,
    Sber,
    Tbank,
    Vtb,
    Alfa,
    Other,
}

public enum FennenorPayMark
{
    Sbp,
    SberPay,
    TPay,
    Card,
}

/// <summary>Result kind of opening a slot bill at the bank; Done is the views' name for AlreadyPaid.</summary>
public enum FennenorSlotBankKind
{
    Opened,
    AlreadyPaid,
    Refused,
    Done = AlreadyPaid,
}

/// <summary>Result kind of a saved-card slot charge; Done and Handoff are the views' names for Paid and Notice.</summary>
public enum FennenorSlotSavedKind
{
    Paid,
    Notice,
    Error,
    Done = Paid,
    Handoff = Notice,
}

public enum FennenorSlotWaitKind
{
    Paid,
    Deadline,
}

/// <summary>What one status probe of a slot bill said.</summary>
public enum FennenorSlotProbeKind
{
    Pending,
    Paid,
    Failed,
}

/// <summary>An opened slot bill: the payment, the seats before and after, and the amount.</summary>
public sealed record FennenorSlotBill(
    string PaymentId,
    string Plan,
    DateTimeOffset CreatedAt,
    int SeatsBefore,
    int Target,
    int AmountRub);

/// <summary>A slot quote, or the words of why there is none.</summary>
public sealed record FennenorSlotQuote(SlotQuoteResponse? Quote, string? Failure);

/// <summary>
/// One state for the home card, the pro card and the connect gate.
/// Live and Active are one value: the subscription may be used.
/// </summary>
public enum FennenorHomeCardState
{
    Active,
    Inactive,
    Offline,
    Error,
    Live = Active,
}

/// <summary>Remembers which support effects were already played.</summary>
public interface IFennenorShownEffects
{
    bool Contains(long id);

    void Add(IEnumerable<long> ids);
}
