namespace TelneBex.WindowsDeviceIdentity;

/// <summary>
/// A quote by a transient endorsement-hierarchy AK, with the AK's public area, name and key so the
/// caller can bind the quote to it before activating a credential.
/// </summary>
internal sealed record TransientQuoteResponse(
    bool Ok,
    string Method,
    string Algorithm,
    bool TransientHandle,
    bool Persisted,
    bool TpmKeyReusedForEncryption,
    string CredentialActivation,
    bool PrivateBlobPresent,
    bool ChallengeIssued,
    bool QuoteBoundToAkPublic,
    string HierarchyMaterial,
    string AkPublicAreaBase64,
    string AkNameBase64,
    string AkQualifiedNameBase64,
    string AkPublicKeySpkiBase64,
    string AkPublicKeyFingerprint,
    string AttestationDataBase64,
    string SignatureBase64,
    string SignatureFormat,
    PcrSelectionResponse PcrSelection
);
