/*
 * Decides whether a license status string counts as granting access.
 */
namespace ZendeLia.Receiver.Core.Models;

public static class LicenseEntitlement
{
    public static bool IsActive(string? status)
    {
        // Either status matches case-insensitively, while null or any other value, including the
        // "Unknown" default, returns false.
        return string.Equals(status, "Active", StringComparison.OrdinalIgnoreCase)
            || string.Equals(status, "PendingCancellation", StringComparison.OrdinalIgnoreCase);
    }
}
