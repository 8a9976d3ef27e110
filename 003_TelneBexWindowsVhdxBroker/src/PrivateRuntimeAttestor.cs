/*
 * Produces an RSA-signed receipt stating that this broker, the worker install, its signed release
 * manifest, the runtime config and a pinned Blender tree all match pinned digests, for a caller
 * that answers a short-lived challenge. Attest checks the service's own identity and image, then
 * reads a config under TrustRoot. It validates the challenge, verifies the manifest and binds it
 * to both, then hashes each fixed artifact through read-shared streams kept open until signing.
 * The caller and its parent are checked before and after the slow runtime and quota measurement.
 * Every check ends in Fail, which throws BrokerException, so a failed check returns no receipt.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using TelneBex.WindowsPrivateSigning;
using Microsoft.Win32.SafeHandles;

namespace TelneBex.WindowsVhdxBroker;

/// <summary>
/// Ephemeral private-scope measurement authority. This type has no disposal
/// surface, cache, retry path, maintenance command, or startup registration.
/// </summary>
internal static class PrivateRuntimeAttestor
{
    /// <summary>
    /// Allow rules for a SID outside the privileged set must grant none of these rights. In .NET,
    /// CreateFiles shares its bit with WriteData, so plain file writes are covered too.
    /// </summary>
    private const FileSystemRights MutatingRights =
        FileSystemRights.CreateFiles | FileSystemRights.AppendData |
        FileSystemRights.WriteExtendedAttributes | FileSystemRights.DeleteSubdirectoriesAndFiles |
        FileSystemRights.WriteAttributes | FileSystemRights.Delete | FileSystemRights.ChangePermissions |
        FileSystemRights.TakeOwnership;
    /// <summary>
    /// SID strings accepted as owners, whose own Allow rules the ACL check skips. They are compared
    /// ordinally, so the exact string form matters.
    /// </summary>
    private static readonly HashSet<string> PrivilegedOwners =
        new(StringComparer.Ordinal) { "S-1-5-18", "S-1-5-32-544" };
    /// <summary>
    /// Pinned Blender install root. MeasureRuntime walks everything under it, and ValidateRuntime
    /// requires the manifest's path to be blender.exe inside it.
    /// </summary>
    internal const string BlenderRoot = @"C:\Program Files\Blender Foundation\TelneBexPrivate\Blender4.5.0";
    /// <summary>
    /// Lowercase hex, because Hash and Hex produce lowercase and every comparison here is ordinal.
    /// </summary>
    internal const string BlenderSha256 = "a6511d5d7d430d119dbd9f0df85496073e926c5a81ccfa731a381ad2fe612fd0";
    /// <summary>
    /// Compared ordinally to the manifest's SignerThumbprint, but case-insensitively to the
    /// certificate thumbprint read from blender.exe.
    /// </summary>
    internal const string BlenderSigner = "f8c50d8183d4889250f3d3eacbd45efaad375848";
    internal const string SandboxPolicy = "telnebex-windows-appcontainer/1";

    /// <summary>
    /// The order matters: identity, then config, challenge, manifest, artifacts, service image,
    /// runtime config, caller, runtime, quota, caller again, then signing. Later steps rely on
    /// values checked earlier, such as the config's pinned digests and the challenge's expiry. It
    /// returns an anonymous envelope holding the payload bytes, the signature and the receipt
    /// certificate, all in base64.
    /// </summary>
    public static object Attest(
        BrokerConfig brokerConfig, VirtualDiskManager manager,
        uint clientProcessId, string challengeBase64)
    {
        // Runs before any file is touched. The process must run as the first SID in
        // PrivilegedOwners, in session 0, and serve the fixed pipe name.
        if (WindowsIdentity.GetCurrent().User?.Value != "S-1-5-18" ||
            Process.GetCurrentProcess().SessionId != 0 ||
            brokerConfig.PipeName != "TelneBex.VhdxBroker.v1")
            Fail("PRIVATE_ATTESTOR_IDENTITY_INVALID");
        // The running executable must be this Program Files path. Its bytes are later hashed
        // against the manifest's vhdx-broker digest.
        var serviceExecutable = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "TelneBex", "VhdxBroker", "TelneBex.WindowsVhdxBroker.exe");
        if (!SamePath(Environment.ProcessPath, serviceExecutable))
            Fail("PRIVATE_ATTESTOR_IMAGE_INVALID");
        // The directory is checked before the file inside it, so the config is not accepted from a
        // folder a non-privileged user could change.
        AssertProtected(TrustRoot, directory: true);
        var configPath = Path.Combine(TrustRoot, "private-attestation-config.json");
        AssertProtected(configPath, directory: false);
        // FileShare.Read keeps other writers out until Attest returns. ReadBytes also requires a
        // size from 2 to 65536 bytes.
        using var configStream = ReadLocked(configPath);
        var config = Deserialize<PrivateAttestationConfig>(ReadBytes(configStream), "PRIVATE_CONFIG_INVALID");
        // All six digests must be 64 lowercase hex characters. The receipt and release signer must
        // differ in both the DER hash and the SPKI hash, so one certificate or key cannot fill
        // both roles.
        if (config.SchemaVersion != "telnebex-private-attestation-config/v1" ||
            !Digest(config.ManifestSha256) || !Digest(config.RuntimeConfigSha256) ||
            !Digest(config.ReceiptCertificateDerSha256) || !Digest(config.ReceiptCertificateSpkiSha256) ||
            !Digest(config.ReleaseSignerCertificateDerSha256) || !Digest(config.ReleaseSignerSpkiSha256) ||
            config.ReceiptCertificateDerSha256 == config.ReleaseSignerCertificateDerSha256 ||
            config.ReceiptCertificateSpkiSha256 == config.ReleaseSignerSpkiSha256)
            Fail("PRIVATE_CONFIG_INVALID");

        // The raw bytes are kept because the receipt's challengeHash is the SHA-256 of exactly
        // these bytes. Base64 that does not round-trip, or that decodes to more than 3072 bytes,
        // is rejected.
        var challengeBytes = DecodeCanonical(challengeBase64, 3072);
        var challenge = Deserialize<PrivateIdentityChallenge>(challengeBytes, "PRIVATE_CHALLENGE_INVALID");
        // Captured once, so every freshness test in the challenge and manifest checks uses the
        // same instant.
        var now = DateTimeOffset.UtcNow;
        // The nonce must decode canonically to exactly 32 bytes, and both ids must be GUIDs in D
        // form. Issued may be at most 5 s in the future, and the lifetime at most 2 minutes.
        // Example: issued 10:00:00 and expiring 10:02:30 gives 150 s, which fails.
        if (challenge.Domain != "TelneBex.DeviceAttestation.v1" ||
            challenge.Purpose != "worker-register" ||
            !Guid.TryParseExact(challenge.ChallengeId, "D", out _) ||
            !Guid.TryParseExact(challenge.DeviceId, "D", out _) ||
            DecodeCanonical(challenge.Nonce, 32).Length != 32 || challenge.PolicyEpoch < 1 ||
            !DateTimeOffset.TryParse(challenge.IssuedAt, out var issued) ||
            !DateTimeOffset.TryParse(challenge.ExpiresAt, out var expires) ||
            issued > now.AddSeconds(5) || expires <= now || expires - issued > TimeSpan.FromMinutes(2))
            throw new BrokerException("PRIVATE_CHALLENGE_INVALID", "Private runtime attestation failed closed.");

        var manifestPath = Path.Combine(TrustRoot, "release", "manifest.json");
        AssertProtected(Path.GetDirectoryName(manifestPath)!, directory: true);
        AssertProtected(manifestPath, directory: false);
        // Held open while VerifyManifest reads the file by path, so no other process can rewrite
        // it between the ACL check and verification.
        using var manifestStream = ReadLocked(manifestPath);
        // Verified against the pinned release signer hashes and manifest digest. The signed
        // payload inside it may decode to at most 49152 bytes.
        var manifestEnvelope = PrivateAuthenticodeVerifier.VerifyManifest(
            manifestPath, config.ReleaseSignerCertificateDerSha256,
            config.ReleaseSignerSpkiSha256, config.ManifestSha256);
        var release = Deserialize<PrivateRelease>(
            DecodeCanonical(manifestEnvelope.PayloadBase64, 49152), "PRIVATE_MANIFEST_INVALID");
        // Binds the release to the config's version and runtime digest, and to the challenge's
        // device, account and policy. The release must not be issued more than 5 s ahead, and must
        // stay valid at least until the challenge expires.
        if (release.SchemaVersion != "telnebex-private-release-manifest/v1" ||
            release.TrustMode != "private-pinned" ||
            release.TrustScope != "private-pinned-device" ||
            release.ManifestVersion != config.ManifestVersion ||
            release.RuntimeConfigSha256 != config.RuntimeConfigSha256 ||
            release.PolicyEpoch != challenge.PolicyEpoch ||
            release.PolicyVersion != challenge.PolicyVersion ||
            release.DeviceId != challenge.DeviceId || release.AccountId != challenge.AccountId ||
            !DateTimeOffset.TryParse(release.IssuedAt, out var releaseIssued) ||
            releaseIssued > now.AddSeconds(5) || !DateTimeOffset.TryParse(release.ExpiresAt, out var releaseExpires) ||
            releaseExpires < expires)
            Fail("PRIVATE_MANIFEST_BINDING_INVALID");

        AssertProtected(WorkerRoot, directory: true);
        // The length must match and the roles must be distinct. Together with the TryGetValue test
        // in the loop, this means each of the seven fixed roles appears exactly once.
        var fixedArtifacts = FixedArtifacts();
        if (release.Artifacts is null || release.Artifacts.Length != fixedArtifacts.Count ||
            release.Artifacts.Select(a => a.Role).Distinct(StringComparer.Ordinal).Count() != fixedArtifacts.Count)
            Fail("PRIVATE_ARTIFACT_SET_INVALID");
        // Streams for artifacts, and later for every Blender file, stay open until the finally
        // block. This keeps writers out of every hashed file until the receipt is signed.
        var artifactLocks = new List<FileStream>();
        try
        {
            foreach (var artifact in release.Artifacts)
            {
                // The path must resolve to the fixed path for its role. The version must be
                // non-blank and at most 64 characters.
                if (!fixedArtifacts.TryGetValue(artifact.Role, out var fixedPath) ||
                    !SamePath(artifact.Path, fixedPath) || !Digest(artifact.Sha256) ||
                    string.IsNullOrWhiteSpace(artifact.Version) || artifact.Version.Length > 64)
                    Fail("PRIVATE_ARTIFACT_PATH_INVALID");
                // Checks each directory from the file's parent up to its root, then the file
                // itself.
                AssertArtifactAncestors(fixedPath);
                AssertProtected(fixedPath, directory: false);
                var stream = ReadLocked(fixedPath);
                artifactLocks.Add(stream);
                // Hash rewinds the locked stream, so the digest covers the exact bytes that stay
                // locked.
                if (Hash(stream) != artifact.Sha256) Fail("PRIVATE_ARTIFACT_DIGEST_MISMATCH");
                // app.asar is a plain resource and must carry no signer fields. Every other role
                // must be Authenticode-signed by the pinned release signer.
                if (artifact.Role == "app-asar")
                {
                    if (artifact.Kind != "resource" || artifact.SignerCertificateDerSha256 is not null || artifact.SignerSpkiSha256 is not null)
                        Fail("PRIVATE_RESOURCE_INVALID");
                }
                else
                {
                    if (artifact.Kind != "authenticode" ||
                        artifact.SignerCertificateDerSha256 != config.ReleaseSignerCertificateDerSha256 ||
                        artifact.SignerSpkiSha256 != config.ReleaseSignerSpkiSha256)
                        Fail("PRIVATE_ARTIFACT_SIGNER_INVALID");
                    PrivateAuthenticodeVerifier.VerifyArtifact(
                        fixedPath, config.ReleaseSignerCertificateDerSha256,
                        config.ReleaseSignerSpkiSha256, artifact.Sha256, artifact.Version, artifact.Role);
                }
            }
            // The running service image is hashed separately and must equal the manifest's
            // vhdx-broker entry, not only the copy under WorkerRoot.
            AssertProtected(Path.GetDirectoryName(serviceExecutable)!, directory: true);
            AssertProtected(serviceExecutable, directory: false);
            using var serviceStream = ReadLocked(serviceExecutable);
            if (Hash(serviceStream) != release.Artifacts.Single(a => a.Role == "vhdx-broker").Sha256)
                Fail("PRIVATE_SERVICE_DIGEST_MISMATCH");

            // The raw bytes must hash to the pinned runtime config digest. Deserialized, they must
            // compare equal, using the type's != operator, to the config this process is running
            // with.
            var configFile = Path.Combine(brokerConfig.OwnedRoot, "broker-config.json");
            AssertProtected(brokerConfig.OwnedRoot, directory: true);
            AssertProtected(configFile, directory: false);
            using var runtimeConfigStream = ReadLocked(configFile);
            var runtimeConfigBytes = ReadBytes(runtimeConfigStream);
            if (Hex(SHA256.HashData(runtimeConfigBytes)) != config.RuntimeConfigSha256 ||
                Deserialize<BrokerConfig>(runtimeConfigBytes, "PRIVATE_RUNTIME_CONFIG_INVALID") != brokerConfig)
                Fail("PRIVATE_RUNTIME_CONFIG_MISMATCH");

            // The caller must be the worker's vhdx-broker image, and its parent the worker
            // executable. The Process is kept so its start time can be compared after the slow
            // steps.
            using var client = VerifyCaller(clientProcessId,
                fixedArtifacts["vhdx-broker"],
                fixedArtifacts["worker"]);
            // Adds each Blender file stream to artifactLocks, so those files stay locked too.
            var runtime = MeasureRuntime(release.Runtime, expires, artifactLocks);
            // The quota probe must report the same config digest. The deadline is checked again
            // because measuring can take time.
            var quota = manager.ProbePrivateQuota(expires);
            if (quota.ConfigSha256 != config.RuntimeConfigSha256 || DateTimeOffset.UtcNow >= expires)
                Fail("PRIVATE_ATTESTATION_EXPIRED");
            // A second check after measurement. A matching start time, with the first handle still
            // running, shows the same process still holds the id.
            using var revalidatedClient = VerifyCaller(clientProcessId,
                fixedArtifacts["vhdx-broker"],
                fixedArtifacts["worker"]);
            if (client.HasExited || revalidatedClient.StartTime != client.StartTime)
                Fail("PRIVATE_CALLER_CHANGED");
            // Serialized once; the signature covers these exact bytes. Returning them in base64
            // lets a verifier check the signature without re-serializing.
            var signedPayload = JsonSerializer.SerializeToUtf8Bytes(new
            {
                schemaVersion = "telnebex-private-runtime-receipt/v1",
                trustScope = "private-pinned-device",
                trustMode = "private-pinned",
                deviceId = challenge.DeviceId,
                accountId = challenge.AccountId,
                challengeId = challenge.ChallengeId,
                challengeHash = Hex(SHA256.HashData(challengeBytes)),
                releaseManifestSha256 = config.ManifestSha256,
                releaseManifestVersion = release.ManifestVersion,
                runtimeConfigSha256 = config.RuntimeConfigSha256,
                policyEpoch = challenge.PolicyEpoch,
                policyVersion = challenge.PolicyVersion,
                measuredAt = DateTime.UtcNow.ToString("O"),
                attestationExpiresAt = challenge.ExpiresAt,
                artifacts = release.Artifacts,
                runtime,
                quota
            }, BrokerProtocol.JsonOptions);
            // Found by thumbprint in the LocalMachine My store, and pinned by DER and SPKI hash.
            using var receiptCertificate = OpenReceiptCertificate(config);
            using var key = receiptCertificate.GetRSAPrivateKey() ??
                throw new BrokerException("PRIVATE_RECEIPT_KEY_MISSING", "The privileged receipt key is unavailable.");
            ValidateReceiptKey(key);
            // Last deadline check, so nothing is signed after the challenge expires.
            if (DateTimeOffset.UtcNow >= expires) Fail("PRIVATE_ATTESTATION_EXPIRED");
            // RSA PKCS#1 v1.5 signature over the SHA-256 of the payload bytes.
            var signature = key.SignData(signedPayload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return new
            {
                schemaVersion = "telnebex-private-signed-envelope/v1",
                payload = Convert.ToBase64String(signedPayload),
                signature = Convert.ToBase64String(signature),
                receiptCertificateDer = Convert.ToBase64String(receiptCertificate.RawData)
            };
        }
        finally
        {
            // Releases every artifact and runtime lock, whether Attest returned or threw.
            foreach (var stream in artifactLocks) stream.Dispose();
        }
    }

    /// <summary>
    /// A new ordinal map from role to its one allowed path on each call. Six paths lie under
    /// WorkerRoot and the installer lies under TrustRoot; AssertArtifactAncestors picks the root by
    /// prefix.
    /// </summary>
    private static Dictionary<string, string> FixedArtifacts() => new(StringComparer.Ordinal)
    {
        ["worker"] = Path.Combine(WorkerRoot, "G-push Worker.exe"),
        ["sandbox-host"] = Path.Combine(WorkerRoot, "resources", "sandbox-host", "TelneBex.WindowsSandboxHost.exe"),
        ["device-identity"] = Path.Combine(WorkerRoot, "resources", "device-identity", "TelneBex.WindowsDeviceIdentity.exe"),
        ["vhdx-broker"] = Path.Combine(WorkerRoot, "resources", "vhdx-broker", "TelneBex.WindowsVhdxBroker.exe"),
        ["private-signing"] = Path.Combine(WorkerRoot, "resources", "private-signing", "TelneBex.WindowsPrivateSigning.exe"),
        ["app-asar"] = Path.Combine(WorkerRoot, "resources", "app.asar"),
        ["installer"] = Path.Combine(TrustRoot, "release", "installer.exe")
    };

    /// <summary>
    /// Checks the expected runtime against the pinned constants and returns its Blender entry.
    /// FileCount must be 1 to 10000 and TotalBytes 1 to 2147483648, the same caps MeasureRuntime
    /// enforces.
    /// </summary>
    internal static PrivateBlender ValidateRuntime(PrivateRuntime? expected)
    {
        var blenderExecutable = Path.Combine(BlenderRoot, "blender.exe");
        var blender = expected?.Blender;
        if (expected is null || expected.SandboxPolicyVersion != SandboxPolicy || blender is null ||
            blender.Path != blenderExecutable || blender.Sha256 != BlenderSha256 ||
            blender.Version != "4.5.0" || blender.BuildHash != "8cb6b388974a" ||
            blender.SignerThumbprint != BlenderSigner || blender.FileVersion != "4.5" ||
            !Digest(blender.TreeSha256) || blender.FileCount is < 1 or > 10000 ||
            blender.TotalBytes is < 1 or > 2147483648)
            Fail("PRIVATE_RUNTIME_INVALID");
        return blender;
    }

    /// <summary>
    /// Walks the tree depth-first with an explicit stack and sorts the file paths ordinally. It
    /// then hashes each file into one SHA-256 line of the form relative, NUL, digest, newline.
    /// Example: bin/a.dll with digest d adds "bin/a.dll\0d\n". The measured count, byte total and
    /// tree digest must all equal the expected values.
    /// </summary>
    private static PrivateRuntime MeasureRuntime(
        PrivateRuntime expected, DateTimeOffset deadline, List<FileStream> locks)
    {
        var expectedBlender = ValidateRuntime(expected);
        var blenderExecutable = Path.Combine(BlenderRoot, "blender.exe");
        // The parent folder uses the normal owner set. The shared Blender Foundation folder above
        // it is checked separately, with its wider owner set.
        AssertProtected(Path.GetDirectoryName(BlenderRoot)!, directory: true);
        AssertSharedBlenderAncestor();
        var files = new List<string>();
        var pending = new Stack<string>();
        pending.Push(BlenderRoot);
        var directories = 0;
        while (pending.TryPop(out var directory))
        {
            // Counts popped directories. A deadline hit here is reported as a limit error, not as
            // expiry.
            if (++directories > 2000 || DateTimeOffset.UtcNow >= deadline)
                Fail("PRIVATE_RUNTIME_LIMIT_EXCEEDED");
            AssertProtected(directory, directory: true);
            foreach (var item in Directory.EnumerateFileSystemEntries(directory))
            {
                if (DateTimeOffset.UtcNow >= deadline) Fail("PRIVATE_ATTESTATION_EXPIRED");
                var attributes = File.GetAttributes(item);
                // Any reparse point fails, so the walk cannot follow a link out of BlenderRoot.
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                    Fail("PRIVATE_RUNTIME_REPARSE");
                if ((attributes & FileAttributes.Directory) != 0)
                {
                    pending.Push(item);
                    // Counts queued plus visited directories, so the stack cannot grow past the
                    // cap before entries are popped.
                    if (pending.Count + directories > 2000)
                        Fail("PRIVATE_RUNTIME_LIMIT_EXCEEDED");
                }
                else
                {
                    files.Add(item);
                    if (files.Count > 10000)
                        Fail("PRIVATE_RUNTIME_LIMIT_EXCEEDED");
                }
            }
        }
        // An ordinal sort makes the tree digest independent of enumeration order.
        files.Sort(StringComparer.Ordinal);
        using var incremental = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long total = 0;
        foreach (var file in files)
        {
            if (DateTimeOffset.UtcNow >= deadline) Fail("PRIVATE_ATTESTATION_EXPIRED");
            AssertProtected(file, directory: false);
            var stream = ReadLocked(file);
            locks.Add(stream);
            // checked throws OverflowException if the long sum overflows. The total is capped at
            // 2147483648 bytes.
            total = checked(total + stream.Length);
            if (total > 2147483648) Fail("PRIVATE_RUNTIME_LIMIT_EXCEEDED");
            // Forward slashes keep the digest the same for every path separator form. Control
            // characters are rejected because NUL and newline delimit the hashed lines, and a name
            // holding them could fake a line boundary.
            var relative = Path.GetRelativePath(BlenderRoot, file).Replace('\\', '/');
            if (relative.Any(char.IsControl)) Fail("PRIVATE_RUNTIME_PATH_INVALID");
            var digest = Hash(stream);
            incremental.AppendData(Encoding.UTF8.GetBytes(relative + "\0" + digest + "\n"));
            // An ordinal full-path match, using the string Path.Combine built from BlenderRoot.
            if (file == blenderExecutable && digest != BlenderSha256)
                Fail("PRIVATE_BLENDER_DIGEST_MISMATCH");
        }
        var tree = Hex(incremental.GetHashAndReset());
        if (files.Count != expectedBlender.FileCount || total != expectedBlender.TotalBytes ||
            tree != expectedBlender.TreeSha256 || !files.Contains(blenderExecutable, StringComparer.Ordinal))
            Fail("PRIVATE_RUNTIME_TREE_MISMATCH");
        // Read from the version resource, and required to be 4.5 both in the manifest and
        // literally.
        var fileVersion = FileVersionInfo.GetVersionInfo(blenderExecutable).FileVersion;
        if (fileVersion != expectedBlender.FileVersion || fileVersion != "4.5")
            Fail("PRIVATE_BLENDER_VERSION_MISMATCH");
        VerifyBlenderPublisher(blenderExecutable);
        // Built from measured values and constants, so the receipt reports what was found, not the
        // manifest's claims.
        return new PrivateRuntime(SandboxPolicy, new PrivateBlender(
            blenderExecutable, BlenderSha256, "4.5.0", "8cb6b388974a", fileVersion,
            BlenderSigner, tree, files.Count, total));
    }

    /// <summary>
    /// Native layout for WinVerifyTrust's file info. Handle and Subject stay zero, so only the path
    /// identifies the file.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFile
    {
        public uint Size;
        [MarshalAs(UnmanagedType.LPWStr)] public string Path;
        public nint Handle;
        public nint Subject;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData
    {
        public uint Size;
        public nint Policy;
        public nint Client;
        public uint Ui;
        public uint Revocation;
        public uint Choice;
        public nint File;
        public uint State;
        public nint StateData;
        public nint Url;
        public uint Flags;
        public uint Context;
        public nint Settings;
    }

    /// <summary>
    /// WinVerifyTrust returns 0 when the file's signature verifies under the given action.
    /// </summary>
    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int WinVerifyTrust(nint window, ref Guid action, ref WinTrustData data);

    /// <summary>
    /// Requires a valid Authenticode signature with whole-chain revocation checks and no UI. The
    /// signing certificate must then have the pinned thumbprint and simple name Blender Foundation.
    /// </summary>
    private static void VerifyBlenderPublisher(string executable)
    {
        var fileInfo = new WinTrustFile
        {
            Size = (uint)Marshal.SizeOf<WinTrustFile>(),
            Path = executable
        };
        // WinTrustData.File takes a pointer, so the file info is marshaled to unmanaged memory.
        // DestroyStructure frees the marshaled path string before the block itself is freed.
        var fileInfoPointer = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFile>());
        try
        {
            Marshal.StructureToPtr(fileInfo, fileInfoPointer, false);
            var verifyData = new WinTrustData
            {
                Size = (uint)Marshal.SizeOf<WinTrustData>(),
                Ui = 2, // WTD_UI_NONE
                Revocation = 1, // WTD_REVOKE_WHOLECHAIN
                Choice = 1, // WTD_CHOICE_FILE
                File = fileInfoPointer,
                Flags = 0x00000040 // WTD_REVOCATION_CHECK_CHAIN
            };
            var action = new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
            if (WinVerifyTrust(nint.Zero, ref action, ref verifyData) != 0)
                Fail("PRIVATE_BLENDER_SIGNATURE_INVALID");
            using var signer = new X509Certificate2(X509Certificate
                .CreateFromSignedFile(executable));
            if (!string.Equals(signer.Thumbprint, BlenderSigner, StringComparison.OrdinalIgnoreCase)
                || signer.GetNameInfo(X509NameType.SimpleName, false) != "Blender Foundation")
                Fail("PRIVATE_BLENDER_SIGNER_INVALID");
        }
        finally
        {
            Marshal.DestroyStructure<WinTrustFile>(fileInfoPointer);
            Marshal.FreeHGlobal(fileInfoPointer);
        }
    }

    /// <summary>
    /// Walks up from the file's parent, checking each directory, until it reaches the chosen root.
    /// Example: WorkerRoot\resources\app.asar checks WorkerRoot\resources and then WorkerRoot. A
    /// path that never reaches its root fails.
    /// </summary>
    private static void AssertArtifactAncestors(string path)
    {
        var root = path.StartsWith(WorkerRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            ? WorkerRoot : TrustRoot;
        var directory = Path.GetDirectoryName(path)!;
        while (directory.Length >= root.Length)
        {
            AssertProtected(directory, directory: true);
            if (SamePath(directory, root)) return;
            directory = Path.GetDirectoryName(directory)
                ?? throw new BrokerException("PRIVATE_PATH_INVALID", "The artifact path is invalid.");
        }
        Fail("PRIVATE_PATH_INVALID");
    }

    /// <summary>
    /// Rejects reparse points along the path, then checks owner and ACL. noUnprivilegedRead also
    /// forbids read and execute for non-privileged SIDs.
    /// </summary>
    private static void AssertProtected(
        string path, bool directory, bool noUnprivilegedRead = false)
    {
        PathPolicy.RejectExistingReparseChain(path);
        FileSystemSecurity acl = directory ? new DirectoryInfo(path).GetAccessControl() : new FileInfo(path).GetAccessControl();
        AssertProtectedAcl(acl, PrivilegedOwners, noUnprivilegedRead);
    }

    /// <summary>
    /// Same ACL rules, but the shared Blender Foundation folder may also be owned by the added
    /// service SID, which is then also exempt from the rule checks.
    /// </summary>
    private static void AssertSharedBlenderAncestor()
    {
        const string directory = @"C:\Program Files\Blender Foundation";
        PathPolicy.RejectExistingReparseChain(directory);
        var acl = new DirectoryInfo(directory).GetAccessControl();
        var owners = new HashSet<string>(PrivilegedOwners, StringComparer.Ordinal)
        {
            // TrustedInstaller's service SID.
            "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464"
        };
        AssertProtectedAcl(acl, owners, noUnprivilegedRead: false);
    }

    /// <summary>
    /// The owner must be in the given set, and at least one rule must exist. Inherit-only rules are
    /// skipped because they do not apply to the object itself. Deny rules and rules for privileged
    /// SIDs are also skipped. Any other Allow rule must grant no mutating or generic write rights.
    /// </summary>
    private static void AssertProtectedAcl(
        FileSystemSecurity acl, HashSet<string> privilegedOwners, bool noUnprivilegedRead)
    {
        if (!privilegedOwners.Contains(acl.GetOwner(typeof(SecurityIdentifier))?.Value ?? ""))
            Fail("PRIVATE_OWNER_INVALID");
        var rules = acl.GetAccessRules(
            includeExplicit: true, includeInherited: true, typeof(SecurityIdentifier));
        if (rules.Count == 0) Fail("PRIVATE_ACL_MISSING");
        foreach (FileSystemAccessRule rule in rules)
        {
            if ((rule.PropagationFlags & PropagationFlags.InheritOnly) != 0 ||
                rule.AccessControlType != AccessControlType.Allow ||
                privilegedOwners.Contains(rule.IdentityReference.Value)) continue;
            // 0x50000000 is GENERIC_ALL | GENERIC_WRITE.
            if ((rule.FileSystemRights & MutatingRights) != 0 ||
                ((int)rule.FileSystemRights & 0x50000000) != 0 ||
                (noUnprivilegedRead && (rule.FileSystemRights & FileSystemRights.ReadAndExecute) != 0))
                Fail("PRIVATE_ACL_UNSAFE");
        }
    }

    /// <summary>
    /// Exactly one certificate must match the thumbprint and hold a private key. Its RSA key must
    /// be at least 3072 bits, its DER and SPKI hashes must match the config, and the current UTC
    /// time must fall within its validity period.
    /// </summary>
    private static X509Certificate2 OpenReceiptCertificate(PrivateAttestationConfig config)
    {
        using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.OpenExistingOnly);
        var matches = store.Certificates.Find(
            X509FindType.FindByThumbprint, config.ReceiptCertificateThumbprint, false);
        if (matches.Count != 1) Fail("PRIVATE_RECEIPT_CERTIFICATE_MISSING");
        var certificate = matches[0];
        using var publicKey = certificate.GetRSAPublicKey();
        if (!certificate.HasPrivateKey || publicKey is null || publicKey.KeySize < 3072 ||
            Hex(SHA256.HashData(certificate.RawData)) != config.ReceiptCertificateDerSha256 ||
            Hex(SHA256.HashData(publicKey.ExportSubjectPublicKeyInfo())) != config.ReceiptCertificateSpkiSha256 ||
            DateTime.UtcNow < certificate.NotBefore.ToUniversalTime() ||
            DateTime.UtcNow > certificate.NotAfter.ToUniversalTime())
            Fail("PRIVATE_RECEIPT_CERTIFICATE_INVALID");
        return certificate;
    }

    /// <summary>
    /// Requires a non-exportable CNG machine key of at least 3072 bits. Its unique name must be a
    /// valid file name, so Path.Combine stays inside the machine Keys folder. That key file must
    /// not be readable by non-privileged SIDs.
    /// </summary>
    private static void ValidateReceiptKey(RSA key)
    {
        if (key is not RSACng cng || !cng.Key.IsMachineKey ||
            cng.Key.ExportPolicy != CngExportPolicies.None || key.KeySize < 3072)
            Fail("PRIVATE_RECEIPT_KEY_UNPROTECTED");
        var name = ((RSACng)key).Key.UniqueName;
        if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            Fail("PRIVATE_RECEIPT_KEY_UNPROTECTED");
        AssertProtected(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Microsoft", "Crypto", "Keys", name), directory: false, noUnprivilegedRead: true);
    }

    /// <summary>
    /// The caller's main module must be expectedClient. Its parent, read from native process
    /// information, must be expectedParent and must have started no later than the caller, or the
    /// parent id may belong to a newer process. On any throw the Process is disposed; on success
    /// the caller owns it.
    /// </summary>
    private static Process VerifyCaller(uint processId, string expectedClient, string expectedParent)
    {
        // The checked cast throws OverflowException for ids above int.MaxValue.
        var process = Process.GetProcessById(checked((int)processId));
        try
        {
            if (process.HasExited || !SamePath(process.MainModule?.FileName, expectedClient))
                Fail("PRIVATE_CALLER_IMAGE_INVALID");
            // Information class 0 fills ProcessBasicInformation, which carries the parent id. An
            // invalid handle or a nonzero status fails.
            using var handle = OpenProcess(0x1400, false, processId);
            ProcessBasicInformation info = default;
            if (handle.IsInvalid || NtQueryInformationProcess(
                    handle, 0, out info, Marshal.SizeOf<ProcessBasicInformation>(), out _) != 0)
                Fail("PRIVATE_CALLER_PARENT_UNAVAILABLE");
            using var parent = Process.GetProcessById(info.ParentProcessId.ToInt32());
            if (parent.HasExited || parent.StartTime > process.StartTime ||
                !SamePath(parent.MainModule?.FileName, expectedParent))
                Fail("PRIVATE_CALLER_PARENT_INVALID");
            return process;
        }
        catch
        {
            process.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Recomputed on each access from the CommonApplicationData folder.
    /// </summary>
    private static string TrustRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TelneBex", "PrivateTrust");
    private static string WorkerRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "G-push Worker");

    /// <summary>
    /// Opens for reading with FileShare.Read, so other processes can read but not write or delete
    /// until the stream is disposed.
    /// </summary>
    private static FileStream ReadLocked(string path) => new(
        path, FileMode.Open, FileAccess.Read, FileShare.Read);
    /// <summary>
    /// Rewinds and reads the whole file. Sizes under 2 or over 65536 bytes fail with the config
    /// size code, whichever document is being read.
    /// </summary>
    private static byte[] ReadBytes(FileStream stream)
    {
        if (stream.Length is < 2 or > 65536) Fail("PRIVATE_CONFIG_SIZE_INVALID");
        stream.Position = 0;
        var bytes = new byte[checked((int)stream.Length)];
        stream.ReadExactly(bytes);
        return bytes;
    }
    /// <summary>
    /// Rewinds first, so a stream can be hashed again after earlier reads.
    /// </summary>
    private static string Hash(FileStream stream)
    {
        stream.Position = 0;
        return Hex(SHA256.HashData(stream));
    }
    private static string Hex(byte[] bytes) => Convert.ToHexStringLower(bytes);
    /// <summary>
    /// Exactly 64 characters of lowercase hex, matching Hex's output; uppercase digits fail.
    /// </summary>
    private static bool Digest(string? value) => value?.Length == 64 &&
        value.All(c => (c is >= '0' and <= '9') || (c is >= 'a' and <= 'f'));
    /// <summary>
    /// Both sides are normalized with GetFullPath and compared case-insensitively. A null left side
    /// never matches.
    /// </summary>
    private static bool SamePath(string? left, string right) => left is not null &&
        string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Requires base64 that round-trips exactly, so padding or whitespace variants fail. Malformed
    /// input becomes the same BrokerException code.
    /// </summary>
    private static byte[] DecodeCanonical(string value, int maximumBytes)
    {
        try
        {
            var bytes = Convert.FromBase64String(value);
            if (bytes.Length > maximumBytes || Convert.ToBase64String(bytes) != value)
                Fail("PRIVATE_BASE64_INVALID");
            return bytes;
        }
        catch (FormatException) { throw new BrokerException("PRIVATE_BASE64_INVALID", "Private attestation requires canonical base64."); }
    }
    /// <summary>
    /// Parsing with a depth limit of 8 and rejecting duplicate names at any depth run before typed
    /// deserialization. A null result, or any JsonException, becomes a BrokerException with the
    /// caller's code.
    /// </summary>
    private static T Deserialize<T>(byte[] bytes, string code)
    {
        try
        {
            using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 8 });
            RejectDuplicates(document.RootElement);
            return JsonSerializer.Deserialize<T>(bytes, BrokerProtocol.JsonOptions)
                ?? throw new JsonException();
        }
        catch (JsonException) { throw new BrokerException(code, "The private attestation document is invalid."); }
    }
    /// <summary>
    /// Recurses through objects and arrays, throwing on the first repeated property name within one
    /// object.
    /// </summary>
    private static void RejectDuplicates(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in value.EnumerateObject())
            {
                if (!names.Add(property.Name)) throw new JsonException();
                RejectDuplicates(property.Value);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
            foreach (var item in value.EnumerateArray()) RejectDuplicates(item);
    }
    /// <summary>
    /// DoesNotReturn lets flow analysis treat code after a Fail call as unreachable.
    /// </summary>
    [DoesNotReturn]
    private static void Fail(string code) =>
        throw new BrokerException(code, "Private runtime attestation failed closed.");

    /// <summary>
    /// Sequential nint fields, so the native call fills ParentProcessId at the expected offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessBasicInformation
    {
        public nint Reserved1;
        public nint Peb;
        public nint Reserved2;
        public nint Reserved3;
        public nint ProcessId;
        public nint ParentProcessId;
    }

    /// <summary>
    /// Its handle feeds NtQueryInformationProcess in VerifyCaller, and IsInvalid reports an open
    /// failure.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(
        uint access, bool inheritHandle, uint processId);

    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationProcess(
        SafeProcessHandle process, int informationClass, out ProcessBasicInformation info, int size, out int returned);
}
