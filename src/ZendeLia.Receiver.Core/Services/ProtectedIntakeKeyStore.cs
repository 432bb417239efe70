using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using ZendeLia.Receiver.Core.Models;

namespace ZendeLia.Receiver.Core.Services;

/// <summary>
/// Holds the receiver's intake key pair, created once and then reused so intake deliveries keep
/// decrypting with the same key.
/// </summary>
public sealed class ProtectedIntakeKeyStore
{
    private readonly AppPaths _paths;
    private readonly IDataProtector _protector;

    public ProtectedIntakeKeyStore(AppPaths paths)
    {
        _paths = paths;
        var provider = DataProtectionProvider.Create(new DirectoryInfo(_paths.KeysDirectory));
        // A distinct purpose string, so a credentials or session payload can never be unprotected
        // as an intake key.
        _protector = provider.CreateProtector("JaldeVio.P2PReceiver.IntakeKey.v1");
    }

    /// <summary>
    /// Loads the stored pair or, when there is none, creates and saves a new one. A stored file
    /// that can't be read is kept and the call fails: a fresh pair would overwrite the key that
    /// earlier deliveries were encrypted for.
    /// </summary>
    public async Task<IntakeReceiverKeyPair> EnsureAsync(CancellationToken cancellationToken = default)
    {
        var existing = await LoadAsync(cancellationToken);
        if (existing is not null)
        {
            return existing;
        }

        if (File.Exists(_paths.IntakeKeyFilePath))
        {
            throw new InvalidOperationException("The stored Intake key could not be read. It is kept, so deliveries sent to it can still be decrypted.");
        }

        var created = IntakeReceiverCrypto.CreateKeyPair();
        await SaveAsync(created, cancellationToken);
        return created;
    }

    public async Task<IntakeReceiverKeyPair?> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_paths.IntakeKeyFilePath))
        {
            return null;
        }

        try
        {
            var protectedPayload = await File.ReadAllTextAsync(_paths.IntakeKeyFilePath, cancellationToken);
            var payload = _protector.Unprotect(protectedPayload);
            return JsonSerializer.Deserialize<IntakeReceiverKeyPair>(payload);
        }
        catch
        {
            return null;
        }
    }

    private async Task SaveAsync(IntakeReceiverKeyPair keyPair, CancellationToken cancellationToken)
    {
        var payload = JsonSerializer.Serialize(keyPair);
        var protectedPayload = _protector.Protect(payload);
        await File.WriteAllTextAsync(_paths.IntakeKeyFilePath, protectedPayload, Encoding.UTF8, cancellationToken);
    }
}
