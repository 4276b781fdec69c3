/*
 * Decides whether a license may still be used offline, requiring a server check within graceDays
 * and an expiry passed by no more than graceDays.
 */
namespace Lorbeza.Core;

/// <summary>Правила офлайн-grace.</summary>
public static class LicensePolicy
{
    public const int OfflineGraceDays = 7;

    public static bool IsOfflineGraceValid(
        DateTime utcNow,
        DateTime lastServerCheckUtc,
        DateTime? untilUtc,
        int graceDays = OfflineGraceDays)
    {
        // With a 7-day grace, an expiry at noon stays usable until noon seven days later.
        if (untilUtc != null && utcNow > untilUtc.Value.AddDays(graceDays))
        {
            return false;
        }

        // The default value means the server was never reached, so offline use is refused.
        if (lastServerCheckUtc == default)
        {
            return false;
        }

        return utcNow <= lastServerCheckUtc.AddDays(graceDays);
    }
}
