/*
 * Tests the VHDX broker's request parsing and path rules without touching any disk. A create
 * request bound to one challenge id and nonce is parsed under a fixed config. Each single-field
 * change from that request must raise BrokerException with a given code. PathPolicy must refuse
 * non-local path forms, and any reparse point among the parts of a path that exist.
 */
using System.Text.Json;
using TelneBex.WindowsVhdxBroker;
using Xunit;

namespace TelneBex.Tests;

public class BrokerProtocolTests
{
    /// <summary>
    /// The rows below show the capacity range set by 16 and 2048: 15 and 2049 are refused.
    /// </summary>
    private static readonly BrokerConfig Config = new(
        BrokerProtocol.ProtocolVersion, "S-1-5-21-1000-1000-1000-1001", @"C:\ProgramData\TelneBex\VhdxBroker",
        "TelneBex.VhdxBroker.Test.unit", 16, 2048);
    /// <summary>
    /// Parse always passes these as the expected challenge and nonce, so a request carrying other
    /// values is not bound to them.
    /// </summary>
    private static readonly string ChallengeId = Guid.NewGuid().ToString("D");
    private static readonly string Nonce = BrokerProtocol.NewNonce();

    /// <summary>
    /// Returns a new dictionary each call, so one case's changes never leak into another.
    /// </summary>
    private static Dictionary<string, object?> Create() => new()
    {
        ["schemaVersion"] = BrokerProtocol.ProtocolVersion,
        ["operation"] = "create",
        ["requestId"] = Guid.NewGuid().ToString("D"),
        ["challengeId"] = ChallengeId,
        ["nonce"] = Nonce,
        ["leaseId"] = Guid.NewGuid().ToString("D"),
        ["capacityMiB"] = 64
    };

    private static BrokerRequest Parse(Dictionary<string, object?> request) =>
        BrokerProtocol.ParseAndValidateRequest(JsonSerializer.Serialize(request), ChallengeId, Nonce, Config);

    [Fact]
    public void ValidCreateBoundToTheChallengePasses()
    {
        var request = Create();
        var parsed = Parse(request);
        // The cast to object? lets the parsed lease id be compared with the dictionary's object
        // value.
        Assert.Equal(("create", request["leaseId"], 64), (parsed.Operation, (object?)parsed.LeaseId, parsed.CapacityMiB));
    }

    [Theory]
    [InlineData("unknown member", "REQUEST_SCHEMA_INVALID")]
    [InlineData("other challenge", "REQUEST_INVALID")]
    [InlineData("non-canonical nonce", "REQUEST_INVALID")]
    [InlineData("other nonce", "REQUEST_INVALID")]
    [InlineData("capacity below range", "REQUEST_INVALID")]
    [InlineData("capacity above range", "REQUEST_INVALID")]
    [InlineData("release with another capacity", "REQUEST_INVALID")]
    [InlineData("attest without challenge", "PRIVATE_CHALLENGE_INVALID")]
    [InlineData("attest with short challenge", "PRIVATE_CHALLENGE_INVALID")]
    [InlineData("private challenge on create", "REQUEST_INVALID")]
    public void RequestsNotBoundOrOutOfRangeAreRefused(string change, string code)
    {
        var request = Create();
        // The standard base64 alphabet, whose index order is what the bit flip acts on.
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
        switch (change)
        {
            case "unknown member": request["extra"] = 1; break;
            case "other challenge": request["challengeId"] = Guid.NewGuid().ToString("D"); break;
            // The last character before '=' carries two padding bits; setting one keeps the bytes.
            case "non-canonical nonce": request["nonce"] = Nonce[..42] + alphabet[alphabet.IndexOf(Nonce[42]) ^ 1] + "="; break;
            case "other nonce": request["nonce"] = BrokerProtocol.NewNonce(); break;
            case "capacity below range": request["capacityMiB"] = 15; break;
            case "capacity above range": request["capacityMiB"] = 2049; break;
            case "release with another capacity": request["operation"] = "release"; break;
            // Capacity 16 sits at the low end of the range, so only the missing challenge can
            // cause the refusal.
            case "attest without challenge": request["operation"] = "attest-private"; request["capacityMiB"] = 16; break;
            case "attest with short challenge":
                request["operation"] = "attest-private";
                request["capacityMiB"] = 16;
                // 63 characters, one short of the 64 that the create case below uses.
                request["privateChallengeBase64"] = new string('A', 63);
                break;
            // A private challenge on create is refused even at a 64-character length.
            case "private challenge on create": request["privateChallengeBase64"] = new string('A', 64); break;
        }
        // The Code property, not the message, carries the error code.
        Assert.Equal(code, Assert.Throws<BrokerException>(() => Parse(request)).Code);
    }
}

public class PathPolicyTests
{
    [Theory]
    [InlineData("relative")]
    [InlineData(@"\\server\share")]
    [InlineData(@"\\?\C:\device")]
    [InlineData(@"C:\safe:ads")]
    public void SelfTestForbiddenPathsAreRefused(string path)
    {
        // Each path is refused before any file-system access: a relative path, a UNC share, a
        // device path and an alternate data stream.
        Assert.Equal("PATH_INVALID", Assert.Throws<BrokerException>(() => PathPolicy.StrictLocalPath(path)).Code);
    }

    [Fact]
    public void ReparsePointInTheChainIsRefused()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var plain = Directory.CreateDirectory(Path.Combine(root, "plain")).FullName;
        // The missing tail under a plain directory must not throw, so parts that do not exist yet
        // are allowed.
        PathPolicy.RejectExistingReparseChain(Path.Combine(plain, "missing", "file"));
        var link = Path.Combine(root, "link");
        // A symbolic link to the same plain directory puts a reparse point in the chain, and only
        // that difference makes the second call throw.
        Directory.CreateSymbolicLink(link, plain);
        Assert.Equal("PATH_REPARSE_REJECTED", Assert.Throws<BrokerException>(
            () => PathPolicy.RejectExistingReparseChain(Path.Combine(link, "missing", "file"))).Code);
    }
}
