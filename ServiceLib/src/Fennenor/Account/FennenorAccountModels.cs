/*
 * Two data-only records: payment rows grouped under a month string, and card-face display values.
 */
using System.Collections.Generic;

namespace ServiceLib.Fennenor.Account;

public sealed record FennenorPaymentsGroup(
    string Month,
    List<FennenorPaymentRow> Rows);

/// <summary>
/// Color fields hold hex strings that this record never parses or validates.
/// </summary>
public sealed record FennenorCardFace(
    bool IsEmpty,
    string BankName,
    string Letter,
    string GradientStartHex,
    string GradientEndHex,
    string TextColorHex,
    string Last4Display);
