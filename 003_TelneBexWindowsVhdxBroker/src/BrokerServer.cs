/*
 * Runs the broker's one named pipe and serves its clients one after another. RunAsync accepts a
 * connection. ServeAsync then checks the client process's token, sends a challenge, reads one
 * request bound to that challenge, passes it to VirtualDiskManager or PrivateRuntimeAttestor and
 * writes one response. After that the pipe is disconnected for the next client. ReadAsync and
 * WriteAsync frame each message as a single newline-terminated line and enforce the protocol's
 * size limits. The manager is shared by every connection and lives as long as the server, so a
 * lease created by one client stays until it is released or the server is disposed.
 */
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace TelneBex.WindowsVhdxBroker;

/// <summary>
/// Serves the protocol BrokerClient speaks, one connection at a time, on a pipe that admits only
/// the authorized SID and LocalSystem: newline-terminated UTF-8 JSON, a challenge first, then one
/// request bound to it.
/// </summary>
internal sealed class BrokerServer(BrokerConfig config, bool singleUse) : IDisposable
{
    /// <summary>
    /// One manager serves the server's whole lifetime, so a lease created on one connection can be
    /// released on a later one.
    /// </summary>
    private readonly VirtualDiskManager manager = new(config);

    public async Task RunAsync(CancellationToken cancellation)
    {
        // The pipe is created once and reused for every connection; with singleUse the loop body
        // runs once and RunAsync returns after the first client.
        await using var pipe = CreatePipe();
        try
        {
            do
            {
                var connected = false;
                // Cancellation while waiting or serving escapes to the outer catch, which ends
                // RunAsync quietly; every other error, including a BrokerException from the
                // identity check, is swallowed by the filter below.
                try
                {
                    await pipe.WaitForConnectionAsync(cancellation);
                    connected = true;
                    await ServeAsync(pipe, cancellation);
                }
                catch (Exception error) when (error is not OperationCanceledException || !cancellation.IsCancellationRequested)
                {
                    // A failed or abandoned connection ends that connection only.
                }
                // The same instance then waits for the next client. .NET disconnects only a pipe it
                // saw connected; one whose client left before it was accepted is disconnected here.
                if (connected) pipe.Disconnect();
                else DisconnectNamedPipe(pipe.SafePipeHandle);
            }
            while (!singleUse);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
    }

    public void Dispose() => manager.Dispose();

    /// <summary>
    /// Only the authorized SID (read/write) and LocalSystem (full control) get access entries, so
    /// no other account can open the pipe.
    /// </summary>
    private NamedPipeServerStream CreatePipe()
    {
        var security = new PipeSecurity();
        // The owner is the server's own account, which is what the client pins.
        security.SetOwner(WindowsIdentity.GetCurrent().User!);
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(config.AuthorizedSid), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        // A maximum of one instance plus FirstPipeInstance makes creation fail if a pipe with this
        // name already exists. The in and out buffers are sized to the largest request and
        // response.
        return NamedPipeServerStreamAcl.Create(
            config.PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.WriteThrough | PipeOptions.FirstPipeInstance,
            BrokerProtocol.MaximumMessageBytes, BrokerProtocol.MaximumResponseBytes, security);
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken cancellation)
    {
        // Runs before any byte is read; a rejected client gets no reply, because the
        // BrokerException leaves ServeAsync and RunAsync drops the connection.
        var clientProcessId = AuthorizedClientProcessId(pipe);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The client has ChallengeTtl to send its hello; the linked token also fires when the
        // server is shutting down.
        timeout.CancelAfter(BrokerProtocol.ChallengeTtl);
        ChallengeRequest? hello = null;
        try { hello = JsonSerializer.Deserialize<ChallengeRequest>(await ReadAsync(pipe, timeout.Token), BrokerProtocol.JsonOptions); }
        catch (JsonException) { }
        // The hello needs both the challenge operation and the exact protocol version; malformed
        // JSON or a JSON null leaves hello null and gets the same single failure reply.
        if (hello is not { Operation: "challenge", SchemaVersion: BrokerProtocol.ProtocolVersion })
        {
            await WriteAsync(pipe, new ChallengeResponse(false, BrokerProtocol.ProtocolVersion, "", "", "", "CHALLENGE_REQUEST_INVALID"), cancellation);
            return;
        }
        var challengeId = Guid.NewGuid().ToString("D");
        var nonce = BrokerProtocol.NewNonce();
        var expires = DateTimeOffset.UtcNow.Add(BrokerProtocol.ChallengeTtl);
        await WriteAsync(pipe, new ChallengeResponse(true, BrokerProtocol.ProtocolVersion, challengeId, nonce, expires.ToString("O")), cancellation);

        // CancelAfter restarts the timer, so the request gets a fresh ChallengeTtl to arrive,
        // while the expiry check below still counts from when the challenge was issued.
        timeout.CancelAfter(BrokerProtocol.ChallengeTtl);
        var json = await ReadAsync(pipe, timeout.Token);
        // Read before validation so that a request refused by ParseAndValidateRequest is still
        // answered under its own id; a successful parse replaces it with the validated id.
        var requestId = RequestIdOf(json);
        BrokerResponse response;
        try
        {
            var request = BrokerProtocol.ParseAndValidateRequest(json, challengeId, nonce, config);
            requestId = request.RequestId;
            if (DateTimeOffset.UtcNow >= expires)
                throw new BrokerException("CHALLENGE_EXPIRED", "The broker challenge has expired.");
            // The operation's result becomes the response payload, and release yields null. The
            // probe gets the challenge's expiry as its deadline, so a probe that outlasts the
            // challenge fails.
            object? hardQuota = request.Operation switch
            {
                "create" => manager.Create(request.LeaseId, request.CapacityMiB),
                "release" => Release(request.LeaseId),
                "probe" or "private-quota-probe" => manager.ProbePrivateQuota(expires),
                "attest-private" => PrivateRuntimeAttestor.Attest(config, manager, clientProcessId, request.PrivateChallengeBase64!),
                _ => throw new BrokerException("REQUEST_INVALID", "The broker operation is unknown.")
            };
            response = new BrokerResponse(true, BrokerProtocol.ProtocolVersion, requestId, request.LeaseId, hardQuota, null);
        }
        catch (BrokerException error)
        {
            response = BrokerProtocol.Failure(requestId, error.Code);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // Any other fault is reported under one generic code without its message; cancellation
            // passes through to RunAsync with no reply.
            response = BrokerProtocol.Failure(requestId, "BROKER_OPERATION_FAILED");
        }
        // The reply is written under the server token, not the request timeout, so a slow
        // operation is still answered.
        await WriteAsync(pipe, response, cancellation);
    }

    /// <summary>
    /// Turns the void Release into a value so that it fits the operation switch.
    /// </summary>
    private object? Release(string leaseId)
    {
        manager.Release(leaseId);
        return null;
    }

    /// <summary>
    /// The pipe's ACL already keeps other accounts out; the client process's own token must also
    /// be the authorized SID's. Answers the client's process id.
    /// </summary>
    private uint AuthorizedClientProcessId(NamedPipeServerStream pipe)
    {
        // A process id of 0 is treated as unavailable.
        if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var processId) || processId == 0)
            throw new BrokerException("CLIENT_IDENTITY_REJECTED", "The pipe client process is unavailable.");
        using var process = OpenProcess(Program.ProcessQueryLimitedInformation, false, processId);
        if (process.IsInvalid || !OpenProcessToken(process, 0x0008, out var token))
            throw new BrokerException("CLIENT_IDENTITY_REJECTED", "The pipe client token is unavailable.");
        using (token)
        using (var identity = new WindowsIdentity(token.DangerousGetHandle()))
        {
            // The token's user SID must match the configured SID string exactly (ordinal
            // comparison).
            if (!string.Equals(identity.User?.Value, config.AuthorizedSid, StringComparison.Ordinal))
                throw new BrokerException("CLIENT_IDENTITY_REJECTED", "The pipe client is not the authorized principal.");
        }
        return processId;
    }

    /// <summary>
    /// The request id as sent, so that even a refused request is answered under its own id.
    /// </summary>
    private static string RequestIdOf(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            // A missing or non-string requestId yields the empty string, and so does JSON that
            // does not parse.
            return document.RootElement.TryGetProperty("requestId", out var id) && id.ValueKind == JsonValueKind.String
                ? id.GetString()! : "";
        }
        catch (JsonException)
        {
            return "";
        }
    }

    /// <summary>
    /// Reads one byte at a time so that nothing past the newline is taken from the pipe. The
    /// newline is dropped, and a NUL byte or a line longer than MaximumMessageBytes is refused. The
    /// decoder throws on invalid UTF-8 instead of substituting characters.
    /// </summary>
    private static async Task<string> ReadAsync(Stream stream, CancellationToken cancellation)
    {
        using var memory = new MemoryStream();
        var next = new byte[1];
        while (true)
        {
            if (await stream.ReadAsync(next, cancellation) == 0)
                throw new BrokerException("CLIENT_DISCONNECTED", "The client disconnected.");
            if (next[0] == '\n') break;
            if (next[0] == 0 || memory.Length >= BrokerProtocol.MaximumMessageBytes)
                throw new BrokerException("REQUEST_TOO_LARGE", "The client message is invalid or too large.");
            memory.WriteByte(next[0]);
        }
        return new UTF8Encoding(false, true).GetString(memory.ToArray());
    }

    private static async Task WriteAsync(NamedPipeServerStream pipe, object value, CancellationToken cancellation)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value, BrokerProtocol.JsonOptions) + "\n");
        // Only a BrokerResponse that is too large is replaced, by a RESPONSE_TOO_LARGE failure
        // under the same request id; a challenge response is sent as it is.
        if (bytes.Length > BrokerProtocol.MaximumResponseBytes && value is BrokerResponse response)
            bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(
                BrokerProtocol.Failure(response.RequestId, "RESPONSE_TOO_LARGE"), BrokerProtocol.JsonOptions) + "\n");
        await pipe.WriteAsync(bytes, cancellation);
        await pipe.FlushAsync(cancellation);
        // Blocks until the client has read everything, so the Disconnect that follows in RunAsync
        // cannot discard an unread reply.
        pipe.WaitForPipeDrain();
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint clientProcessId);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DisconnectNamedPipe(SafePipeHandle pipe);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(
        uint desiredAccess, [MarshalAs(UnmanagedType.Bool)] bool inheritHandle, uint processId);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool OpenProcessToken(SafeProcessHandle process, uint desiredAccess, out SafeAccessTokenHandle token);
}
