/*
 * Builds a display record for a received file from its path, stamping it with the current local
 * time instead of the file's own timestamps. It also turns the byte length into a short size text
 * using 1024-based units.
 */
using System;
using System.IO;
namespace ZendeLia.Receiver.App.ViewModels
{
    public sealed class ReceivedFileItem
    {
        public required string FileName { get; init; }
        public required string FullPath { get; init; }
        public required string FolderPath { get; init; }
        public required string SizeText { get; init; }
        public required string ReceivedAtText { get; init; }
        public required string ReceivedAtLabel { get; init; }

        public static ReceivedFileItem FromPath(string filePath)
        {
            FileInfo fileInfo = new(filePath);
            // The receive time is the moment this method runs, not the file's creation or
            // last-write time.
            DateTime receivedAt = DateTime.Now;
            string receivedStamp = receivedAt.ToString("dd-MM-yyyy HH:mm:ss");

            return new ReceivedFileItem
            {
                FileName = fileInfo.Name,
                FullPath = filePath,
                FolderPath = fileInfo.DirectoryName ?? string.Empty,
                SizeText = fileInfo.Exists ? FormatSize(fileInfo.Length) : "Unknown size",
                ReceivedAtText = receivedStamp,
                ReceivedAtLabel = $"Received {receivedStamp}"
            };
        }

        private static string FormatSize(long bytes)
        {
            string[] units = ["B", "KB", "MB", "GB", "TB"];
            double size = bytes;
            int unitIndex = 0;

            // Divides by 1024 per step and stops at TB, so larger values stay in TB; for example,
            // 1536 bytes becomes 1.5 and gives "1.5 KB".
            while (size >= 1024 && unitIndex < units.Length - 1)
            {
                size /= 1024;
                unitIndex++;
            }

            // Values under 1024 print as the exact integer byte count with no decimals.
            return unitIndex == 0
                ? $"{bytes} {units[unitIndex]}"
                : $"{size:0.##} {units[unitIndex]}";
        }
    }
}
