/*
 * Installs, runs and serves a Windows service broker, choosing its mode from the command-line
 * arguments and its identity from the running executable's file name. The install modes copy the
 * binary, lock down the install and data folders, write a validated config atomically, then
 * register and start an auto-start service. With no arguments the process hands control to the
 * service control dispatcher, and ServiceMain reads back the config that Install wrote, lets the
 * authorized account query the process, and runs BrokerServer until a stop control arrives.
 * ServiceMain and ServiceHandler share the static status handle and cancellation source, so
 * registration must happen before any status report.
 */
using System.ComponentModel;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;

namespace TelneBex.WindowsVhdxBroker;

internal static class Program
{
    private const string WorkerServiceName = "TelneBexVhdxBroker";
    private const string WorkerPipeName = "TelneBex.VhdxBroker.v1";
    private const string VerifierServiceName = "TelneBexTrustedVerifierVhdxBroker";
    private const string VerifierPipeName = "TelneBex.Verifier.VhdxBroker.v1";
    /// <summary>
    /// Win32 access rights, service type, start type and service state codes for the service
    /// control manager, using the Windows SDK values.
    /// </summary>
    private const uint ScManagerCreateService = 0x0002;
    private const uint ServiceAllAccess = 0x000F01FF;
    private const uint ServiceWin32OwnProcess = 0x00000010;
    private const uint ServiceAutoStart = 0x00000002;
    private const uint ServiceErrorNormal = 0x00000001;
    private const uint ServiceControlStop = 0x00000001;
    private const uint ServiceAcceptStop = 0x00000001;
    private const uint ServiceStartPending = 0x00000002;
    private const uint ServiceRunning = 0x00000004;
    private const uint ServiceStopPending = 0x00000003;
    private const uint ServiceStopped = 0x00000001;
    /// <summary>
    /// A null ProcessPath becomes an empty name, which fails the match and selects the worker
    /// identity. Install copies the verifier under exactly this file name, so the installed
    /// verifier service picks the verifier names when it starts.
    /// </summary>
    private static bool IsVerifierBinary =>
        string.Equals(
            Path.GetFileName(Environment.ProcessPath ?? ""),
            "TelneBexTrustedVerifierVhdxBroker.exe",
            StringComparison.OrdinalIgnoreCase);
    private static string ServiceName =>
        IsVerifierBinary ? VerifierServiceName : WorkerServiceName;
    private static string PipeName =>
        IsVerifierBinary ? VerifierPipeName : WorkerPipeName;
    /// <summary>
    /// Held in static readonly fields so the delegates stay reachable while native code keeps
    /// function pointers to them; a collected delegate would leave the dispatcher calling freed
    /// code.
    /// </summary>
    private static readonly ServiceMainDelegate ServiceMainCallback = ServiceMain;
    private static readonly ServiceControlHandlerEx HandlerCallback = ServiceHandler;
    /// <summary>
    /// Shared between ServiceMain, which creates them, and ServiceHandler, which cancels the token
    /// on a stop control.
    /// </summary>
    private static CancellationTokenSource? serviceCancellation;
    private static IntPtr serviceStatusHandle;
    private static BrokerServer? serviceServer;
    /// <summary>
    /// SetLastError lets ThrowLastError read the Win32 error code after a failed call.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool StartServiceCtrlDispatcherW([In] ServiceTableEntry[] serviceTable);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr RegisterServiceCtrlHandlerExW(
        string serviceName,
        ServiceControlHandlerEx handler,
        IntPtr context);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetServiceStatus(IntPtr handle, ref ServiceStatus status);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenSCManagerW(string? machineName, string? databaseName, uint desiredAccess);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateServiceW(
        IntPtr manager, string serviceName, string displayName, uint desiredAccess, uint serviceType,
        uint startType, uint errorControl, string binaryPath, string? loadOrderGroup, IntPtr tagId,
        string? dependencies, string? serviceStartName, string? password);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool StartServiceW(IntPtr service, uint argumentCount, string?[]? arguments);
    [DllImport("advapi32.dll")] private static extern bool CloseServiceHandle(IntPtr handle);
    [DllImport("kernel32.dll")] private static extern IntPtr GetCurrentProcess();
    /// <summary>
    /// GetSecurityInfo, SetEntriesInAcl and SetSecurityInfo return a Win32 error code directly, so
    /// callers test the return value instead of the last error.
    /// </summary>
    [DllImport("advapi32.dll")]
    private static extern uint GetSecurityInfo(
        IntPtr handle,
        uint objectType,
        uint securityInfo,
        out IntPtr owner,
        out IntPtr group,
        out IntPtr dacl,
        out IntPtr sacl,
        out IntPtr securityDescriptor);
    [DllImport("advapi32.dll", EntryPoint = "SetEntriesInAclW")]
    private static extern uint SetEntriesInAcl(
        uint count,
        ref ExplicitAccess entries,
        IntPtr oldAcl,
        out IntPtr newAcl);
    [DllImport("advapi32.dll")]
    private static extern uint SetSecurityInfo(
        IntPtr handle,
        uint objectType,
        uint securityInfo,
        IntPtr owner,
        IntPtr group,
        IntPtr dacl,
        IntPtr sacl);
    [DllImport("kernel32.dll")] private static extern IntPtr LocalFree(IntPtr memory);
    /// <summary>
    /// The query-limited-information process right, the kernel-object type, the DACL-only selector
    /// and the grant, trustee-form and trustee-type codes used to build the explicit-access entry.
    /// </summary>
    internal const uint ProcessQueryLimitedInformation = 0x00001000;
    internal const uint SecurityObjectTypeKernel = 6;
    private const uint DaclSecurityInformation = 0x00000004;
    private const uint GrantAccess = 1;
    private const uint NoInheritance = 0;
    private const uint NoMultipleTrustee = 0;
    private const uint TrusteeIsSid = 0;
    private const uint TrusteeIsUser = 1;

    /// <summary>
    /// Each mode needs an exact argument count and text; any other non-empty command line is
    /// ARGUMENTS_INVALID, and an empty one means the service control manager started the process.
    /// </summary>
    public static int Main(string[] args)
    {
        try
        {
            if (!OperatingSystem.IsWindows()) throw new BrokerException("WINDOWS_REQUIRED", "Windows is required.");
            if (args.Length == 2 && args[0] == "--install")
                return Install(args[1], verifier: false);
            if (args.Length == 2 && args[0] == "--install-verifier")
                return Install(args[1], verifier: true);
            // Both client modes pass the LocalSystem SID string to BrokerClient.Run and differ
            // only in the final flag, which is true for the diagnostic client.
            if (args.Length == 1 && args[0] == "--client")
                return BrokerClient.Run(
                    PipeName,
                    new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null).Value,
                    false);
            if (args.Length == 1 && args[0] == "--diagnostic-client")
                return BrokerClient.Run(
                    PipeName,
                    new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null).Value,
                    true);
            if (args.Length == 3 && args[0] == "--test-client")
            {
                // Rejected when the token is elevated, the pipe lies outside the test prefix, or
                // the SID argument differs from the current user's SID.
                if (IsElevated() ||
                    !args[1].StartsWith("TelneBex.VhdxBroker.Test.", StringComparison.Ordinal) ||
                    args[2] != WindowsIdentity.GetCurrent().User?.Value)
                    throw new BrokerException(
                        "TEST_MODE_REJECTED",
                        "Native test-client mode is restricted to the current non-elevated user.");
                return BrokerClient.Run(args[1], args[2], false);
            }
            if (args.Length == 3 && args[0] == "--test-server")
                return RunTestServer(args[1], args[2]);
            if (args.Length == 1 && args[0] == "--self-test") return SelfTest();
            if (args.Length != 0) throw new BrokerException("ARGUMENTS_INVALID", "The broker command line is invalid.");

            // The table ends with a null entry, as the dispatcher expects.
            // StartServiceCtrlDispatcherW blocks until the service stops and fails when the
            // process was not launched by the service control manager.
            var entries = new[]
            {
                new ServiceTableEntry { ServiceName = ServiceName, ServiceMain = ServiceMainCallback },
                new ServiceTableEntry { ServiceName = null!, ServiceMain = null! },
            };
            if (!StartServiceCtrlDispatcherW(entries)) ThrowLastError("SERVICE_DISPATCH_FAILED");
            return 0;
        }
        catch (BrokerException error)
        {
            // Only the short error code reaches stderr; the message text is dropped.
            Console.Error.WriteLine(error.Code);
            return 1;
        }
        catch
        {
            Console.Error.WriteLine("BROKER_FAILED");
            return 1;
        }
    }

    /// <summary>
    /// Runs offline: builds a config for the current user, sends a create request through JSON
    /// serialization and back through the parser, and checks that the lease id survives.
    /// </summary>
    private static int SelfTest()
    {
        var root = OwnedRoot();
        var sid = WindowsIdentity.GetCurrent().User?.Value ?? throw new BrokerException("IDENTITY_UNAVAILABLE", "Current SID unavailable.");
        var config = BrokerProtocol.ValidateConfig(new BrokerConfig(BrokerProtocol.ProtocolVersion, sid, root, "TelneBex.VhdxBroker.Test.selftest", 16, 2048));
        var run = Guid.NewGuid().ToString("D");
        var nonce = BrokerProtocol.NewNonce();
        var lease = Guid.NewGuid().ToString("D");
        var requestId = Guid.NewGuid().ToString("D");
        var request = new BrokerRequest(BrokerProtocol.ProtocolVersion, "create", requestId, run, nonce, lease, 64, null);
        var parsed = BrokerProtocol.ParseAndValidateRequest(JsonSerializer.Serialize(request, BrokerProtocol.JsonOptions), run, nonce, config);
        if (parsed.LeaseId != lease) throw new BrokerException("SELF_TEST_FAILED", "Protocol round trip failed.");
        // Relative, UNC, device-prefixed and alternate-data-stream paths must each fail with
        // PATH_INVALID. The filter catches only that code, so the SELF_TEST_FAILED thrown when a
        // path is accepted escapes the loop.
        foreach (var forbidden in new[] { "relative", @"\\server\share", @"\\?\C:\device", @"C:\safe:ads" })
            try { PathPolicy.StrictLocalPath(forbidden); throw new BrokerException("SELF_TEST_FAILED", "A forbidden path was accepted."); }
            catch (BrokerException e) when (e.Code == "PATH_INVALID") { }
        // Every field in this summary is a literal.
        Console.WriteLine(JsonSerializer.Serialize(new { ok = true, protocol = BrokerProtocol.ProtocolVersion, networkApiUsed = false, networkFallback = false, assertionPublicKeyAiMaterialExported = false }));
        return 0;
    }

    private static int RunTestServer(string pipeName, string sid)
    {
        // Unlike the test client, the SID argument here is not compared with the current user.
        if (IsElevated() || !pipeName.StartsWith("TelneBex.VhdxBroker.Test.", StringComparison.Ordinal))
            throw new BrokerException("TEST_MODE_REJECTED", "Test mode is restricted to a non-elevated token and test pipe namespace.");
        // singleUse is true here, while the service passes false. The 60-second cancellation caps
        // how long the test server can run.
        using var server = new BrokerServer(new BrokerConfig(BrokerProtocol.ProtocolVersion, sid, OwnedRoot(), pipeName, 16, 2048), singleUse: true);
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        server.RunAsync(cancellation.Token).GetAwaiter().GetResult();
        return 0;
    }

    private static int Install(string authorizedPrincipal, bool verifier)
    {
        // Installation runs only from an elevated token, and the authorized principal may not be
        // LocalSystem or Administrators.
        if (!IsElevated()) throw new BrokerException("INSTALL_ELEVATION_REQUIRED", "Broker installation requires one explicit UAC elevation.");
        var sid = ResolvePrincipal(authorizedPrincipal);
        if (sid.IsWellKnown(WellKnownSidType.LocalSystemSid) || sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid))
            throw new BrokerException("AUTHORIZED_SID_INVALID", "A non-system authorized principal is required.");
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var installDir = verifier
            ? Path.Combine(programFiles, "TelneBex", "TrustedVerifier", "bin")
            : Path.Combine(programFiles, "TelneBex", "VhdxBroker");
        // The reparse check runs before and after CreateDirectory, so the folder chain as it
        // exists after creation is checked too.
        PathPolicy.RejectExistingReparseChain(installDir);
        Directory.CreateDirectory(installDir);
        PathPolicy.RejectExistingReparseChain(installDir);
        var destination = Path.Combine(installDir, verifier
            ? "TelneBexTrustedVerifierVhdxBroker.exe"
            : "TelneBex.WindowsVhdxBroker.exe");
        var source = Environment.ProcessPath ?? throw new BrokerException("INSTALL_SOURCE_INVALID", "Broker executable path unavailable.");
        // The copy is skipped when the installer already runs from the destination, compared
        // case-insensitively; otherwise an earlier binary is overwritten.
        if (!string.Equals(source, destination, StringComparison.OrdinalIgnoreCase)) File.Copy(source, destination, overwrite: true);
        var serviceDir = verifier
            ? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "TelneBex",
                "TrustedVerifier",
                "vhdx-broker")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TelneBex", "VhdxBroker");
        PathPolicy.RejectExistingReparseChain(serviceDir);
        Directory.CreateDirectory(serviceDir);
        PathPolicy.RejectExistingReparseChain(serviceDir);
        // A standard user may create folders under the shared application-data root, and the owner
        // of a folder can always reset its DACL. So the data folder and each of its parents up to
        // that root must be owned by LocalSystem, Administrators or the installing account.
        var applicationData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        // Walks up by parent while the path is longer than the application-data root. For example,
        // C:\ProgramData\A\B checks B and then A, and stops at C:\ProgramData itself. The
        // comparison uses length only.
        for (var directory = serviceDir; directory.Length > applicationData.Length; directory = Path.GetDirectoryName(directory)!)
        {
            var owner = new DirectoryInfo(directory).GetAccessControl().GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
            if (owner is null || !(owner.IsWellKnown(WellKnownSidType.LocalSystemSid) ||
                    owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid) || owner == WindowsIdentity.GetCurrent().User))
                throw new BrokerException("INSTALL_OWNER_INVALID", "A broker data folder is owned by an unprivileged account.");
        }
        // Hardening comes after the ownership walk, so a folder with an unprivileged owner fails
        // the install before its DACL is replaced.
        HardenInstallDirectory(installDir, sid);
        HardenInstallDirectory(serviceDir, sid);
        // The config stores the data folder as the broker root and the role's pipe name.
        // ServiceMain later reads it from the same folder through OwnedRoot.
        var config = BrokerProtocol.ValidateConfig(new(
            BrokerProtocol.ProtocolVersion, sid.Value, serviceDir,
            verifier ? VerifierPipeName : WorkerPipeName, 16, 2048));
        var configPath = Path.Combine(serviceDir, "broker-config.json");
        // Writing to a .tmp file and moving it over the target means readers see either the
        // previous config or the complete new one. The encoding is UTF-8 without a byte-order
        // mark.
        var temporaryConfigPath = configPath + ".tmp";
        File.WriteAllText(temporaryConfigPath, JsonSerializer.Serialize(config, BrokerProtocol.JsonOptions), new System.Text.UTF8Encoding(false));
        File.Move(temporaryConfigPath, configPath, overwrite: true);

        // Only the create-service right is requested from the service control manager.
        var manager = OpenSCManagerW(null, null, ScManagerCreateService);
        if (manager == IntPtr.Zero) ThrowLastError("SCM_OPEN_FAILED");
        try
        {
            var serviceName = verifier ? VerifierServiceName : WorkerServiceName;
            var displayName = verifier
                ? "G-push trusted-verifier VHDX broker"
                : "G-push bounded VHDX broker";
            // A null account name makes the service run as LocalSystem. The binary path is quoted
            // so the space in the Program Files path is not read as an argument break. If the
            // service already exists, creation fails and the install reports SERVICE_CREATE_FAILED
            // with the Win32 code appended.
            var service = CreateServiceW(
                manager,
                serviceName,
                displayName,
                ServiceAllAccess,
                ServiceWin32OwnProcess,
                ServiceAutoStart,
                ServiceErrorNormal,
                Quote(destination),
                null,
                IntPtr.Zero,
                null,
                null,
                null);
            if (service == IntPtr.Zero) ThrowLastError("SERVICE_CREATE_FAILED");
            // The service handle is closed before the manager handle, including when start fails.
            try
            {
                if (!StartServiceW(service, 0, null)) ThrowLastError("SERVICE_START_FAILED");
            }
            finally { CloseServiceHandle(service); }
        }
        finally { CloseServiceHandle(manager); }
        Console.WriteLine(JsonSerializer.Serialize(new
        {
            ok = true,
            service = verifier ? VerifierServiceName : WorkerServiceName,
            pipe = verifier ? VerifierPipeName : WorkerPipeName,
            authorizedSid = sid.Value
        }));
        return 0;
    }

    /// <summary>
    /// Runs on a dispatcher thread. If registering the control handler fails, it returns without
    /// reporting, because status can only be reported through that handle.
    /// </summary>
    private static void ServiceMain(uint argc, IntPtr argv)
    {
        serviceStatusHandle = RegisterServiceCtrlHandlerExW(ServiceName, HandlerCallback, IntPtr.Zero);
        if (serviceStatusHandle == IntPtr.Zero) return;
        // The 10-second wait hint tells the service control manager how long startup may take
        // before the next report.
        ReportStatus(ServiceStartPending, 0, 10_000);
        try
        {
            var bytes = File.ReadAllBytes(ConfigPath());
            // Files under 2 bytes or over 16384 bytes are rejected before deserialization.
            if (bytes.Length is < 2 or > 16384) throw new BrokerException("BROKER_CONFIG_INVALID", "Broker config size invalid.");
            var config = BrokerProtocol.ValidateConfig(JsonSerializer.Deserialize<BrokerConfig>(bytes, BrokerProtocol.JsonOptions));
            // The grant is applied before the server starts, so authorized clients can open the
            // broker process from their first connection.
            GrantAuthorizedClientProcessQueryAccess(config.AuthorizedSid);
            serviceCancellation = new CancellationTokenSource();
            serviceServer = new BrokerServer(config, singleUse: false);
            // Stop is accepted only after the server exists, so a stop control always finds the
            // cancellation source in place.
            ReportStatus(ServiceRunning, ServiceAcceptStop, 0);
            // Blocks until the stop control cancels the token; the stopped state is reported only
            // after RunAsync returns.
            serviceServer.RunAsync(serviceCancellation.Token).GetAwaiter().GetResult();
            ReportStatus(ServiceStopped, 0, 0);
        }
        catch { ReportStatus(ServiceStopped, 0, 0, 1); }
        finally { serviceServer?.Dispose(); serviceCancellation?.Dispose(); }
    }

    /// <summary>
    /// Handles only the stop control and returns 0 for every control. Cancelling the token makes
    /// RunAsync return inside ServiceMain, which then reports the final stopped state.
    /// </summary>
    private static uint ServiceHandler(uint control, uint _, IntPtr __, IntPtr ___)
    {
        if (control == ServiceControlStop)
        {
            ReportStatus(ServiceStopPending, 0, 10_000);
            serviceCancellation?.Cancel();
        }
        return 0;
    }

    /// <summary>
    /// Does nothing before the handler is registered. CheckPoint and the service-specific exit code
    /// stay 0, and the result of SetServiceStatus is not checked.
    /// </summary>
    private static void ReportStatus(uint state, uint accepted, uint waitHint, uint exitCode = 0)
    {
        if (serviceStatusHandle == IntPtr.Zero) return;
        var status = new ServiceStatus
        {
            ServiceType = ServiceWin32OwnProcess, CurrentState = state, ControlsAccepted = accepted,
            Win32ExitCode = exitCode, WaitHint = waitHint
        };
        SetServiceStatus(serviceStatusHandle, ref status);
    }

    /// <summary>
    /// Replaces the whole DACL: inherited rules are removed, SYSTEM and Administrators get full
    /// control, and the authorized user gets read and execute. All three rules are inherited by
    /// subfolders and files; the owner is left unchanged.
    /// </summary>
    private static void HardenInstallDirectory(string directory, SecurityIdentifier user)
    {
        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), FileSystemRights.FullControl,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), FileSystemRights.FullControl,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(
            user, FileSystemRights.ReadAndExecute,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        new DirectoryInfo(directory).SetAccessControl(security);
    }
    
    /// <summary>
    /// Must produce the same paths as the data folder in Install, because ServiceMain finds the
    /// installed config only through this method.
    /// </summary>
    private static string OwnedRoot()
    {
        return IsVerifierBinary
            ? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "TelneBex",
                "TrustedVerifier",
                "vhdx-broker")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TelneBex", "VhdxBroker");
    }

    private static string ConfigPath() => Path.Combine(OwnedRoot(), "broker-config.json");

    /// <summary>
    /// A value starting with "S-" is parsed as a SID string; anything else, such as DOMAIN\name, is
    /// translated as an account name. Any parse or translation failure becomes
    /// AUTHORIZED_SID_INVALID.
    /// </summary>
    private static SecurityIdentifier ResolvePrincipal(string value)
    {
        try
        {
            if (value.StartsWith("S-", StringComparison.OrdinalIgnoreCase)) return new SecurityIdentifier(value);
            return (SecurityIdentifier)new NTAccount(value).Translate(typeof(SecurityIdentifier));
        }
        catch { throw new BrokerException("AUTHORIZED_SID_INVALID", "The authorized principal could not be translated to a SID."); }
    }

    /// <summary>
    /// For example, C:\Program Files\X\a.exe becomes "C:\Program Files\X\a.exe"; any embedded
    /// quotes are escaped with a backslash.
    /// </summary>
    private static string Quote(string value) => "\"" + value.Replace("\"", "\\\"") + "\"";

    /// <summary>
    /// Checks Administrators membership on the current token; under UAC a filtered, non-elevated
    /// token reports false.
    /// </summary>
    private static bool IsElevated()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Appends the Win32 error number to the code, so an access-denied failure opening the manager
    /// yields SCM_OPEN_FAILED_5.
    /// </summary>
    private static void ThrowLastError(string code)
    {
        var error = Marshal.GetLastWin32Error();
        throw new BrokerException($"{code}_{error}", new Win32Exception(error).Message);
    }

    /// <summary>
    /// Reads the process DACL, merges in one grant of the query-limited-information right for the
    /// authorized SID, and writes the merged list back. The SID goes into unmanaged memory because
    /// the trustee takes a pointer to it.
    /// </summary>
    private static void GrantAuthorizedClientProcessQueryAccess(string authorizedSid)
    {
        var sid = new SecurityIdentifier(authorizedSid);
        var sidBytes = new byte[sid.BinaryLength];
        sid.GetBinaryForm(sidBytes, 0);
        var sidPointer = Marshal.AllocHGlobal(sidBytes.Length);
        IntPtr descriptor = IntPtr.Zero;
        IntPtr originalDacl = IntPtr.Zero;
        IntPtr updatedDacl = IntPtr.Zero;
        try
        {
            Marshal.Copy(sidBytes, 0, sidPointer, sidBytes.Length);
            var processHandle = GetCurrentProcess();
            var result = GetSecurityInfo(
                processHandle,
                SecurityObjectTypeKernel,
                DaclSecurityInformation,
                out _,
                out _,
                out originalDacl,
                out _,
                out descriptor);
            // originalDacl points inside the returned descriptor, so only the descriptor is freed
            // later, never originalDacl on its own.
            if (result != 0)
                throw new BrokerException("PROCESS_SECURITY_READ_FAILED", $"Unable to read the broker process security descriptor ({result}).");
            var trustee = new Trustee
            {
                MultipleTrustee = IntPtr.Zero,
                MultipleTrusteeOperation = NoMultipleTrustee,
                TrusteeForm = TrusteeIsSid,
                TrusteeType = TrusteeIsUser,
                Name = sidPointer
            };
            var access = new ExplicitAccess
            {
                AccessPermissions = ProcessQueryLimitedInformation,
                AccessMode = GrantAccess,
                Inheritance = NoInheritance,
                Trustee = trustee
            };
            // SetEntriesInAcl builds a new ACL from the original plus this entry and leaves the
            // original untouched; the new ACL is released with LocalFree.
            result = SetEntriesInAcl(1, ref access, originalDacl, out updatedDacl);
            if (result != 0 || updatedDacl == IntPtr.Zero)
                throw new BrokerException("PROCESS_SECURITY_UPDATE_FAILED", $"Unable to prepare the broker process security descriptor ({result}).");
            result = SetSecurityInfo(
                processHandle,
                SecurityObjectTypeKernel,
                DaclSecurityInformation,
                IntPtr.Zero,
                IntPtr.Zero,
                updatedDacl,
                IntPtr.Zero);
            if (result != 0)
                throw new BrokerException("PROCESS_SECURITY_UPDATE_FAILED", $"Unable to grant the broker client process query right ({result}).");
        }
        finally
        {
            // Releases each native buffer only if it was allocated; the SID buffer is released in
            // every case.
            if (updatedDacl != IntPtr.Zero) LocalFree(updatedDacl);
            if (descriptor != IntPtr.Zero) LocalFree(descriptor);
            Marshal.FreeHGlobal(sidPointer);
        }
    }

    /// <summary>
    /// Matches the HandlerEx callback signature; only the control code is used.
    /// </summary>
    private delegate uint ServiceControlHandlerEx(
        uint control,
        uint eventType,
        IntPtr eventData,
        IntPtr context);
    private delegate void ServiceMainDelegate(uint argc, IntPtr argv);
    /// <summary>
    /// The name is marshaled as a Unicode string pointer and the delegate as a function pointer,
    /// matching the dispatcher's table entry.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ServiceTableEntry
    {
        public string ServiceName;
        public ServiceMainDelegate ServiceMain;
    }

    /// <summary>
    /// Seven 32-bit fields in the order SetServiceStatus expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceStatus
    {
        public uint ServiceType;
        public uint CurrentState;
        public uint ControlsAccepted;
        public uint Win32ExitCode;
        public uint ServiceSpecificExitCode;
        public uint CheckPoint;
        public uint WaitHint;
    }

    /// <summary>
    /// Laid out like the Unicode explicit-access structure, with the trustee embedded by value.
    /// </summary>
    private struct ExplicitAccess
    {
        public uint AccessPermissions;
        public uint AccessMode;
        public uint Inheritance;
        public Trustee Trustee;
    }

    /// <summary>
    /// Name holds a pointer to the binary SID because the trustee form is set to SID.
    /// </summary>
    private struct Trustee
    {
        public IntPtr MultipleTrustee;
        public uint MultipleTrusteeOperation;
        public uint TrusteeForm;
        public uint TrusteeType;
        public IntPtr Name;
    }
}
