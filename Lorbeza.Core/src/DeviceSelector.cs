namespace Lorbeza.Core;

/// <summary>
/// Resolves the user's "capture device" setting (<c>"default" | substring | "#index"</c>) to an index into the
/// enumerated device list. Pure so it's testable; the WASAPI enumeration itself lives in Windows-specific code.
/// </summary>
public static class DeviceSelector
{
    /// <summary>
    /// Returns the index into <paramref name="deviceNames"/> for the user's <paramref name="spec"/>:
    /// <list type="bullet">
    ///   <item><c>null</c>/empty/whitespace or <c>"default"</c> → <c>-1</c> → use the system default endpoint.</item>
    ///   <item><c>"#N"</c> → the <c>N</c>-th entry; throws <see cref="DeviceNotFoundException"/> if out of range.</item>
    ///   <item>anything else → the first device whose name contains it (ordinal-ignore-case); throws
    ///   <see cref="DeviceNotFoundException"/> if none match.</item>
    /// </list>
    /// </summary>
    public static int SelectIndex(string? spec, IReadOnlyList<string> deviceNames)
    {
        // Null, empty or whitespace means the system default endpoint, signalled by -1.
        if (string.IsNullOrWhiteSpace(spec))
        {
            return -1;
        }

        var trimmed = spec.Trim();
        if (trimmed.Equals("default", StringComparison.OrdinalIgnoreCase))
        {
            return -1;
        }

        // A '#' followed by a non-integer, such as "#mic", falls through to substring matching.
        // "#-1" parses and is then rejected as out of range.
        if (trimmed.StartsWith('#') && int.TryParse(trimmed.AsSpan(1), out var index))
        {
            if (index < 0 || index >= deviceNames.Count)
            {
                throw new DeviceNotFoundException(
                    $"device index {index} out of range ({deviceNames.Count} devices)");
            }

            return index;
        }

        // When several names contain the spec, the earliest entry in the list wins.
        for (var i = 0; i < deviceNames.Count; i++)
        {
            if (deviceNames[i].Contains(trimmed, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        throw new DeviceNotFoundException($"capture device not found: {trimmed}");
    }
}

/// <summary>
/// Thrown when a device spec doesn't resolve to any enumerated capture endpoint.
/// </summary>
public sealed class DeviceNotFoundException : Exception
{
    public DeviceNotFoundException(string message)
        : base(message)
    {
    }
}
