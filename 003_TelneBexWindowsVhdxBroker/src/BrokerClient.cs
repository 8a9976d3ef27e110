/*
 * Runs the client side of the broker exchange: it reads one bounded UTF-8 JSON operation from
 * standard input, connects to a named pipe and checks who runs the pipe server before writing
 * anything to it. It then requests a challenge, validates it and sends a single broker request
 * carrying the challenge ID and nonce. Finally it prints the broker's response to standard output.
 * Both directions use newline-terminated JSON with size limits from BrokerProtocol. Identity
 * failures share one generic code unless diagnostic mode is on; diagnostic mode also stops right
 * after the identity check.
 */
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace TelneBex.WindowsVhdxBroker;

/// <summary>
/// Operation fields taken from standard input and copied unchanged into the broker request.
/// PrivateChallengeBase64 is optional and stays null when the JSON omits it.
/// </summary>
internal sealed record ClientOperation(
    string Operation,
    string RequestId,
    string LeaseId,
    int CapacityMiB,
    string? PrivateChallengeBase64 = null);

internal static class BrokerClient
{
    /// <summary>
    /// Returns 0 when the broker response is Ok and 1 when it is not. In diagnostic mode it returns
    /// 0 once the server identity is verified, without starting the challenge exchange; every other
    /// failure is raised as BrokerException.
    /// </summary>
    public static int Run(string pipeName, string expectedServerSid, bool diagnostic = false)
    {
        var inputText = ReadBoundedStandardInput();
        ClientOperation clientOperation;
        try
        {
            // A JSON literal null deserializes to null; it is turned into a JsonException so that
            // it gets the same schema-invalid code as malformed input.
            clientOperation = JsonSerializer.Deserialize<ClientOperation>(
                inputText,
                BrokerProtocol.JsonOptions) ??
                throw new JsonException();
        }
        catch (JsonException)
        {
            throw new BrokerException(
                "CLIENT_REQUEST_SCHEMA_INVALID",
                "The native client request is invalid.");
        }
        // Identification level lets the server identify this client but not impersonate it.
        using var pipe = new NamedPipeClientStream(
            ".",
            pipeName,
            PipeDirection.InOut,
            PipeOptions.WriteThrough,
            TokenImpersonationLevel.Identification);
        // Waits at most 10000 ms for the server; on timeout the call throws rather than hanging.
        pipe.Connect(10000);
        // The identity check runs before the first write, so no request bytes reach a server that
        // fails it.
        VerifyServer(pipe, expectedServerSid, diagnostic);
        if (diagnostic)
        {
            Console.Out.WriteLine(
                JsonSerializer.Serialize(
                    new { diagnostic = true, code = "SERVER_IDENTITY_VERIFIED" },
                    BrokerProtocol.JsonOptions));
            return 0;
        }
        // Byte mode, because messages are framed by the trailing newline and not by pipe message
        // boundaries.
        pipe.ReadMode = PipeTransmissionMode.Byte;
        Write(pipe, new ChallengeRequest("challenge", BrokerProtocol.ProtocolVersion));
        var challenge = Deserialize<ChallengeResponse>(
            Read(pipe),
            "CHALLENGE_RESPONSE_INVALID");
        // The challenge is accepted only if it is Ok, matches the protocol version, has a
        // hyphenated "D"-format GUID ID, carries a nonce that decodes to exactly 32 bytes and has
        // an expiry still in the future.
        if (!challenge.Ok ||
            challenge.SchemaVersion != BrokerProtocol.ProtocolVersion ||
            !Guid.TryParseExact(challenge.ChallengeId, "D", out _) ||
            Convert.FromBase64String(challenge.Nonce).Length != 32 ||
            DateTimeOffset.Parse(challenge.ExpiresAt) <= DateTimeOffset.UtcNow)
        {
            throw new BrokerException(
                "CHALLENGE_RESPONSE_INVALID",
                "The broker challenge response is invalid.");
        }
        // The nonce is sent back as the same base64 string that was received, which ties the
        // request to this challenge.
        var request = new BrokerRequest(
            BrokerProtocol.ProtocolVersion,
            clientOperation.Operation,
            clientOperation.RequestId,
            challenge.ChallengeId,
            challenge.Nonce,
            clientOperation.LeaseId,
            clientOperation.CapacityMiB,
            clientOperation.PrivateChallengeBase64);
        Write(pipe, request);
        var response = Deserialize<BrokerResponse>(Read(pipe), "BROKER_RESPONSE_INVALID");
        // The RequestId must always be echoed. LeaseId is only compared on success, so an error
        // response may carry any lease ID.
        if (response.SchemaVersion != BrokerProtocol.ProtocolVersion ||
            response.RequestId != clientOperation.RequestId ||
            (response.Ok && response.LeaseId != clientOperation.LeaseId))
        {
            throw new BrokerException(
                "BROKER_RESPONSE_INVALID",
                "The broker response version is invalid.");
        }
        // The response is re-serialized with the protocol options rather than passed on as raw
        // text; Ok alone decides the exit code.
        Console.Out.WriteLine(JsonSerializer.Serialize(response, BrokerProtocol.JsonOptions));
        return response.Ok ? 0 : 1;
    }

    /// <summary>
    /// A process ID of 0 counts as unavailable. The pipe owner is checked for every expected SID.
    /// For LocalSystem the code then requires session 0 and matching image hashes, and returns
    /// early. For any other SID it opens the server process and compares its token user SID.
    /// </summary>
    private static void VerifyServer(
        NamedPipeClientStream pipe,
        string expectedSid,
        bool diagnostic)
    {
        if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var pid) || pid == 0)
        {
            throw IdentityFailure(
                diagnostic,
                "DIAG_PIPE_SERVER_PID_UNAVAILABLE",
                "The named-pipe server process is unavailable.");
        }
        VerifyPipeOwner(pipe.SafePipeHandle, expectedSid, diagnostic);
        var systemSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null).Value;
        if (expectedSid == systemSid)
        {
            // A nonzero session ID is reported as a mismatch; for example, a server in session 1
            // gives DIAG_PIPE_SESSION_MISMATCH. Otherwise a failed query gives
            // DIAG_PIPE_SESSION_QUERY_FAILED.
            if (!GetNamedPipeServerSessionId(
                    pipe.SafePipeHandle,
                    out var serverSessionId) ||
                serverSessionId != 0)
            {
                if (serverSessionId != 0)
                {
                    throw IdentityFailure(
                        diagnostic,
                        "DIAG_PIPE_SESSION_MISMATCH",
                        "The broker must run in the Windows service session.");
                }
                throw IdentityFailure(
                    diagnostic,
                    "DIAG_PIPE_SESSION_QUERY_FAILED",
                    "The broker service session cannot be queried.");
            }
            // Hashes the fixed service image and this client's own executable; the check passes
            // only when both files are byte-identical.
            var expectedPath = FixedServiceBinaryPath();
            var clientPath = Environment.ProcessPath ??
                             throw IdentityFailure(
                                 diagnostic,
                                 "DIAG_CLIENT_IMAGE_UNAVAILABLE",
                                 "The broker client image is unavailable.");
            if (!File.Exists(expectedPath))
            {
                throw IdentityFailure(
                    diagnostic,
                    "DIAG_FIXED_SERVICE_PATH_UNAVAILABLE",
                    "The fixed broker service image is unavailable.");
            }
            byte[] expectedHash;
            byte[] actualHash;
            try
            {
                using var expectedImage = File.OpenRead(expectedPath);
                using var actualImage = File.OpenRead(clientPath);
                expectedHash = SHA256.HashData(expectedImage);
                actualHash = SHA256.HashData(actualImage);
            }
            catch (IOException)
            {
                throw IdentityFailure(
                    diagnostic,
                    "DIAG_FIXED_SERVICE_IMAGE_READ_FAILED",
                    "The broker service image cannot be read.");
            }
            catch (UnauthorizedAccessException)
            {
                throw IdentityFailure(
                    diagnostic,
                    "DIAG_FIXED_SERVICE_IMAGE_READ_FAILED",
                    "The broker service image cannot be read.");
            }
            // Comparison time does not depend on where the two hashes first differ.
            if (!CryptographicOperations.FixedTimeEquals(expectedHash, actualHash))
            {
                throw IdentityFailure(
                    diagnostic,
                    "DIAG_FIXED_SERVICE_IMAGE_MISMATCH",
                    "The broker service image does not match the pinned native client.");
            }
            return;
        }
        // Uses the process ID obtained above. On failure the handle is invalid, and the next check
        // catches that.
        using var process = OpenProcess(
            Program.ProcessQueryLimitedInformation,
            false,
            pid);
        if (process.IsInvalid)
        {
            throw IdentityFailure(
                diagnostic,
                "DIAG_SERVER_PROCESS_QUERY_FAILED",
                "The named-pipe server process cannot be queried.");
        }
        if (!OpenProcessToken(process, 0x0008, out var token))
        {
            throw IdentityFailure(
                diagnostic,
                "DIAG_SERVER_TOKEN_QUERY_FAILED",
                "The named-pipe server token is unavailable.");
        }
        // The token stays open while WindowsIdentity reads it. A null User cannot equal the
        // expected SID.
        using (token)
        using (var identity = new WindowsIdentity(token.DangerousGetHandle()))
        {
            if (!string.Equals(identity.User?.Value, expectedSid, StringComparison.Ordinal))
            {
                throw IdentityFailure(
                    diagnostic,
                    "DIAG_SERVER_TOKEN_SID_MISMATCH",
                    "The named-pipe server is not the expected security principal.");
            }
        }
    }

    /// <summary>
    /// On success GetSecurityInfo returns a nonzero descriptor buffer, and the owner pointer points
    /// into it. The owner SID is therefore converted to a string before the finally block frees the
    /// descriptor with LocalFree. A nonzero status is a Win32 error code.
    /// </summary>
    private static void VerifyPipeOwner(
        SafePipeHandle pipe,
        string expectedSid,
        bool diagnostic)
    {
        var status = GetSecurityInfo(
            pipe,
            Program.SecurityObjectTypeKernel,
            1,
            out var owner,
            out _,
            out _,
            out _,
            out var descriptor);
        if (status != 0 || owner == IntPtr.Zero || descriptor == IntPtr.Zero)
        {
            throw IdentityFailure(
                diagnostic,
                "DIAG_PIPE_OWNER_QUERY_FAILED",
                "The named-pipe owner cannot be queried.");
        }
        try
        {
            var actual = new SecurityIdentifier(owner).Value;
            if (!string.Equals(actual, expectedSid, StringComparison.Ordinal))
            {
                throw IdentityFailure(
                    diagnostic,
                    "DIAG_PIPE_OWNER_SID_MISMATCH",
                    "The named-pipe owner is not the expected security principal.");
            }
        }
        finally
        {
            LocalFree(descriptor);
        }
    }

    /// <summary>
    /// Outside diagnostic mode every identity failure uses SERVER_IDENTITY_REJECTED, so only the
    /// message tells the failures apart.
    /// </summary>
    private static BrokerException IdentityFailure(
        bool diagnostic,
        string diagnosticCode,
        string message) =>
        new(diagnostic ? diagnosticCode : "SERVER_IDENTITY_REJECTED", message);

    /// <summary>
    /// Chooses the expected service image by this executable's file name, case-insensitively.
    /// TelneBexTrustedVerifierVhdxBroker.exe maps to the TrustedVerifier\bin path under Program
    /// Files; any other name, including a null process path, maps to the VhdxBroker path.
    /// </summary>
    private static string FixedServiceBinaryPath()
    {
        var clientName = Path.GetFileName(Environment.ProcessPath ?? "");
        if (!string.Equals(
                clientName,
                "TelneBexTrustedVerifierVhdxBroker.exe",
                StringComparison.OrdinalIgnoreCase))
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "TelneBex",
                "VhdxBroker",
                "TelneBex.WindowsVhdxBroker.exe");
        }
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "TelneBex",
            "TrustedVerifier",
            "bin",
            "TelneBexTrustedVerifierVhdxBroker.exe");
    }

    /// <summary>
    /// Reads to end of input in 1024-byte chunks and throws as soon as the total would exceed
    /// MaximumMessageBytes, before buffering that chunk.
    /// </summary>
    private static string ReadBoundedStandardInput()
    {
        using var input = Console.OpenStandardInput();
        using var memory = new MemoryStream();
        var buffer = new byte[1024];
        while (true)
        {
            var read = input.Read(buffer);
            if (read == 0)
            {
                break;
            }
            if (memory.Length + read > BrokerProtocol.MaximumMessageBytes)
            {
                throw new BrokerException(
                    "CLIENT_REQUEST_TOO_LARGE",
                    "The native client request is too large.");
            }
            memory.Write(buffer, 0, read);
        }
        try
        {
            // The encoding throws on invalid byte sequences instead of substituting characters,
            // which yields the encoding-invalid code.
            return new System.Text.UTF8Encoding(false, true).GetString(memory.ToArray());
        }
        catch (System.Text.DecoderFallbackException)
        {
            throw new BrokerException(
                "CLIENT_REQUEST_ENCODING_INVALID",
                "The native client request is not canonical UTF-8.");
        }
    }

    /// <summary>
    /// Reads one byte at a time so it never consumes past the terminating newline, which it drops.
    /// End of stream before the newline means the broker disconnected. A NUL byte, or a line longer
    /// than MaximumResponseBytes, is rejected.
    /// </summary>
    private static string Read(Stream stream)
    {
        using var memory = new MemoryStream();
        while (true)
        {
            var value = stream.ReadByte();
            if (value < 0)
            {
                throw new BrokerException(
                    "BROKER_DISCONNECTED",
                    "The broker disconnected.");
            }
            if (value == '\n')
            {
                break;
            }
            if (value == 0 || memory.Length >= BrokerProtocol.MaximumResponseBytes)
            {
                throw new BrokerException(
                    "BROKER_RESPONSE_INVALID",
                    "The broker response is invalid or too large.");
            }
            memory.WriteByte((byte)value);
        }
        return new System.Text.UTF8Encoding(false, true).GetString(memory.ToArray());
    }

    private static T Deserialize<T>(string json, string code)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(json, BrokerProtocol.JsonOptions) ??
                   throw new JsonException();
        }
        catch (JsonException)
        {
            throw new BrokerException(
                code,
                "The broker response schema is invalid.");
        }
    }

    /// <summary>
    /// The size limit counts the appended newline. Flush pushes the full line to the server before
    /// the caller blocks on Read.
    /// </summary>
    private static void Write(Stream stream, object value)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(value, BrokerProtocol.JsonOptions) + "\n");
        if (bytes.Length > BrokerProtocol.MaximumMessageBytes)
        {
            throw new BrokerException(
                "CLIENT_REQUEST_TOO_LARGE",
                "The broker request is too large.");
        }
        stream.Write(bytes);
        stream.Flush();
    }

    /// <summary>
    /// The SafeHandle parameters and return values let the runtime release the native handles when
    /// they are disposed.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetNamedPipeServerProcessId(
        SafePipeHandle pipe,
        out uint serverProcessId);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetNamedPipeServerSessionId(
        SafePipeHandle pipe,
        out uint serverSessionId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(
        uint desiredAccess,
        [MarshalAs(UnmanagedType.Bool)] bool inheritHandle,
        uint processId);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool OpenProcessToken(
        SafeProcessHandle process,
        uint desiredAccess,
        out SafeAccessTokenHandle token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern uint GetSecurityInfo(
        SafePipeHandle handle,
        uint objectType,
        uint securityInfo,
        out IntPtr owner,
        out IntPtr group,
        out IntPtr dacl,
        out IntPtr sacl,
        out IntPtr securityDescriptor);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr memory);
}
