using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelneBex.WindowsVhdxBroker;

internal sealed record ChallengeRequest(string Operation, string SchemaVersion);
