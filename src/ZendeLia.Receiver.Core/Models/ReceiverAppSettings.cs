namespace ZendeLia.Receiver.Core.Models;

public sealed class ReceiverAppSettings
{
    public bool LaunchAtStartup { get; set; }
    /// <summary>
    /// Computed per instance as Downloads\JaldeVio inside the current user's profile folder; any
    /// value assigned afterwards replaces it.
    /// </summary>
    public string DownloadDirectory { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "Downloads",
        "JaldeVio");
    public bool StartReceiverAfterLogin { get; set; } = true;
    public bool DownloadGatewayUploads { get; set; } = true;
    public bool AcceptOnlyTrustedSenders { get; set; } = true;
    public bool KeepWindowHidden { get; set; } = true;

    public Guid? IntakeReceiverId { get; set; }
    public string? IntakeReceiverDeviceToken { get; set; }
    public string? IntakeReceiverDisplayName { get; set; }
    public string? IntakeReceiverKeyFingerprint { get; set; }
}
