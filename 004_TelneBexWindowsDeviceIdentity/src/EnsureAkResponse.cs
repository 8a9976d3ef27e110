namespace TelneBex.WindowsDeviceIdentity;

/// <summary>
/// Public key fields are nullable; callers must handle them being absent even when Ok is true.
/// </summary>
internal sealed record EnsureAkResponse(
    bool Ok,
    string Algorithm,
    string KeyType,
    string AttestationType,
    string Provisioning,
    bool QuoteCapable,
    bool OperatorEnrollmentRequired,
    string Provider,
    bool Exportable,
    string? PublicKeySpki,
    string? PublicKeyFingerprint
);
