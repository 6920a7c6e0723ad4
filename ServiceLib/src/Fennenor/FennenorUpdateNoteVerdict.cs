namespace ServiceLib.Fennenor;

// The Verdict that reached the note line. MaySayUpToDate tells whether the
// line may say that this client is the current one.
public sealed record FennenorUpdateNoteVerdict(FennenorVerifyResult Verdict, bool MaySayUpToDate);
