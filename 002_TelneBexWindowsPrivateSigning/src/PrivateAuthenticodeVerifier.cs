/*
 * Reads an image's FileVersion and ProductVersion strings by walking its resource tree, and gives
 * library callers typed entry points into the verifier. The two public methods pack their
 * arguments into a JSON request with the property names the command-line path reads, then hand its
 * root element to Program, so both routes share one set of checks and error codes. PeVersion
 * descends three resource-directory levels to the single version data entry, then recurses through
 * the version blocks and collects the two strings; malformed or repeated structure throws through
 * Program.Require.
 */
using System.IO;
using System.Reflection.PortableExecutable;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelneBex.WindowsPrivateSigning;

/// <summary>
/// Serialized by Main under the JSON names on each property; Program.VerifyArtifact sets the four
/// validity flags, PublicTrustRequired and TrustMode to fixed values instead of computing them.
/// </summary>
public sealed record ArtifactVerificationResult(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("authenticodeCryptographicValid")] bool AuthenticodeCryptographicValid,
    [property: JsonPropertyName("cmsSignatureValid")] bool CmsSignatureValid,
    [property: JsonPropertyName("authenticodeDigestValid")] bool AuthenticodeDigestValid,
    [property: JsonPropertyName("certificateSha256")] string CertificateSha256,
    [property: JsonPropertyName("spkiSha256")] string SpkiSha256,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("bytes")] long Bytes,
    [property: JsonPropertyName("fileVersion")] string FileVersion,
    [property: JsonPropertyName("productVersion")] string ProductVersion,
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("publicTrustRequired")] bool PublicTrustRequired,
    [property: JsonPropertyName("trustMode")] string TrustMode);

/// <summary>
/// PayloadBase64 echoes the envelope's payload text as it was read, not a re-encoding of the
/// decoded bytes.
/// </summary>
public sealed record ManifestVerificationResult(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("signatureValid")] bool SignatureValid,
    [property: JsonPropertyName("payloadSha256")] string PayloadSha256,
    [property: JsonPropertyName("certificateSha256")] string CertificateSha256,
    [property: JsonPropertyName("spkiSha256")] string SpkiSha256,
    [property: JsonPropertyName("payloadBase64")] string PayloadBase64,
    [property: JsonPropertyName("publicTrustRequired")] bool PublicTrustRequired);

public static class PrivateAuthenticodeVerifier
{
    /// <summary>
    /// Paths, hashes and the version pass through unchanged; the hashes are later compared
    /// ordinally against lowercase hex, so uppercase input fails as a mismatch.
    /// </summary>
    public static ArtifactVerificationResult VerifyArtifact(
        string path,
        string expectedCertificateSha256,
        string expectedSpkiSha256,
        string expectedSha256,
        string expectedVersion,
        string role)
    {
        // Serializing an anonymous object and reparsing it yields an element with exactly the
        // property names Program.Text looks up; the using declaration keeps the document alive
        // until the call returns.
        using var request = JsonDocument.Parse(JsonSerializer.Serialize(new
        {
            command = "verify-artifact",
            path,
            expectedCertificateSha256,
            expectedSpkiSha256,
            expectedSha256,
            expectedVersion,
            role
        }));
        return Program.VerifyArtifact(request.RootElement);
    }

    public static ManifestVerificationResult VerifyManifest(
        string path,
        string expectedCertificateSha256,
        string expectedSpkiSha256,
        string expectedPayloadSha256)
    {
        using var request = JsonDocument.Parse(JsonSerializer.Serialize(new
        {
            command = "verify-manifest",
            path,
            expectedCertificateSha256,
            expectedSpkiSha256,
            expectedPayloadSha256
        }));
        // Failures surface as InvalidOperationException carrying the error code, or as other
        // exceptions for I/O and parse errors; nothing here catches them.
        return Program.VerifyManifest(request.RootElement);
    }
}

internal static class PeVersion
{
    internal sealed record Versions(string? FileVersion, string? ProductVersion);

    /// <summary>
    /// Resolution goes to type 16, then the only name entry, then the only language entry, whose
    /// leaf is a 16-byte data entry holding the version block's RVA and size.
    /// </summary>
    internal static Versions Read(PEReader pe)
    {
        var entry = pe.PEHeaders.PEHeader!.ResourceTableDirectory;
        // Caps the resource copy at 16 MiB; an image with no resource directory fails here as
        // VERSION_RESOURCE_MISSING.
        Program.Require(entry.Size > 0 && entry.Size <= 16 * 1024 * 1024, "VERSION_RESOURCE_MISSING");
        // Copies from the start of the resource directory, so the directory offsets below, which
        // are relative to that start, index this array directly.
        byte[] resources = pe.GetSectionData(entry.RelativeVirtualAddress).GetContent(0, entry.Size).ToArray();
        int typeOffset = FindDirectory(resources, 0, 16);
        int nameOffset = FindDirectory(resources, typeOffset);
        int languageOffset = FindDirectory(resources, nameOffset, leaf: true);
        Program.Require(languageOffset >= 0 && languageOffset + 16 <= resources.Length, "VERSION_RESOURCE_INVALID");
        // The data entry holds an RVA rather than an offset into resources, hence a second
        // GetSectionData lookup.
        uint rva = U32(resources, languageOffset);
        uint size = U32(resources, languageOffset + 4);
        // Bounding rva by int.MaxValue makes the cast below lossless; the version block itself is
        // capped at 1 MiB.
        Program.Require(size > 0 && size <= 1024 * 1024 && rva <= int.MaxValue, "VERSION_RESOURCE_INVALID");
        byte[] version = pe.GetSectionData((int)rva).GetContent(0, (int)size).ToArray();
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        ParseBlock(version, 0, version.Length, 0, values);
        return new Versions(
            values.GetValueOrDefault("FileVersion"),
            values.GetValueOrDefault("ProductVersion"));
    }

    /// <summary>
    /// Reads one resource directory: a 16-byte header with the counts of named and ID entries at
    /// offsets 12 and 14, then 8-byte entries. With an id it returns the first entry whose first
    /// dword equals it; without one the directory must hold exactly one entry. The high bit of the
    /// second dword marks a subdirectory, so it must be set for inner levels and clear when leaf is
    /// true, and is masked off the returned offset.
    /// </summary>
    private static int FindDirectory(byte[] bytes, int offset, uint? id = null, bool leaf = false)
    {
        Program.Require(offset >= 0 && offset + 16 <= bytes.Length, "VERSION_RESOURCE_INVALID");
        int entries = U16(bytes, offset + 12) + U16(bytes, offset + 14);
        Program.Require(entries > 0 && entries <= 256 && offset + 16 + entries * 8 <= bytes.Length, "VERSION_RESOURCE_INVALID");
        if (id is null)
        {
            Program.Require(entries == 1, "VERSION_RESOURCE_AMBIGUOUS");
        }
        for (int index = 0; index < entries; index++)
        {
            int entry = offset + 16 + index * 8;
            // Named entries carry the high bit in their first dword, so they never equal a small
            // id such as 16 and are skipped.
            if (id is not null && U32(bytes, entry) != id.Value)
            {
                continue;
            }
            uint target = U32(bytes, entry + 4);
            Program.Require(((target & 0x8000_0000) != 0) != leaf, "VERSION_RESOURCE_INVALID");
            return checked((int)(target & 0x7FFF_FFFF));
        }
        // No match raises InvalidDataException, which Main reports as VERIFICATION_FAILED instead
        // of a specific code.
        throw new InvalidDataException("Version resource missing.");
    }

    /// <summary>
    /// Each block holds three ushorts (total length, value length, value type), a null-terminated
    /// UTF-16 key, padding to four bytes, the value, more padding, then child blocks up to the
    /// block's end. Depth is limited to 8 and children to 256 per block.
    /// </summary>
    private static void ParseBlock(byte[] data, int offset, int limit, int depth, Dictionary<string, string> values)
    {
        Program.Require(depth <= 8 && offset >= 0 && offset + 6 <= limit && limit <= data.Length, "VERSION_RESOURCE_INVALID");
        int length = U16(data, offset);
        int valueLength = U16(data, offset + 2);
        int valueType = U16(data, offset + 4);
        int end = checked(offset + length);
        int cursor = offset + 6;
        Program.Require(length >= 6 && end <= limit, "VERSION_RESOURCE_INVALID");
        int keyStart = cursor;
        while (cursor + 2 <= end && U16(data, cursor) != 0) cursor += 2;
        Program.Require(cursor + 2 <= end, "VERSION_RESOURCE_INVALID");
        string key = Encoding.Unicode.GetString(data, keyStart, cursor - keyStart);
        cursor = Align(cursor + 2);
        // Type 1 counts the value in UTF-16 characters, other types in bytes: a text value of 8
        // characters spans 16 bytes.
        int byteLength = valueType == 1 ? checked(valueLength * 2) : valueLength;
        Program.Require(cursor + byteLength <= end, "VERSION_RESOURCE_INVALID");
        if (key is "FileVersion" or "ProductVersion")
        {
            // A second FileVersion or ProductVersion anywhere in the tree, such as under another
            // string table, is rejected instead of overwriting the first.
            Program.Require(valueType == 1 && valueLength > 0 && !values.ContainsKey(key), "VERSION_RESOURCE_AMBIGUOUS");
            string value = Encoding.Unicode.GetString(data, cursor, byteLength).TrimEnd('\0');
            Program.Require(!value.Contains('\0'), "VERSION_RESOURCE_INVALID");
            values.Add(key, value);
        }
        cursor = Align(cursor + byteLength);
        for (int children = 0; cursor + 6 <= end; children++)
        {
            Program.Require(children < 256, "VERSION_RESOURCE_INVALID");
            ushort childLength = U16(data, cursor);
            // With cursor already aligned, a child length of at least 6 moves the cursor forward
            // by at least 8 after alignment, so the loop cannot stall.
            Program.Require(childLength >= 6, "VERSION_RESOURCE_INVALID");
            ParseBlock(data, cursor, end, depth + 1, values);
            cursor = Align(cursor + childLength);
        }
    }

    /// <summary>
    /// Rounds up to a multiple of four, as version blocks are 32-bit aligned: 13 becomes 16 and 16
    /// stays 16.
    /// </summary>
    private static int Align(int value) => checked(value + 3) & ~3;
    private static ushort U16(byte[] bytes, int offset) => BitConverter.ToUInt16(bytes, offset);
    private static uint U32(byte[] bytes, int offset) => BitConverter.ToUInt32(bytes, offset);
}
