using System.Text.Json.Serialization;

namespace SolviVel;

/// <summary>The position a leader account is in on one symbol, as a signed contract count: zero is flat, positive is LONG,
/// negative is SHORT. Exchange and Instrument are null where an adapter keeps only the symbol; Stamp is when the position
/// was taken.</summary>
public sealed record LeaderPosition(string Symbol, string? Exchange, string? Instrument, int Signed, DateTime Stamp = default);
