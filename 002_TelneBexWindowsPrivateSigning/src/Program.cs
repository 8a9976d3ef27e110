/*
 * Runs as a command-line verifier: it reads one JSON request from standard input, checks a signed
 * Windows image or a signed JSON envelope against pinned hashes, and writes one JSON line to
 * standard output. Main dispatches on the command property to VerifyArtifact or VerifyManifest,
 * which call Require after each step, so the first failing step ends the run with its code. Both
 * paths share Pin for the signer hashes and Text for reading string properties. The artifact path
 * adds the CMS decode, an Authenticode digest recomputed over the image and the version strings
 * read by PeVersion.
 */
using System.Diagnostics.CodeAnalysis;
using System.Formats.Asn1;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace TelneBex.WindowsPrivateSigning;

/// <summary>
/// Trust is private and pinned: a signer passes by the SHA-256 of its certificate's DER and SPKI,
/// never through a public chain. Every failed check throws its code, so a returned result always
/// passed.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Caps standard input at 64 KiB.
    /// </summary>
    private const int MaxRequestBytes = 65536;
    /// <summary>
    /// Caps the manifest file at 1 MiB before it is read into memory.
    /// </summary>
    private const int MaxManifestBytes = 1024 * 1024;
    private const string SpcIndirectDataOid = "1.3.6.1.4.1.311.2.1.4";
    private const string Sha256Oid = "2.16.840.1.101.3.4.2.1";

    public static int Main()
    {
        try
        {
            using var stream = new MemoryStream();
            Console.OpenStandardInput().CopyTo(stream);
            // Two bytes is the smallest possible object, {}.
            Require(stream.Length is >= 2 and <= MaxRequestBytes, "REQUEST_INVALID");
            using var request = JsonDocument.Parse(stream.ToArray());
            // Text throws REQUEST_INVALID if the root is not an object or command is not a string.
            object result = Text(request.RootElement, "command") switch
            {
                "verify-artifact" => VerifyArtifact(request.RootElement),
                "verify-manifest" => VerifyManifest(request.RootElement),
                _ => throw new InvalidOperationException("COMMAND_INVALID")
            };
            // Serializing through object uses the runtime type, so the JsonPropertyName attributes
            // on the result records set the output names.
            Console.WriteLine(JsonSerializer.Serialize(result));
            return 0;
        }
        catch (Exception ex)
        {
            // Only a code passes through, so exception text never reaches the output.
            var code = ex is InvalidOperationException && ex.Message.All(c => char.IsAsciiLetterUpper(c) || char.IsAsciiDigit(c) || c == '_')
                ? ex.Message
                : "VERIFICATION_FAILED";
            // Codes are limited to uppercase letters, digits and underscores, so they can be
            // placed into the JSON text without escaping.
            Console.WriteLine($$"""{"ok":false,"errorCode":"{{code}}"}""");
            return 1;
        }
    }

    /// <summary>
    /// Checks run in a fixed order: file hash, certificate table, CMS signature, signer pins,
    /// content type, Authenticode digest, then version strings; the first failure decides the
    /// reported code.
    /// </summary>
    public static ArtifactVerificationResult VerifyArtifact(JsonElement request)
    {
        var role = Text(request, "role");
        var expectedVersion = Text(request, "expectedVersion");
        // Every later step, including the digest and the version read, works on this one in-memory
        // copy of the file.
        var image = File.ReadAllBytes(Text(request, "path"));
        var sha256 = Hex(SHA256.HashData(image));
        // Hex yields lowercase and the comparison is ordinal, so the expected hash must be given
        // in lowercase hex.
        Require(sha256 == Text(request, "expectedSha256"), "ARTIFACT_DIGEST_MISMATCH");

        using var pe = new PEReader(new MemoryStream(image));
        var headers = pe.PEHeaders;
        Require(headers.PEHeader is not null, "ARTIFACT_NOT_PE");
        var table = headers.PEHeader.CertificateTableDirectory;
        // The certificate table is addressed by file offset, and holds exactly one WIN_CERTIFICATE
        // (revision 2, PKCS#7 SignedData) padded to eight bytes.
        Require(table.Size > 8 && table.RelativeVirtualAddress >= headers.PEHeader.SizeOfHeaders &&
            (long)table.RelativeVirtualAddress + table.Size <= image.Length, "AUTHENTICODE_SIGNATURE_MISSING");
        var certificateLength = BitConverter.ToInt32(image, table.RelativeVirtualAddress);
        // The header is dwLength, then revision 0x0200 and type 0x0002; dwLength rounded up to
        // eight must equal the directory size, so a length of 1234 needs a table of 1240 bytes.
        Require(certificateLength > 8 && (certificateLength + 7 & ~7) == table.Size &&
            BitConverter.ToUInt16(image, table.RelativeVirtualAddress + 4) == 0x0200 &&
            BitConverter.ToUInt16(image, table.RelativeVirtualAddress + 6) == 0x0002, "AUTHENTICODE_SIGNATURE_INVALID");

        var cms = new SignedCms();
        try
        {
            // Decodes only the bytes after the 8-byte header; verifySignatureOnly checks the
            // signature against the embedded certificate without building a chain.
            cms.Decode(image.AsSpan(table.RelativeVirtualAddress + 8, certificateLength - 8));
            cms.CheckSignature(verifySignatureOnly: true);
        }
        catch (CryptographicException)
        {
            throw new InvalidOperationException("CMS_SIGNATURE_INVALID");
        }
        Require(cms.SignerInfos.Count == 1 && cms.SignerInfos[0].Certificate is not null, "CMS_SIGNER_INVALID");
        // Pinning comes before the content checks, so a valid signature from an unpinned
        // certificate fails as a signer mismatch.
        var (certificateSha256, spkiSha256) = Pin(cms.SignerInfos[0].Certificate!, request);

        Require(cms.ContentInfo.ContentType.Value == SpcIndirectDataOid, "AUTHENTICODE_CONTENT_INVALID");
        Require(SignedImageDigest(cms.ContentInfo.Content).SequenceEqual(AuthenticodeDigest(image, headers)),
            "AUTHENTICODE_DIGEST_MISMATCH");

        // Reuses the open PEReader over the same in-memory image.
        var versions = PeVersion.Read(pe);
        Require(versions.FileVersion is not null && versions.ProductVersion is not null, "VERSION_RESOURCE_MISSING");
        // The expected version names the release; either version string of the image may carry it.
        Require(expectedVersion == versions.FileVersion || expectedVersion == versions.ProductVersion,
            "ARTIFACT_VERSION_MISMATCH");
        // Flags are literal true because reaching this line means every check passed; public trust
        // is reported as not required.
        return new ArtifactVerificationResult(
            true, true, true, true, certificateSha256, spkiSha256, sha256, image.LongLength,
            versions.FileVersion, versions.ProductVersion, role, false, "private-pinned");
    }

    public static ManifestVerificationResult VerifyManifest(JsonElement request)
    {
        var path = Text(request, "path");
        // FileInfo throws for a missing file, which Main reports as VERIFICATION_FAILED; the size
        // bounds are checked before the file is read.
        Require(new FileInfo(path).Length is >= 2 and <= MaxManifestBytes, "MANIFEST_SIZE_INVALID");
        using var envelope = JsonDocument.Parse(File.ReadAllBytes(path));
        Require(Text(envelope.RootElement, "schemaVersion", "MANIFEST_SCHEMA_INVALID") == "telnebex-private-signed-envelope/v1",
            "MANIFEST_SCHEMA_INVALID");
        var payloadBase64 = Text(envelope.RootElement, "payload", "MANIFEST_SCHEMA_INVALID");
        byte[] payload, signature;
        X509Certificate2 signer;
        // Bad Base64 and an unparseable certificate both become MANIFEST_SCHEMA_INVALID, so
        // decoding faults are not told apart from a malformed envelope.
        try
        {
            payload = Convert.FromBase64String(payloadBase64);
            signature = Convert.FromBase64String(Text(envelope.RootElement, "signature", "MANIFEST_SCHEMA_INVALID"));
            signer = X509CertificateLoader.LoadCertificate(
                Convert.FromBase64String(Text(envelope.RootElement, "signerCertificateDer", "MANIFEST_SCHEMA_INVALID")));
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            throw new InvalidOperationException("MANIFEST_SCHEMA_INVALID");
        }
        using (signer)
        {
            var (certificateSha256, spkiSha256) = Pin(signer, request);
            // GetRSAPublicKey returns null for a non-RSA certificate, which then fails as
            // MANIFEST_SIGNATURE_INVALID; the signature is PKCS#1 v1.5 over SHA-256 of the decoded
            // payload bytes.
            using var key = signer.GetRSAPublicKey();
            Require(key is not null && key.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1),
                "MANIFEST_SIGNATURE_INVALID");
            var payloadSha256 = Hex(SHA256.HashData(payload));
            // The payload hash is checked only after the signature, so a correctly signed but
            // unexpected payload reports MANIFEST_DIGEST_MISMATCH.
            Require(payloadSha256 == Text(request, "expectedPayloadSha256"), "MANIFEST_DIGEST_MISMATCH");
            return new ManifestVerificationResult(
                true, true, payloadSha256, certificateSha256, spkiSha256, payloadBase64, false);
        }
    }

    /// <summary>
    /// DoesNotReturnIf(false) lets nullable analysis treat the condition as true afterwards, which
    /// is why headers.PEHeader needs no null-forgiving operator once it has been checked.
    /// </summary>
    public static void Require([DoesNotReturnIf(false)] bool condition, string code)
    {
        if (!condition) throw new InvalidOperationException(code);
    }

    /// <summary>
    /// Hashes the certificate's full DER and its SubjectPublicKeyInfo separately, so both the exact
    /// certificate and its key must match; a reissued certificate with the same key still fails the
    /// first check.
    /// </summary>
    private static (string Certificate, string Spki) Pin(X509Certificate2 certificate, JsonElement request)
    {
        var certificateSha256 = Hex(SHA256.HashData(certificate.RawData));
        var spkiSha256 = Hex(SHA256.HashData(certificate.PublicKey.ExportSubjectPublicKeyInfo()));
        Require(certificateSha256 == Text(request, "expectedCertificateSha256"), "SIGNER_CERTIFICATE_MISMATCH");
        Require(spkiSha256 == Text(request, "expectedSpkiSha256"), "SIGNER_SPKI_MISMATCH");
        return (certificateSha256, spkiSha256);
    }

    /// <summary>
    /// SpcIndirectDataContent ::= SEQUENCE { data SpcAttributeTypeAndOptionalValue,
    /// messageDigest DigestInfo }, where DigestInfo holds the SHA-256 of the image.
    /// </summary>
    private static byte[] SignedImageDigest(byte[] content)
    {
        try
        {
            // Reads with BER rules, which also accept DER input; the data element is skipped whole
            // with ReadEncodedValue.
            var indirect = new AsnReader(content, AsnEncodingRules.BER).ReadSequence();
            indirect.ReadEncodedValue();
            var digestInfo = indirect.ReadSequence();
            var algorithm = digestInfo.ReadSequence();
            // Any digest algorithm but SHA-256 is rejected, since AuthenticodeDigest only computes
            // SHA-256; any parameters after the OID are not read.
            Require(algorithm.ReadObjectIdentifier() == Sha256Oid, "AUTHENTICODE_DIGEST_ALGORITHM_INVALID");
            return digestInfo.ReadOctetString();
        }
        catch (AsnContentException)
        {
            // Only ASN.1 decoding errors are mapped here; the algorithm check's own exception
            // passes through with its code.
            throw new InvalidOperationException("AUTHENTICODE_CONTENT_INVALID");
        }
    }

    /// <summary>
    /// The Authenticode SHA-256 of the image: the whole file but the checksum field, the
    /// certificate-table directory entry and the certificate table itself.
    /// </summary>
    private static byte[] AuthenticodeDigest(byte[] image, PEHeaders headers)
    {
        // CheckSum sits 64 bytes into the optional header in both formats; data directories start
        // at 96 for PE32 and 112 for PE32+, and the certificate table is entry 4 at 8 bytes each.
        // For a PE32+ optional header at 152, the checksum is at 216 and the entry at 296.
        var checksum = headers.PEHeaderStartOffset + 64;
        var certificateEntry = headers.PEHeaderStartOffset +
            (headers.PEHeader!.Magic == PEMagic.PE32Plus ? 112 : 96) + 4 * 8;
        var table = headers.PEHeader.CertificateTableDirectory;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Hashes four ranges in file order, skipping the 4 checksum bytes, the 8 directory-entry
        // bytes and the certificate table; any data after the table is included.
        hash.AppendData(image, 0, checksum);
        hash.AppendData(image, checksum + 4, certificateEntry - checksum - 4);
        hash.AppendData(image, certificateEntry + 8, table.RelativeVirtualAddress - certificateEntry - 8);
        hash.AppendData(image.AsSpan(table.RelativeVirtualAddress + table.Size));
        return hash.GetHashAndReset();
    }

    /// <summary>
    /// Returns a string property, or throws the given code when the element is not an object, the
    /// property is absent or it is not a string; envelope reads pass MANIFEST_SCHEMA_INVALID so
    /// their faults report as schema errors.
    /// </summary>
    private static string Text(JsonElement value, string name, string code = "REQUEST_INVALID")
    {
        if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty(name, out var property) ||
            property.ValueKind != JsonValueKind.String)
            throw new InvalidOperationException(code);
        return property.GetString()!;
    }

    /// <summary>
    /// Every expected-hash comparison assumes this lowercase output.
    /// </summary>
    private static string Hex(byte[] bytes) => Convert.ToHexStringLower(bytes);
}
