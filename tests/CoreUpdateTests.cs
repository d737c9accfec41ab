/*
 * Tests how update offers are chosen from a manifest JSON and how the manifest signature is
 * checked. Manifest builds a one-program manifest whose name, URL, version and commit can each be
 * varied; the hash and the size of 123 are fixed. Evaluate receives that text and the local
 * version string, a version with an optional "+commit", and returns an offer or null. The Label
 * shows whether only the build differs.
 */
using System.Security.Cryptography;
using System.Text;
using VectorSlate.Core.Updates;
using Xunit;

namespace VectorSlate.Tests;

public class CoreUpdateTests
{
    /// <summary>
    /// 64 hex characters, the length of a SHA-256 digest written in hex.
    /// </summary>
    static readonly string Sha = new('a', 64);

    static string Manifest(string name = "VectorSlate", string url = "https://dl.example/v.exe", string version = "1.6.0", string commit = "abcdef1234") =>
        "{\"programs\":[{\"name\":\"" + name + "\",\"version\":\"" + version + "\",\"commit\":\"" + commit + "\"," +
        "\"files\":{\"exe\":{\"sha256\":\"" + Sha + "\",\"url\":\"" + url + "\",\"size\":123}}}]}";

    [Fact]
    public void Evaluate_offers_newer_version()
    {
        // 1.6.0 is newer than the local 1.5.0, so the label is the plain version with no build
        // part.
        var o = UpdateCheck.Evaluate(Manifest(), "1.5.0+1111111");
        Assert.NotNull(o);
        Assert.Equal("1.6.0", o.Version);
        Assert.Equal("1.6.0", o.Label);
        Assert.Equal(123, o.Size);
        Assert.Equal(Sha, o.Sha256);
    }

    /// <summary>
    /// When the versions are equal, the builds are compared. A local "+abcdef1" matches the
    /// manifest's "abcdef1234" by prefix, the label cuts the commit to seven characters, and ".2"
    /// after a hash marks a rebuild.
    /// </summary>
    [Theory]
    [InlineData("1.6.0+9999999", "1.6.0 (abcdef1)")]   // same version, another build
    [InlineData("1.6.0+abcdef1", null)]                // same build (short hash)
    [InlineData("1.6.0", null)]                        // no local commit to compare
    [InlineData("1.7.0+1111111", null)]                // local is newer
    [InlineData("1.6.0-rc1+1111111", "1.6.0")]         // release beats its pre-release
    [InlineData("1.6.0+abcdef1", "1.6.0 (abcdef1, neue Icons)", "abcdef1.2")]  // rebuild of the same source
    [InlineData("1.6.0+abcdef1.2", null, "abcdef1234.2")]                      // same rebuild (short hash)
    public void Evaluate_compares_version_and_build(string local, string? label, string commit = "abcdef1234") =>
        Assert.Equal(label, UpdateCheck.Evaluate(Manifest(commit: commit), local)?.Label);

    [Fact]
    public void Evaluate_falls_back_to_legacy_name_and_refuses_non_https()
    {
        // The legacy program name still matches, and any other name does not. The download URL
        // must be absolute https.
        Assert.NotNull(UpdateCheck.Evaluate(Manifest(name: "NeoDraft"), "1.0.0"));
        Assert.Null(UpdateCheck.Evaluate(Manifest(name: "Other"), "1.0.0"));
        Assert.Null(UpdateCheck.Evaluate(Manifest(url: "http://dl.example/v.exe"), "1.0.0"));
        Assert.Null(UpdateCheck.Evaluate(Manifest(url: "v.exe"), "1.0.0"));
    }

    [Fact]
    public void Verify_accepts_only_the_signing_key_over_exact_bytes()
    {
        // A new P-256 key signs the exact manifest bytes with SHA-256 in DER form. Verify takes
        // the signature as base64 text, tolerating a trailing newline, and the key as PEM.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        string pem = key.ExportSubjectPublicKeyInfoPem();
        byte[] data = Encoding.UTF8.GetBytes(Manifest());
        string sig = Convert.ToBase64String(key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
        Assert.True(ManifestSignature.Verify(data, sig + "\n", pem));

        byte[] changed = (byte[])data.Clone();
        changed[10] ^= 1;
        Assert.False(ManifestSignature.Verify(changed, sig, pem));
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Assert.False(ManifestSignature.Verify(data, sig, other.ExportSubjectPublicKeyInfoPem()));
        // With no key argument, Verify uses its pinned key, and that key did not make this
        // signature.
        Assert.False(ManifestSignature.Verify(data, sig));            // the pinned key did not sign it
        // Malformed or empty signature text gives false instead of an exception.
        Assert.False(ManifestSignature.Verify(data, "kein base64!", pem));
        Assert.False(ManifestSignature.Verify(data, "", pem));
    }
}
