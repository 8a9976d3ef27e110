using System.Text.Json.Serialization;
using TelneBex.WindowsDeviceIdentity;

namespace TelneBex.WindowsDeviceIdentity;

[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow)]
[JsonSerializable(typeof(Request))]
[JsonSerializable(typeof(PcrSelectionRequest))]
[JsonSerializable(typeof(PcrSelectionResponse))]
[JsonSerializable(typeof(EnsureResponse))]
[JsonSerializable(typeof(EnsureAkResponse))]
[JsonSerializable(typeof(SignResponse))]
[JsonSerializable(typeof(QuoteResponse))]
[JsonSerializable(typeof(ReadPublicResponse))]
[JsonSerializable(typeof(TransientQuoteResponse))]
[JsonSerializable(typeof(CredentialActivationResponse))]
[JsonSerializable(typeof(DeleteResponse))]
internal partial class IdentityJsonContext : JsonSerializerContext;
