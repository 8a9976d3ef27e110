namespace TelneBex.WindowsDeviceIdentity;

/// <summary>
/// Signature is a string whose encoding is described by SignatureFormat, not fixed here.
/// </summary>
internal sealed record SignResponse(
    bool Ok,
    string Signature,
    string SignatureFormat
);
