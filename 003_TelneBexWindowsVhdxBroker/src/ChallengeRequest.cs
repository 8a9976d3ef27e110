/*
 * First message the client writes, asking the broker for a challenge.
 */
namespace TelneBex.WindowsVhdxBroker;

internal sealed record ChallengeRequest(string Operation, string SchemaVersion);
