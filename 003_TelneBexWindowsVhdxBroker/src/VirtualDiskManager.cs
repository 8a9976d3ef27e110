/*
 * Creates, tracks and tears down the broker's disk-backed storage leases. CreateLease builds each
 * lease in fixed steps: create a fully allocated VHDX, attach it, partition it as GPT, wait for
 * its volume to appear, format it as NTFS, mount it on a folder and verify the mount. If any step
 * fails, Teardown undoes whatever was already done. The leases dictionary is the only record of
 * live leases: Release and Dispose tear leases down through it, and ProbePrivateQuota builds two
 * throwaway leases to measure enforcement before releasing both. Win32 and virtual-disk failures
 * become BrokerException codes that carry the Win32 error number.
 */
using System.Buffers.Binary;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace TelneBex.WindowsVhdxBroker;

/// <summary>
/// A lease is a fixed-size VHDX under the owned root, attached without a drive letter, holding one
/// GPT partition with an NTFS volume mounted on a folder under the owned root. The disk stays
/// attached while this manager holds its handle; disposing the manager releases every lease.
/// </summary>
internal sealed class VirtualDiskManager(BrokerConfig config) : IDisposable
{
    /// <summary>
    /// Used both to turn MiB counts into bytes and to align the partition start.
    /// </summary>
    private const long MiB = 1024 * 1024;
    private const string Mechanism = "fixed-vhdx";
    private const uint GenericRead = 0x80000000;
    private const uint GenericWrite = 0x40000000;
    private const uint FileShareReadWrite = 0x00000003;
    private const uint OpenExisting = 3;
    private const uint FileFlagBackupSemantics = 0x02000000;
    private const uint FileFlagOpenReparsePoint = 0x00200000;
    private const uint IoctlStorageGetDeviceNumber = 0x002D1080;
    private const uint IoctlDiskCreateDisk = 0x0007C058;
    private const uint IoctlDiskGetDriveLayoutEx = 0x00070050;
    private const uint IoctlDiskSetDriveLayoutEx = 0x0007C054;
    private const uint IoctlDiskUpdateProperties = 0x00070140;
    private const uint IoctlVolumeGetVolumeDiskExtents = 0x00560000;
    private const uint FsctlLockVolume = 0x00090018;
    private const uint FsctlDismountVolume = 0x00090020;
    private const uint FsctlSetReparsePoint = 0x000900A4;
    private const uint IoReparseTagMountPoint = 0xA0000003;
    private const uint VirtualStorageTypeDeviceVhdx = 3;
    private const uint CreateVirtualDiskFlagFullPhysicalAllocation = 0x1;
    private const uint AttachVirtualDiskFlagNoDriveLetter = 0x2;
    private static readonly Guid VirtualStorageTypeVendorMicrosoft = new("EC984AEC-A0F9-47E9-901F-71415A66345B");
    private static readonly Guid PartitionBasicDataGuid = new("EBD0A0A2-B9E5-4433-87C0-68B6B72699C7");
    /// <summary>
    /// Keyed by lease id with ordinal comparison; an entry is added only once a lease has passed
    /// every check in CreateLease.
    /// </summary>
    private readonly Dictionary<string, Lease> leases = new(StringComparer.Ordinal);

    /// <summary>
    /// Disk is the open virtual-disk handle that keeps the disk attached. VolumeGuidPath ends in a
    /// backslash, which the probe relies on when appending folder names to it.
    /// </summary>
    private sealed record Lease(
        string LeaseId, SafeFileHandle Disk, string DiskPath, string MountPath,
        string VolumeGuidPath, long CapacityBytes, uint VolumeSerialNumber);

    /// <summary>
    /// The lease as the sandbox host's HardQuotaLease reads it.
    /// </summary>
    public object Create(string leaseId, int capacityMiB)
    {
        var lease = CreateLease(leaseId, capacityMiB);
        // An anonymous object, so the payload's field names are these property names as the
        // protocol's JSON options write them.
        return new
        {
            SchemaVersion = BrokerProtocol.LeaseVersion, lease.LeaseId, lease.MountPath,
            lease.VolumeGuidPath, lease.CapacityBytes, lease.VolumeSerialNumber
        };
    }

    public void Release(string leaseId)
    {
        if (!leases.TryGetValue(leaseId, out var lease))
            throw new BrokerException("LEASE_NOT_FOUND", "The lease is not held by this broker.");
        // Teardown runs before the entry is removed, so a lease whose teardown throws stays
        // recorded and can be released again.
        Teardown(lease.Disk, lease.DiskPath, lease.MountPath, lease.VolumeGuidPath);
        leases.Remove(leaseId);
    }

    /// <summary>
    /// Measures the quota for real: a minimum-size lease is written within its limit and then past
    /// it, a second lease must be a distinct volume, an escaping path and a nested junction must be
    /// refused, and both leases must release cleanly, all before the deadline.
    /// </summary>
    public PrivateQuotaObservation ProbePrivateQuota(DateTimeOffset deadline)
    {
        // The configuration file's hash is returned with the observation, tying the measurement to
        // the configuration it ran under.
        var configSha256 = Convert.ToHexStringLower(SHA256.HashData(
            File.ReadAllBytes(Path.Combine(config.OwnedRoot, "broker-config.json"))));
        Lease? first = null, second = null;
        // maximumBytes is the smallest allowed lease in bytes; for example, a MinimumCapacityMiB
        // of 64 gives 67,108,864.
        long maximumBytes = config.MinimumCapacityMiB * MiB, observedCapacity, overflowBytes;
        int withinBytes, overflowCode, secondBytes;
        bool distinct, escapeRejected = false, junctionRejected = false, cleanup;
        try
        {
            CheckDeadline(deadline);
            first = CreateLease(Guid.NewGuid().ToString("D"), config.MinimumCapacityMiB);
            observedCapacity = first.CapacityBytes;
            // A 1 MiB file must fit on a fresh minimum-size lease; any write error here fails the
            // probe outright.
            var (within, withinCode) = Fill(Inside(first, "within.bin"), MiB, deadline);
            if (withinCode != 0) throw new BrokerException("PRIVATE_QUOTA_PROBE_FAILED", "A write within the lease failed.");
            withinBytes = (int)within;
            // The volume can never hold more than the whole disk, so a write this long must fail.
            (overflowBytes, overflowCode) = Fill(Inside(first, "overflow.bin"), maximumBytes + MiB, deadline);
            // A failing overflow write is the expected result; its Win32 code and how far it got
            // are both reported.
            if (overflowCode == 0) throw new BrokerException("PRIVATE_QUOTA_NOT_ENFORCED", "A write past the lease succeeded.");

            // Created while the first lease is still held, so the two must be told apart as
            // separate volumes.
            second = CreateLease(Guid.NewGuid().ToString("D"), config.MinimumCapacityMiB);
            var (secondWritten, secondCode) = Fill(Inside(second, "second.bin"), 64 * 1024, deadline);
            if (secondCode != 0) throw new BrokerException("PRIVATE_QUOTA_PROBE_FAILED", "A write to the second lease failed.");
            secondBytes = (int)secondWritten;
            distinct = !string.Equals(first.VolumeGuidPath, second.VolumeGuidPath, StringComparison.OrdinalIgnoreCase);

            // The path ..\escape.bin normalizes to the mounts folder next to the lease folder,
            // which Inside must refuse; if Inside returns without an exception, escapeRejected
            // stays false.
            try { Inside(first, @"..\escape.bin"); }
            catch (BrokerException) { escapeRejected = true; }

            // Inside the second lease's volume (the first is full), reached by its GUID path so that
            // the lease's own mount point is not in the chain, a plain folder passes and a junction
            // pointing out of the lease is refused.
            var plain = second.VolumeGuidPath + "plain";
            Directory.CreateDirectory(plain);
            // The plain folder must pass; if it throws, the probe fails instead of reporting an
            // observation.
            PathPolicy.RejectExistingReparseChain(Path.Combine(plain, "file.bin"));
            var junction = second.VolumeGuidPath + "junction";
            // The junction points at the owned root, which lies outside the lease's volume.
            CreateJunction(junction, config.OwnedRoot);
            try { PathPolicy.RejectExistingReparseChain(Path.Combine(junction, "file.bin")); }
            catch (BrokerException) { junctionRejected = true; }
            CheckDeadline(deadline);
        }
        finally
        {
            // The non-short-circuit & makes sure the second lease is released even when releasing
            // the first fails; cleanup is true only if both succeed.
            cleanup = ReleaseQuietly(first) & ReleaseQuietly(second);
        }
        // Checked again after cleanup, so a probe whose releases ran past the deadline fails
        // instead of reporting.
        CheckDeadline(deadline);
        return new PrivateQuotaObservation(
            Mechanism, maximumBytes, observedCapacity, withinBytes, overflowBytes, overflowCode, secondBytes,
            distinct, escapeRejected, junctionRejected, cleanup, Guid.NewGuid().ToString("D"),
            BrokerProtocol.ProtocolVersion, configSha256);
    }

    public void Dispose()
    {
        // The values are copied first because Release removes entries while the loop runs;
        // failures are ignored so that every lease gets its attempt.
        foreach (var lease in leases.Values.ToArray()) ReleaseQuietly(lease);
    }

    private Lease CreateLease(string leaseId, int capacityMiB)
    {
        var diskPath = PathPolicy.StrictLocalPath(Path.Combine(config.OwnedRoot, "disks", leaseId + ".vhdx"));
        var mountPath = PathPolicy.StrictLocalPath(Path.Combine(config.OwnedRoot, "mounts", leaseId));
        // Refuses an id already held, and an id whose disk file or mount folder is still on disk,
        // so an existing file is never overwritten and no folder is mounted over twice.
        if (leases.ContainsKey(leaseId) || File.Exists(diskPath) || Directory.Exists(mountPath))
            throw new BrokerException("LEASE_EXISTS", "The lease already exists.");
        Directory.CreateDirectory(Path.GetDirectoryName(diskPath)!);
        Directory.CreateDirectory(mountPath);
        // The reparse checks run after the folders exist, so the whole chain down to the disk file
        // and mount folder is examined.
        PathPolicy.RejectExistingReparseChain(diskPath);
        PathPolicy.RejectExistingReparseChain(mountPath);
        SafeFileHandle? disk = null;
        string? volume = null;
        try
        {
            var storageType = new VirtualStorageType
            {
                DeviceId = VirtualStorageTypeDeviceVhdx, VendorId = VirtualStorageTypeVendorMicrosoft
            };
            // The capacity is multiplied as a long; for example, 512 MiB gives 536,870,912 bytes.
            var parameters = new CreateVirtualDiskParameters { Version = 2, MaximumSize = (ulong)(capacityMiB * MiB) };
            // Full physical allocation reserves the whole size on the host when the disk is
            // created.
            Check(CreateVirtualDisk(ref storageType, diskPath, 0, IntPtr.Zero, CreateVirtualDiskFlagFullPhysicalAllocation,
                0, ref parameters, IntPtr.Zero, out disk), "LEASE_CREATE_FAILED");
            var attach = new AttachVirtualDiskParameters { Version = 1 };
            Check(AttachVirtualDisk(disk, IntPtr.Zero, AttachVirtualDiskFlagNoDriveLetter, 0, ref attach, IntPtr.Zero),
                "LEASE_ATTACH_FAILED");
            // The buffer holds 260 chars and its size is passed in bytes (520); the unused tail
            // stays NUL, which TrimEnd removes.
            var physicalPath = new char[260];
            var physicalPathBytes = (uint)physicalPath.Length * 2;
            Check(GetVirtualDiskPhysicalPath(disk, ref physicalPathBytes, physicalPath), "LEASE_ATTACH_FAILED");
            volume = WaitForVolume(Partition(new string(physicalPath).TrimEnd('\0')));
            Format(volume);
            // The mount-point APIs take the folder with a trailing backslash.
            if (!SetVolumeMountPointW(mountPath + "\\", volume)) throw LastError("LEASE_MOUNT_FAILED");
            var mounted = new char[64];
            var fileSystem = new char[32];
            // The folder must resolve back to this same volume and report NTFS. Its total size
            // becomes CapacityBytes, so the lease reports what the formatted volume holds, not the
            // requested disk size.
            if (!GetVolumeNameForVolumeMountPointW(mountPath + "\\", mounted, mounted.Length) ||
                !string.Equals(new string(mounted).TrimEnd('\0'), volume, StringComparison.OrdinalIgnoreCase) ||
                !GetVolumeInformationW(volume, null, 0, out var serial, out _, out _, fileSystem, fileSystem.Length) ||
                new string(fileSystem).TrimEnd('\0') != "NTFS" ||
                !GetDiskFreeSpaceExW(mountPath + "\\", out _, out var capacityBytes, out _))
                throw new BrokerException("LEASE_VOLUME_INVALID", "The lease volume is not the mounted NTFS volume.");
            var lease = new Lease(leaseId, disk, diskPath, mountPath, volume, (long)capacityBytes, serial);
            leases.Add(leaseId, lease);
            return lease;
        }
        catch
        {
            // Teardown receives whatever was obtained so far, and a null disk or volume skips that
            // step. Its own errors are discarded so that the original failure is the one rethrown.
            try { Teardown(disk, diskPath, mountPath, volume); } catch { }
            throw;
        }
    }

    /// <summary>
    /// The volume is unmounted from its folder and dismounted, the disk detached, and the lease's
    /// files deleted.
    /// </summary>
    private static void Teardown(SafeFileHandle? disk, string diskPath, string mountPath, string? volume)
    {
        if (volume is not null)
        {
            // Its result is ignored, so an unmount failure does not stop the dismount.
            DeleteVolumeMountPointW(mountPath + "\\");
            // A volume device is opened by its GUID path without the trailing backslash.
            using var handle = Open(volume.TrimEnd('\\'), GenericRead | GenericWrite, 0);
            if (!handle.IsInvalid)
            {
                // The lock's result is ignored. The dismount must succeed before the disk is
                // detached; if it fails, teardown stops here with the disk still attached.
                DeviceIoControl(handle, FsctlLockVolume, null, 0, null, 0, out _, IntPtr.Zero);
                if (!DeviceIoControl(handle, FsctlDismountVolume, null, 0, null, 0, out _, IntPtr.Zero))
                    throw LastError("LEASE_DISMOUNT_FAILED");
            }
        }
        if (disk is not null && !disk.IsInvalid)
        {
            Check(DetachVirtualDisk(disk, 0, 0), "LEASE_DETACH_FAILED");
            disk.Dispose();
        }
        // File.Delete does not throw for a missing file; the mount folder is deleted
        // non-recursively, so it must already be empty.
        File.Delete(diskPath);
        if (Directory.Exists(mountPath)) Directory.Delete(mountPath);
    }

    private bool ReleaseQuietly(Lease? lease)
    {
        if (lease is null) return true;
        try
        {
            Release(lease.LeaseId);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Initializes the attached disk as GPT with one basic-data partition over its usable space,
    /// and answers the disk number.
    /// </summary>
    private static uint Partition(string physicalPath)
    {
        using var drive = Open(physicalPath, GenericRead | GenericWrite, 0);
        if (drive.IsInvalid) throw LastError("LEASE_DISK_OPEN_FAILED");
        // STORAGE_DEVICE_NUMBER; the disk number at offset 4 is returned at the end for
        // WaitForVolume to match.
        var number = new byte[12];
        IoControl(drive, IoctlStorageGetDeviceNumber, null, number);
        var create = new byte[24];
        BinaryPrimitives.WriteUInt32LittleEndian(create, 1); // PARTITION_STYLE_GPT
        Guid.NewGuid().TryWriteBytes(create.AsSpan(4));
        BinaryPrimitives.WriteUInt32LittleEndian(create.AsSpan(20), 128);
        // Writes a new empty GPT, then refreshes the driver's view so the layout read below
        // reflects it.
        IoControl(drive, IoctlDiskCreateDisk, create, null);
        IoControl(drive, IoctlDiskUpdateProperties, null, null);
        // DRIVE_LAYOUT_INFORMATION_EX with one PARTITION_INFORMATION_EX: the GPT header (disk id,
        // usable offset and length) is kept as the new disk has it.
        var layout = new byte[48 + 144];
        IoControl(drive, IoctlDiskGetDriveLayoutEx, null, layout);
        var usableStart = BinaryPrimitives.ReadInt64LittleEndian(layout.AsSpan(24));
        var usableEnd = usableStart + BinaryPrimitives.ReadInt64LittleEndian(layout.AsSpan(32));
        // The start is rounded up to a MiB boundary and is never below 1 MiB; for example, a
        // usable start of 17,408 gives (17,408 + 1,048,575) / 1,048,576 × 1,048,576 = 1,048,576.
        var start = Math.Max(MiB, (usableStart + MiB - 1) / MiB * MiB);
        // The partition entry is zeroed so that no field read back from the empty disk survives.
        layout.AsSpan(48).Clear();
        BinaryPrimitives.WriteUInt32LittleEndian(layout.AsSpan(4), 1);
        BinaryPrimitives.WriteUInt32LittleEndian(layout.AsSpan(48), 1);
        BinaryPrimitives.WriteInt64LittleEndian(layout.AsSpan(56), start);
        // The length runs to the usable end, rounded down to a multiple of 4,096 so the partition
        // ends on a 4 KiB boundary.
        BinaryPrimitives.WriteInt64LittleEndian(layout.AsSpan(64), (usableEnd - start) / 4096 * 4096);
        BinaryPrimitives.WriteUInt32LittleEndian(layout.AsSpan(72), 1);
        layout[76] = 1; // RewritePartition
        PartitionBasicDataGuid.TryWriteBytes(layout.AsSpan(80));
        // Every partition gets a new unique id.
        Guid.NewGuid().TryWriteBytes(layout.AsSpan(96));
        // GPT_BASIC_DATA_ATTRIBUTE_NO_DRIVE_LETTER: the volume is reached only through its folder.
        BinaryPrimitives.WriteUInt64LittleEndian(layout.AsSpan(112), 0x8000000000000000);
        Encoding.Unicode.GetBytes("TelneBex lease").CopyTo(layout.AsSpan(120));
        // Written and then refreshed again, so the system announces the new partition's volume.
        IoControl(drive, IoctlDiskSetDriveLayoutEx, layout, null);
        IoControl(drive, IoctlDiskUpdateProperties, null, null);
        return BinaryPrimitives.ReadUInt32LittleEndian(number.AsSpan(4));
    }

    /// <summary>
    /// The new partition's volume arrives asynchronously; it is the one volume whose single extent
    /// lies on the lease's disk.
    /// </summary>
    private static string WaitForVolume(uint diskNumber)
    {
        // Polls for up to 30 seconds, rescanning all volumes every 250 ms.
        var until = DateTime.UtcNow.AddSeconds(30);
        var name = new char[64];
        // Room for VOLUME_DISK_EXTENTS with one extent. A volume with more extents does not fit,
        // so its call fails and the volume is skipped.
        var extents = new byte[32];
        while (DateTime.UtcNow < until)
        {
            var find = FindFirstVolumeW(name, name.Length);
            // -1 is the invalid-handle value, meaning enumeration could not start.
            if (find == -1) throw LastError("LEASE_VOLUME_ENUMERATION_FAILED");
            try
            {
                do
                {
                    var volume = new string(name).TrimEnd('\0');
                    // Opened with no access rights, which is enough to query extents without
                    // touching data.
                    using var handle = Open(volume.TrimEnd('\\'), 0, 0);
                    if (!handle.IsInvalid &&
                        DeviceIoControl(handle, IoctlVolumeGetVolumeDiskExtents, null, 0, extents, extents.Length, out _, IntPtr.Zero) &&
                        BinaryPrimitives.ReadUInt32LittleEndian(extents) == 1 &&
                        BinaryPrimitives.ReadUInt32LittleEndian(extents.AsSpan(8)) == diskNumber)
                        return volume;
                    // Cleared so that a shorter next name carries no characters left over from the
                    // previous one.
                    Array.Clear(name);
                }
                while (FindNextVolumeW(find, name, name.Length));
            }
            finally
            {
                FindVolumeClose(find);
            }
            Thread.Sleep(250);
        }
        throw new BrokerException("LEASE_VOLUME_MISSING", "The lease volume did not arrive.");
    }

    private static void Format(string volume)
    {
        // format.com is started by its full path in the system directory, with arguments passed as
        // a list rather than one command string.
        var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "format.com"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        };
        foreach (var argument in new[] { volume, "/FS:NTFS", "/Q", "/Y", "/V:TelneBexLease" })
            start.ArgumentList.Add(argument);
        using var format = Process.Start(start) ?? throw new BrokerException("LEASE_FORMAT_FAILED", "Format did not start.");
        // No prompt is ever answered: closed input makes one fail instead of waiting.
        format.StandardInput.Close();
        // Output is read to the end so that format cannot block on a full pipe; this returns when
        // format closes its output.
        format.StandardOutput.ReadToEnd();
        // Format gets at most two minutes, and a nonzero exit code also counts as failure.
        if (!format.WaitForExit(120_000) || format.ExitCode != 0)
            throw new BrokerException("LEASE_FORMAT_FAILED", "The lease volume could not be formatted.");
    }

    /// <summary>
    /// A path inside the lease's mounted folder; anything that normalizes outside it is refused.
    /// </summary>
    private static string Inside(Lease lease, string relative)
    {
        var path = PathPolicy.StrictLocalPath(Path.Combine(lease.MountPath, relative));
        // Requiring the separator refuses both the mount folder itself and a sibling folder whose
        // name merely starts with the lease id.
        if (!path.StartsWith(lease.MountPath + "\\", StringComparison.OrdinalIgnoreCase))
            throw new BrokerException("PATH_ESCAPE_REJECTED", "The path escapes the lease.");
        return path;
    }

    /// <summary>
    /// Writes zeros through to the disk until the limit or the first failure, and answers the bytes
    /// written before it and the failure's Win32 code (0 when none).
    /// </summary>
    private static (long Written, int Win32Code) Fill(string path, long limit, DateTimeOffset deadline)
    {
        var chunk = new byte[64 * 1024];
        long written = 0;
        // CreateNew fails if the file exists, and that error escapes Fill instead of being
        // reported as a code. Buffer size 0 with WriteThrough sends each chunk on immediately, so
        // the disk-full error appears on the write that exceeds the volume.
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 0, FileOptions.WriteThrough);
        try
        {
            while (written < limit)
            {
                CheckDeadline(deadline);
                // The limit is filled in 64 KiB chunks, with the last one cut to what remains; for
                // example, 1 MiB takes 16 chunks.
                var count = (int)Math.Min(chunk.Length, limit - written);
                stream.Write(chunk, 0, count);
                written += count;
            }
            return (written, 0);
        }
        catch (IOException error)
        {
            // Only the low 16 bits of the HResult are kept, so 0x80070070 becomes 112; written
            // counts only chunks whose writes returned.
            return (written, error.HResult & 0xFFFF);
        }
    }

    /// <summary>
    /// A directory junction (IO_REPARSE_TAG_MOUNT_POINT) at path pointing at target.
    /// </summary>
    private static void CreateJunction(string path, string target)
    {
        Directory.CreateDirectory(path);
        // The \??\ prefix makes the substitute name an NT path; the print name is the plain
        // target.
        var substitute = Encoding.Unicode.GetBytes(@"\??\" + target);
        var print = Encoding.Unicode.GetBytes(target);
        // REPARSE_DATA_BUFFER: tag, data length, reserved, then the substitute and print names'
        // offsets and lengths, then both names, each followed by a NUL.
        var data = new byte[16 + substitute.Length + 2 + print.Length + 2];
        BinaryPrimitives.WriteUInt32LittleEndian(data, IoReparseTagMountPoint);
        // The data length leaves out the 8-byte header. For a target of C:\x, the substitute is 16
        // bytes and the print name 8, so the buffer is 44 bytes, the data length 36 and the print
        // offset 18, while the substitute offset stays 0.
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(4), (ushort)(data.Length - 8));
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(10), (ushort)substitute.Length);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(12), (ushort)(substitute.Length + 2));
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(14), (ushort)print.Length);
        substitute.CopyTo(data, 16);
        print.CopyTo(data, 16 + substitute.Length + 2);
        // These flags open the directory itself rather than following any reparse point on it.
        using var handle = Open(path, GenericWrite, FileFlagBackupSemantics | FileFlagOpenReparsePoint);
        if (handle.IsInvalid) throw LastError("PRIVATE_QUOTA_PROBE_FAILED");
        IoControl(handle, FsctlSetReparsePoint, data, null);
    }

    private static void CheckDeadline(DateTimeOffset deadline)
    {
        // One deadline is shared by every step of the probe, and it is checked between write
        // chunks too.
        if (DateTimeOffset.UtcNow >= deadline)
            throw new BrokerException("PRIVATE_QUOTA_PROBE_EXPIRED", "The quota probe ran past its deadline.");
    }

    /// <summary>
    /// Opens an existing object with read/write sharing; callers test IsInvalid and read the last
    /// error themselves.
    /// </summary>
    private static SafeFileHandle Open(string path, uint access, uint flags) =>
        CreateFileW(path, access, FileShareReadWrite, IntPtr.Zero, OpenExisting, flags, IntPtr.Zero);

    private static void IoControl(SafeFileHandle device, uint code, byte[]? input, byte[]? output)
    {
        // The buffer sizes come from the arrays, and a null array passes a size of 0.
        if (!DeviceIoControl(device, code, input, input?.Length ?? 0, output, output?.Length ?? 0, out _, IntPtr.Zero))
            throw LastError("LEASE_DISK_CONTROL_FAILED");
    }

    private static void Check(uint result, string code)
    {
        // Virtual-disk calls return their error code instead of setting the last error, so the
        // number is appended to the code name.
        if (result != 0) throw new BrokerException($"{code}_{result}", new Win32Exception((int)result).Message);
    }

    private static BrokerException LastError(string code)
    {
        // Must run right after the failing call, before any other P/Invoke replaces the last
        // error.
        var error = Marshal.GetLastWin32Error();
        return new BrokerException($"{code}_{error}", new Win32Exception(error).Message);
    }

    /// <summary>
    /// Names the VHDX device type with the Microsoft vendor id; the sequential layout matches the
    /// native struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct VirtualStorageType
    {
        public uint DeviceId;
        public Guid VendorId;
    }

    /// <summary>
    /// CREATE_VIRTUAL_DISK_PARAMETERS, version 2. The union after Version is 8-byte aligned, hence
    /// the padding field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CreateVirtualDiskParameters
    {
        public uint Version;
        public uint Padding;
        public Guid UniqueId;
        public ulong MaximumSize;
        public uint BlockSizeInBytes;
        public uint SectorSizeInBytes;
        public uint PhysicalSectorSizeInBytes;
        public IntPtr ParentPath;
        public IntPtr SourcePath;
        public uint OpenFlags;
        public VirtualStorageType ParentVirtualStorageType;
        public VirtualStorageType SourceVirtualStorageType;
        public Guid ResiliencyGuid;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct AttachVirtualDiskParameters
    {
        /// <summary>
        /// Version 1 with Reserved zero is the whole attach parameter block.
        /// </summary>
        public uint Version;
        public uint Reserved;
    }

    [DllImport("virtdisk.dll", CharSet = CharSet.Unicode)]
    private static extern uint CreateVirtualDisk(
        ref VirtualStorageType storageType, string path, uint accessMask, IntPtr securityDescriptor, uint flags,
        uint providerSpecificFlags, ref CreateVirtualDiskParameters parameters, IntPtr overlapped, out SafeFileHandle handle);

    [DllImport("virtdisk.dll")]
    private static extern uint AttachVirtualDisk(
        SafeFileHandle disk, IntPtr securityDescriptor, uint flags, uint providerSpecificFlags,
        ref AttachVirtualDiskParameters parameters, IntPtr overlapped);

    [DllImport("virtdisk.dll", CharSet = CharSet.Unicode)]
    private static extern uint GetVirtualDiskPhysicalPath(SafeFileHandle disk, ref uint pathSizeInBytes, [Out] char[] path);

    [DllImport("virtdisk.dll")]
    private static extern uint DetachVirtualDisk(SafeFileHandle disk, uint flags, uint providerSpecificFlags);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(
        string name, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(
        SafeFileHandle device, uint code, byte[]? input, int inputSize, byte[]? output, int outputSize,
        out int returned, IntPtr overlapped);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint FindFirstVolumeW([Out] char[] name, int length);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool FindNextVolumeW(nint find, [Out] char[] name, int length);

    [DllImport("kernel32.dll")]
    private static extern bool FindVolumeClose(nint find);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetVolumeMountPointW(string mountPoint, string volumeName);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool DeleteVolumeMountPointW(string mountPoint);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeNameForVolumeMountPointW(string mountPoint, [Out] char[] volumeName, int length);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeInformationW(
        string rootPath, [Out] char[]? volumeName, int volumeNameLength, out uint serialNumber,
        out uint maximumComponentLength, out uint fileSystemFlags, [Out] char[] fileSystemName, int fileSystemNameLength);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetDiskFreeSpaceExW(
        string directory, out ulong freeBytesAvailable, out ulong totalBytes, out ulong totalFreeBytes);
}
