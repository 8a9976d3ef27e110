/*
 * Reports an AK's algorithm, storage, protection flags and provider; the SPKI public key and
 * fingerprint are nullable.
 */
namespace TelneBex.WindowsDeviceIdentity;

internal sealed record EnsureAkResponse(
    bool Ok,
    string Algorithm,
    string Storage,
    string ProofKind,
    string CapabilityProfile,
    bool AttestationEligible,
    bool ExportBlocked,
    string Provider,
    bool UserProtected,
    string? PublicKeySpkiBase64,
    string? PublicKeyFingerprint
);
