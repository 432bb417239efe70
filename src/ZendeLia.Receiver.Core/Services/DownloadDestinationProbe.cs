/*
 * Confirms a download folder is usable: it must be an absolute path, is created if absent, and
 * gets a one-byte probe file that is deleted on close. Listed I/O failures become an IOException
 * that points the user to Settings.
 */
namespace ZendeLia.Receiver.Core.Services;

public static class DownloadDestinationProbe
{
    public static void Verify(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory) || !Path.IsPathFullyQualified(directory))
        {
            throw new IOException("Choose a full download folder path in Settings before starting Receiver.");
        }
        try
        {
            Directory.CreateDirectory(directory);
            // The GUID name plus CreateNew means an existing file is never overwritten.
            using var stream = new FileStream(Path.Combine(directory, $".jaldevio-write-check-{Guid.NewGuid():N}.tmp"), FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
            stream.WriteByte(0);
            // Flushing through to disk makes a failing write throw here rather than later.
            stream.Flush(true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            throw new IOException("Receiver cannot save files to the chosen folder. Check that the drive is connected and writable, or choose another folder in Settings.", ex);
        }
    }
}
