/*
 * Response to a delete request: Ok reports success, and Deleted reports whether anything was
 * removed.
 */
namespace TelneBex.WindowsDeviceIdentity;

internal sealed record DeleteResponse(
    bool Ok,
    bool Deleted
);
