using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;

namespace VectorSlate.Core.Updates;

/// <summary>
/// Authenticates the update manifest with one signature and a pinned key.
/// The manifest is small and served plainly, so it is the signed object.
/// The installer it points at is pinned by its hash. Verification refuses
/// anything but a valid signature over the EXACT manifest bytes. The scheme
/// is ECDSA P-256/SHA-256, a NIST standard that every .NET platform
/// implements natively.
/// The public half is PINNED here and never fetched from the network itself
/// (that would authenticate nothing). Public, non-secret.
/// </summary>
public static class ManifestSignature
{
    public const string PublicKeyPem = "-----BEGIN PUBLIC KEY-----\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEPJYvDVCkzCIrQR1gN7REYnqaNv8k\n" +
        "RwmFj/dQOAxkL28J4bBgIUfW/ArIh96Tz6eI7PdjQnpWec8yz4Vi6XSopw==\n" +
        "-----END PUBLIC KEY-----";

    /// <summary>True only for a valid ECDSA-P256/SHA-256 signature over the
    /// exact manifest bytes. Any parse or format problem is a refusal.</summary>
    public static bool Verify(
        ReadOnlySpan<byte> manifest, string signatureBase64,
        string publicKeyPem = PublicKeyPem)
    {
        // Blank signature text is refused before decoding. Trim drops the trailing newline a .sig
        // file usually carries.
        if (string.IsNullOrWhiteSpace(signatureBase64)) return false;
        byte[] sig;
        try { sig = Convert.FromBase64String(signatureBase64.Trim()); }
        catch (FormatException) { return false; }
        // Refuse implausible signature lengths cheaply, before any real
        // crypto runs.
        if (sig.Length < 8 || sig.Length > 80) return false;
        // A malformed PEM, a non-EC key or a bad signature encoding throws CryptographicException.
        // That exception becomes a refusal rather than reaching the caller.
        try
        {
            using ECDsa ec = ECDsa.Create();
            ec.ImportFromPem(publicKeyPem);
            // Only a 256-bit key matches the P-256 scheme, so a caller-supplied PEM of any other
            // size is refused.
            if (ec.KeySize != 256) return false;
            // The signature must be a DER (r, s) sequence. The fixed 64-byte r||s form fails
            // verification here.
            return ec.VerifyData(manifest, sig, HashAlgorithmName.SHA256,
                                 DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (CryptographicException) { return false; }
    }

    /// <summary>Fetch <paramref name="url"/> + ".sig" and the manifest at
    /// <paramref name="url"/>, verify, return the manifest text. Throws
    /// InvalidDataException on any trust failure.</summary>
    public static async Task<string> FetchVerifiedAsync(
        HttpClient http, string url, CancellationToken ct = default)
    {
        // Failures fetching the manifest itself surface as HttpRequestException or
        // InvalidDataException. Only a missing signature is turned into the trust message below.
        byte[] manifest = await GetBytesAsync(http, url, ct).ConfigureAwait(false);
        string sig;
        try
        {
            // Base64 text is pure ASCII. Any other byte decodes to '?' and then fails base64
            // decoding in Verify.
            sig = Encoding.ASCII.GetString(
                await GetBytesAsync(http, url + ".sig", ct).ConfigureAwait(false));
        }
        catch (HttpRequestException ex)
        {
            // No signature published = unauthenticated manifest = refused.
            throw new InvalidDataException(
                "Die Update-Liste ist nicht signiert – Update abgelehnt.", ex);
        }
        if (!Verify(manifest, sig))
            throw new InvalidDataException(
                "Die Signatur der Update-Liste ist ungültig – Update abgelehnt.");
        // The text is decoded from the very bytes that were verified, never from a second fetch.
        return Encoding.UTF8.GetString(manifest);
    }

    private static async Task<byte[]> GetBytesAsync(
        HttpClient http, string url, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // Revalidate against the server after every publish.
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        using var response =
            await http.SendAsync(request, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // The 8 MiB cap compares the declared length. A null ContentLength compares false, and the
        // body is read.
        if (response.Content.Headers.ContentLength > 8 * 1024 * 1024)
            throw new InvalidDataException("Update-Liste zu groß.");
        return await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
    }
}
