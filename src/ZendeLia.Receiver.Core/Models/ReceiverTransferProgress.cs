namespace ZendeLia.Receiver.Core.Models;

public sealed class ReceiverTransferProgress
{
    public required string TransferId { get; init; }
    public string FileName { get; init; } = string.Empty;
    /// <summary>
    /// Always the file's full target path, so a saved path can be matched to its progress row.
    /// </summary>
    public required string FullPath { get; init; }
    public long BytesReceived { get; init; }
    /// <summary>
    /// Zero or less when the sender did not announce a size.
    /// </summary>
    public long TotalBytes { get; init; }
    public bool IsCompleted { get; init; }
    public bool IsCanceled { get; init; }
}
