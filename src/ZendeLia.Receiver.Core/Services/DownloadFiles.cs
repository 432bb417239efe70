/*
 * Copies a source stream into a new file in the given folder, reports progress before, during and
 * after the copy, and returns the saved path. The target path is fixed once, so every progress
 * report carries the same FileName and FullPath. On any failure the file is deleted, a canceled
 * report goes out and the exception is rethrown.
 */
using ZendeLia.Receiver.Core.Models;

namespace ZendeLia.Receiver.Core.Services;

/// <summary>
/// Saves a downloaded file under a unique name in the download folder and reports its progress,
/// for the Gateway and Intake receivers.
/// </summary>
internal static class DownloadFiles
{
    public static async Task<string> SaveAsync(
        Stream source,
        string directory,
        string fileName,
        string transferId,
        long totalBytes,
        Action<ReceiverTransferProgress>? progressChanged,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(directory);
        // Path.GetFileName keeps only the last segment of the sender's name, so any folder part of
        // it is ignored and the file lands directly in directory.
        var targetPath = BrowserReceiverService.CreateUniquePath(directory, Path.GetFileName(fileName));
        ReceiverTransferProgress Progress(long received, bool completed = false, bool canceled = false) => new()
        {
            TransferId = transferId,
            FileName = Path.GetFileName(targetPath),
            FullPath = targetPath,
            BytesReceived = received,
            TotalBytes = totalBytes,
            IsCompleted = completed,
            IsCanceled = canceled
        };

        long received = 0;
        progressChanged?.Invoke(Progress(0));
        try
        {
            // CreateNew throws rather than overwrite if something took the path between choosing
            // it and opening it.
            await using (var target = new FileStream(targetPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    received += read;
                    // There is one report per read: a 200,000-byte source read in full 81,920-byte
                    // blocks gives reports at 0, 81,920, 163,840 and 200,000, then the completed
                    // one.
                    progressChanged?.Invoke(Progress(received));
                }
            }
        }
        catch
        {
            // A partial file is never left behind as if it had arrived.
            File.Delete(targetPath);
            // received counts the bytes written before the failure, so the canceled report shows
            // how far the copy got.
            progressChanged?.Invoke(Progress(received, canceled: true));
            throw;
        }

        // Reached only after the await using block has flushed and closed the file.
        progressChanged?.Invoke(Progress(received, completed: true));
        return targetPath;
    }
}
