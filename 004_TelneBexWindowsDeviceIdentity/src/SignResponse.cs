namespace TelneBex.WindowsDeviceIdentity;

/// <summary>
/// SignatureBase64 is a string whose encoding is described by SignatureFormat, not fixed here.
/// </summary>
internal sealed record SignResponse(
    bool Ok,
    string SignatureBase64,
    string SignatureFormat
);
