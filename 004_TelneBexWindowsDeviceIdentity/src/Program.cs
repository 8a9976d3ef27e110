/*
 * Runs as a one-shot helper that reads one JSON request from standard input, carries out one
 * device-identity operation and prints one JSON line, exiting with 0 on success and 1 on failure.
 * The key operations ensure, ensure-ak, sign and delete-qa work on named keys in CNG's platform
 * crypto provider. The TPM operations build TPM 2.0 command buffers by hand with TpmWriter, send
 * them through the TBS API, and check each reply field by field with TpmReader. Every failure
 * reaches the caller as an IDENTITY_ error code. The transient-AK operations keep one TBS context
 * open across several commands and flush every handle they create.
 */
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TelneBex.WindowsDeviceIdentity;

/// <summary>
/// Holds every operation as a static method. Main checks the request, dispatches on its operation
/// string and writes exactly one JSON line, whether the operation succeeds or fails.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Upper bound on request bytes read from stdin. Requests of 0 or 1 byte are also refused,
    /// because the smallest JSON object, {}, takes 2 bytes.
    /// </summary>
    private const int MaxRequestBytes = 65536;
    /// <summary>
    /// Every CNG key here is looked up, created and deleted in this provider only. The ensure
    /// responses report TPM_BACKED storage and echo this provider's name.
    /// </summary>
    private static readonly CngProvider PlatformProvider =
        CngProvider.MicrosoftPlatformCryptoProvider;

    /// <summary>
    /// Checks the request in layers before dispatch: the byte size, the JSON shape, then
    /// per-operation rules on which fields must or must not be present. The catch block turns any
    /// exception into an ok:false line, so a caller always gets parseable JSON and an exit code.
    /// </summary>
    public static int Main()
    {
        try
        {
            using var stream = new MemoryStream();
            // All of stdin is read before the size check, so the whole request must arrive and the
            // input must be closed before any parsing starts.
            Console.OpenStandardInput().CopyTo(stream);
            if (stream.Length < 2 || stream.Length > MaxRequestBytes)
                throw new InvalidOperationException(
                    "IDENTITY_REQUEST_INVALID");

            // Deserializes with the IdentityJsonContext type info. A literal null document yields
            // null and is refused here. Malformed JSON throws a non-IDENTITY exception, which the
            // catch reports as IDENTITY_PROVIDER_FAILED.
            var request = JsonSerializer.Deserialize(
                  stream.ToArray(),
                  IdentityJsonContext.Default.Request)
              ?? throw new InvalidOperationException(
                    "IDENTITY_REQUEST_INVALID");
            if (string.IsNullOrWhiteSpace(request.Operation))
                throw new InvalidOperationException("IDENTITY_REQUEST_INVALID");

            var operation = request.Operation;
            // Operations that name a CNG key must supply a name that passes ValidateKeyName. A
            // missing name throws IDENTITY_KEY_NAME_INVALID at this point.
            if (operation is "ensure" or "ensure-ak" or "sign" or "delete-qa")
                ValidateKeyName(
                    request.KeyName
                    ?? throw new InvalidOperationException(
                        "IDENTITY_KEY_NAME_INVALID"));
            // KeyName! cannot be null here, because the previous check already threw for ensure-ak
            // without a name. The ordinal prefix test keeps ensure-ak from opening or creating
            // keys outside the AK namespace. For example, a name with the QA prefix fails with
            // IDENTITY_AK_NAMESPACE_INVALID.
            if (operation == "ensure-ak"
                && !request.KeyName!.StartsWith(
                    "TelneBex.AK.",
                    StringComparison.Ordinal))
                throw new InvalidOperationException(
                    "IDENTITY_AK_NAMESPACE_INVALID");
            // The or-patterns bind tighter than &&, so this reads as: for any of these five TPM
            // operations, a KeyName or PayloadBase64 is an error rather than being ignored.
            // read-pcr is one of the five.
            if (operation is "quote" or "read-public" or "read-pcr"
                or "quote-transient-ak"
                or "activate-credential-transient-ak"
                && (request.KeyName is not null
                    || request.PayloadBase64 is not null))
                throw new InvalidOperationException(
                    "IDENTITY_TPM_REQUEST_INVALID");
            // quote-transient-ak creates its own AK, so it refuses the AkHandle used by quote and
            // the PublicHandle used by read-public.
            if (operation == "quote-transient-ak"
                && (request.AkHandle.HasValue || request.PublicHandle.HasValue))
                throw new InvalidOperationException(
                    "IDENTITY_TPM_REQUEST_INVALID");
            // Credential activation accepts only its own fields. PCR selection, nonce, signature
            // scheme and the quote handles are all refused.
            if (operation == "activate-credential-transient-ak"
                && (request.AkHandle.HasValue
                    || request.PublicHandle.HasValue
                    || request.PcrSelection is not null
                    || request.NonceBase64 is not null
                    || request.SignatureScheme is not null))
                throw new InvalidOperationException(
                    "IDENTITY_TPM_REQUEST_INVALID");

            // read-pcr is answered before the switch because ReadPcr returns finished JSON text
            // from Utf8JsonWriter, not a record for SerializeResponse.
            if (operation == "read-pcr")
            {
                Console.WriteLine(ReadPcr(request));
                return 0;
            }

            // Each known operation returns its own response record. A name that got past the
            // checks above but matches no branch, such as a misspelt operation, ends in
            // IDENTITY_OPERATION_INVALID.
            object response = operation switch
            {
                "ensure" => Ensure(request.KeyName!),
                "ensure-ak" => EnsureAk(request.KeyName!),
                "sign" => Sign(request.KeyName!, request.PayloadBase64),
                "delete-qa" => DeleteQa(request.KeyName!),
                "quote" => Quote(request),
                "quote-transient-ak" => QuoteWithTransientAk(request),
                "activate-credential-transient-ak"
                    => ActivateCredentialWithTransientAk(request),
                "read-public" => ReadPublic(request),
                _ => throw new InvalidOperationException(
                    "IDENTITY_OPERATION_INVALID")
            };
            // A string result is printed as it is. A record goes through SerializeResponse, which
            // needs a case for the same operation name; otherwise it throws inside the try and the
            // caller gets an error line.
            Console.WriteLine(response is string rawJson
                ? rawJson
                : SerializeResponse(operation, response));
            return 0;
        }
        catch (Exception ex)
        {
            // Only InvalidOperationException messages that start with IDENTITY_ pass through as
            // codes, so no other exception text reaches the output. Failures to load tbs.dll or
            // its entry points, and SEH exceptions, become IDENTITY_TBS_UNAVAILABLE. Everything
            // else, including JSON and CNG errors, becomes IDENTITY_PROVIDER_FAILED.
            var code = ex is InvalidOperationException
                && ex.Message.StartsWith(
                    "IDENTITY_",
                    StringComparison.Ordinal)
                ? ex.Message
                : ex is DllNotFoundException
                    or EntryPointNotFoundException
                    or SEHException
                    ? "IDENTITY_TBS_UNAVAILABLE"
                    : "IDENTITY_PROVIDER_FAILED";
            // The code is interpolated with no JSON escaping. Every IDENTITY_ code thrown in this
            // file is a literal or a literal with an X8-formatted number, so it holds only
            // letters, digits and underscores.
            Console.WriteLine(
                $$"""{"ok":false,"errorCode":"{{code}}"}""");
            return 1;
        }
    }

    /// <summary>
    /// Picks the type info that matches the record each operation returns. If an operation and its
    /// record type ever disagree, the cast throws InvalidCastException, which Main reports as
    /// IDENTITY_PROVIDER_FAILED.
    /// </summary>
    private static string SerializeResponse(string operation, object response)
    {
        return operation switch
        {
            "ensure" => JsonSerializer.Serialize(
                (EnsureResponse)response,
                IdentityJsonContext.Default.EnsureResponse),
            "ensure-ak" => JsonSerializer.Serialize(
                (EnsureAkResponse)response,
                IdentityJsonContext.Default.EnsureAkResponse),
            "sign" => JsonSerializer.Serialize(
                (SignResponse)response,
                IdentityJsonContext.Default.SignResponse),
            "quote" => JsonSerializer.Serialize(
                (QuoteResponse)response,
                IdentityJsonContext.Default.QuoteResponse),
            "quote-transient-ak" => JsonSerializer.Serialize(
                (TransientQuoteResponse)response,
                IdentityJsonContext.Default.TransientQuoteResponse),
            "activate-credential-transient-ak" => JsonSerializer.Serialize(
                (CredentialActivationResponse)response,
                IdentityJsonContext.Default.CredentialActivationResponse),
            "read-public" => JsonSerializer.Serialize(
                (ReadPublicResponse)response,
                IdentityJsonContext.Default.ReadPublicResponse),
            "delete-qa" => JsonSerializer.Serialize(
                (DeleteResponse)response,
                IdentityJsonContext.Default.DeleteResponse),
            _ => throw new InvalidOperationException(
                "IDENTITY_OPERATION_INVALID")
        };
    }

    /// <summary>
    /// Opens the named key, or creates it if missing, and returns its public key as
    /// SubjectPublicKeyInfo DER in base64. The fingerprint is lowercase hex of SHA-256 over those
    /// SPKI bytes, always 64 characters. Repeated calls with one name return the same key.
    /// </summary>
    private static EnsureResponse Ensure(string keyName)
    {
        using var key = OpenOrCreate(keyName);
        using var ecdsa = new ECDsaCng(key);
        var spki = ecdsa.ExportSubjectPublicKeyInfo();
        var fingerprint = Convert.ToHexStringLower(
            SHA256.HashData(spki));
        return new EnsureResponse(
                  Ok: true,
                  Algorithm: "ECDSA_P256_SHA256",
                  Storage: "TPM_BACKED",
                  ProofKind: "TPM_KEY_POSSESSION",
                  Provider: PlatformProvider.Provider,
                  UserProtected: false,
                  PublicKeySpkiBase64: Convert.ToBase64String(spki),
                  PublicKeyFingerprint: fingerprint);
    }

    /// <summary>
    /// Follows the same OpenOrCreate, SPKI and fingerprint path as Ensure; only the response fields
    /// differ. It reports a non-exportable platform key that is not attestation eligible. Main has
    /// already enforced the AK name prefix.
    /// </summary>
    private static EnsureAkResponse EnsureAk(string keyName)
    {
        using var key = OpenOrCreate(keyName);
        using var ecdsa = new ECDsaCng(key);
        var spki = ecdsa.ExportSubjectPublicKeyInfo();
        var fingerprint = Convert.ToHexStringLower(
            SHA256.HashData(spki));
        return new EnsureAkResponse(
            Ok: true,
            Algorithm: "ECDSA_P256_SHA256",
            Storage: "TPM_BACKED",
            ProofKind: "TPM_KEY_POSSESSION",
            CapabilityProfile: "CNG_PLATFORM_NON_EXPORTABLE",
            AttestationEligible: false,
            ExportBlocked: true,
            Provider: PlatformProvider.Provider,
            UserProtected: false,
            PublicKeySpkiBase64: Convert.ToBase64String(spki),
            PublicKeyFingerprint: fingerprint);
    }

    /// <summary>
    /// Signs only with an existing key. CngKey.Open throws when the name is unknown, and Main
    /// reports that as IDENTITY_PROVIDER_FAILED, so ensure or ensure-ak must have created the key
    /// first.
    /// </summary>
    private static SignResponse Sign(
        string keyName,
        string? payloadBase64)
    {
        if (string.IsNullOrWhiteSpace(payloadBase64))
            throw new InvalidOperationException("IDENTITY_PAYLOAD_INVALID");
        byte[] payload;
        try
        {
            // Any decode failure, including the FormatException from bad base64, is folded into
            // the single payload error code.
            payload = Convert.FromBase64String(payloadBase64);
        }
        catch
        {
            throw new InvalidOperationException("IDENTITY_PAYLOAD_INVALID");
        }

        // The decoded payload must be 32 to 16384 bytes. For example, 24 base64 characters decode
        // to 18 bytes and are refused.
        if (payload.Length < 32 || payload.Length > 16384)
            throw new InvalidOperationException("IDENTITY_PAYLOAD_INVALID");

        using var key = CngKey.Open(
            keyName,
            PlatformProvider,
            CngKeyOpenOptions.None);
        using var ecdsa = new ECDsaCng(key);
        // The P1363 format is r followed by s, each fixed at 32 bytes on P-256, so a valid
        // signature here is exactly 64 bytes. Any other length ends in IDENTITY_SIGNATURE_INVALID.
        var signature = ecdsa.SignData(
              payload,
              HashAlgorithmName.SHA256,
              DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        if (signature.Length != 64)
            throw new InvalidOperationException("IDENTITY_SIGNATURE_INVALID");
        return new SignResponse(
            Ok: true,
            SignatureBase64: Convert.ToBase64String(signature),
            SignatureFormat: "IEEE_P1363");
    }

    /// <summary>
    /// Quotes SHA-256 PCRs with a key already loaded at the caller's AkHandle, authorized by an
    /// empty password. ParseQuoteResponse then requires the returned attestation to carry this
    /// nonce and the requested PCR mask.
    /// </summary>
    private static QuoteResponse Quote(Request request)
    {
        // A missing or zero AK handle is refused before any TPM traffic.
        if (!request.AkHandle.HasValue || request.AkHandle.Value == 0)
            throw new InvalidOperationException("IDENTITY_TPM_AK_REQUIRED");
        if (request.PcrSelection is null)
            throw new InvalidOperationException(
                "IDENTITY_TPM_PCR_SELECTION_REQUIRED");
        var selection = NormalizePcrSelection(request.PcrSelection);
        // Decoding caps the nonce at 64 bytes, and the next check also requires at least 16. That
        // allows 16 to 64 raw bytes, which is 24 to 88 base64 characters.
        var nonce = DecodeCanonicalBase64(
            request.NonceBase64,
            maxBytes: 64,
            errorCode: "IDENTITY_TPM_NONCE_INVALID");
        if (nonce.Length is < 16 or > 64)
            throw new InvalidOperationException("IDENTITY_TPM_NONCE_INVALID");
        var signatureScheme = NormalizeSignatureScheme(
            request.SignatureScheme);

        // The one-shot Submit opens and closes a TBS context for this single command, because
        // nothing is created here that must stay loaded for a later command.
        var response = TbsTransport.Submit(BuildQuoteCommand(
            request.AkHandle.Value,
            nonce,
            selection,
            signatureScheme));
        var parsed = ParseQuoteResponse(response, nonce, selection);
        return new QuoteResponse(
            Ok: true,
            Method: "TPM2_QUOTE",
            AttestationDataBase64: Convert.ToBase64String(
                parsed.AttestationData),
            SignatureBase64: Convert.ToBase64String(parsed.Signature),
            SignatureFormat: "TPMT_SIGNATURE",
            PcrSelection: new PcrSelectionResponse(
                HashAlg: "sha256",
                Pcrs: selection.Pcrs),
            AkHandle: request.AkHandle.Value);
    }

    /// <summary>
    /// Builds the JSON by hand, echoing the selection and then one entry per PCR, each holding a
    /// 32-byte SHA-256 digest as base64.
    /// </summary>
    private static string ReadPcr(Request request)
    {
        if (request.PcrSelection is null)
            throw new InvalidOperationException(
                "IDENTITY_TPM_PCR_SELECTION_REQUIRED");
        var selection = NormalizePcrSelection(request.PcrSelection);
        // PCR_Read answers at most eight digests, so a larger selection is read eight PCRs at a
        // time.
        var values = new Dictionary<int, byte[]>();
        // Each chunk gets its own mask from NormalizePcrSelection and its own one-shot TBS
        // context. For example, PCRs 0 to 9 become a read of 0..7 and then a read of 8 and 9 with
        // mask bytes 00, 03, 00.
        foreach (var pcrs in selection.Pcrs.Chunk(8))
        {
            var part = NormalizePcrSelection(new PcrSelectionRequest("sha256", pcrs));
            foreach (var (pcr, value) in ParsePcrReadResponse(
                TbsTransport.Submit(BuildPcrReadCommand(part)),
                part))
                values.Add(pcr, value);
        }
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteBoolean("ok", true);
            writer.WritePropertyName("pcrSelection");
            writer.WriteStartObject();
            writer.WriteString("hashAlg", "sha256");
            writer.WritePropertyName("pcrs");
            writer.WriteStartArray();
            // pcrSelection echoes the normalized list, which is sorted ascending and may differ in
            // order from the request.
            foreach (var pcr in selection.Pcrs)
                writer.WriteNumberValue(pcr);
            writer.WriteEndArray();
            writer.WriteEndObject();
            writer.WritePropertyName("pcrValues");
            writer.WriteStartArray();
            foreach (var value in values)
            {
                writer.WriteStartObject();
                writer.WriteNumber("pcr", value.Key);
                writer.WriteBase64String("value", value.Value);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Reads the public area, name and qualified name at any handle with TPM2_ReadPublic, which
    /// needs no authorization. The bytes are returned as base64 without any check of the key type
    /// or template.
    /// </summary>
    private static ReadPublicResponse ReadPublic(Request request)
    {
        if (!request.PublicHandle.HasValue || request.PublicHandle.Value == 0)
            throw new InvalidOperationException(
                "IDENTITY_TPM_PUBLIC_HANDLE_REQUIRED");

        var response = TbsTransport.Submit(
            BuildReadPublicCommand(request.PublicHandle.Value));
        var parsed = ParseReadPublicResponse(response);
        return new ReadPublicResponse(
            Ok: true,
            Method: "TPM2_PUBLIC_READ",
            PublicHandle: request.PublicHandle.Value,
            PublicAreaBase64:
                Convert.ToBase64String(parsed.PublicArea),
            NameBase64: Convert.ToBase64String(parsed.Name),
            QualifiedNameBase64:
                Convert.ToBase64String(parsed.QualifiedName));
    }

    /// <summary>
    /// Creates a primary ECDSA P-256 restricted signing key under the endorsement hierarchy,
    /// confirms it with ReadPublic, quotes PCRs with it and flushes it. Only the ECDSA scheme is
    /// accepted, because the key template is ECC.
    /// </summary>
    private static TransientQuoteResponse QuoteWithTransientAk(Request request)
    {
        if (request.PcrSelection is null)
            throw new InvalidOperationException(
                "IDENTITY_TPM_PCR_SELECTION_REQUIRED");
        var selection = NormalizePcrSelection(request.PcrSelection);
        var nonce = DecodeCanonicalBase64(
            request.NonceBase64,
            maxBytes: 64,
            errorCode: "IDENTITY_TPM_NONCE_INVALID");
        if (nonce.Length is < 16 or > 64)
            throw new InvalidOperationException(
                "IDENTITY_TPM_NONCE_INVALID");
        if (NormalizeSignatureScheme(request.SignatureScheme)
            != TpmConstants.TpmAlgEcdsa)
            throw new InvalidOperationException(
                "IDENTITY_TPM_SIGNATURE_SCHEME_INVALID");

        // One context serves every step. The one-shot TbsTransport.Submit closes its context after
        // each command, while the handle from CreatePrimary must remain usable by the commands
        // that follow.
        using var context = TbsTransport.CreateContext();
        var create = ParseCreatePrimaryResponse(
            context.Submit(BuildCreatePrimarySigningAkCommand()));
        // The try starts only after CreatePrimary has succeeded, so the finally flushes a handle
        // that actually exists.
        try
        {
            var readbackResponse = context.Submit(
                BuildReadPublicCommand(create.Handle));
            var readback = ParseReadPublicResponse(readbackResponse);
            // Reading the key back confirms that the handle refers to the object whose public area
            // and name CreatePrimary reported, before any quote is signed with it.
            if (!CryptographicOperations.FixedTimeEquals(
                    create.PublicArea,
                    readback.PublicArea)
                || !CryptographicOperations.FixedTimeEquals(
                    create.Name,
                    readback.Name))
                throw new InvalidOperationException(
                    "IDENTITY_TPM_AK_PUBLIC_MISMATCH");
            // ParseCreatePrimaryResponse leaves QualifiedName empty, so the value is taken from
            // the ReadPublic reply.
            create = create with
            {
                QualifiedName = readback.QualifiedName
            };

            var quoteResponse = context.Submit(BuildQuoteCommand(
                create.Handle,
                nonce,
                selection,
                TpmConstants.TpmAlgEcdsa));
            var quote = ParseQuoteResponse(
                quoteResponse,
                nonce,
                selection);
            // The SPKI and fingerprint are computed in the same form Ensure uses for CNG keys:
            // lowercase SHA-256 hex over SPKI DER. Fingerprints from the two paths are therefore
            // directly comparable.
            var spki = ExportEccPublicKeySpki(create.PublicArea);
            var fingerprint = Convert.ToHexStringLower(SHA256.HashData(spki));
            // A failed flush throws while Handle is still set, so the finally tries once more
            // through TryFlush before the error reaches Main.
            context.SubmitAndRequireSuccess(
                BuildFlushContextCommand(create.Handle),
                "IDENTITY_TPM_FLUSH_FAILED");
            // Zeroing the handle after a confirmed flush keeps the finally from flushing a handle
            // that has already been released.
            create = create with { Handle = 0 };
            return new TransientQuoteResponse(
                Ok: true,
                Method: "TPM2_QUOTE",
                Algorithm: "TPM2_CREATEPRIMARY_TRANSIENT_ENDORSEMENT",
                TransientHandle: true,
                Persisted: false,
                TpmKeyReusedForEncryption: false,
                CredentialActivation: "pending",
                PrivateBlobPresent: false,
                ChallengeIssued: true,
                QuoteBoundToAkPublic: true,
                HierarchyMaterial: "endorsement",
                AkPublicAreaBase64:
                    Convert.ToBase64String(create.PublicArea),
                AkNameBase64: Convert.ToBase64String(create.Name),
                AkQualifiedNameBase64:
                    Convert.ToBase64String(create.QualifiedName),
                AkPublicKeySpkiBase64: Convert.ToBase64String(spki),
                AkPublicKeyFingerprint: fingerprint,
                AttestationDataBase64:
                    Convert.ToBase64String(quote.AttestationData),
                SignatureBase64: Convert.ToBase64String(quote.Signature),
                SignatureFormat: "TPMT_SIGNATURE",
                PcrSelection: new PcrSelectionResponse("sha256", selection.Pcrs));
        }
        finally
        {
            if (create.Handle != 0)
                context.TryFlush(create.Handle);
        }
    }

    /// <summary>
    /// Recreates the transient endorsement AK and proves, by public area, name and SPKI
    /// fingerprint, that it is the AK the caller expects. It then runs TPM2_ActivateCredential with
    /// the AK as the activated object and the persistent EK as the decrypting key. The AK is
    /// authorized by an empty password. The EK is authorized by a policy session that PolicySecret
    /// has satisfied on the endorsement hierarchy.
    /// </summary>
    private static CredentialActivationResponse ActivateCredentialWithTransientAk(
        Request request)
    {
        if (!request.EkHandle.HasValue
            || request.EkHandle.Value == 0
            || string.IsNullOrWhiteSpace(request.ExpectedAkNameBase64)
            || string.IsNullOrWhiteSpace(request.ExpectedAkPublicAreaBase64)
            || string.IsNullOrWhiteSpace(request.ExpectedAkPublicKeyFingerprint)
            || string.IsNullOrWhiteSpace(request.CredentialBlobBase64)
            || string.IsNullOrWhiteSpace(request.EncryptedSecretBase64))
            throw new InvalidOperationException(
                "IDENTITY_TPM_CREDENTIAL_ACTIVATION_INPUT_INVALID");
        // The fingerprint must be exactly 64 lowercase hex digits, the form
        // Convert.ToHexStringLower produces. Uppercase input is refused here rather than failing
        // the later ordinal comparison.
        if (!Regex.IsMatch(
                request.ExpectedAkPublicKeyFingerprint,
                "^[a-f0-9]{64}$",
                RegexOptions.CultureInvariant))
            throw new InvalidOperationException(
                "IDENTITY_TPM_CREDENTIAL_ACTIVATION_INPUT_INVALID");

        // Each field is canonical base64 with its own byte cap and its own error code, so a
        // failure shows which field was malformed.
        var expectedName = DecodeCanonicalBase64(
            request.ExpectedAkNameBase64,
            maxBytes: 1024,
            errorCode: "IDENTITY_TPM_AK_NAME_INVALID");
        var expectedPublicArea = DecodeCanonicalBase64(
            request.ExpectedAkPublicAreaBase64,
            maxBytes: 16 * 1024,
            errorCode: "IDENTITY_TPM_AK_PUBLIC_INVALID");
        var credentialBlob = DecodeCanonicalBase64(
            request.CredentialBlobBase64,
            maxBytes: 16 * 1024,
            errorCode: "IDENTITY_TPM_CREDENTIAL_BLOB_INVALID");
        var encryptedSecret = DecodeCanonicalBase64(
            request.EncryptedSecretBase64,
            maxBytes: 1024,
            errorCode: "IDENTITY_TPM_CREDENTIAL_SECRET_INVALID");
        // Lower bounds after decoding. The name must be 2 to 66 bytes, that is, a 2-byte algorithm
        // id plus a digest of up to 64 bytes. The public area needs at least 16 bytes, the blob at
        // least 4 and the secret at least 16.
        if (expectedName.Length is < 2 or > 66
            || expectedPublicArea.Length < 16
            || credentialBlob.Length < 4
            || encryptedSecret.Length < 16)
            throw new InvalidOperationException(
                "IDENTITY_TPM_CREDENTIAL_ACTIVATION_INPUT_INVALID");
        // The EK handle's top byte must be 0x81, the TPM 2.0 persistent-object range. For example,
        // 0x81010001 passes and 0x80000001 fails.
        if ((request.EkHandle.Value & 0xFF00_0000) != 0x8100_0000)
            throw new InvalidOperationException(
                "IDENTITY_TPM_EK_HANDLE_INVALID");

        using var context = TbsTransport.CreateContext();
        // Uses the same fixed template as quote-transient-ak. A primary key made from the same
        // template and hierarchy seed on the same TPM comes out identical, which is why expected
        // values from an earlier quote can match.
        var akCreated = ParseCreatePrimaryResponse(
            context.Submit(BuildCreatePrimarySigningAkCommand()));
        // Zero means no session is open, and the finally flushes only a nonzero session handle.
        uint policySessionHandle = 0;
        try
        {
            var readback = ParseReadPublicResponse(
                context.Submit(BuildReadPublicCommand(akCreated.Handle)));
            // Four constant-time comparisons. The readback against creation proves the handle is
            // the created key, and creation against the caller's values proves it is the expected
            // AK. Any mismatch stops the method before a session is started.
            if (!CryptographicOperations.FixedTimeEquals(
                    akCreated.PublicArea,
                    readback.PublicArea)
                || !CryptographicOperations.FixedTimeEquals(
                    akCreated.Name,
                    readback.Name)
                || !CryptographicOperations.FixedTimeEquals(
                    akCreated.PublicArea,
                    expectedPublicArea)
                || !CryptographicOperations.FixedTimeEquals(
                    akCreated.Name,
                    expectedName))
                throw new InvalidOperationException(
                    "IDENTITY_TPM_AK_BINDING_MISMATCH");
            var spki = ExportEccPublicKeySpki(akCreated.PublicArea);
            var actualFingerprint = Convert.ToHexStringLower(SHA256.HashData(spki));
            if (!string.Equals(
                    actualFingerprint,
                    request.ExpectedAkPublicKeyFingerprint,
                    StringComparison.Ordinal))
                throw new InvalidOperationException(
                    "IDENTITY_TPM_AK_BINDING_MISMATCH");

            // In each of these three blocks, an InvalidOperationException already carries an
            // IDENTITY_ code from TBS submission or reply parsing and is rethrown unchanged. Any
            // other exception is given a step-specific code instead of falling through to Main's
            // generic mapping.
            try
            {
                // The caller nonce is 32 fresh random bytes, inside the 16 to 64 range that
                // BuildStartAuthSessionCommand enforces.
                policySessionHandle = ParseStartAuthSessionResponse(
                    context.Submit(BuildStartAuthSessionCommand(
                        RandomNumberGenerator.GetBytes(32)))).Handle;
            }
            catch (InvalidOperationException)
            {
                throw;
            }
            catch
            {
                throw new InvalidOperationException(
                    "IDENTITY_TPM_POLICY_SESSION_START_FAILED");
            }
            try
            {
                // PolicySecret, with the endorsement hierarchy authorized by an empty password,
                // updates the policy session. That session is then presented for the EK in
                // ActivateCredential.
                ParsePolicySecretResponse(
                    context.Submit(BuildPolicySecretCommand(
                        TpmConstants.TpmRhEndorsement,
                        policySessionHandle)));
            }
            catch (InvalidOperationException)
            {
                throw;
            }
            catch
            {
                throw new InvalidOperationException(
                    "IDENTITY_TPM_POLICY_SECRET_FAILED");
            }

            byte[] certInfo;
            try
            {
                // The AK handle goes first, as the object whose credential is activated, and the
                // EK handle second. The command carries one authorization entry for each, in the
                // same order.
                certInfo = ParseActivateCredentialResponse(
                    context.Submit(BuildActivateCredentialCommand(
                        akCreated.Handle,
                        request.EkHandle.Value,
                        policySessionHandle,
                        credentialBlob,
                        encryptedSecret)));
            }
            catch (InvalidOperationException)
            {
                throw;
            }
            catch
            {
                throw new InvalidOperationException(
                    "IDENTITY_TPM_CREDENTIAL_ACTIVATION_FAILED");
            }
            // The session is flushed first, then the AK. Each handle is zeroed right after its
            // flush succeeds, so the finally only retries whatever is still open.
            context.SubmitAndRequireSuccess(
                BuildFlushContextCommand(policySessionHandle),
                "IDENTITY_TPM_POLICY_SESSION_FLUSH_FAILED");
            policySessionHandle = 0;
            context.SubmitAndRequireSuccess(
                BuildFlushContextCommand(akCreated.Handle),
                "IDENTITY_TPM_FLUSH_FAILED");
            akCreated = akCreated with { Handle = 0 };

            // The with expression changed only Handle, so akCreated still holds the public area
            // and name that the response needs.
            return new CredentialActivationResponse(
                Ok: true,
                Method: "TPM2_CREDENTIAL_ACTIVATION",
                Algorithm: "TPM2_CREATEPRIMARY_TRANSIENT_ENDORSEMENT",
                TransientHandle: true,
                EkHandle: request.EkHandle.Value,
                AkPublicAreaBase64:
                    Convert.ToBase64String(akCreated.PublicArea),
                AkNameBase64: Convert.ToBase64String(akCreated.Name),
                AkPublicKeySpkiBase64: Convert.ToBase64String(spki),
                AkPublicKeyFingerprint: actualFingerprint,
                CertInfoBase64: Convert.ToBase64String(certInfo),
                ChallengeReceived: false,
                MasterSecretReceived: false);
        }
        finally
        {
            if (policySessionHandle != 0)
                context.TryFlush(policySessionHandle);
            if (akCreated.Handle != 0)
                context.TryFlush(akCreated.Handle);
        }
    }

    /// <summary>
    /// Holds the sorted, distinct PCR indexes from 0 to 23 and their 3-byte TPM selection bitmap.
    /// PCR_Read digests are matched to PCRs in the order of Pcrs.
    /// </summary>
    private sealed record NormalizedPcrSelection(int[] Pcrs, byte[] Mask);

    /// <summary>
    /// Only sha256 with 1 to 24 PCRs is accepted. Duplicates are refused rather than merged,
    /// because the distinct count must equal the input count.
    /// </summary>
    private static NormalizedPcrSelection NormalizePcrSelection(
        PcrSelectionRequest request)
    {
        if (request.HashAlg != "sha256"
            || request.Pcrs is null
            || request.Pcrs.Length is < 1 or > 24)
            throw new InvalidOperationException(
                "IDENTITY_TPM_PCR_SELECTION_INVALID");
        var pcrs = request.Pcrs.Distinct().OrderBy(value => value).ToArray();
        if (pcrs.Length != request.Pcrs.Length
            || pcrs.Any(value => value is < 0 or > 23))
            throw new InvalidOperationException(
                "IDENTITY_TPM_PCR_SELECTION_INVALID");
        var mask = new byte[3];
        // Sets bit pcr % 8 of byte pcr / 8. For example, PCRs 0, 7 and 10 give the bytes 0x81,
        // 0x04, 0x00.
        foreach (var pcr in pcrs)
            mask[pcr / 8] |= (byte)(1 << (pcr % 8));
        return new NormalizedPcrSelection(pcrs, mask);
    }

    /// <summary>
    /// Maps the request's scheme name to a TPM algorithm id. A null scheme defaults to ECDSA, and
    /// any other name throws.
    /// </summary>
    private static ushort NormalizeSignatureScheme(string? signatureScheme)
        => signatureScheme switch
        {
            null or "ecdsa-p256" => TpmConstants.TpmAlgEcdsa,
            "rsassa-2048" => TpmConstants.TpmAlgRsassa,
            _ => throw new InvalidOperationException(
                "IDENTITY_TPM_SIGNATURE_SCHEME_INVALID")
        };

    /// <summary>
    /// Decodes base64 and then requires the input to equal the re-encoding of the result. This
    /// refuses whitespace, line breaks and any other spelling that Convert.FromBase64String would
    /// also accept. Empty input, bad base64 and output longer than maxBytes all throw the given
    /// code.
    /// </summary>
    private static byte[] DecodeCanonicalBase64(
        string? value,
        int maxBytes,
        string errorCode)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new InvalidOperationException(errorCode);
        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(value);
        }
        catch
        {
            throw new InvalidOperationException(errorCode);
        }
        if (bytes.Length > maxBytes
            || Convert.ToBase64String(bytes) != value)
            throw new InvalidOperationException(errorCode);
        return bytes;
    }

    /// <summary>
    /// Serializes TPM2_Quote big-endian: the header, the AK handle, and one empty-password
    /// authorization. These are followed by the qualifying data, the signing scheme with SHA-256,
    /// and a single SHA-256 PCR selection of three mask bytes.
    /// </summary>
    private static byte[] BuildQuoteCommand(
        uint akHandle,
        byte[] nonce,
        NormalizedPcrSelection selection,
        ushort signatureScheme)
    {
        var writer = new TpmWriter();
        writer.WriteUInt16(TpmConstants.TpmStSessions);
        writer.WriteUInt32(0); // Patched after serialization.
        writer.WriteUInt32(TpmConstants.TpmCcQuote);
        writer.WriteUInt32(akHandle);
        writer.WriteUInt32(9); // Authorization area size.
        // The 9 bytes are a 4-byte session handle, a 2-byte empty nonce size, 1 attribute byte and
        // a 2-byte empty HMAC size.
        writer.WriteUInt32(TpmConstants.TpmRsPw);
        writer.WriteTpm2B([]); // Empty nonce.
        writer.WriteByte(0); // Session attributes.
        writer.WriteTpm2B([]); // Empty HMAC.

        writer.WriteTpm2B(nonce);
        writer.WriteUInt16(signatureScheme);
        writer.WriteUInt16(TpmConstants.TpmAlgSha256);
        writer.WriteUInt32(1); // One PCR selection tuple.
        writer.WriteUInt16(TpmConstants.TpmAlgSha256);
        // sizeofSelect is 3 because each mask covers PCRs 0 to 23.
        writer.WriteByte(3);
        writer.WriteBytes(selection.Mask);

        var command = writer.ToArray();
        // Overwrites the zero placeholder with the big-endian total length. HostToNetworkOrder
        // flips the int on little-endian hosts before BitConverter lays out its bytes, so a length
        // of 67 becomes 00 00 00 43 at offsets 2 to 5.
        BitConverter.GetBytes(
            IPAddress.HostToNetworkOrder(command.Length))
              .CopyTo(command, 2);
        return command;
    }

    /// <summary>
    /// PCR_Read needs no authorization, so the command is the header followed directly by one
    /// selection tuple.
    /// </summary>
    private static byte[] BuildPcrReadCommand(
        NormalizedPcrSelection selection)
    {
        var writer = new TpmWriter();
        writer.WriteUInt16(TpmConstants.TpmStNoSessions);
        writer.WriteUInt32(0);
        writer.WriteUInt32(TpmConstants.TpmCcPcrRead);
        writer.WriteUInt32(1);
        writer.WriteUInt16(TpmConstants.TpmAlgSha256);
        writer.WriteByte(3);
        writer.WriteBytes(selection.Mask);
        var command = writer.ToArray();
        WriteCommandSize(command);
        return command;
    }

    /// <summary>
    /// Checks the header and skips the 4-byte update counter. It then requires the TPM to echo
    /// exactly the requested selection before reading one 32-byte digest per PCR.
    /// </summary>
    private static Dictionary<int, byte[]> ParsePcrReadResponse(
        byte[] response,
        NormalizedPcrSelection expectedSelection)
    {
        var reader = new TpmReader(response);
        var tag = reader.ReadUInt16("IDENTITY_TPM_PCR_READ_RESPONSE_INVALID");
        var size = reader.ReadUInt32("IDENTITY_TPM_PCR_READ_RESPONSE_INVALID");
        var result = reader.ReadUInt32("IDENTITY_TPM_PCR_READ_RESPONSE_INVALID");
        // Tag, size and result failures share one code that embeds the result as eight hex digits.
        // A bad tag or size with a success result therefore yields the code ending in _00000000.
        if (tag != TpmConstants.TpmStNoSessions
            || size != response.Length
            || result != TpmConstants.TpmSuccess)
            throw new InvalidOperationException(
                $"IDENTITY_TPM_PCR_READ_FAILED_{result:X8}");
        _ = reader.ReadUInt32("IDENTITY_TPM_PCR_READ_RESPONSE_INVALID");
        if (reader.ReadUInt32("IDENTITY_TPM_PCR_READ_SELECTION_INVALID") != 1
            || reader.ReadUInt16("IDENTITY_TPM_PCR_READ_SELECTION_INVALID")
               != TpmConstants.TpmAlgSha256
            || reader.ReadByte("IDENTITY_TPM_PCR_READ_SELECTION_INVALID") != 3)
            throw new InvalidOperationException(
                "IDENTITY_TPM_PCR_READ_SELECTION_INVALID");
        var mask = reader.ReadBytes(
            3,
            "IDENTITY_TPM_PCR_READ_SELECTION_INVALID");
        if (!CryptographicOperations.FixedTimeEquals(
                mask,
                expectedSelection.Mask))
            throw new InvalidOperationException(
                "IDENTITY_TPM_PCR_READ_SELECTION_INVALID");
        var count = reader.ReadUInt32(
            "IDENTITY_TPM_PCR_READ_VALUES_INVALID");
        if (count != expectedSelection.Pcrs.Length)
            throw new InvalidOperationException(
                "IDENTITY_TPM_PCR_READ_VALUES_INVALID");
        var values = new Dictionary<int, byte[]>();
        // Digests are assigned in the ascending order of Pcrs, relying on the TPM listing them in
        // PCR order.
        foreach (var pcr in expectedSelection.Pcrs)
        {
            var value = reader.ReadTpm2B(
                64,
                "IDENTITY_TPM_PCR_READ_VALUES_INVALID");
            if (value.Length != 32)
                throw new InvalidOperationException(
                    "IDENTITY_TPM_PCR_READ_VALUES_INVALID");
            values.Add(pcr, value);
        }
        if (reader.Remaining != 0)
            throw new InvalidOperationException(
                "IDENTITY_TPM_PCR_READ_RESPONSE_INVALID");
        return values;
    }

    /// <summary>
    /// The size is fixed at 14: a 2-byte tag, 4-byte size, 4-byte command code and 4-byte handle.
    /// </summary>
    private static byte[] BuildReadPublicCommand(uint objectHandle)
    {
        var writer = new TpmWriter();
        writer.WriteUInt16(TpmConstants.TpmStNoSessions);
        writer.WriteUInt32(14);
        writer.WriteUInt32(TpmConstants.TpmCcReadPublic);
        writer.WriteUInt32(objectHandle);
        return writer.ToArray();
    }

    /// <summary>
    /// Builds TPM2_CreatePrimary under the endorsement hierarchy with an empty password. The
    /// template is an ECC P-256, ECDSA/SHA-256 restricted signing key with no policy and empty
    /// unique coordinates. ReadSigningAkPublic checks the TPM's output against these same template
    /// fields.
    /// </summary>
    private static byte[] BuildCreatePrimarySigningAkCommand()
    {
        // fixedTPM, fixedParent, sensitiveDataOrigin, userWithAuth, noDA,
        // restricted and sign.
        const uint akObjectAttributes = 0x00050472;
        var publicArea = new TpmWriter();
        publicArea.WriteUInt16(TpmConstants.TpmAlgEcc);
        publicArea.WriteUInt16(TpmConstants.TpmAlgSha256);
        publicArea.WriteUInt32(akObjectAttributes);
        publicArea.WriteTpm2B([]); // No policy.
        publicArea.WriteUInt16(TpmConstants.TpmAlgNull);
        publicArea.WriteUInt16(TpmConstants.TpmAlgEcdsa);
        publicArea.WriteUInt16(TpmConstants.TpmAlgSha256);
        publicArea.WriteUInt16(TpmConstants.TpmEccNistP256);
        publicArea.WriteUInt16(TpmConstants.TpmAlgNull);
        publicArea.WriteTpm2B([]); // X coordinate
        publicArea.WriteTpm2B([]); // Y coordinate

        var inSensitive = new TpmWriter();
        inSensitive.WriteTpm2B([]); // userAuth
        inSensitive.WriteTpm2B([]); // data

        var command = new TpmWriter();
        command.WriteUInt16(TpmConstants.TpmStSessions);
        command.WriteUInt32(0);
        command.WriteUInt32(TpmConstants.TpmCcCreatePrimary);
        command.WriteUInt32(TpmConstants.TpmRhEndorsement);
        command.WriteUInt32(9);
        command.WriteUInt32(TpmConstants.TpmRsPw);
        command.WriteTpm2B([]);
        command.WriteByte(0);
        command.WriteTpm2B([]);
        command.WriteTpm2B(inSensitive.ToArray());
        command.WriteTpm2B(publicArea.ToArray());
        command.WriteTpm2B([]); // outsideInfo
        command.WriteUInt32(0); // No creation PCRs.
        var bytes = command.ToArray();
        WriteCommandSize(bytes);
        return bytes;
    }

    /// <summary>
    /// Uses the same 14-byte layout as ReadPublic. FlushContext takes the handle as a plain
    /// parameter, so it needs no sessions.
    /// </summary>
    private static byte[] BuildFlushContextCommand(uint objectHandle)
    {
        var writer = new TpmWriter();
        writer.WriteUInt16(TpmConstants.TpmStNoSessions);
        writer.WriteUInt32(14);
        writer.WriteUInt32(TpmConstants.TpmCcFlushContext);
        writer.WriteUInt32(objectHandle);
        return writer.ToArray();
    }

    /// <summary>
    /// Starts an unsalted, unbound policy session with no parameter encryption and SHA-256 as the
    /// session hash. TPM_RH_NULL fills both tpmKey and bind.
    /// </summary>
    private static byte[] BuildStartAuthSessionCommand(byte[] nonceCaller)
    {
        if (nonceCaller.Length is < 16 or > 64)
            throw new InvalidOperationException(
                "IDENTITY_TPM_POLICY_SESSION_INVALID");
        var writer = new TpmWriter();
        writer.WriteUInt16(TpmConstants.TpmStNoSessions);
        writer.WriteUInt32(0); // Patched after serialization.
        writer.WriteUInt32(TpmConstants.TpmCcStartAuthSession);
        writer.WriteUInt32(TpmConstants.TpmRhNull); // tpmKey
        writer.WriteUInt32(TpmConstants.TpmRhNull); // bind
        writer.WriteTpm2B(nonceCaller);
        writer.WriteTpm2B([]); // encryptedSalt
        writer.WriteByte(TpmConstants.TpmSePolicy);
        writer.WriteUInt16(TpmConstants.TpmAlgNull); // symmetric
        writer.WriteUInt16(TpmConstants.TpmAlgSha256); // authHash
        var bytes = writer.ToArray();
        WriteCommandSize(bytes);
        return bytes;
    }

    /// <summary>
    /// authHandle is authorized by one empty-password session. The authorization area size is taken
    /// from the bytes actually written rather than hard-coded as 9.
    /// </summary>
    private static byte[] BuildPolicySecretCommand(
        uint authHandle,
        uint policySession)
    {
        var command = new TpmWriter();
        command.WriteUInt16(TpmConstants.TpmStSessions);
        command.WriteUInt32(0); // Patched after serialization.
        command.WriteUInt32(TpmConstants.TpmCcPolicySecret);
        command.WriteUInt32(authHandle);
        command.WriteUInt32(policySession);

        var authArea = new TpmWriter();
        WritePasswordSession(authArea);
        var authBytes = authArea.ToArray();
        command.WriteUInt32((uint)authBytes.Length);
        command.WriteBytes(authBytes);
        command.WriteTpm2B([]); // nonceTPM
        command.WriteTpm2B([]); // cpHashA
        command.WriteTpm2B([]); // policyRef
        command.WriteUInt32(0); // expiration

        var bytes = command.ToArray();
        WriteCommandSize(bytes);
        return bytes;
    }

    /// <summary>
    /// The authorization area holds two entries in handle order: a password session for
    /// activateHandle and the policy session for keyHandle. The credential blob and encrypted
    /// secret follow as TPM2B parameters.
    /// </summary>
    private static byte[] BuildActivateCredentialCommand(
        uint activateHandle,
        uint keyHandle,
        uint policySession,
        byte[] credentialBlob,
        byte[] encryptedSecret)
    {
        var command = new TpmWriter();
        command.WriteUInt16(TpmConstants.TpmStSessions);
        command.WriteUInt32(0); // Patched after serialization.
        command.WriteUInt32(TpmConstants.TpmCcActivateCredential);
        command.WriteUInt32(activateHandle);
        command.WriteUInt32(keyHandle);

        var authArea = new TpmWriter();
        WritePasswordSession(authArea);
        WritePolicySession(authArea, policySession);
        var authBytes = authArea.ToArray();
        command.WriteUInt32((uint)authBytes.Length);
        command.WriteBytes(authBytes);
        command.WriteTpm2B(credentialBlob);
        command.WriteTpm2B(encryptedSecret);
        var bytes = command.ToArray();
        WriteCommandSize(bytes);
        return bytes;
    }

    /// <summary>
    /// Writes one password-session entry with an empty nonce and HMAC and continueSession set, 9
    /// bytes in all.
    /// </summary>
    private static void WritePasswordSession(TpmWriter writer)
    {
        writer.WriteUInt32(TpmConstants.TpmRsPw);
        writer.WriteTpm2B([]);
        writer.WriteByte(TpmConstants.TpmSessionContinue);
        writer.WriteTpm2B([]);
    }

    /// <summary>
    /// Uses the same layout as a password entry but names the policy session handle. Zero is
    /// refused, so a session that was never opened cannot reach the TPM.
    /// </summary>
    private static void WritePolicySession(
        TpmWriter writer,
        uint policySession)
    {
        if (policySession == 0)
            throw new InvalidOperationException(
                "IDENTITY_TPM_POLICY_SESSION_INVALID");
        writer.WriteUInt32(policySession);
        writer.WriteTpm2B([]);
        writer.WriteByte(TpmConstants.TpmSessionContinue);
        writer.WriteTpm2B([]);
    }

    /// <summary>
    /// Applies the same big-endian length patch as BuildQuoteCommand. Every builder that writes a
    /// zero size must call this last, after all bytes are written.
    /// </summary>
    private static void WriteCommandSize(byte[] command)
        => BitConverter.GetBytes(IPAddress.HostToNetworkOrder(command.Length))
            .CopyTo(command, 2);

    private sealed record ParsedQuote(
        byte[] AttestationData,
        byte[] Signature);

    private sealed record ParsedReadPublic(
        byte[] PublicArea,
        byte[] Name,
        byte[] QualifiedName);

    /// <summary>
    /// ParseCreatePrimaryResponse leaves QualifiedName empty. Callers that need it take it from a
    /// ReadPublic reply.
    /// </summary>
    private sealed record ParsedCreatePrimary(
        uint Handle,
        byte[] PublicArea,
        byte[] Name,
        byte[] QualifiedName);

    private sealed record ParsedStartAuthSession(
        uint Handle,
        byte[] NonceTpm);

    /// <summary>
    /// Checks the header, isolates the parameter block, and splits it into the attestation TPM2B
    /// and the TPMT_SIGNATURE. It validates both and then consumes the single response session,
    /// refusing any trailing bytes.
    /// </summary>
    private static ParsedQuote ParseQuoteResponse(
        byte[] response,
        byte[] expectedNonce,
        NormalizedPcrSelection expectedSelection)
    {
        var reader = new TpmReader(response);
        var tag = reader.ReadUInt16("IDENTITY_TPM_QUOTE_RESPONSE_INVALID");
        var size = reader.ReadUInt32("IDENTITY_TPM_QUOTE_RESPONSE_INVALID");
        var result = reader.ReadUInt32("IDENTITY_TPM_QUOTE_RESPONSE_INVALID");
        if (size != response.Length
            || result != TpmConstants.TpmSuccess
            || tag != TpmConstants.TpmStSessions)
            throw new InvalidOperationException(
                $"IDENTITY_TPM_QUOTE_FAILED_{result:X8}");
        var parameterSize = reader.ReadUInt32(
            "IDENTITY_TPM_QUOTE_RESPONSE_INVALID");
        // parameterSize must leave room for at least a TPM2B length prefix and cannot exceed what
        // is left, so Take never reads past the reply.
        if (parameterSize < 2 || parameterSize > reader.Remaining)
            throw new InvalidOperationException(
                "IDENTITY_TPM_QUOTE_RESPONSE_INVALID");
        var parameters = reader.Take(
            (int)parameterSize,
            "IDENTITY_TPM_QUOTE_RESPONSE_INVALID");
        var attestationData = parameters.ReadTpm2B(
            8 * 1024,
            "IDENTITY_TPM_ATTESTATION_INVALID");
        // Every parameter byte after the attestation TPM2B is taken as the signature structure and
        // checked by ValidateSignature.
        var signature = parameters.ReadRemaining();
        if (parameters.Remaining != 0)
            throw new InvalidOperationException(
                "IDENTITY_TPM_QUOTE_RESPONSE_INVALID");
        ValidateAttestation(
            attestationData,
            expectedNonce,
            expectedSelection);
        ValidateSignature(signature);
        // Response authorization area: nonce, session attributes and HMAC.
        reader.ReadTpm2B(64, "IDENTITY_TPM_QUOTE_RESPONSE_INVALID");
        reader.ReadByte("IDENTITY_TPM_QUOTE_RESPONSE_INVALID");
        reader.ReadTpm2B(1024, "IDENTITY_TPM_QUOTE_RESPONSE_INVALID");
        if (reader.Remaining != 0)
            throw new InvalidOperationException(
                "IDENTITY_TPM_QUOTE_RESPONSE_INVALID");
        return new ParsedQuote(attestationData, signature);
    }

    /// <summary>
    /// Reads the transient handle and the parameter block: outPublic, creationData, creationHash,
    /// creationTicket and name. It then reads the response session and refuses trailing bytes, and
    /// finally checks the public area against the AK template. creationData and the ticket are read
    /// only to reach the name.
    /// </summary>
    private static ParsedCreatePrimary ParseCreatePrimaryResponse(
        byte[] response)
    {
        var reader = new TpmReader(response);
        var tag = reader.ReadUInt16("IDENTITY_TPM_CREATE_RESPONSE_INVALID");
        var size = reader.ReadUInt32("IDENTITY_TPM_CREATE_RESPONSE_INVALID");
        var result = reader.ReadUInt32("IDENTITY_TPM_CREATE_RESPONSE_INVALID");
        if (size != response.Length || result != TpmConstants.TpmSuccess)
            throw new InvalidOperationException(
                $"IDENTITY_TPM_CREATE_FAILED_{result:X8}");
        if (tag != TpmConstants.TpmStSessions)
            throw new InvalidOperationException(
                "IDENTITY_TPM_CREATE_TAG_INVALID");
        var handle = reader.ReadUInt32("IDENTITY_TPM_CREATE_HANDLE_INVALID");
        // The top byte must be 0x80, the transient-object handle range, so the caller has a handle
        // it must flush.
        if ((handle & 0xFF00_0000) != 0x8000_0000)
            throw new InvalidOperationException(
                "IDENTITY_TPM_CREATE_HANDLE_INVALID");
        var parameterSize = reader.ReadUInt32(
            "IDENTITY_TPM_CREATE_PARAMETERS_INVALID");
        if (parameterSize < 2 || parameterSize > reader.Remaining)
            throw new InvalidOperationException(
                "IDENTITY_TPM_CREATE_PARAMETERS_INVALID");
        var parameters = reader.Take(
            (int)parameterSize,
            "IDENTITY_TPM_CREATE_PARAMETERS_INVALID");
        var publicArea = parameters.ReadTpm2B(
            16 * 1024,
            "IDENTITY_TPM_CREATE_PUBLIC_INVALID");
        parameters.ReadTpm2B(
            16 * 1024,
            "IDENTITY_TPM_CREATE_DATA_INVALID");
        parameters.ReadTpm2B(
            64,
            "IDENTITY_TPM_CREATE_HASH_INVALID");
        parameters.ReadUInt16(
            "IDENTITY_TPM_CREATE_TICKET_INVALID");
        parameters.ReadUInt32(
            "IDENTITY_TPM_CREATE_TICKET_INVALID");
        parameters.ReadTpm2B(64, "IDENTITY_TPM_CREATE_TICKET_INVALID");
        var name = parameters.ReadTpm2B(
            1024,
            "IDENTITY_TPM_CREATE_NAME_INVALID");
        if (parameters.Remaining != 0)
            throw new InvalidOperationException(
                "IDENTITY_TPM_CREATE_PARAMETERS_INVALID");
        // Response authorization area: nonce, session attributes and HMAC.
        reader.ReadTpm2B(64, "IDENTITY_TPM_CREATE_AUTH_INVALID");
        reader.ReadByte("IDENTITY_TPM_CREATE_AUTH_INVALID");
        reader.ReadTpm2B(1024, "IDENTITY_TPM_CREATE_AUTH_INVALID");
        if (reader.Remaining != 0)
            throw new InvalidOperationException(
                "IDENTITY_TPM_CREATE_AUTH_INVALID");
        ValidateSigningAkPublic(publicArea);
        return new ParsedCreatePrimary(handle, publicArea, name, []);
    }

    /// <summary>
    /// Rebuilds the AK's P-256 point from the unique field of the public area and exports it as
    /// SubjectPublicKeyInfo DER, the same format ECDsaCng exports for CNG keys.
    /// </summary>
    private static byte[] ExportEccPublicKeySpki(byte[] publicArea)
    {
        var reader = ReadSigningAkPublic(publicArea);
        // Coordinates may be shorter than 32 bytes, since ValidateSigningAkPublic allows 1 to 32.
        // Each is left-padded with zeros, so a 31-byte X gains one 0x00 in front.
        var paddedX = LeftPad(
            reader.ReadTpm2B(32, "IDENTITY_TPM_AK_PUBLIC_INVALID"),
            32);
        var paddedY = LeftPad(
            reader.ReadTpm2B(32, "IDENTITY_TPM_AK_PUBLIC_INVALID"),
            32);
        if (reader.Remaining != 0)
            throw new InvalidOperationException(
                "IDENTITY_TPM_AK_PUBLIC_INVALID");
        using var ecdsa = ECDsa.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = paddedX, Y = paddedY }
        });
        return ecdsa.ExportSubjectPublicKeyInfo();
    }

    /// <summary>
    /// Requires the template fields and then both unique coordinates to be 1 to 32 bytes, with
    /// nothing after them.
    /// </summary>
    private static void ValidateSigningAkPublic(byte[] publicArea)
    {
        var reader = ReadSigningAkPublic(publicArea);
        var x = reader.ReadTpm2B(32, "IDENTITY_TPM_AK_PUBLIC_INVALID");
        var y = reader.ReadTpm2B(32, "IDENTITY_TPM_AK_PUBLIC_INVALID");
        if (x.Length is < 1 or > 32
            || y.Length is < 1 or > 32
            || reader.Remaining != 0)
            throw new InvalidOperationException(
                "IDENTITY_TPM_AK_PUBLIC_INVALID");
    }

    /// <summary>
    /// Checks the TPMT_PUBLIC fields that precede the unique point and returns the reader
    /// positioned at X. Validation and SPKI export share this method, so the template rules live in
    /// one place.
    /// </summary>
    private static TpmReader ReadSigningAkPublic(byte[] publicArea)
    {
        var reader = new TpmReader(publicArea);
        if (reader.ReadUInt16("IDENTITY_TPM_AK_PUBLIC_INVALID")
            != TpmConstants.TpmAlgEcc)
            throw new InvalidOperationException(
                "IDENTITY_TPM_AK_PUBLIC_INVALID");
        if (reader.ReadUInt16("IDENTITY_TPM_AK_PUBLIC_INVALID")
            != TpmConstants.TpmAlgSha256)
            throw new InvalidOperationException(
                "IDENTITY_TPM_AK_PUBLIC_INVALID");
        var attributes = reader.ReadUInt32(
            "IDENTITY_TPM_AK_PUBLIC_INVALID");
        // Every bit of requiredAttributes must be set and the decrypt bit must be clear, so a key
        // that could decrypt is refused.
        const uint requiredAttributes = 0x00050072;
        const uint decryptAttribute = 0x00020000;
        if ((attributes & requiredAttributes) != requiredAttributes
            || (attributes & decryptAttribute) != 0)
            throw new InvalidOperationException(
                "IDENTITY_TPM_AK_PUBLIC_INVALID");
        var policy = reader.ReadTpm2B(
            64,
            "IDENTITY_TPM_AK_PUBLIC_INVALID");
        // The || chain reads each field in layout order and stops at the first mismatch. Policy,
        // symmetric algorithm, scheme, scheme hash, curve and KDF must match the CreatePrimary
        // template exactly.
        if (policy.Length != 0
            || reader.ReadUInt16("IDENTITY_TPM_AK_PUBLIC_INVALID")
               != TpmConstants.TpmAlgNull
            || reader.ReadUInt16("IDENTITY_TPM_AK_PUBLIC_INVALID")
               != TpmConstants.TpmAlgEcdsa
            || reader.ReadUInt16("IDENTITY_TPM_AK_PUBLIC_INVALID")
               != TpmConstants.TpmAlgSha256
            || reader.ReadUInt16("IDENTITY_TPM_AK_PUBLIC_INVALID")
               != TpmConstants.TpmEccNistP256
            || reader.ReadUInt16("IDENTITY_TPM_AK_PUBLIC_INVALID")
               != TpmConstants.TpmAlgNull)
            throw new InvalidOperationException(
                "IDENTITY_TPM_AK_PUBLIC_INVALID");
        return reader;
    }

    /// <summary>
    /// Returns the same array when it is already full length, and a new zero-prefixed copy
    /// otherwise.
    /// </summary>
    private static byte[] LeftPad(byte[] value, int length)
    {
        if (value.Length > length)
            throw new InvalidOperationException(
                "IDENTITY_TPM_AK_PUBLIC_INVALID");
        if (value.Length == length) return value;
        var padded = new byte[length];
        value.CopyTo(padded, length - value.Length);
        return padded;
    }

    /// <summary>
    /// Returns the three TPM2B fields without parsing them. Callers that need key-type checks
    /// compare or validate the bytes themselves.
    /// </summary>
    private static ParsedReadPublic ParseReadPublicResponse(
        byte[] response)
    {
        var reader = new TpmReader(response);
        var tag = reader.ReadUInt16("IDENTITY_TPM_PUBLIC_RESPONSE_INVALID");
        var size = reader.ReadUInt32(
            "IDENTITY_TPM_PUBLIC_RESPONSE_INVALID");
        var result = reader.ReadUInt32(
            "IDENTITY_TPM_PUBLIC_RESPONSE_INVALID");
        if (tag != TpmConstants.TpmStNoSessions
            || size != response.Length
            || result != TpmConstants.TpmSuccess)
            throw new InvalidOperationException(
                $"IDENTITY_TPM_PUBLIC_READ_FAILED_{result:X8}");
        var publicArea = reader.ReadTpm2B(
            16 * 1024,
            "IDENTITY_TPM_PUBLIC_RESPONSE_INVALID");
        var name = reader.ReadTpm2B(
            1024,
            "IDENTITY_TPM_PUBLIC_RESPONSE_INVALID");
        var qualifiedName = reader.ReadTpm2B(
            1024,
            "IDENTITY_TPM_PUBLIC_RESPONSE_INVALID");
        if (reader.Remaining != 0)
            throw new InvalidOperationException(
                "IDENTITY_TPM_PUBLIC_RESPONSE_INVALID");
        return new ParsedReadPublic(publicArea, name, qualifiedName);
    }

    /// <summary>
    /// Requires a nonzero session handle and a nonceTPM of 1 to 64 bytes, with nothing left after
    /// them.
    /// </summary>
    private static ParsedStartAuthSession ParseStartAuthSessionResponse(
        byte[] response)
    {
        var reader = new TpmReader(response);
        var tag = reader.ReadUInt16(
            "IDENTITY_TPM_POLICY_SESSION_RESPONSE_INVALID");
        var size = reader.ReadUInt32(
            "IDENTITY_TPM_POLICY_SESSION_RESPONSE_INVALID");
        var result = reader.ReadUInt32(
            "IDENTITY_TPM_POLICY_SESSION_RESPONSE_INVALID");
        if (tag != TpmConstants.TpmStNoSessions
            || size != response.Length
            || result != TpmConstants.TpmSuccess)
            throw new InvalidOperationException(
                $"IDENTITY_TPM_POLICY_SESSION_START_FAILED_{result:X8}");
        var handle = reader.ReadUInt32(
            "IDENTITY_TPM_POLICY_SESSION_RESPONSE_INVALID");
        if (handle == 0)
            throw new InvalidOperationException(
                "IDENTITY_TPM_POLICY_SESSION_RESPONSE_INVALID");
        var nonceTpm = reader.ReadTpm2B(
            64,
            "IDENTITY_TPM_POLICY_SESSION_RESPONSE_INVALID");
        if (nonceTpm.Length is < 1 or > 64 || reader.Remaining != 0)
            throw new InvalidOperationException(
                "IDENTITY_TPM_POLICY_SESSION_RESPONSE_INVALID");
        return new ParsedStartAuthSession(handle, nonceTpm);
    }

    /// <summary>
    /// The parameter block holds a timeout TPM2B and a ticket (tag, hierarchy, digest). They are
    /// read only to confirm the reply's shape, and the reply ends with one session entry.
    /// </summary>
    private static void ParsePolicySecretResponse(byte[] response)
    {
        var reader = new TpmReader(response);
        var tag = reader.ReadUInt16(
            "IDENTITY_TPM_POLICY_SECRET_RESPONSE_INVALID");
        var size = reader.ReadUInt32(
            "IDENTITY_TPM_POLICY_SECRET_RESPONSE_INVALID");
        var result = reader.ReadUInt32(
            "IDENTITY_TPM_POLICY_SECRET_RESPONSE_INVALID");
        if (tag != TpmConstants.TpmStSessions
            || size != response.Length
            || result != TpmConstants.TpmSuccess)
            throw new InvalidOperationException(
                $"IDENTITY_TPM_POLICY_SECRET_FAILED_{result:X8}");
        var parameterSize = reader.ReadUInt32(
            "IDENTITY_TPM_POLICY_SECRET_RESPONSE_INVALID");
        if (parameterSize < 2 || parameterSize > reader.Remaining)
            throw new InvalidOperationException(
                "IDENTITY_TPM_POLICY_SECRET_RESPONSE_INVALID");
        var parameters = reader.Take(
            (int)parameterSize,
            "IDENTITY_TPM_POLICY_SECRET_RESPONSE_INVALID");
        parameters.ReadTpm2B(
            64,
            "IDENTITY_TPM_POLICY_SECRET_RESPONSE_INVALID");
        parameters.ReadUInt16(
            "IDENTITY_TPM_POLICY_SECRET_RESPONSE_INVALID");
        parameters.ReadUInt32(
            "IDENTITY_TPM_POLICY_SECRET_RESPONSE_INVALID");
        parameters.ReadTpm2B(
            64,
            "IDENTITY_TPM_POLICY_SECRET_RESPONSE_INVALID");
        if (parameters.Remaining != 0)
            throw new InvalidOperationException(
                "IDENTITY_TPM_POLICY_SECRET_RESPONSE_INVALID");
        ReadPasswordResponse(reader);
        if (reader.Remaining != 0)
            throw new InvalidOperationException(
                "IDENTITY_TPM_POLICY_SECRET_RESPONSE_INVALID");
    }

    /// <summary>
    /// certInfo must be 1 to 4096 bytes. The reply must carry two session entries, one for each
    /// authorization the command sent.
    /// </summary>
    private static byte[] ParseActivateCredentialResponse(byte[] response)
    {
        var reader = new TpmReader(response);
        var tag = reader.ReadUInt16(
            "IDENTITY_TPM_CREDENTIAL_RESPONSE_INVALID");
        var size = reader.ReadUInt32(
            "IDENTITY_TPM_CREDENTIAL_RESPONSE_INVALID");
        var result = reader.ReadUInt32(
            "IDENTITY_TPM_CREDENTIAL_RESPONSE_INVALID");
        if (tag != TpmConstants.TpmStSessions
            || size != response.Length
            || result != TpmConstants.TpmSuccess)
            throw new InvalidOperationException(
                $"IDENTITY_TPM_CREDENTIAL_ACTIVATION_FAILED_{result:X8}");
        var parameterSize = reader.ReadUInt32(
            "IDENTITY_TPM_CREDENTIAL_RESPONSE_INVALID");
        if (parameterSize < 2 || parameterSize > reader.Remaining)
            throw new InvalidOperationException(
                "IDENTITY_TPM_CREDENTIAL_RESPONSE_INVALID");
        var parameters = reader.Take(
            (int)parameterSize,
            "IDENTITY_TPM_CREDENTIAL_RESPONSE_INVALID");
        var certInfo = parameters.ReadTpm2B(
            4 * 1024,
            "IDENTITY_TPM_CREDENTIAL_RESPONSE_INVALID");
        if (parameters.Remaining != 0 || certInfo.Length is < 1 or > 4 * 1024)
            throw new InvalidOperationException(
                "IDENTITY_TPM_CREDENTIAL_RESPONSE_INVALID");
        ReadPasswordResponse(reader);
        ReadPasswordResponse(reader);
        if (reader.Remaining != 0)
            throw new InvalidOperationException(
                "IDENTITY_TPM_CREDENTIAL_RESPONSE_INVALID");
        return certInfo;
    }

    /// <summary>
    /// Skips one response session entry: nonce, attributes and HMAC. It is used for policy-session
    /// entries too, and it always reports truncation with the credential-response code.
    /// </summary>
    private static void ReadPasswordResponse(TpmReader reader)
    {
        reader.ReadTpm2B(
            64,
            "IDENTITY_TPM_CREDENTIAL_RESPONSE_INVALID");
        reader.ReadByte(
            "IDENTITY_TPM_CREDENTIAL_RESPONSE_INVALID");
        reader.ReadTpm2B(
            1024,
            "IDENTITY_TPM_CREDENTIAL_RESPONSE_INVALID");
    }

    /// <summary>
    /// Walks a quote attestation: the magic value and quote type, then a skipped signer TPM2B, then
    /// extraData, which must equal the nonce. After a fixed 25-byte span is skipped, the single PCR
    /// selection must match the requested mask, and a 32-byte PCR digest must end the data.
    /// </summary>
    private static void ValidateAttestation(
        byte[] bytes,
        byte[] expectedNonce,
        NormalizedPcrSelection expectedSelection)
    {
        var reader = new TpmReader(bytes);
        if (reader.ReadUInt32("IDENTITY_TPM_ATTESTATION_INVALID")
            != TpmConstants.TpmGeneratedValue
            || reader.ReadUInt16("IDENTITY_TPM_ATTESTATION_INVALID")
               != TpmConstants.TpmStAttestQuote)
            throw new InvalidOperationException(
                "IDENTITY_TPM_ATTESTATION_INVALID");
        reader.ReadTpm2B(2 * 1024, "IDENTITY_TPM_ATTESTATION_INVALID");
        var nonce = reader.ReadTpm2B(
            64,
            "IDENTITY_TPM_ATTESTATION_INVALID");
        if (!CryptographicOperations.FixedTimeEquals(nonce, expectedNonce))
            throw new InvalidOperationException(
                "IDENTITY_TPM_NONCE_MISMATCH");
        reader.RequireRemaining(25, "IDENTITY_TPM_ATTESTATION_INVALID");
        reader.Skip(25);
        if (reader.ReadUInt32("IDENTITY_TPM_PCR_SELECTION_INVALID") != 1
            || reader.ReadUInt16("IDENTITY_TPM_PCR_SELECTION_INVALID")
               != TpmConstants.TpmAlgSha256
            || reader.ReadByte("IDENTITY_TPM_PCR_SELECTION_INVALID") != 3)
            throw new InvalidOperationException(
                "IDENTITY_TPM_PCR_SELECTION_INVALID");
        var mask = reader.ReadBytes(
            3,
            "IDENTITY_TPM_PCR_SELECTION_INVALID");
        if (!CryptographicOperations.FixedTimeEquals(
                mask,
                expectedSelection.Mask))
            throw new InvalidOperationException(
                "IDENTITY_TPM_PCR_SELECTION_INVALID");
        var digest = reader.ReadTpm2B(64, "IDENTITY_TPM_ATTESTATION_INVALID");
        if (digest.Length != 32 || reader.Remaining != 0)
            throw new InvalidOperationException(
                "IDENTITY_TPM_ATTESTATION_INVALID");
    }

    /// <summary>
    /// Accepts only SHA-256 signatures, either ECDSA with r and s of 1 to 32 bytes each or RSASSA
    /// with 128 to 512 bytes. Only the shape is checked; the signature is not verified against any
    /// key.
    /// </summary>
    private static void ValidateSignature(byte[] bytes)
    {
        var reader = new TpmReader(bytes);
        var algorithm = reader.ReadUInt16(
            "IDENTITY_TPM_SIGNATURE_INVALID");
        var digest = reader.ReadUInt16(
            "IDENTITY_TPM_SIGNATURE_INVALID");
        if (digest != TpmConstants.TpmAlgSha256)
            throw new InvalidOperationException(
                "IDENTITY_TPM_SIGNATURE_INVALID");
        if (algorithm == TpmConstants.TpmAlgEcdsa)
        {
            var r = reader.ReadTpm2B(64, "IDENTITY_TPM_SIGNATURE_INVALID");
            var s = reader.ReadTpm2B(64, "IDENTITY_TPM_SIGNATURE_INVALID");
            if (r.Length is < 1 or > 32
                || s.Length is < 1 or > 32
                || reader.Remaining != 0)
                throw new InvalidOperationException(
                    "IDENTITY_TPM_SIGNATURE_INVALID");
            return;
        }
        if (algorithm == TpmConstants.TpmAlgRsassa)
        {
            var signature = reader.ReadTpm2B(
                512,
                "IDENTITY_TPM_SIGNATURE_INVALID");
            if (signature.Length is < 128 or > 512
                || reader.Remaining != 0)
                throw new InvalidOperationException(
                    "IDENTITY_TPM_SIGNATURE_INVALID");
            return;
        }
        throw new InvalidOperationException(
            "IDENTITY_TPM_SIGNATURE_INVALID");
    }

    /// <summary>
    /// Deletion is limited to names with the QA prefix. The response reports Deleted as true
    /// whether or not a key with that name existed.
    /// </summary>
    private static DeleteResponse DeleteQa(string keyName)
    {
        if (!keyName.StartsWith("TelneBex.QA.", StringComparison.Ordinal))
            throw new InvalidOperationException("IDENTITY_DELETE_FORBIDDEN");
        if (CngKey.Exists(
                keyName,
                PlatformProvider,
                CngKeyOpenOptions.None))
        {
            using var key = CngKey.Open(
                keyName,
                PlatformProvider,
                CngKeyOpenOptions.None);
            key.Delete();
        }
        return new DeleteResponse(Ok: true, Deleted: true);
    }

    /// <summary>
    /// Reuses any existing key with that name in the platform provider. Otherwise it creates a
    /// non-exportable P-256 ECDSA signing key with no UI protection. An existing key's parameters
    /// are not compared with these.
    /// </summary>
    private static CngKey OpenOrCreate(string keyName)
    {
        if (CngKey.Exists(
                keyName,
                PlatformProvider,
                CngKeyOpenOptions.None))
            return CngKey.Open(
                keyName,
                PlatformProvider,
                CngKeyOpenOptions.None);

        var parameters = new CngKeyCreationParameters
        {
            Provider = PlatformProvider,
            ExportPolicy = CngExportPolicies.None,
            KeyUsage = CngKeyUsages.Signing,
            KeyCreationOptions = CngKeyCreationOptions.None,
            UIPolicy = new CngUIPolicy(CngUIProtectionLevels.None)
        };
        return CngKey.Create(
            CngAlgorithm.ECDsaP256,
            keyName,
            parameters);
    }

    /// <summary>
    /// A name must be 1 to 120 ASCII letters, digits, dots or hyphens. For example, a name
    /// containing a space or an underscore fails.
    /// </summary>
    private static void ValidateKeyName(string keyName)
    {
        if (string.IsNullOrWhiteSpace(keyName)
            || keyName.Length > 120
            || !keyName.All(value =>
                char.IsAsciiLetterOrDigit(value)
                || value is '-' or '.'))
            throw new InvalidOperationException(
                "IDENTITY_KEY_NAME_INVALID");
    }

    /// <summary>
    /// Holds the TPM 2.0 wire values (tags, command codes, handles and algorithm ids) that the
    /// command builders and reply parsers share.
    /// </summary>
    private static class TpmConstants
    {
        public const ushort TpmStNoSessions = 0x8001;
        public const ushort TpmStSessions = 0x8002;
        public const ushort TpmStAttestQuote = 0x8018;
        public const uint TpmCcQuote = 0x00000158;
        public const uint TpmCcPcrRead = 0x0000017E;
        public const uint TpmCcActivateCredential = 0x00000147;
        public const uint TpmCcPolicySecret = 0x00000151;
        public const uint TpmCcStartAuthSession = 0x00000176;
        public const uint TpmCcCreatePrimary = 0x00000131;
        public const uint TpmCcFlushContext = 0x00000165;
        public const uint TpmCcReadPublic = 0x00000173;
        public const uint TpmRsPw = 0x40000009;
        public const uint TpmRhNull = 0x40000007;
        public const uint TpmRhEndorsement = 0x4000000B;
        /// <summary>
        /// Magic value that opens every TPM-generated attestation structure. ValidateAttestation
        /// requires it as the first four bytes.
        /// </summary>
        public const uint TpmGeneratedValue = 0xFF544347;
        public const ushort TpmAlgEcc = 0x0023;
        public const ushort TpmAlgNull = 0x0010;
        public const ushort TpmAlgSha256 = 0x000B;
        public const ushort TpmAlgRsassa = 0x0014;
        public const ushort TpmAlgEcdsa = 0x0018;
        public const ushort TpmEccNistP256 = 0x0003;
        public const byte TpmSePolicy = 0x01;
        public const byte TpmSessionContinue = 0x01;
        public const uint TpmSuccess = 0x00000000;
    }

    /// <summary>
    /// Appends big-endian integers and TPM2B fields to a growing buffer. ToArray returns a copy of
    /// the bytes written so far.
    /// </summary>
    private sealed class TpmWriter
    {
        private readonly MemoryStream _buffer = new();

        public void WriteByte(byte value)
            => _buffer.WriteByte(value);

        public void WriteBytes(byte[] value)
            => _buffer.Write(value, 0, value.Length);

        public void WriteUInt16(ushort value)
        {
            _buffer.WriteByte((byte)(value >> 8));
            _buffer.WriteByte((byte)value);
        }

        public void WriteUInt32(uint value)
        {
            _buffer.WriteByte((byte)(value >> 24));
            _buffer.WriteByte((byte)(value >> 16));
            _buffer.WriteByte((byte)(value >> 8));
            _buffer.WriteByte((byte)value);
        }

        /// <summary>
        /// A TPM2B carries a 16-bit length, so a value over 65535 bytes cannot be encoded and
        /// throws instead.
        /// </summary>
        public void WriteTpm2B(byte[] value)
        {
            if (value.Length > ushort.MaxValue)
                throw new InvalidOperationException(
                    "IDENTITY_TPM_REQUEST_INVALID");
            WriteUInt16((ushort)value.Length);
            WriteBytes(value);
        }

        public byte[] ToArray() => _buffer.ToArray();
    }

    /// <summary>
    /// A forward-only, big-endian cursor over a byte array. Each read checks bounds first and
    /// throws the caller's code, so a truncated TPM reply is reported by the field that ran out.
    /// </summary>
    private sealed class TpmReader
    {
        private readonly byte[] _bytes;
        private int _offset;

        public TpmReader(byte[] bytes) => _bytes = bytes;
        public int Remaining => _bytes.Length - _offset;

        public ushort ReadUInt16(string errorCode)
        {
            RequireRemaining(2, errorCode);
            var value = (ushort)((_bytes[_offset] << 8)
                | _bytes[_offset + 1]);
            _offset += 2;
            return value;
        }

        public uint ReadUInt32(string errorCode)
        {
            RequireRemaining(4, errorCode);
            var value = (uint)((_bytes[_offset] << 24)
                | (_bytes[_offset + 1] << 16)
                | (_bytes[_offset + 2] << 8)
                | _bytes[_offset + 3]);
            _offset += 4;
            return value;
        }

        public byte ReadByte(string errorCode)
        {
            RequireRemaining(1, errorCode);
            return _bytes[_offset++];
        }

        public byte[] ReadBytes(int length, string errorCode)
        {
            RequireRemaining(length, errorCode);
            var value = _bytes.AsSpan(_offset, length).ToArray();
            _offset += length;
            return value;
        }

        public byte[] ReadTpm2B(int maxLength, string errorCode)
        {
            var length = ReadUInt16(errorCode);
            if (length > maxLength)
                throw new InvalidOperationException(errorCode);
            return ReadBytes(length, errorCode);
        }

        /// <summary>
        /// Copies the next length bytes into a new reader and advances past them. A parameter block
        /// is then parsed in isolation, and its own Remaining reveals leftover bytes.
        /// </summary>
        public TpmReader Take(
            int length,
            string errorCode = "IDENTITY_TPM_QUOTE_RESPONSE_INVALID")
        {
            RequireRemaining(length, errorCode);
            var value = _bytes.AsSpan(_offset, length).ToArray();
            _offset += length;
            return new TpmReader(value);
        }

        /// <summary>
        /// Returns every unread byte and moves the cursor to the end, so Remaining becomes zero.
        /// </summary>
        public byte[] ReadRemaining()
        {
            var value = _bytes.AsSpan(_offset).ToArray();
            _offset = _bytes.Length;
            return value;
        }

        public void Skip(int length)
        {
            RequireRemaining(
                length,
                "IDENTITY_TPM_QUOTE_RESPONSE_INVALID");
            _offset += length;
        }

        /// <summary>
        /// Refuses a negative length as well as one that runs past the end.
        /// </summary>
        public void RequireRemaining(int length, string errorCode)
        {
            if (length < 0 || Remaining < length)
                throw new InvalidOperationException(errorCode);
        }
    }

    /// <summary>
    /// Owns one TBS context handle. Dispose closes it once and sets it to zero, so later Dispose
    /// calls do nothing. Commands sent through Submit share this context, which the
    /// transient-handle sequences rely on.
    /// </summary>
    private sealed class TbsContext : IDisposable
    {
        private nint _context;

        internal TbsContext(nint context)
            => _context = context;

        public byte[] Submit(byte[] command)
            => TbsTransport.Submit(_context, command);

        /// <summary>
        /// Expects a header-only reply: the NoSessions tag, a size equal to the reply length, a
        /// success result, and nothing after those 10 bytes. That is the shape of a FlushContext
        /// response.
        /// </summary>
        public void SubmitAndRequireSuccess(
            byte[] command,
            string errorCode)
        {
            var response = Submit(command);
            var reader = new TpmReader(response);
            if (reader.ReadUInt16(errorCode) != TpmConstants.TpmStNoSessions
                || reader.ReadUInt32(errorCode) != response.Length
                || reader.ReadUInt32(errorCode)
                   != TpmConstants.TpmSuccess
                || reader.Remaining != 0)
                throw new InvalidOperationException(errorCode);
        }

        /// <summary>
        /// Called from finally blocks, where a throw would hide the original error, so every
        /// failure here is swallowed.
        /// </summary>
        public void TryFlush(uint handle)
        {
            try
            {
                SubmitAndRequireSuccess(
                    BuildFlushContextCommand(handle),
                    "IDENTITY_TPM_FLUSH_FAILED");
            }
            catch
            {
                // Context teardown is the last-resort transient AK cleanup.
            }
        }

        public void Dispose()
        {
            if (_context == nint.Zero) return;
            TbsTransport.Close(_context);
            _context = nint.Zero;
        }
    }

    /// <summary>
    /// A thin P/Invoke layer over tbs.dll, which is searched for only in System32.
    /// </summary>
    private static class TbsTransport
    {
        private const uint TbsContextVersionTwo = 2;
        private const uint TbsIncludeTpm20 = 4;
        private const uint TbsCommandLocalityZero = 0;
        private const uint TbsCommandPriorityNormal = 200;
        /// <summary>
        /// Caps both the accepted command length and the reply buffer at 262144 bytes.
        /// </summary>
        private const int MaxResultBytes = 256 * 1024;

        [DllImport(
            "tbs.dll",
            CallingConvention = CallingConvention.StdCall)]
        [DefaultDllImportSearchPaths(
            DllImportSearchPath.System32)]
        private static extern uint Tbsi_Context_Create(
            ref TbsContextParams2 contextParams,
            out nint context);

        [DllImport(
            "tbs.dll",
            CallingConvention = CallingConvention.StdCall)]
        [DefaultDllImportSearchPaths(
            DllImportSearchPath.System32)]
        private static extern uint Tbsip_Context_Close(nint context);

        [DllImport(
            "tbs.dll",
            CallingConvention = CallingConvention.StdCall)]
        [DefaultDllImportSearchPaths(
            DllImportSearchPath.System32)]
        private static extern uint Tbsip_Submit_Command(
            nint context,
            uint locality,
            uint priority,
            [In] byte[] command,
            uint commandLength,
            [Out] byte[] result,
            ref uint resultLength);

        /// <summary>
        /// Requests a version 2 context that includes TPM 2.0. A nonzero status or a null handle
        /// becomes IDENTITY_TBS_CONTEXT_FAILED with the status in hex.
        /// </summary>
        public static TbsContext CreateContext()
        {
            var contextParams = new TbsContextParams2
            {
                Version = TbsContextVersionTwo,
                Flags = TbsIncludeTpm20
            };
            var created = Tbsi_Context_Create(
                ref contextParams,
                out var context);
            if (created != TpmConstants.TpmSuccess
                || context == nint.Zero)
                throw new InvalidOperationException(
                    $"IDENTITY_TBS_CONTEXT_FAILED_{created:X8}");
            return new TbsContext(context);
        }

        /// <summary>
        /// Opens a context for this one command and closes it when the reply returns, so any
        /// transient object loaded by the command does not outlive the call.
        /// </summary>
        public static byte[] Submit(byte[] command)
        {
            using var context = CreateContext();
            return context.Submit(command);
        }

        /// <summary>
        /// The 10-byte minimum is the size of a TPM command or response header. resultLength goes
        /// in as the buffer size and comes back as the number of bytes written. A nonzero status is
        /// a TBS failure; TPM errors arrive with a success status and a result code inside the
        /// reply, which the parsers check.
        /// </summary>
        internal static byte[] Submit(nint context, byte[] command)
        {
            if (command.Length is < 10 or > MaxResultBytes)
                throw new InvalidOperationException(
                    "IDENTITY_TPM_REQUEST_INVALID");
            var result = new byte[MaxResultBytes];
            var resultLength = (uint)result.Length;
            var status = Tbsip_Submit_Command(
                context,
                TbsCommandLocalityZero,
                TbsCommandPriorityNormal,
                command,
                (uint)command.Length,
                result,
                ref resultLength);
            if (status != TpmConstants.TpmSuccess
                || resultLength is < 10 or > MaxResultBytes)
                throw new InvalidOperationException(
                    $"IDENTITY_TBS_SUBMIT_FAILED_{status:X8}");
            return result.AsSpan(0, (int)resultLength).ToArray();
        }

        internal static uint Close(nint context)
            => Tbsip_Context_Close(context);

        /// <summary>
        /// Two uints in declaration order, passed by ref to Tbsi_Context_Create.
        /// </summary>
        private struct TbsContextParams2
        {
            public uint Version;
            public uint Flags;
        }
    }
}
