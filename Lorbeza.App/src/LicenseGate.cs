/*
 * Grants core features only for a non-null license whose status is usable.
 */
namespace Lorbeza.App;

public static class LicenseGate
{
    public static bool AllowsCore(LicenseInfo info) => info?.Usable ?? false;
}
