using System;

namespace SolviVel;

/// <summary>One ledger row: index, time, symbol, kind, text.</summary>
/// <param name="Seq">The event index.</param>
/// <param name="At">Time of the event.</param>
/// <param name="Symbol">The instrument the event concerns.</param>
/// <param name="Kind">ok, fail, note, or wait.</param>
/// <param name="Text">The text of the event.</param>
/// <param name="Logged">Whether the row has been logged.</param>
public sealed record CopyNews(long Seq, DateTime At, string Symbol, string Kind, string Text, bool Logged)
{
    /// <summary>
    /// Kind is a plain string, so these are its expected values; a misspelled literal elsewhere
    /// still compiles.
    /// </summary>
    public const string Ok = "ok";
    public const string Fail = "fail";
    public const string Note = "note";
    public const string Wait = "wait";
}

/// <summary>How the flatten question for one copied symbol came out.</summary>
/// <param name="Kind">flattened, alone, kept, or failed.</param>
/// <param name="Text">The news text the outcome becomes.</param>
public sealed record FlattenOutcome(string Kind, string Text)
{
    /// <summary>
    /// Expected values of Kind, likewise not checked by the compiler.
    /// </summary>
    public const string Flattened = "flattened";

    public const string Alone = "alone";

    public const string Kept = "kept";

    public const string Failed = "failed";

    /// <summary>
    /// Fixed Text for an outcome whose Kind is Alone.
    /// </summary>
    public const string AloneText = "not selected in Quataro, left alone";
}
