namespace ServiceLib.Fennenor.Account;

/// <summary>
/// Value holder for the wording of an unlink confirmation step: a question, and a lead, accented part and tail.
/// </summary>
public sealed record FennenorUnlinkWords(string Question, string Lead, string Accent, string Tail);
