using Lorbeza.Core;

namespace Lorbeza.Tests.Core;

public class LicenseAndLinkTests
{
    [Fact]
    public void LicenseKeyNormalizesValidatesAndMasks()
    {
        // Normalize uppercases, accepts spaces, underscores and dots as separators, and adds the
        // ZVK prefix when it is missing. Blank input gives "".
        Assert.Equal("ZVK-AB12-CD34-EF56", LicenseKey.Normalize(" zvk ab12_cd34.ef56 "));
        Assert.Equal("ZVK-AB12-CD34-EF56", LicenseKey.Normalize("ab12cd34ef56"));
        Assert.True(LicenseKey.IsFormatValid("zvk-ab12-cd34-ef56"));
        Assert.False(LicenseKey.IsFormatValid("ZVK-AB12-CD34"));
        Assert.False(LicenseKey.IsFormatValid(null));
        Assert.Equal("", LicenseKey.Normalize("  "));
        // Mask hides only the third group. Text that is not a full key shows a dash.
        Assert.Equal("ZVK-AB12-••••-EF56", LicenseKey.Mask("ZVK-AB12-CD34-EF56"));
        Assert.Equal("—", LicenseKey.Mask("short"));
    }

    /// <summary>
    /// Accepted forms: scheme in any case, surrounding quotes and spaces, a trailing slash, other
    /// query parameters, a fragment, percent-encoded dashes, '+' as a separator, the /activate: and
    /// --activate switches, and a bare key.
    /// </summary>
    [Theory]
    [InlineData("lorbeza://activate?key=ZVK-AB12-CD34-EF56", "ZVK-AB12-CD34-EF56")]
    [InlineData("\" LORBEZA://Activate/?from=web&key=ab12%2Dcd34-ef56#top \"", "ZVK-AB12-CD34-EF56")]
    [InlineData("lorbeza:activate?key=ab12+cd34+ef56", "ZVK-AB12-CD34-EF56")]
    [InlineData("/activate:ab12cd34ef56", "ZVK-AB12-CD34-EF56")]
    [InlineData("--activate=ZVK-AB12-CD34-EF56", "ZVK-AB12-CD34-EF56")]
    [InlineData("--activate:zvk-ab12-cd34-ef56", "ZVK-AB12-CD34-EF56")]
    [InlineData("zvk-ab12-cd34-ef56", "ZVK-AB12-CD34-EF56")]
    public void DeepLinkFindsTheActivationKey(string argument, string expected)
    {
        Assert.True(DeepLink.TryParseActivation(argument, out var key));
        Assert.Equal(expected, key);
    }

    /// <summary>
    /// The host must be activate and a key must be present. Only the first key parameter is read,
    /// so an empty first value fails even if a later one is valid.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("\"\"")]
    [InlineData("lorbeza://settings?key=ZVK-AB12-CD34-EF56")]
    [InlineData("lorbeza://activate")]
    [InlineData("lorbeza://activate?key=&key=ZVK-AB12-CD34-EF56")]
    [InlineData("lorbeza://activate?code=1")]
    [InlineData("--activate")]
    [InlineData("--activate=")]
    [InlineData("hello")]
    public void DeepLinkRejectsOtherArguments(string argument)
    {
        Assert.False(DeepLink.TryParseActivation(argument, out _));
    }

    [Fact]
    public void ActivationParserMapsStatusesAndFields()
    {
        var active = LicenseActivationResultParser.Parse(
            "{\"status\":\"active\",\"plan\":\"pro\",\"until\":\"2027-01-02T03:04:05+03:00\",\"devices\":1,\"max_devices\":3,\"this_device\":true}");
        Assert.True(active.Usable);
        Assert.Equal("pro", active.Plan);
        // The +03:00 offset is converted, so 03:04:05 local becomes 00:04:05 UTC.
        Assert.Equal(new DateTime(2027, 1, 2, 0, 4, 5, DateTimeKind.Utc), active.UntilUtc);
        Assert.Equal((1, 3, true), (active.Devices, active.MaxDevices, active.ThisDeviceActive));

        Assert.Equal(LicenseActivationStatus.DeviceLimit, LicenseActivationResultParser.Parse("{\"status\":\"limit_reached\"}").Status);
        Assert.Equal(LicenseActivationStatus.Expired, LicenseActivationResultParser.Parse("{\"status\":\"expired\"}").Status);
        Assert.Equal(LicenseActivationStatus.InvalidKey, LicenseActivationResultParser.Parse("{\"status\":\"invalid\"}").Status);
        Assert.Equal(LicenseActivationStatus.Unknown, LicenseActivationResultParser.Parse("{\"status\":\"weird\"}").Status);
        Assert.Equal(LicenseActivationStatus.Unknown, LicenseActivationResultParser.Parse("{}").Status);

        // The form with a valid field maps true to Active and any non-boolean value to InvalidKey.
        // A fractional device count reads as 0.
        var valid = LicenseActivationResultParser.Parse("{\"valid\":true,\"devices\":2.5,\"device_active\":true}");
        Assert.Equal(LicenseActivationStatus.Active, valid.Status);
        Assert.Equal(0, valid.Devices);
        Assert.True(valid.ThisDeviceActive);
        Assert.Equal(LicenseActivationStatus.InvalidKey, LicenseActivationResultParser.Parse("{\"valid\":\"yes\"}").Status);

        // Malformed JSON gives Unknown and a result that is not usable, with no exception.
        var broken = LicenseActivationResultParser.Parse("{oops");
        Assert.Equal(LicenseActivationStatus.Unknown, broken.Status);
        Assert.False(broken.Usable);
    }

    [Fact]
    public void ParseUntilAcceptsExactAndLenientFormsInUtc()
    {
        // A time without an offset is taken as UTC, and a bare date as midnight UTC. Blank or
        // unparseable text gives null.
        Assert.Equal(new DateTime(2027, 5, 1, 10, 0, 0, DateTimeKind.Utc), LicenseActivationResultParser.ParseUntil("2027-05-01 10:00:00"));
        Assert.Equal(new DateTime(2027, 5, 1, 0, 0, 0, DateTimeKind.Utc), LicenseActivationResultParser.ParseUntil("2027-05-01"));
        Assert.Null(LicenseActivationResultParser.ParseUntil(" "));
        Assert.Null(LicenseActivationResultParser.ParseUntil("someday"));
    }

    [Fact]
    public void OfflineGraceNeedsARecentServerCheckAndUnexpiredLicence()
    {
        var now = new DateTime(2027, 1, 10, 0, 0, 0, DateTimeKind.Utc);
        // The last server check must be no more than 7 days old, and default means never checked.
        // An expiry 8 days in the past fails while 7 days passes.
        Assert.True(LicensePolicy.IsOfflineGraceValid(now, now.AddDays(-7), null));
        Assert.False(LicensePolicy.IsOfflineGraceValid(now, now.AddDays(-8), null));
        Assert.False(LicensePolicy.IsOfflineGraceValid(now, default, null));
        Assert.False(LicensePolicy.IsOfflineGraceValid(now, now, now.AddDays(-8)));
        Assert.True(LicensePolicy.IsOfflineGraceValid(now, now, now.AddDays(-7)));
    }

    [Fact]
    public void DeviceFingerprintIsStableLowercaseHex()
    {
        var id = DeviceFingerprint.ComputeStableId(["a", "b"]);
        // The id is 32 lowercase hex characters, repeatable for the same input. Part order changes
        // it and a null part hashes like "".
        Assert.Equal(32, id.Length);
        Assert.True(DeviceFingerprint.IsValidDeviceId(id));
        Assert.Equal(id, DeviceFingerprint.ComputeStableId(["a", "b"]));
        Assert.NotEqual(id, DeviceFingerprint.ComputeStableId(["b", "a"]));
        Assert.Equal(DeviceFingerprint.ComputeStableId(["x", null!]), DeviceFingerprint.ComputeStableId(["x", ""]));
        Assert.False(DeviceFingerprint.IsValidDeviceId(id.ToUpperInvariant()));
        Assert.False(DeviceFingerprint.IsValidDeviceId(id[..31]));
        Assert.False(DeviceFingerprint.IsValidDeviceId(null));
    }
}
