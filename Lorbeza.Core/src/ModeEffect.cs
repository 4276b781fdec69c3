namespace Lorbeza.Core;

/// <summary>
/// The resolved knobs a mode applies on top of the user's settings. The <c>"auto"</c> decode sentinel and a
/// <c>null</c> (pass-through) language both mean "don't override; defer to the user's settings". AI polish is
/// engine-side; this layer just tells the decode pipeline whether the mode wants polish.
/// </summary>
public sealed record ModeEffect(
    string? Language,
    string DecodeMode,
    bool AiPolish,
    bool Paste,
    bool KeepRecordings,
    double MaxRecordSeconds);
