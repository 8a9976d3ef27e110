/*
 * Immutable broker configuration record with positional properties and value equality.
 */
namespace TelneBex.WindowsVhdxBroker;

internal sealed record BrokerConfig(
    string SchemaVersion,
    string AuthorizedSid,
    string OwnedRoot,
    string PipeName,
    int MinimumCapacityMiB,
    int MaximumCapacityMiB);
