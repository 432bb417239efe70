/*
 * Turns launch at logon on or off for the current user by writing or deleting one value under the
 * per-user Windows Run registry key. The public methods check the operating system first, so
 * elsewhere IsEnabled returns false and SetEnabled does nothing, and only then call Windows-only
 * helpers marked for the platform analyzer.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace ZendeLia.Receiver.Core.Services;

public sealed class WindowsStartupService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "JaldeVioReceiver";

    public bool IsSupported => OperatingSystem.IsWindows();

    public bool IsEnabled()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        return IsEnabledWindows();
    }

    public void SetEnabled(bool enabled)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        SetEnabledWindows(enabled);
    }

    [SupportedOSPlatform("windows")]
    private static bool IsEnabledWindows()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        // Only a non-blank string counts as enabled, so a missing key, a missing value or a
        // non-string value reads as disabled.
        return !string.IsNullOrWhiteSpace(key?.GetValue(ValueName) as string);
    }

    [SupportedOSPlatform("windows")]
    private static void SetEnabledWindows(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
        if (key is null)
        {
            throw new InvalidOperationException("Could not open the Windows startup registry key.");
        }

        if (!enabled)
        {
            // Deleting an absent value is no error, so disabling twice is harmless.
            key.DeleteValue(ValueName, throwOnMissingValue: false);
            return;
        }

        var executablePath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            throw new InvalidOperationException("Could not determine the receiver executable path.");
        }

        // Quoting keeps a path that contains spaces whole when the stored command line is parsed
        // at logon.
        key.SetValue(ValueName, Quote(executablePath), RegistryValueKind.String);
    }

    private static string Quote(string value)
    {
        return $"\"{value}\"";
    }
}
