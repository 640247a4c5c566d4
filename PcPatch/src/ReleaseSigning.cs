using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PcPatch;

/// <summary>
/// Signed releases: an envelope whose payload is the manifest's UTF-8 JSON in base64, signed with
/// RSA PKCS#1 v1.5 over SHA-256 by a key named by the first 16 hex characters of its hash.
/// </summary>
public static class ReleaseSigning
{
    /// <summary>
    /// Hashes the XML text exactly as given, so the same key serialized differently gets another
    /// id; 16 hex characters are the first 8 bytes.
    /// </summary>
    public static string KeyId(string publicKeyXml) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(publicKeyXml)))[..16];

    public static string Sha256File(string path)
    {
        using var s = File.OpenRead(path);
        using var sha = SHA256.Create();
        return Convert.ToHexStringLower(sha.ComputeHash(s));
    }

    public static ReleaseManifest Verify(byte[]? raw, IReadOnlyList<string> trustedKeys, string product, string channel)
    {
        // Format and key id are checked before any crypto, and the signature before the payload is
        // parsed, so manifest JSON is only read once signed.
        var env = Parse<SignedEnvelope>(raw) ?? throw new PatchSecurityException("릴리스 서명 파일을 읽을 수 없습니다.");
        if (env.Format != 1) throw new PatchSecurityException($"지원하지 않는 서명 형식입니다: {env.Format}");
        // The first trusted key whose id matches is used; an unknown id fails here.
        var key = trustedKeys.FirstOrDefault(k => KeyId(k) == env.KeyId)
                  ?? throw new PatchSecurityException($"신뢰하지 않는 서명 키입니다: {env.KeyId}");
        byte[] payload, signature;
        try { payload = Convert.FromBase64String(env.Payload); signature = Convert.FromBase64String(env.Signature); }
        catch (FormatException) { throw new PatchSecurityException("릴리스 서명 파일을 읽을 수 없습니다."); }
        using (var rsa = RSA.Create())
        {
            rsa.FromXmlString(key);
            if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                throw new PatchSecurityException("릴리스 서명이 올바르지 않습니다.");
        }
        var m = Parse<ReleaseManifest>(payload) ?? throw new PatchSecurityException("릴리스 목록을 읽을 수 없습니다.");
        if (m.Schema != ReleaseManifest.CurrentSchema) throw new PatchSecurityException($"지원하지 않는 릴리스 형식입니다: {m.Schema}");
        // Product and channel are checked after the signature, so a validly signed release for
        // another product or channel is still refused.
        if (m.Product != product) throw new PatchSecurityException($"다른 제품의 릴리스입니다: {m.Product}");
        if (m.Channel != channel) throw new PatchSecurityException($"다른 채널의 릴리스입니다: {m.Channel}");
        return m;
    }

    private static T? Parse<T>(byte[]? raw) where T : class
    {
        // A null input and malformed JSON both give null, which Verify turns into a
        // PatchSecurityException.
        try { return raw is null ? null : JsonSerializer.Deserialize<T>(raw, PatchJson.Options); }
        catch (JsonException) { return null; }
    }
}
