namespace ServiceLib.Fennenor.Roads;

// Outcome of checking a signed note: Ok with the parsed note, or a rejection reason.
// IsConfirmation marks a note whose version equals the floor.
public sealed record FennenorNoteVerdict(bool Ok, string? Reason, FennenorNote? Note, bool IsConfirmation) {
    public static FennenorNoteVerdict Reject(string reason) => new(false, reason, null, false);
}

// The single decision for an envelope-wrapped note: open the envelope against the pinned keys,
// parse the payload, then require version ≥ floor and schema 1.
public static class FennenorNoteGate {
    public const string OlderThanFloor = "older_than_floor";

    public static FennenorNoteVerdict Check(string envelopeJson, IReadOnlyDictionary<string, string> pinnedKeysHex, long floor) {
        FennenorEnvelopeResult envelope = FennenorSignedEnvelope.Open(envelopeJson, pinnedKeysHex);
        // Any envelope status other than the default value rejects; a missing reason falls back to
        // "envelope".
        if (envelope.Status != default)
            return FennenorNoteVerdict.Reject(envelope.Reason ?? "envelope");

        FennenorNote? note = FennenorNote.TryParse(envelope.RawPayload, out var error);
        if (note is null)
            return FennenorNoteVerdict.Reject(error);

        // The floor check runs before the schema check, so a stale note reports older_than_floor
        // even when its schema is also unknown.
        if (note.Version < floor)
            return FennenorNoteVerdict.Reject(OlderThanFloor);

        if (note.SchemaVersion != 1)
            return FennenorNoteVerdict.Reject("schema");

        // A note equal to the floor is accepted but flagged, so callers can tell a confirmation
        // from a newer note.
        return new FennenorNoteVerdict(true, null, note, note.Version == floor);
    }
}
