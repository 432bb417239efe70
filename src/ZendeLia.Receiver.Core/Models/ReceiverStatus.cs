/*
 * Settable snapshot of receiver state whose defaults describe a signed-out, unlicensed, offline
 * and idle receiver with no error and no download folder.
 */
namespace ZendeLia.Receiver.Core.Models;

public sealed class ReceiverStatus
{
    public bool IsAuthenticated { get; set; }
    public bool HasActiveLicense { get; set; }
    public bool IsReceiverOnline { get; set; }
    public string CurrentUserName { get; set; } = "Not signed in";
    public string PublicIp { get; set; } = "Unknown";
    public string DownloadDirectory { get; set; } = string.Empty;
    public string StateText { get; set; } = "Idle";
    public string DetailText { get; set; } = "Sign in to start the background receiver.";
    public string LastError { get; set; } = string.Empty;
    /// <summary>
    /// Holds the construction time by default; nothing here refreshes it when the other properties
    /// change.
    /// </summary>
    public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
}
