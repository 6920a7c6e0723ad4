namespace ServiceLib.Fennenor;

/// <summary>Whether a signed update manifest passed its checks.</summary>
public enum FennenorVerifyStatus { Ok, Reject }
