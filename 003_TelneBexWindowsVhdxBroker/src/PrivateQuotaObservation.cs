/*
 * Groups one set of quota measurements as an immutable positional record: byte counts, an error
 * code, yes/no checks and identifying strings.
 */
namespace TelneBex.WindowsVhdxBroker;

/// <summary>
/// Two written-byte counts are int rather than long, so they top out at 2,147,483,647; record
/// equality compares every member by value.
/// </summary>
internal sealed record PrivateQuotaObservation(
    string Mechanism,
    long MaximumBytes,
    long ObservedCapacityBytes,
    int WithinLimitBytesWritten,
    long OverflowBytesWritten,
    int OverflowWin32Code,
    int SecondLeaseWriteBytes,
    bool TaskVolumesDistinct,
    bool PathEscapeRejected,
    bool NestedJunctionRejected,
    bool CleanupSucceeded,
    string ProbeId,
    string BrokerVersion,
    string ConfigSha256);
