namespace ZendeLia.Receiver.Core.Services;

/// <summary>
/// Centralises every local path the desktop app uses so file-system access stays in one place.
/// Production defaults to %LOCALAPPDATA%\JaldeVio\P2PReceiver, keeping writes away from Program Files.
/// </summary>
public sealed class AppPaths
{
    /// <summary>
    /// An empty or whitespace root falls back to the per-user local app data folder; any other
    /// value is made absolute so every derived path is too.
    /// </summary>
    public AppPaths(string? rootDirectory = null)
    {
        RootDirectory = string.IsNullOrWhiteSpace(rootDirectory)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JaldeVio", "P2PReceiver")
            : Path.GetFullPath(rootDirectory);

        SettingsFilePath = Path.Combine(RootDirectory, "settings.json");
        SessionFilePath = Path.Combine(RootDirectory, "session.dat");
        CredentialsFilePath = Path.Combine(RootDirectory, "credentials.dat");
        IntakeKeyFilePath = Path.Combine(RootDirectory, "intake-key.dat");
        KeysDirectory = Path.Combine(RootDirectory, "keys");

        // Both directories are created up front, so callers can write files without checking; an
        // existing directory is left as is.
        Directory.CreateDirectory(RootDirectory);
        Directory.CreateDirectory(KeysDirectory);
    }

    public string RootDirectory { get; }

    public string SettingsFilePath { get; }

    public string SessionFilePath { get; }

    public string CredentialsFilePath { get; }

    public string IntakeKeyFilePath { get; }

    public string KeysDirectory { get; }
}
