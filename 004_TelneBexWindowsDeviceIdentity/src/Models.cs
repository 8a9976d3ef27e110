/*
 * Records that carry a request naming an operation and a key, with optional base64 payloads,
 * handles, a nonce, a PCR selection and expected key identity data, and that shape the replies,
 * including a key's algorithm, storage, provider and public key.
 */
namespace TelneBex.WindowsDeviceIdentity;

internal sealed record PcrSelectionRequest(string HashAlg, int[] Pcrs);

/// <summary>
/// Only Operation and KeyName must be given; each other member defaults to null, so a caller sets
/// just the fields its operation reads.
/// </summary>
internal sealed record Request(
    string Operation,
    string KeyName,
    string? PayloadBase64 = null,
    uint? AkHandle = null,
    uint? EkHandle = null,
    uint? PublicHandle = null,
    string? NonceBase64 = null,
    PcrSelectionRequest? PcrSelection = null,
    string? SignatureScheme = null,
    string? ExpectedAkNameBase64 = null,
    string? ExpectedAkPublicAreaBase64 = null,
    string? ExpectedAkPublicKeyFingerprint = null,
    string? CredentialBlobBase64 = null,
    string? EncryptedSecretBase64 = null);

internal sealed record PcrSelectionResponse(string HashAlg, int[] Pcrs);

/// <summary>
/// UserProtected reports whether the provider prompts the user before the key is used.
/// </summary>
internal sealed record EnsureResponse(
    bool Ok,
    string Algorithm,
    string Storage,
    string ProofKind,
    string Provider,
    bool UserProtected,
    string PublicKeySpkiBase64,
    string PublicKeyFingerprint);
