/*
 * Carries a quote result: Base64 attestation data and signature, its format, PCR selection and AK
 * handle.
 */
namespace TelneBex.WindowsDeviceIdentity;

internal sealed record QuoteResponse(
    bool Ok,
    string Method,
    string AttestationDataBase64,
    string SignatureBase64,
    string SignatureFormat,
    PcrSelectionResponse PcrSelection,
    uint AkHandle
);
