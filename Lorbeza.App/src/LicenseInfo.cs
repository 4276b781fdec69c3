namespace Lorbeza.App;

public sealed record LicenseInfo(string Key, LicenseStatus Status, DateTime ActivatedAt, string Detail)
{
    public DateTime? UntilUtc { get; init; }
    public string DeviceId { get; init; }
    public int DeviceCount { get; init; }
    public int MaxDevices { get; init; }
    public DateTime LastServerCheckUtc { get; init; }
    /// <summary>
    /// Only Active and Offline count as usable; every other status blocks.
    /// </summary>
    public bool Usable => Status is LicenseStatus.Active or LicenseStatus.Offline;
}
