/*
 * Carries the outcome of one sandboxed run as a single immutable value, with exit and timeout
 * status, isolation and job-object settings, quota details, an executable hash and an error code.
 */
namespace TelneBex.WindowsSandboxHost
{
    /// <summary>
    /// As a positional record, every field is init-only and two results compare equal by value.
    /// </summary>
    internal sealed record SandboxResult(
        bool Ok,
        string SandboxStrength,
        string Mode,
        int ExitCode,
        bool TimedOut,
        bool AppContainer,
        int IntegrityRid,
        bool Lpac,
        bool ZeroNetworkCapabilities,
        bool JobAssigned,
        bool KillOnJobClose,
        int ActiveProcessLimit,
        int MemoryMiB,
        int CpuRatePercent,
        int OutputLimitMiB,
        bool HardFilesystemQuota,
        string HardQuotaMechanism,
        long HardQuotaCapacityBytes,
        string HardQuotaVolumeGuidPath,
        string ExecutableSha256,
        string ProfileSid,
        bool ImageLoadNoRemote,
        bool ImageLoadNoLowLabel,
        bool ImageLoadPreferSystem32,
        string ErrorCode);
}
