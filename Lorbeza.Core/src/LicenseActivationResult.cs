namespace Lorbeza.Core;

/// <param name="UntilUtc">Окончание (UTC), если оно есть в ответе.</param>
public sealed record LicenseActivationResult(
    LicenseActivationStatus Status,
    string Plan,
    DateTime? UntilUtc,
    int Devices,
    int MaxDevices,
    bool ThisDeviceActive)
{
    /// <summary>
    /// Only Active counts. Every other status is unusable, whatever the plan and device fields
    /// hold.
    /// </summary>
    public bool Usable => Status == LicenseActivationStatus.Active;
}
