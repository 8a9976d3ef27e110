/*
 * Defines the message records and validation rules for a challenge-bound broker protocol. The
 * broker hands out a challenge whose nonce comes from NewNonce. The client's JSON request is then
 * checked by ParseAndValidateRequest against that challenge id and nonce and against the capacity
 * bounds of a config already accepted by ValidateConfig. Every rejection is a BrokerException
 * carrying a stable code, and Failure wraps such a code into a response with no lease or quota.
 */
using System.Security.Cryptography;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace TelneBex.WindowsVhdxBroker;

internal sealed record ChallengeResponse(bool Ok, string SchemaVersion, string ChallengeId, string Nonce, string ExpiresAt, string? ErrorCode = null);
internal sealed record BrokerRequest(string SchemaVersion, string Operation, string RequestId, string ChallengeId, string Nonce, string LeaseId, int CapacityMiB, string? PrivateChallengeBase64 = null);
internal sealed record BrokerResponse(bool Ok, string SchemaVersion, string RequestId, string? LeaseId, object? HardQuota, string? ErrorCode);
/// <summary>
/// Code is the machine-readable error identifier, while the message stays human-readable.
/// </summary>
internal sealed class BrokerException(string code, string message) : Exception(message) { public string Code { get; } = code; }

internal static partial class BrokerProtocol
{
    public const string ProtocolVersion = "telnebex-vhdx-broker/1";
    public const string LeaseVersion = "telnebex-hard-quota-lease/1";
    public const int MaximumMessageBytes = 8192;
    public const int MaximumResponseBytes = 16384;
    public static readonly TimeSpan ChallengeTtl = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Names are matched case-sensitively in camelCase, and unknown properties are disallowed, so a
    /// request with any extra field fails deserialization and is reported as
    /// REQUEST_SCHEMA_INVALID.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = false, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };

    /// <summary>
    /// Allows 1 to 64 characters: a letter or digit first, then letters, digits, dots or hyphens.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9.-]{0,63}$", RegexOptions.CultureInvariant)]
    private static partial Regex PipeNamePattern();

    public static BrokerConfig ValidateConfig(BrokerConfig value)
    {
        // Every config failure, a null config included, uses the same code and message, so callers
        // cannot tell which check failed.
        if (value is null) throw new BrokerException("BROKER_CONFIG_INVALID", "The broker configuration is invalid.");
        SecurityIdentifier serviceSid;
        try { serviceSid = new SecurityIdentifier(value.AuthorizedSid); }
        catch (ArgumentException) { throw new BrokerException("BROKER_CONFIG_INVALID", "The broker configuration is invalid."); }
        // Config checks: the authorized SID must not be LocalSystem. The pipe name must match the
        // pattern and either be one of the two fixed names or begin with the ordinal
        // "TelneBex.VhdxBroker.Test." prefix. The minimum must be 16–256 MiB, the maximum 16–2048
        // MiB, and the minimum must not exceed the maximum.
        if (value.SchemaVersion != ProtocolVersion || serviceSid.IsWellKnown(WellKnownSidType.LocalSystemSid) || !PipeNamePattern().IsMatch(value.PipeName) || value.PipeName is not ("TelneBex.VhdxBroker.v1" or "TelneBex.Verifier.VhdxBroker.v1") && !value.PipeName.StartsWith("TelneBex.VhdxBroker.Test.", StringComparison.Ordinal) || value.MinimumCapacityMiB is < 16 or > 256 || value.MaximumCapacityMiB is < 16 or > 2048 || value.MinimumCapacityMiB > value.MaximumCapacityMiB)
            throw new BrokerException("BROKER_CONFIG_INVALID", "The broker configuration is invalid.");
        // The owned root is checked last, once the pipe name is known to be valid, because the
        // path check also receives the pipe name.
        PathPolicy.ValidateOwnedRoot(value.OwnedRoot, value.PipeName);
        return value;
    }

    public static BrokerRequest ParseAndValidateRequest(string json, string challengeId, string nonce, BrokerConfig config)
    {
        BrokerRequest request;
        // A JSON literal null deserializes to null, so it is turned into a JsonException and
        // reported as a schema error.
        try { request = JsonSerializer.Deserialize<BrokerRequest>(json, JsonOptions) ?? throw new JsonException(); }
        catch (JsonException) { throw new BrokerException("REQUEST_SCHEMA_INVALID", "The broker request schema is invalid."); }
        // Both ids must be canonical lowercase "D" GUIDs such as
        // 3f2504e0-4f89-11d3-9a0c-0305e82c3301, so an uppercase copy is rejected. Capacity bounds
        // are inclusive, and FixedTimeEquals compares the nonces in time that does not depend on
        // their content.
        if (request.SchemaVersion != ProtocolVersion || request.Operation is not ("create" or "release" or "probe" or "private-quota-probe" or "attest-private") || !Guid.TryParseExact(request.RequestId, "D", out _) || request.RequestId != request.RequestId.ToLowerInvariant() || request.ChallengeId != challengeId || !CryptographicOperations.FixedTimeEquals(Convert.FromBase64String(nonce), DecodeNonce(request.Nonce)) || !Guid.TryParseExact(request.LeaseId, "D", out _) || request.LeaseId != request.LeaseId.ToLowerInvariant() || request.CapacityMiB < config.MinimumCapacityMiB || request.CapacityMiB > config.MaximumCapacityMiB)
            throw new BrokerException("REQUEST_INVALID", "The broker request is invalid or not bound to this challenge.");
        // Only create chooses a size. With a minimum of 16, a release carrying 32 is rejected even
        // though 32 lies within the configured range.
        if (request.Operation != "create" && request.CapacityMiB != config.MinimumCapacityMiB)
            throw new BrokerException("REQUEST_INVALID", "Non-create requests use the minimum canonical capacity value.");
        if (request.Operation == "attest-private")
        {
            // The limit is on the base64 text length (64 to 4096 characters), and the text is not
            // decoded here.
            if (request.PrivateChallengeBase64 is null || request.PrivateChallengeBase64.Length is < 64 or > 4096)
                throw new BrokerException("PRIVATE_CHALLENGE_INVALID", "The server identity challenge is required.");
        }
        else if (request.PrivateChallengeBase64 is not null)
            throw new BrokerException("REQUEST_INVALID", "Only runtime attestation accepts a server identity challenge.");
        return request;
    }

    /// <summary>
    /// 32 random bytes encode to 44 base64 characters ending in a single '=' pad.
    /// </summary>
    public static string NewNonce() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    private static byte[] DecodeNonce(string value)
    {
        try
        {
            // Whitespace is rejected up front because Convert.FromBase64String skips it and would
            // otherwise accept padded variants.
            if (value is null || value.Length != 44 || !value.EndsWith('=') || value.Any(char.IsWhiteSpace)) throw new FormatException();
            var decoded = Convert.FromBase64String(value);
            // The round trip rejects non-canonical encodings, such as nonzero trailing bits before
            // the '=', so each nonce has exactly one accepted text.
            if (decoded.Length != 32 || Convert.ToBase64String(decoded) != value) throw new FormatException();
            return decoded;
        }
        catch (FormatException) { throw new BrokerException("REQUEST_INVALID", "The broker nonce is invalid."); }
    }

    public static BrokerResponse Failure(string requestId, string code) => new(false, ProtocolVersion, requestId, null, null, code);
}
