/*
 * Turns receiver transfer progress reports into bindable display values for one in-flight
 * transfer. FromProgress builds a new item from the first report, and Apply can be called again
 * with later reports for the same transfer, overwriting every property each time. The caller
 * supplies the size formatter, which is used only when the total size is unknown.
 */
using System;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeLia.Receiver.Core.Models;

namespace ZendeLia.Receiver.App.ViewModels;

public partial class ActiveTransferItem : ObservableObject
{
    [ObservableProperty] private double progressPercent;
    [ObservableProperty] private string transferId = string.Empty;
    [ObservableProperty] private string fileName = string.Empty;
    [ObservableProperty] private string fullPath = string.Empty;
    [ObservableProperty] private string progressText = "Starting";
    [ObservableProperty] private string statusText = "Starting";

    public static ActiveTransferItem FromProgress(ReceiverTransferProgress progress, Func<long, string> formatFileSize)
    {
        var item = new ActiveTransferItem();
        item.Apply(progress, formatFileSize);
        return item;
    }

    public void Apply(ReceiverTransferProgress progress, Func<long, string> formatFileSize)
    {
        TransferId = progress.TransferId;
        // Falls back to the file-name part of FullPath when the reported name is blank.
        FileName = string.IsNullOrWhiteSpace(progress.FileName)
            ? Path.GetFileName(progress.FullPath)
            : progress.FileName;
        FullPath = progress.FullPath;

        if (progress.TotalBytes > 0)
        {
            // Example: 512 of 2048 bytes gives 25; clamping keeps an overshoot of received bytes
            // from showing above 100.
            ProgressPercent = Math.Clamp(progress.BytesReceived * 100d / progress.TotalBytes, 0d, 100d);
            ProgressText = $"{ProgressPercent:0}%";
            StatusText = ProgressPercent >= 100d
                ? "Completing transfer."
                : $"Receiving... {ProgressPercent:0}%";
            return;
        }

        // Without a known total, 50 is a fixed placeholder once any bytes arrive, not a measured
        // ratio.
        ProgressPercent = progress.BytesReceived > 0 ? 50d : 0d;
        ProgressText = $"{ProgressPercent:0}%";
        StatusText = progress.BytesReceived > 0
            ? formatFileSize(progress.BytesReceived) + " received"
            : "Starting";
    }
}
