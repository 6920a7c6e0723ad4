namespace ServiceLib.Fennenor.Roads
{
    /// <summary>N: a host name; P: an address pinned for a name; I: an IP literal with its own pins.</summary>
    public enum FennenorRoadKind
    {
        N,
        P,
        I,
        /// <summary>The name road of the API host.</summary>
        Api = N,
        /// <summary>A public name road, judged by name.</summary>
        Public = N,
    }

    public enum FennenorRoadOrigin { Baked, Verified }

    public enum FennenorRoadScope { Full, NoteOnly }

    public enum FennenorRoadUse { All, SignedOrPublic }

    /// <summary>Indexes a road's lanes: keep the values 0-2.</summary>
    public enum FennenorRoadChannel { Api = 0, Note = 1, Money = 2 }

    public enum FennenorAttemptKind
    {
        Answered,
        UserCancelled,
        DeadlineFired,
        Cut,
        ConnectFailed,
        /// <summary>No byte of the request can have reached the server: a failed connect.</summary>
        NotSent = ConnectFailed,
        /// <summary>The request may have reached the server: a cut.</summary>
        MaybeSent = Cut,
    }

    public enum FennenorReplayClass { Unknown, Get, SafeRepeat, NoReplay, Money }

    public enum FennenorRetry { No, OtherServerNow, OtherServerAfterPause }

    public enum FennenorNoteAcceptResult { Disabled, New, Confirm, Older, Unchanged, Rejected }

    /// <summary>How one note fetch pass ended.</summary>
    public enum FennenorNotePassResult { Disabled, New, Confirm, Unchanged, Rejected, NoAnswer }

    /// <summary>Ok must stay 0 (the note gate tests against the default value).</summary>
    public enum FennenorEnvelopeStatus { Ok = 0, NotEnvelope, UnknownKey, Malformed, BadSignature }
}

namespace ServiceLib.Fennenor.Freshness
{
    /// <summary>How a road's certificate was judged; None = nothing judged yet.</summary>
    public enum FennenorRoadTrust { None = 0, Fresh, Pin, LeRoot, NoteRoot, SysRoot, NameOnly, ForeignRoot }

    /// <summary>How a subscription fetch ended on the wire.</summary>
    public enum FennenorSubTransport { Answered, Deadline, ReadTimeout, NotSent, Cut, NoRoad, Unknown }

    public enum FennenorSubOriginState { None, Unconfirmed, Confirmed, Inherited }
}
