/*
 * Builds one self-signed RSA-3072 certificate and an Authenticode-signed copy of a dll, shared
 * across the class through an xUnit class fixture. Against that copy it tests
 * PrivateAuthenticodeVerifier's artifact and manifest checks, both directly and through the
 * program's JSON stdin/stdout. Each check pins both the certificate hash and the SPKI hash. A
 * failed check is expected as an InvalidOperationException whose message is the error code, and
 * the program turns it into exit code 1 with ok false.
 */
using System.Diagnostics;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using TelneBex.WindowsPrivateSigning;
using Xunit;

namespace TelneBex.Tests;

/// <summary>
/// A throwaway RSA-3072 certificate, and a copy of a .NET-built dll (it has a version resource)
/// signed with it by osslsigncode.
/// </summary>
public sealed class SignedArtifact
{
    /// <summary>
    /// A fresh temp folder per fixture instance. All signing inputs and outputs, as well as every
    /// envelope, are written here.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory().FullName;
    public string Unsigned => Path.Combine(Folder, "unsigned.dll");
    public string Signed => Path.Combine(Folder, "signed.dll");
    public RSA Key { get; } = RSA.Create(3072);
    public X509Certificate2 Certificate { get; }
    /// <summary>
    /// Lowercase hex of SHA-256 over the certificate's DER bytes, the form the verifier is given
    /// and answers.
    /// </summary>
    public string CertificateSha256 => Convert.ToHexStringLower(SHA256.HashData(Certificate.RawData));
    /// <summary>
    /// Covers only the public-key encoding, so unlike CertificateSha256 it is the same for any
    /// certificate over this key.
    /// </summary>
    public string SpkiSha256 => Convert.ToHexStringLower(SHA256.HashData(Certificate.PublicKey.ExportSubjectPublicKeyInfo()));

    public SignedArtifact()
    {
        // Validity runs from one day back to one day ahead, so small clock differences cannot make
        // the certificate not yet valid.
        Certificate = new CertificateRequest("CN=TelneBex test release", Key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // osslsigncode reads the key and certificate as PEM files from the folder. The key is
        // written as unencrypted PKCS#8.
        File.WriteAllText(Path.Combine(Folder, "key.pem"), Key.ExportPkcs8PrivateKeyPem());
        File.WriteAllText(Path.Combine(Folder, "cert.pem"), Certificate.ExportCertificatePem());
        // The dll is taken from the test output directory, and the copy that stays unsigned serves
        // as the unsigned case.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "TelneBex.WindowsPrivateSigning.dll"), Unsigned);
        using var sign = Process.Start(new ProcessStartInfo("osslsigncode",
            ["sign", "-certs", "cert.pem", "-key", "key.pem", "-h", "sha256", "-in", "unsigned.dll", "-out", "signed.dll"])
        { WorkingDirectory = Folder, RedirectStandardOutput = true })!;
        // Stdout is drained before WaitForExit, so a full pipe buffer cannot block the tool and
        // hang the wait.
        sign.StandardOutput.ReadToEnd();
        sign.WaitForExit();
        if (sign.ExitCode != 0) throw new InvalidOperationException("osslsigncode failed");
    }

    public static string Sha256(string path) => Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path)));

    /// <summary>
    /// A signed envelope as the receipts are made: RSA PKCS#1 v1.5 with SHA-256 over the payload.
    /// </summary>
    public string Envelope(byte[] payload, byte[]? signature = null)
    {
        // A new GUID per call lets several envelopes exist side by side in the same folder.
        var path = Path.Combine(Folder, Guid.NewGuid() + ".json");
        // With no signature passed, the payload is signed with the fixture key, so only an
        // explicit signature can make the envelope invalid.
        File.WriteAllText(path, JsonSerializer.Serialize(new
        {
            schemaVersion = "telnebex-private-signed-envelope/v1",
            payload = Convert.ToBase64String(payload),
            signature = Convert.ToBase64String(signature ?? Key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)),
            signerCertificateDer = Convert.ToBase64String(Certificate.RawData)
        }));
        return path;
    }
}

/// <summary>
/// xUnit builds one SignedArtifact for the whole class and hands it to every test instance.
/// </summary>
public class PrivateSigningTests(SignedArtifact artifact) : IClassFixture<SignedArtifact>
{
    private static readonly byte[] Payload = """{"schemaVersion":"telnebex-private-release-manifest/v1"}"""u8.ToArray();

    /// <summary>
    /// By default the expected file hash is computed from the file itself, so only the signer,
    /// version or Authenticode checks can fail.
    /// </summary>
    private ArtifactVerificationResult Verify(string path, string? certificateSha256 = null, string version = "1.0.0.0")
        => PrivateAuthenticodeVerifier.VerifyArtifact(path, certificateSha256 ?? artifact.CertificateSha256,
            artifact.SpkiSha256, SignedArtifact.Sha256(path), version, "private-signing");

    [Fact]
    public void SignedArtifactVerifiesAgainstItsPinnedSigner()
    {
        var result = Verify(artifact.Signed);
        Assert.True(result.Ok && result.CmsSignatureValid && result.AuthenticodeDigestValid);
        Assert.Equal(artifact.CertificateSha256, result.CertificateSha256);
        Assert.Equal(artifact.SpkiSha256, result.SpkiSha256);
        Assert.Equal(new FileInfo(artifact.Signed).Length, result.Bytes);
        Assert.Equal("1.0.0.0", result.FileVersion);
        // A self-signed, pinned signer is reported as private-pinned and needs no public trust.
        Assert.Equal(("private-pinned", false), (result.TrustMode, result.PublicTrustRequired));
    }

    [Fact]
    public void ArtifactChecksFailClosed()
    {
        // The hash of a single byte, which matches no certificate.
        var otherCertificate = Convert.ToHexStringLower(SHA256.HashData([1]));
        Assert.Equal("SIGNER_CERTIFICATE_MISMATCH",
            Assert.Throws<InvalidOperationException>(() => Verify(artifact.Signed, otherCertificate)).Message);
        Assert.Equal("ARTIFACT_VERSION_MISMATCH",
            Assert.Throws<InvalidOperationException>(() => Verify(artifact.Signed, version: "2.0.0.0")).Message);
        Assert.Equal("AUTHENTICODE_SIGNATURE_MISSING",
            Assert.Throws<InvalidOperationException>(() => Verify(artifact.Unsigned)).Message);
        // The signed file is checked against the unsigned file's hash, so only the whole-file
        // digest disagrees.
        Assert.Equal("ARTIFACT_DIGEST_MISMATCH", Assert.Throws<InvalidOperationException>(() =>
            PrivateAuthenticodeVerifier.VerifyArtifact(artifact.Signed, artifact.CertificateSha256, artifact.SpkiSha256,
                SignedArtifact.Sha256(artifact.Unsigned), "1.0.0.0", "private-signing")).Message);

        // One byte of code changed after signing: the file's own hash is given, the signed digest no longer fits.
        var changed = Path.Combine(artifact.Folder, "changed.dll");
        var bytes = File.ReadAllBytes(artifact.Signed);
        using (var pe = new PEReader(new MemoryStream(bytes)))
            bytes[pe.PEHeaders.SectionHeaders[0].PointerToRawData + 16] ^= 0xFF;
        File.WriteAllBytes(changed, bytes);
        Assert.Equal("AUTHENTICODE_DIGEST_MISMATCH",
            Assert.Throws<InvalidOperationException>(() => Verify(changed)).Message);
    }

    [Fact]
    public void ManifestEnvelopeVerifiesAndReturnsItsPayload()
    {
        var result = PrivateAuthenticodeVerifier.VerifyManifest(artifact.Envelope(Payload),
            artifact.CertificateSha256, artifact.SpkiSha256, Convert.ToHexStringLower(SHA256.HashData(Payload)));
        // Both the overall result and the signature flag must hold.
        Assert.True(result.Ok && result.SignatureValid);
        // The payload comes back as base64 and must decode to the exact signed bytes.
        Assert.Equal(Payload, Convert.FromBase64String(result.PayloadBase64));
    }

    [Fact]
    public void ManifestChecksFailClosed()
    {
        var payloadSha256 = Convert.ToHexStringLower(SHA256.HashData(Payload));
        // 384 bytes is the length of an RSA-3072 signature (3072 / 8), so the size is right but
        // the signature does not verify.
        var badSignature = artifact.Envelope(Payload, new byte[384]);
        Assert.Equal("MANIFEST_SIGNATURE_INVALID", Assert.Throws<InvalidOperationException>(() =>
            PrivateAuthenticodeVerifier.VerifyManifest(badSignature, artifact.CertificateSha256, artifact.SpkiSha256, payloadSha256)).Message);
        // A well-signed envelope still fails when the expected payload hash is that of one other
        // byte.
        Assert.Equal("MANIFEST_DIGEST_MISMATCH", Assert.Throws<InvalidOperationException>(() =>
            PrivateAuthenticodeVerifier.VerifyManifest(artifact.Envelope(Payload), artifact.CertificateSha256,
                artifact.SpkiSha256, Convert.ToHexStringLower(SHA256.HashData([1])))).Message);
    }

    [Fact]
    public void ProgramAnswersVerifyArtifactOnStdout()
    {
        // The same check as SignedArtifactVerifiesAgainstItsPinnedSigner, sent as a
        // verify-artifact command on stdin.
        var (exitCode, output) = ProgramRun.Run("TelneBex.WindowsPrivateSigning", JsonSerializer.Serialize(new
        {
            command = "verify-artifact",
            path = artifact.Signed,
            expectedCertificateSha256 = artifact.CertificateSha256,
            expectedSpkiSha256 = artifact.SpkiSha256,
            expectedSha256 = SignedArtifact.Sha256(artifact.Signed),
            expectedVersion = "1.0.0.0",
            role = "private-signing"
        }));
        Assert.Equal(0, exitCode);
        Assert.True(output.GetProperty("ok").GetBoolean());
        // The answer carries the file's own SHA-256 in the same lowercase hex form.
        Assert.Equal(SignedArtifact.Sha256(artifact.Signed), output.GetProperty("sha256").GetString());
    }

    [Fact]
    public void ProgramAnswersAFailedManifestWithItsCode()
    {
        var (exitCode, output) = ProgramRun.Run("TelneBex.WindowsPrivateSigning", JsonSerializer.Serialize(new
        {
            command = "verify-manifest",
            path = artifact.Envelope(Payload),
            expectedCertificateSha256 = artifact.CertificateSha256,
            expectedSpkiSha256 = artifact.SpkiSha256,
            expectedPayloadSha256 = Convert.ToHexStringLower(SHA256.HashData([1]))
        }));
        Assert.Equal(1, exitCode);
        // The exact raw text pins the answer to only ok and errorCode, in that order and without
        // whitespace.
        Assert.Equal("""{"ok":false,"errorCode":"MANIFEST_DIGEST_MISMATCH"}""", output.GetRawText());
    }
}
