/*
 * Immutable data records: a translated meeting caption with speaker side and translation time, and
 * a timestamped log line.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using Lorbeza.Core;

namespace Lorbeza.App;

public sealed record MeetingCaption(
    MeetingSpeakerSide Side,
    DateTime Time,
    string Original,
    string Translated,
    long TranslateMs);

public sealed record LogEntry(DateTime Time, string Text);
