using ServiceLib.Fennenor.Journal;
using ServiceLib.Common;

namespace ServiceLib.Fennenor.Roads;

// Settings for a note fetch pass: time budgets, retry spacing, jitter, clock, journal and log sink.
public sealed class FennenorNoteLadderOptions {
    public const double DefaultJitter = 0.1;

    /// <summary>
    /// The host budget is below the level budget, and both are below the total budget, so one slow
    /// host cannot use up a whole pass.
    /// </summary>
    public static readonly TimeSpan DefaultHostBudget = TimeSpan.FromMilliseconds(2500);
    public static readonly TimeSpan DefaultLevelBudget = TimeSpan.FromSeconds(3);
    public static readonly TimeSpan DefaultTotalBudget = TimeSpan.FromSeconds(8);
    public static readonly TimeSpan DefaultAfterSuccess = TimeSpan.FromHours(24);
    public static readonly TimeSpan DefaultAfterFailure = TimeSpan.FromHours(2);
    public static readonly TimeSpan DefaultOutOfTurnGap = TimeSpan.FromMinutes(10);

    public Func<string>? UserAgent { get; init; }
    public TimeSpan HostBudget { get; init; } = DefaultHostBudget;
    public TimeSpan LevelBudget { get; init; } = DefaultLevelBudget;
    public TimeSpan TotalBudget { get; init; } = DefaultTotalBudget;
    public TimeSpan AfterSuccess { get; init; } = DefaultAfterSuccess;
    public TimeSpan AfterFailure { get; init; } = DefaultAfterFailure;
    public TimeSpan OutOfTurnGap { get; init; } = DefaultOutOfTurnGap;
    /// <summary>
    /// With Jitter 0.1 a 24 h wait can shift by up to about 2.4 h in either direction, depending on
    /// how Unit is applied.
    /// </summary>
    public double Jitter { get; init; } = DefaultJitter;
    /// <summary>
    /// Unit is a function so tests can supply fixed values in place of Random.Shared.
    /// </summary>
    public Func<double> Unit { get; init; } = () => Random.Shared.NextDouble();
    public bool ListenNetworkChange { get; init; } = true;
    public TimeProvider Clock { get; init; } = TimeProvider.System;
    /// <summary>
    /// Journal is a function, so FennenorJournal.Current is read each time it is called rather than
    /// once at construction.
    /// </summary>
    public Func<FennenorJournal> Journal { get; init; } = () => FennenorJournal.Current;
    public Action<string> Diag { get; init; } = m => Logging.SaveLog(m);
}

// The recorded outcome of one fetch pass.
public sealed record FennenorNotePass(FennenorNotePassResult Result, string Road, long Version, FennenorNoteSource? Source, long Ms, int Attempts);
