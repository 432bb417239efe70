/*
 * Creates P-256 receiver key pairs and decrypts intake files that were sealed to such a pair.
 * Decrypt first reads two JSON metadata texts. It combines the receiver's private key with the
 * sender's ephemeral public JWK through raw ECDH, and HKDF-SHA256 turns the result into a 32-byte
 * key-encryption key. That key unwraps the AES file key using the RFC 3394 unwrap procedure.
 * AES-GCM then opens the file, whose last 16 bytes are the tag. Decrypt needs the X, Y and D
 * values that CreateKeyPair produced for the same pair.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZendeLia.Receiver.Core.Models;

namespace ZendeLia.Receiver.Core.Services;

public static class IntakeReceiverCrypto
{
    /// <summary>
    /// RFC 3394 default initial value; after unwrapping, the recovered integrity block must equal
    /// it.
    /// </summary>
    private static readonly byte[] AesKeyWrapDefaultIv = [0xA6, 0xA6, 0xA6, 0xA6, 0xA6, 0xA6, 0xA6, 0xA6];

    public static IntakeReceiverKeyPair CreateKeyPair()
    {
        using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var parameters = ecdh.ExportParameters(true);
        var x = Base64UrlEncode(parameters.Q.X ?? throw new InvalidOperationException("ECDH key is missing X."));
        var y = Base64UrlEncode(parameters.Q.Y ?? throw new InvalidOperationException("ECDH key is missing Y."));
        var d = Base64UrlEncode(parameters.D ?? throw new InvalidOperationException("ECDH key is missing D."));
        // The JWK text has a fixed member order and no whitespace, so the SHA-256 fingerprint is
        // the same each time for the same X and Y.
        var publicJwk = CanonicalPublicJwk(x, y);
        return new IntakeReceiverKeyPair
        {
            PublicKeyJwk = publicJwk,
            KeyFingerprint = Base64UrlEncode(SHA256.HashData(Encoding.UTF8.GetBytes(publicJwk))),
            X = x,
            Y = y,
            D = d
        };
    }

    public static byte[] Decrypt(
        byte[] encryptedBytes,
        string encryptionMetadataText,
        string wrapMetadataText,
        string wrappedFileKey,
        IntakeReceiverKeyPair keyPair)
    {
        var encryptionMetadata = JsonSerializer.Deserialize<IntakeEncryptionMetadata>(encryptionMetadataText, JsonOptions())
            ?? throw new InvalidOperationException("Intake encryption metadata is invalid.");
        var wrapMetadata = JsonSerializer.Deserialize<IntakeWrapMetadata>(wrapMetadataText, JsonOptions())
            ?? throw new InvalidOperationException("Intake wrap metadata is invalid.");
        // A wrong key pair, salt or info gives a different key-encryption key, so the integrity
        // check in UnwrapAesKey fails before any file data is touched.
        var kek = DeriveWrappingKey(keyPair, wrapMetadata);
        var fileKey = UnwrapAesKey(kek, Convert.FromBase64String(wrappedFileKey));
        var iv = Convert.FromBase64String(encryptionMetadata.Iv);
        // Input shorter than the 16-byte tag cannot be split; exactly 16 bytes gives an empty
        // plaintext.
        if (encryptedBytes.Length < 16)
        {
            throw new InvalidOperationException("Encrypted Intake file is too small.");
        }

        // For example, a 1040-byte input gives 1024 ciphertext bytes, and bytes 1024 to 1039 are
        // the tag.
        var cipherLength = encryptedBytes.Length - 16;
        var cipherText = encryptedBytes.AsSpan(0, cipherLength);
        var tag = encryptedBytes.AsSpan(cipherLength, 16);
        var plainText = new byte[cipherLength];
        // AesGcm accepts only 16, 24 or 32-byte keys, so the unwrapped key length is checked here.
        // Decrypt throws if the tag does not match.
        using var aesGcm = new AesGcm(fileKey, 16);
        aesGcm.Decrypt(iv, cipherText, tag, plainText);
        return plainText;
    }

    /// <summary>
    /// Rebuilds the receiver's private key from its base64url parts and pairs it with the ephemeral
    /// public point taken from the metadata.
    /// </summary>
    private static byte[] DeriveWrappingKey(IntakeReceiverKeyPair keyPair, IntakeWrapMetadata wrapMetadata)
    {
        var receiverPrivate = new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint
            {
                X = Base64UrlDecode(keyPair.X),
                Y = Base64UrlDecode(keyPair.Y)
            },
            D = Base64UrlDecode(keyPair.D)
        };
        var ephemeral = JsonSerializer.Deserialize<IntakePublicJwk>(
            wrapMetadata.EphemeralPublicKeyJwk,
            JsonOptions()) ?? throw new InvalidOperationException("Intake ephemeral public key is invalid.");
        var ephemeralPublic = new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint
            {
                X = Base64UrlDecode(ephemeral.X),
                Y = Base64UrlDecode(ephemeral.Y)
            }
        };
        using var privateKey = ECDiffieHellman.Create(receiverPrivate);
        using var publicKey = ECDiffieHellman.Create(ephemeralPublic);
        // Returns the shared point's X coordinate as raw bytes (32 for P-256), without hashing, so
        // HKDF does all the key derivation.
        var rawSecret = privateKey.DeriveRawSecretAgreement(publicKey.PublicKey);
        // The salt is standard base64 and the info is UTF-8 text. Asking for 32 bytes yields an
        // AES-256 key-encryption key.
        return HkdfSha256(rawSecret, Convert.FromBase64String(wrapMetadata.Salt), Encoding.UTF8.GetBytes(wrapMetadata.Info), 32);
    }

    private static byte[] UnwrapAesKey(byte[] kek, byte[] wrappedKey)
    {
        // The input needs the 8-byte integrity block plus at least two 8-byte key blocks. For
        // example, 40 bytes unwraps to a 32-byte key with blockCount 4.
        if (wrappedKey.Length < 24 || wrappedKey.Length % 8 != 0)
        {
            throw new InvalidOperationException("Wrapped Intake file key is invalid.");
        }

        var blockCount = wrappedKey.Length / 8 - 1;
        var a = wrappedKey.AsSpan(0, 8).ToArray();
        var r = new byte[blockCount][];
        for (var i = 0; i < blockCount; i++)
        {
            r[i] = wrappedKey.AsSpan(8 + i * 8, 8).ToArray();
        }

        using var aes = Aes.Create();
        aes.Key = kek;
        aes.Mode = CipherMode.ECB;
        aes.Padding = PaddingMode.None;
        using var decryptor = aes.CreateDecryptor();

        var block = new byte[16];
        // Runs the six wrap rounds in reverse, so the step counter t falls from 6n to 1; with n =
        // 4 it starts at 24.
        for (var j = 5; j >= 0; j--)
        {
            for (var i = blockCount; i >= 1; i--)
            {
                // Same step number the wrap used at round j for block i, which keeps both
                // directions in step.
                var t = (ulong)(j * blockCount + i);
                var aPrime = a.ToArray();
                XorBigEndianUInt64(aPrime, t);
                Buffer.BlockCopy(aPrime, 0, block, 0, 8);
                Buffer.BlockCopy(r[i - 1], 0, block, 8, 8);
                // ECB with no padding on one 16-byte block is a single raw AES block decryption of
                // (A XOR t) followed by R[i].
                var output = decryptor.TransformFinalBlock(block, 0, block.Length);
                Buffer.BlockCopy(output, 0, a, 0, 8);
                Buffer.BlockCopy(output, 8, r[i - 1], 0, 8);
            }
        }

        // Comparison in constant time. A mismatch means the key-encryption key is wrong or the
        // wrapped key was altered.
        if (!CryptographicOperations.FixedTimeEquals(a, AesKeyWrapDefaultIv))
        {
            throw new CryptographicException("Wrapped Intake file key integrity check failed.");
        }

        var unwrapped = new byte[blockCount * 8];
        for (var i = 0; i < blockCount; i++)
        {
            Buffer.BlockCopy(r[i], 0, unwrapped, i * 8, 8);
        }

        return unwrapped;
    }

    /// <summary>
    /// HKDF per RFC 5869. Extract sets PRK = HMAC(salt, ikm). Expand chains T(i) = HMAC(PRK, T(i-1)
    /// || info || i) and copies until length bytes are filled; 32 bytes takes one round.
    /// </summary>
    private static byte[] HkdfSha256(byte[] ikm, byte[] salt, byte[] info, int length)
    {
        using var extractHmac = new HMACSHA256(salt);
        var prk = extractHmac.ComputeHash(ikm);
        var output = new byte[length];
        var previous = Array.Empty<byte>();
        var offset = 0;
        var counter = (byte)1;
        while (offset < length)
        {
            using var expandHmac = new HMACSHA256(prk);
            var material = new byte[previous.Length + info.Length + 1];
            Buffer.BlockCopy(previous, 0, material, 0, previous.Length);
            Buffer.BlockCopy(info, 0, material, previous.Length, info.Length);
            material[^1] = counter;
            previous = expandHmac.ComputeHash(material);
            var count = Math.Min(previous.Length, length - offset);
            Buffer.BlockCopy(previous, 0, output, offset, count);
            offset += count;
            counter++;
        }

        return output;
    }

    /// <summary>
    /// XORs the step counter, written big-endian, into the first 8 bytes of buffer.
    /// </summary>
    private static void XorBigEndianUInt64(byte[] buffer, ulong value)
    {
        Span<byte> counter = stackalloc byte[8];
        BinaryPrimitives.WriteUInt64BigEndian(counter, value);
        for (var i = 0; i < 8; i++)
        {
            buffer[i] ^= counter[i];
        }
    }

    private static string CanonicalPublicJwk(string x, string y)
    {
        return $"{{\"crv\":\"P-256\",\"ext\":true,\"key_ops\":[],\"kty\":\"EC\",\"x\":\"{x}\",\"y\":\"{y}\"}}";
    }

    /// <summary>
    /// Uses the URL-safe alphabet without padding; 32 bytes encode to 43 characters.
    /// </summary>
    private static string Base64UrlEncode(byte[] value)
    {
        return Convert.ToBase64String(value)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    private static byte[] Base64UrlDecode(string value)
    {
        var padded = value.Replace('-', '+').Replace('_', '/');
        // Puts back the '=' padding up to a multiple of four, so 43 characters become 44 before
        // decoding.
        padded = padded.PadRight(padded.Length + (4 - padded.Length % 4) % 4, '=');
        return Convert.FromBase64String(padded);
    }

    /// <summary>
    /// Web defaults plus case-insensitive names, so both camelCase and PascalCase metadata keys
    /// bind. A new instance is built on each call.
    /// </summary>
    private static JsonSerializerOptions JsonOptions()
    {
        return new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            PropertyNameCaseInsensitive = true
        };
    }

    /// <summary>
    /// Takes only the IV field from the encryption metadata.
    /// </summary>
    private sealed class IntakeEncryptionMetadata
    {
        public string Iv { get; set; } = string.Empty;
    }

    /// <summary>
    /// The ephemeral key arrives as nested JWK text and is parsed a second time in
    /// DeriveWrappingKey.
    /// </summary>
    private sealed class IntakeWrapMetadata
    {
        public string EphemeralPublicKeyJwk { get; set; } = string.Empty;
        public string Salt { get; set; } = string.Empty;
        public string Info { get; set; } = string.Empty;
    }

    private sealed class IntakePublicJwk
    {
        public string X { get; set; } = string.Empty;
        public string Y { get; set; } = string.Empty;
    }
}
