namespace TelneBex.WindowsDeviceIdentity;

/// <summary>
/// PublicHandle is unsigned; name and public area are returned Base64-encoded, never raw bytes.
/// </summary>
internal sealed record ReadPublicResponse(
    bool Ok,
    string Method,
    uint PublicHandle,
    string PublicAreaBase64,
    string NameBase64,
    string QualifiedNameBase64
);
