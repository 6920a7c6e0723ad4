/*
 * Immutable result records for the slot flow's steps. Each one pairs a kind enum with only the
 * fields that kind needs. The factory methods keep the bill set only for Opened and AlreadyPaid,
 * the words set only for Refused, Notice and Error, and the state set only for Paid. Error stores
 * its clearSaved flag in the SavedOff field.
 */
using ServiceLib.Enums;
using ServiceLib.Models;

namespace ServiceLib.Fennenor.Account;

public sealed record FennenorSlotBankOutcome(
    FennenorSlotBankKind Kind, FennenorSlotBill? Bill, string? Words)
{
    public static FennenorSlotBankOutcome Opened(FennenorSlotBill bill) => new(FennenorSlotBankKind.Opened, bill, null);
    public static FennenorSlotBankOutcome AlreadyPaid(FennenorSlotBill bill) => new(FennenorSlotBankKind.AlreadyPaid, bill, null);
    public static FennenorSlotBankOutcome Refused(string words) => new(FennenorSlotBankKind.Refused, null, words);
}

public sealed record FennenorSlotWait(FennenorSlotWaitKind Kind, string Words, AccountState? State);

public sealed record FennenorSlotSavedOutcome(
    FennenorSlotSavedKind Kind, string? Words, bool SavedOff, AccountState? State)
{
    public static FennenorSlotSavedOutcome Paid(AccountState state) => new(FennenorSlotSavedKind.Paid, null, false, state);

    public static FennenorSlotSavedOutcome Notice(string words, bool savedOff) =>
        new(FennenorSlotSavedKind.Notice, words, savedOff, null);

    public static FennenorSlotSavedOutcome Error(string words, bool clearSaved) =>
        new(FennenorSlotSavedKind.Error, words, clearSaved, null);
}

internal sealed record FennenorSlotProbe(FennenorSlotProbeKind Kind, string Status);
