/*
 * Persists one AuthSession to SessionFilePath as Data Protection–encrypted JSON, with keys kept
 * under KeysDirectory. Save, load and clear all work on that single file through one shared
 * protector.
 */
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using ZendeLia.Receiver.Core.Models;

namespace ZendeLia.Receiver.Core.Services;

public sealed class ProtectedTokenStore
{
    private readonly AppPaths _paths;
    private readonly IDataProtector _protector;

    public ProtectedTokenStore(AppPaths paths)
    {
        _paths = paths;
        var provider = DataProtectionProvider.Create(new DirectoryInfo(_paths.KeysDirectory));
        // This purpose differs from the credentials and Intake key stores, so their payloads will
        // not unprotect as a session.
        _protector = provider.CreateProtector("JaldeVio.P2PReceiver.Session.v1");
    }

    public async Task SaveAsync(AuthSession session, CancellationToken cancellationToken = default)
    {
        var payload = JsonSerializer.Serialize(session);
        var protectedPayload = _protector.Protect(payload);
        await File.WriteAllTextAsync(_paths.SessionFilePath, protectedPayload, Encoding.UTF8, cancellationToken);
    }

    public async Task<AuthSession?> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_paths.SessionFilePath))
        {
            return null;
        }

        try
        {
            var protectedPayload = await File.ReadAllTextAsync(_paths.SessionFilePath, cancellationToken);
            var payload = _protector.Unprotect(protectedPayload);
            return JsonSerializer.Deserialize<AuthSession>(payload);
        }
        catch
        {
            // Any failure yields null rather than an exception, including a payload protected
            // under another purpose or one whose key is no longer in the key ring.
            return null;
        }
    }

    public Task ClearAsync(CancellationToken cancellationToken = default)
    {
        // An absent file is skipped, so clearing twice is harmless. The work is synchronous and a
        // completed task is returned.
        if (File.Exists(_paths.SessionFilePath))
        {
            File.Delete(_paths.SessionFilePath);
        }

        return Task.CompletedTask;
    }
}
