using System.Globalization;
using SGU.Tools;

namespace ServerParity.Core.Licensing;

// Server set limits shared by the desktop app, the service and the
// command line.
public static class ServerParityLicense
{
    // The feature that limits how many server sets a license covers.
    public const string SetsFeatureName = "maxSets";

    // The limit when the license sets none.
    public const int Unlimited = 2147483647;

    // How many server sets the license covers. Only the Professional
    // tier is limited, by the feature: a positive number covers that
    // many, a missing or unreadable value is unlimited. Any other tier
    // is unlimited.
    public static int SetLimit(AppLicenseTier tier, string? feature)
    {
        // Other tiers never read the feature, so a stray maxSets value has no effect on them.
        if (tier != AppLicenseTier.Professional) return Unlimited;
        // NumberStyles.None allows digits only. That makes the Trim needed, and it turns "+3",
        // "1,000", "0", "-3" and out-of-range values into Unlimited.
        return int.TryParse(feature?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var limit) && limit > 0
            ? limit
            : Unlimited;
    }

    // The limit for the license that is actually in use right now.
    public static int CurrentSetLimit() =>
        SetLimit(AppLicense.Core.Tier, LicenseManager.GetFeature(SetsFeatureName));

    // "1 server set" / "4 server sets" / "unlimited server sets".
    public static string LimitText(int limit) =>
        limit >= Unlimited ? "unlimited server sets"
        : limit == 1 ? "1 server set"
        : $"{limit} server sets";

    // The shortened run's message about the sets that were left out.
    public static string NotCoveredMessage(int limit) =>
        $"This license covers {LimitText(limit)}. Server sets beyond that are listed but not checked. Add server sets to your license on the vendor's website to check more.";

    // Splits a server set file, in file order, at the licensed count:
    // the sets that get checked and the ones left out.
    public static (List<T> Covered, List<T> NotCovered) Split<T>(IReadOnlyList<T> sets, int limit)
    {
        // A negative limit is clamped to 0, so every set is left out. With 5 sets and a limit of
        // 3, the first 3 are covered and the last 2 are not.
        var covered = sets.Take(Math.Max(0, limit)).ToList();
        var notCovered = sets.Skip(Math.Max(0, limit)).ToList();
        return (covered, notCovered);
    }
}
