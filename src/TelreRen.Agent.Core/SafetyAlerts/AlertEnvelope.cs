using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace TelreRen.Agent.Core.SafetyAlerts;

/// <summary>
/// ONE envelope format, used identically by every surface. Each seal takes one RSA-OAEP
/// key wrap and one AES-GCM encryption per recipient device.
/// </summary>
public static class AlertEnvelope
{
    public const string Algorithm = "RSA-OAEP-SHA1+A256GCM";
    private const int TagBytes = 16;

    /// <summary>AAD bytes, binding event, key, device, kind and sequence.</summary>
    public static byte[] Aad(string eventId, string keyId, string deviceId, string kind, int sequence)
        => Encoding.UTF8.GetBytes($"fa-alert-v1|{eventId}|{keyId}|{deviceId}|{kind}|{sequence}");

    public static string Seal(byte[] plaintext, AlertRecipient recipient, string eventId,
        string kind = "alert", int sequence = 0)
    {
        var aesKey = RandomNumberGenerator.GetBytes(32);
        try
        {
            var iv = RandomNumberGenerator.GetBytes(12);
            var aad = Aad(eventId, recipient.KeyId, recipient.DeviceId, kind, sequence);
            var ct = new byte[plaintext.Length + TagBytes];
            using (var g = new AesGcm(aesKey, TagBytes))
                g.Encrypt(iv, plaintext, ct.AsSpan(0, plaintext.Length), ct.AsSpan(plaintext.Length), aad);
            byte[] ek;
            using (var rsa = RSA.Create())
            {
                rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(recipient.PublicKeySpki), out _);
                ek = rsa.Encrypt(aesKey, RSAEncryptionPadding.OaepSHA1);
            }
            using var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
            {
                w.WriteStartObject();
                w.WriteNumber("v", 1);
                w.WriteString("alg", Algorithm);
                w.WriteString("kid", recipient.KeyId);
                w.WriteString("rid", recipient.DeviceId);
                w.WriteString("eid", eventId);
                w.WriteString("kind", kind);
                w.WriteNumber("seq", sequence);
                w.WriteString("ek", Convert.ToBase64String(ek));
                w.WriteString("iv", Convert.ToBase64String(iv));
                w.WriteString("ct", Convert.ToBase64String(ct));
                w.WriteEndObject();
            }
            return Encoding.UTF8.GetString(ms.ToArray());
        }
        finally { CryptographicOperations.ZeroMemory(aesKey); }
    }

    /// <summary>
    /// Seals one alert to every recipient device. A single recipient failing to wrap
    /// (e.g. a malformed SPKI) is skipped, not allowed to abort the whole alert: every
    /// other device still has to receive it.
    /// </summary>
    public static List<SealedEnvelope> SealForAll(byte[] plaintext, IEnumerable<AlertRecipient> recipients,
        string eventId, string kind = "alert", int sequence = 0)
    {
        var envelopes = new List<SealedEnvelope>();
        foreach (var recipient in recipients)
        {
            try { envelopes.Add(new SealedEnvelope(recipient.KeyId, Seal(plaintext, recipient, eventId, kind, sequence))); }
            catch (Exception ex) when (ex is CryptographicException or FormatException) { }
        }
        return envelopes;
    }

    public static byte[] Open(string raw, RSA privateKey)
    {
        using var doc = JsonDocument.Parse(raw);
        var root = doc.RootElement;
        if (root.GetProperty("v").GetInt32() != 1 || root.GetProperty("alg").GetString() != Algorithm)
            throw new InvalidDataException("unsupported envelope");
        var aesKey = privateKey.Decrypt(Convert.FromBase64String(root.GetProperty("ek").GetString()!), RSAEncryptionPadding.OaepSHA1);
        try
        {
            var iv = Convert.FromBase64String(root.GetProperty("iv").GetString()!);
            var ct = Convert.FromBase64String(root.GetProperty("ct").GetString()!);
            if (ct.Length < TagBytes) throw new CryptographicException("ciphertext shorter than its tag");
            var aad = Aad(root.GetProperty("eid").GetString()!, root.GetProperty("kid").GetString()!,
                root.GetProperty("rid").GetString()!, root.GetProperty("kind").GetString()!,
                root.GetProperty("seq").GetInt32());
            var pt = new byte[ct.Length - TagBytes];
            using var g = new AesGcm(aesKey, TagBytes);
            g.Decrypt(iv, ct.AsSpan(0, pt.Length), ct.AsSpan(pt.Length), pt, aad);
            return pt;
        }
        finally { CryptographicOperations.ZeroMemory(aesKey); }
    }

    /// <summary>
    /// Opaque reference for an identifier: a truncated HMAC-SHA256 of the kind and the
    /// trimmed, lower-cased identifier, so the identifier itself never has to be stored.
    /// </summary>
    public static string OpaqueRef(byte[] secret, string kind, string identifier)
        => Convert.ToHexString(HMACSHA256.HashData(secret,
            Encoding.UTF8.GetBytes(kind + "|" + identifier.Trim().ToLowerInvariant()))).ToLowerInvariant()[..32];
}
