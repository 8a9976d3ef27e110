namespace TelneBex.WindowsDeviceIdentity;

using System.Text.Json.Serialization;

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
