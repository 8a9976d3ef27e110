/*
 * Sealed positional records hold a sandbox policy version with a binary's hashes, signer and file
 * totals, plus identity challenge fields; equality compares every field by value.
 */
namespace TelneBex.WindowsVhdxBroker;
internal sealed record PrivateRuntime(
    string SandboxPolicyVersion,
    PrivateBlender Blender);
internal sealed record PrivateBlender(string Path,string Sha256,string Version,string BuildHash,string FileVersion,string SignerThumbprint,string TreeSha256,int FileCount,long TotalBytes);
/// <summary>
/// IssuedAt and ExpiresAt are plain strings that nothing here parses.
/// </summary>
internal sealed record PrivateIdentityChallenge(string Domain,string ChallengeId,string AccountId,string DeviceId,string Nonce,string Purpose,int PolicyEpoch,string PolicyVersion,string IssuedAt,string ExpiresAt);
