/*
 * Runs the device-identity program as a child process with one JSON request and checks the JSON it
 * answers. It covers PCR reads, the public area and name of a persistent key, and quotes from a
 * persistent AK and from a freshly made AK. It also covers a full credential round trip through
 * tpm2_makecredential and the error code of each refused request. Ok is the shared gate for the
 * success cases: it requires exit code 0 and ok true before any member is read. The requests share
 * the fixed handles, the PCR fragment and one nonce drawn once per test process.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Xunit;

namespace TelneBex.Tests;

/// <summary>
/// Part 004 run as a program against the TPM stand-in that stubs/with-tpm.sh starts.
/// </summary>
public class DeviceIdentityTests
{
    /// <summary>
    /// The 0x81 top byte puts both handles in the TPM persistent-object range, so the keys are
    /// addressed without being loaded first.
    /// </summary>
    private const uint EkHandle = 0x81010001;
    private const uint AkHandle = 0x81010002;
    /// <summary>
    /// A bare JSON member, not an object, so it is spliced after a comma inside each request. The
    /// surrounding spaces are harmless JSON whitespace.
    /// </summary>
    private const string Pcrs = """ "pcrSelection":{"hashAlg":"sha256","pcrs":[0,7]} """;
    /// <summary>
    /// 32 random bytes give 44 base64 characters. Being static, the same nonce is sent by every
    /// test in one run.
    /// </summary>
    private static readonly string Nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// The whole output goes into the failure message, so a non-zero exit shows the program's error
    /// code in the test report.
    /// </summary>
    private static JsonElement Ok(string request)
    {
        var (exitCode, output) = ProgramRun.Run("TelneBex.WindowsDeviceIdentity", request);
        Assert.True(exitCode == 0, output.ToString());
        Assert.True(output.GetProperty("ok").GetBoolean());
        return output;
    }

    [Fact]
    public void ReadPcrAnswersTheSelectedValues()
    {
        // With $$ only double braces interpolate, so the single braces stay literal JSON.
        var output = Ok($$"""{"operation":"read-pcr",{{Pcrs}}}""");
        var values = output.GetProperty("pcrValues").EnumerateArray().ToArray();
        // The values must come back in selection order, not merely as a set.
        Assert.Equal([0, 7], values.Select(value => value.GetProperty("pcr").GetInt32()));
        // 32 bytes is the SHA-256 digest size, matching the sha256 bank that was asked for.
        Assert.All(values, value => Assert.Equal(32, value.GetProperty("value").GetBytesFromBase64().Length));
        // More than eight PCRs take more than one PCR_Read.
        var all = Ok($$$"""{"operation":"read-pcr","pcrSelection":{"hashAlg":"sha256","pcrs":{{{JsonSerializer.Serialize(Enumerable.Range(0, 24))}}}}}""");
        // Asking for exactly 0..23 in order shows that the split reads are joined without gaps,
        // duplicates or reordering.
        Assert.Equal(Enumerable.Range(0, 24), all.GetProperty("pcrValues").EnumerateArray().Select(value => value.GetProperty("pcr").GetInt32()));
    }

    [Fact]
    public void ReadPublicOfTheEkAnswersItsNameAndPublicArea()
    {
        var output = Ok($$"""{"operation":"read-public","publicHandle":{{EkHandle}}}""");
        // The program echoes the handle it read, so an answer for a different object fails here.
        Assert.Equal(EkHandle, output.GetProperty("publicHandle").GetUInt32());
        // The name is recomputed from these returned bytes, so a name that was not derived from
        // this exact area fails.
        var publicArea = output.GetProperty("publicAreaBase64").GetBytesFromBase64();
        // A TPM name is the name algorithm (SHA-256) followed by the digest of the public area.
        Assert.Equal([0x00, 0x0B, .. SHA256.HashData(publicArea)], output.GetProperty("nameBase64").GetBytesFromBase64());
    }

    [Fact]
    public void QuoteWithThePersistentAkCarriesTheNonce()
    {
        var output = Ok($$"""{"operation":"quote","akHandle":{{AkHandle}},"nonceBase64":"{{Nonce}}",{{Pcrs}}}""");
        Assert.Equal(AkHandle, output.GetProperty("akHandle").GetUInt32());
        var attestation = output.GetProperty("attestationDataBase64").GetBytesFromBase64();
        // The test uses > 0 rather than >= 0 because a TPM attestation starts with a magic value,
        // a type and the signer name before the caller's data. The nonce can therefore never sit
        // at offset 0.
        Assert.True(attestation.AsSpan().IndexOf(Convert.FromBase64String(Nonce)) > 0);
    }

    [Fact]
    public void QuoteWithATransientAkIsSignedByThatAk()
    {
        // No handle is sent, and the answer carries the new AK's key as SPKI along with its name
        // and public area.
        var output = Ok($$"""{"operation":"quote-transient-ak","nonceBase64":"{{Nonce}}",{{Pcrs}}}""");
        using var ak = ECDsa.Create();
        ak.ImportSubjectPublicKeyInfo(output.GetProperty("akPublicKeySpkiBase64").GetBytesFromBase64(), out _);
        // TPMT_SIGNATURE for ECDSA: scheme, hash, then r and s as TPM2B values of 32 bytes each.
        var signature = output.GetProperty("signatureBase64").GetBytesFromBase64();
        // ECDsa.VerifyData expects r||s by default. The offsets skip 2 bytes of scheme, 2 of hash
        // and 2 of size, so r is at 6..37, and s's size field sits at 38..39, so s is at 40..71.
        Assert.True(ak.VerifyData(
            output.GetProperty("attestationDataBase64").GetBytesFromBase64(),
            (byte[])[.. signature.AsSpan(6, 32), .. signature.AsSpan(40, 32)],
            HashAlgorithmName.SHA256));
    }

    [Fact]
    public void CredentialMadeForTheTransientAkIsActivated()
    {
        // The same transient quote also yields the AK name and public area that activation later
        // compares against.
        var quote = Ok($$"""{"operation":"quote-transient-ak","nonceBase64":"{{Nonce}}",{{Pcrs}}}""");
        var ek = Ok($$"""{"operation":"read-public","publicHandle":{{EkHandle}}}""");
        var folder = Directory.CreateTempSubdirectory().FullName;
        var ekPublic = ek.GetProperty("publicAreaBase64").GetBytesFromBase64();
        // Prefixes a big-endian 16-bit size to form a TPM2B. For example, a 314-byte area starts
        // with 0x01, 0x3A.
        File.WriteAllBytes(Path.Combine(folder, "ek.pub"), [(byte)(ekPublic.Length >> 8), (byte)ekPublic.Length, .. ekPublic]);
        var secret = RandomNumberGenerator.GetBytes(32);
        File.WriteAllBytes(Path.Combine(folder, "secret"), secret);
        // With -T none, tpm2-tools makes the credential in software from the EK public and AK name
        // alone. The relative file names resolve in the temp folder.
        using (var make = Process.Start(new ProcessStartInfo("tpm2_makecredential",
                   ["-T", "none", "-u", "ek.pub", "-s", "secret", "-n", Convert.ToHexStringLower(quote.GetProperty("akNameBase64").GetBytesFromBase64()), "-o", "credential"])
               { WorkingDirectory = folder })!)
        {
            // The credential file is read only after the tool has exited with 0, so a partial or
            // missing file fails here.
            make.WaitForExit();
            Assert.Equal(0, make.ExitCode);
        }
        // A 4-byte magic and a 4-byte version, then TPM2B_ID_OBJECT and TPM2B_ENCRYPTED_SECRET.
        var credential = File.ReadAllBytes(Path.Combine(folder, "credential"));
        // The ID object's size is a big-endian 16-bit value right after the 8-byte header.
        var blobLength = credential[8] << 8 | credential[9];
        var blob = credential.AsSpan(10, blobLength).ToArray();
        // The second TPM2B starts at 10 + blobLength, and its own 2-byte size is skipped. For
        // example, blobLength 68 puts the size at 78..79 and the secret from 80.
        var encryptedSecret = credential.AsSpan(12 + blobLength).ToArray();
        // The declared secret size must equal the bytes left, so nothing trails the credential.
        Assert.Equal(credential[10 + blobLength] << 8 | credential[11 + blobLength], encryptedSecret.Length);

        // Anonymous-object member names are serialized as written, which gives the camelCase
        // request keys.
        var output = Ok(JsonSerializer.Serialize(new
        {
            operation = "activate-credential-transient-ak",
            ekHandle = EkHandle,
            expectedAkNameBase64 = quote.GetProperty("akNameBase64").GetString(),
            expectedAkPublicAreaBase64 = quote.GetProperty("akPublicAreaBase64").GetString(),
            expectedAkPublicKeyFingerprint = quote.GetProperty("akPublicKeyFingerprint").GetString(),
            credentialBlobBase64 = Convert.ToBase64String(blob),
            encryptedSecretBase64 = Convert.ToBase64String(encryptedSecret)
        }));
        // Activation succeeds only if the EK can decrypt the secret and the AK name matches, and
        // the recovered bytes come back unchanged in certInfoBase64.
        Assert.Equal(secret, output.GetProperty("certInfoBase64").GetBytesFromBase64());
    }

    /// <summary>
    /// Each row changes one thing. For example, a payload of 31 decoded bytes ("==" padding) is
    /// refused as invalid, while 32 bytes ("=" padding) passes validation.
    /// </summary>
    [Theory]
    [InlineData("", "IDENTITY_REQUEST_INVALID")]
    [InlineData("{\"operation\":", "IDENTITY_PROVIDER_FAILED")]
    [InlineData("{\"operation\":\"export\"}", "IDENTITY_OPERATION_INVALID")]
    [InlineData("{\"operation\":\"ensure\",\"keyName\":\"TelneBex/AK\"}", "IDENTITY_KEY_NAME_INVALID")]
    [InlineData("{\"operation\":\"ensure-ak\",\"keyName\":\"TelneBex.QA.key\"}", "IDENTITY_AK_NAMESPACE_INVALID")]
    [InlineData("{\"operation\":\"read-pcr\",\"keyName\":\"TelneBex.QA.key\"}", "IDENTITY_TPM_REQUEST_INVALID")]
    [InlineData("{\"operation\":\"quote\",\"payloadBase64\":\"AAAA\"}", "IDENTITY_TPM_REQUEST_INVALID")]
    [InlineData("{\"operation\":\"quote\",\"akHandle\":2164326402,\"nonceBase64\":\"AAAAAAAAAAAAAAAAAAAAAB==\",\"pcrSelection\":{\"hashAlg\":\"sha256\",\"pcrs\":[0]}}", "IDENTITY_TPM_NONCE_INVALID")]
    [InlineData("{\"operation\":\"read-pcr\",\"pcrSelection\":{\"hashAlg\":\"sha256\",\"pcrs\":[7,7]}}", "IDENTITY_TPM_PCR_SELECTION_INVALID")]
    [InlineData("{\"operation\":\"sign\",\"keyName\":\"TelneBex.QA.key\",\"payloadBase64\":\"AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA==\"}", "IDENTITY_PAYLOAD_INVALID")]
    [InlineData("{\"operation\":\"delete-qa\",\"keyName\":\"TelneBex.AK.key\"}", "IDENTITY_DELETE_FORBIDDEN")]
    // Input that passes reaches Windows' platform key provider, which Linux does not have.
    [InlineData("{\"operation\":\"sign\",\"keyName\":\"TelneBex.QA.key\",\"payloadBase64\":\"AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=\"}", "IDENTITY_PROVIDER_FAILED")]
    public void RefusedRequestsAnswerTheirErrorCode(string request, string errorCode)
    {
        var (exitCode, output) = ProgramRun.Run("TelneBex.WindowsDeviceIdentity", request);
        // Every refusal must exit with 1 and still print a JSON answer with ok false.
        Assert.Equal(1, exitCode);
        Assert.False(output.GetProperty("ok").GetBoolean());
        Assert.Equal(errorCode, output.GetProperty("errorCode").GetString());
    }
}
