/*
 * Keeps one SavedCredentials record in a single file as JSON encrypted with the Data Protection
 * API, whose keys persist under KeysDirectory. SaveAsync serializes and protects, LoadAsync reads
 * and unprotects, and ClearAsync deletes the file.
 */
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using ZendeLia.Receiver.Core.Models;

namespace ZendeLia.Receiver.Core.Services;

public sealed class ProtectedCredentialStore
{
    private readonly AppPaths _paths;
    private readonly IDataProtector _protector;

    public ProtectedCredentialStore(AppPaths paths)
    {
        _paths = paths;
        var provider = DataProtectionProvider.Create(new DirectoryInfo(_paths.KeysDirectory));
        // The purpose string isolates this protector, so text protected here cannot be unprotected
        // by a protector made with another purpose, even from the same key directory.
        _protector = provider.CreateProtector("JaldeVio.P2PReceiver.Credentials.v1");
    }

    public async Task SaveAsync(SavedCredentials credentials, CancellationToken cancellationToken = default)
    {
        var payload = JsonSerializer.Serialize(credentials);
        var protectedPayload = _protector.Protect(payload);
        // Replaces any earlier file in full.
        await File.WriteAllTextAsync(_paths.CredentialsFilePath, protectedPayload, Encoding.UTF8, cancellationToken);
    }

    public async Task<SavedCredentials?> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_paths.CredentialsFilePath))
        {
            return null;
        }

        try
        {
            var protectedPayload = await File.ReadAllTextAsync(_paths.CredentialsFilePath, cancellationToken);
            var payload = _protector.Unprotect(protectedPayload);
            return JsonSerializer.Deserialize<SavedCredentials>(payload);
        }
        catch
        {
            // A read, decryption or JSON failure is reported as null, exactly like a missing file,
            // so callers cannot tell the two apart.
            return null;
        }
    }

    public Task ClearAsync(CancellationToken cancellationToken = default)
    {
        if (File.Exists(_paths.CredentialsFilePath))
        {
            File.Delete(_paths.CredentialsFilePath);
        }

        return Task.CompletedTask;
    }
}
