/*
 * Worker settings; decode mode defaults to speed, hotwords file to none.
 */
namespace Lorbeza.Core;

public sealed record WorkerPreferences(
    string ModelDirectory,
    string ModelType,
    string Language,
    string DecodeMode = "speed",
    string? HotwordsFile = null);
