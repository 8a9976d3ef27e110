/*
 * Immutable records hold attestation settings and a release description with its artifact list,
 * for use with System.Text.Json.
 */
using System.Text.Json.Serialization;

namespace TelneBex.WindowsVhdxBroker;

internal sealed record PrivateAttestationConfig(
    string SchemaVersion,
    string ReceiptCertificateThumbprint,
    string ReceiptCertificateDerSha256,
    string ReceiptCertificateSpkiSha256,
    string ReleaseSignerCertificateDerSha256,
    string ReleaseSignerSpkiSha256,
    string ManifestSha256,
    string ManifestVersion,
    string RuntimeConfigSha256);

/// <summary>
/// The two signer hashes default to null and are omitted from written JSON when null, so an
/// unsigned artifact serializes without those keys.
/// </summary>
internal sealed record PrivateArtifact(
    string Role,
    string Path,
    string Kind,
    string Sha256,
    string Version,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? SignerCertificateDerSha256 = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? SignerSpkiSha256 = null);

/// <summary>
/// IssuedAt and ExpiresAt are kept as plain strings, not parsed timestamps; PolicyEpoch is the only
/// numeric field.
/// </summary>
internal sealed record PrivateRelease(
    string SchemaVersion,
    string TrustMode,
    string TrustScope,
    string ManifestVersion,
    int PolicyEpoch,
    string PolicyVersion,
    string DeviceId,
    string AccountId,
    string IssuedAt,
    string ExpiresAt,
    string RuntimeConfigSha256,
    PrivateArtifact[] Artifacts,
    PrivateRuntime Runtime);
