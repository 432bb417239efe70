namespace ZendeLia.Receiver.Core.Models;

/// <summary>
/// The receiver's P-256 key pair: the canonical public JWK and its fingerprint are shared when
/// pairing, while X, Y and D (base64url) stay in the protected key store.
/// </summary>
public sealed class IntakeReceiverKeyPair
{
    public required string PublicKeyJwk { get; init; }
    public required string KeyFingerprint { get; init; }
    public required string X { get; init; }
    public required string Y { get; init; }
    public required string D { get; init; }
}
