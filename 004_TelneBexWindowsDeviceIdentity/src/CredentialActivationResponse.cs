namespace TelneBex.WindowsDeviceIdentity;

/// <summary>
/// CertInfoBase64 is the credential that ActivateCredential recovered with the EK at EkHandle for
/// the transient AK named here.
/// </summary>
internal sealed record CredentialActivationResponse(
    bool Ok,
    string Method,
    string Algorithm,
    bool TransientHandle,
    uint EkHandle,
    string AkPublicAreaBase64,
    string AkNameBase64,
    string AkPublicKeySpkiBase64,
    string AkPublicKeyFingerprint,
    string CertInfoBase64,
    bool ChallengeReceived,
    bool MasterSecretReceived
);
