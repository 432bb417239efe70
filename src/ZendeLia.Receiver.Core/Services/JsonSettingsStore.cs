/*
 * Reads and writes the whole ReceiverAppSettings object as one indented JSON file at
 * SettingsFilePath. Each save replaces the file, and each load reads it fresh.
 */
using System.Text.Json;
using ZendeLia.Receiver.Core.Models;

namespace ZendeLia.Receiver.Core.Services;

/// <summary>
/// Keeps the receiver settings as plain JSON in the settings file; no file yet gives the defaults.
/// </summary>
public sealed class JsonSettingsStore
{
    /// <summary>
    /// These are default options, not web ones: names are written as declared and matched
    /// case-sensitively on load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly AppPaths _paths;

    public JsonSettingsStore(AppPaths paths)
    {
        _paths = paths;
    }

    public async Task<ReceiverAppSettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_paths.SettingsFilePath))
        {
            return new ReceiverAppSettings();
        }

        await using var stream = File.OpenRead(_paths.SettingsFilePath);
        // A file holding only JSON null also gives the defaults.
        return await JsonSerializer.DeserializeAsync<ReceiverAppSettings>(stream, JsonOptions, cancellationToken)
            ?? new ReceiverAppSettings();
    }

    public async Task SaveAsync(ReceiverAppSettings settings, CancellationToken cancellationToken = default)
    {
        // File.Create truncates an existing file; the folder that holds it is not created here.
        await using var stream = File.Create(_paths.SettingsFilePath);
        await JsonSerializer.SerializeAsync(stream, settings, JsonOptions, cancellationToken);
    }
}
