/*
 * The three tests give LicenceVerifier, LicenceParser and PosteHash inputs that must be refused,
 * or that must hash to a value computed here. Tokens pair a base64url JSON payload with a random
 * 64-byte signature. The payload's iat 1 and exp 9999999999 lie on either side of Now
 * (1,800,000,000), so a well-formed token can fail only for its format, its keys or its signature.
 */
using System.Security.Cryptography;
using System.Text;
using Licensing;

namespace Tests;

// Behind the licence: no signing key and no valid token are made here; the only key is the
// program's public key, whose private half exists nowhere.
public class LicensingTests
{
    /// <summary>
    /// The key file is read from the test output folder.
    /// </summary>
    internal static readonly string ProgramKey = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "licence-public.pem"));

    /// <summary>
    /// A fixed instant keeps the results independent of the clock.
    /// </summary>
    private static readonly DateTimeOffset Now = DateTimeOffset.FromUnixTimeSeconds(1_800_000_000);

    private static string B64Url(string text) => Base64Url.ToBase64Url(Encoding.UTF8.GetBytes(text));

    [Fact]
    public void TokenVerificationRefusesEveryMalformedOrUnsignedToken()
    {
        // "not a key" is dropped, so only the program key is counted.
        using var verifier = new LicenceVerifier("jallanex", new[] { ProgramKey, "not a key" });
        Assert.Equal(1, verifier.KeyCount);

        string payload = B64Url("{\"prod\":\"jallanex\",\"ed\":\"desktop+cloud\",\"iat\":1,\"exp\":9999999999}");
        string signature = Base64Url.ToBase64Url(RandomNumberGenerator.GetBytes(64));

        Assert.Equal(TokenFailure.EmptyToken, verifier.Verify("", Now).Failure);
        // One character over MaxTokenLength is refused as bad format.
        Assert.Equal(TokenFailure.BadFormat, verifier.Verify(new string('a', LicenceVerifier.MaxTokenLength + 1), Now).Failure);
        // Bad formats here are: no dot, three parts, an empty payload, and a '=' in the signature
        // part.
        Assert.Equal(TokenFailure.BadFormat, verifier.Verify(payload, Now).Failure);
        Assert.Equal(TokenFailure.BadFormat, verifier.Verify(payload + "." + signature + ".x", Now).Failure);
        Assert.Equal(TokenFailure.BadFormat, verifier.Verify("." + signature, Now).Failure);
        Assert.Equal(TokenFailure.BadFormat, verifier.Verify(payload + ".a=b", Now).Failure);
        // A well-formed token whose random signature does not verify fails only at the signature.
        Assert.Equal(TokenFailure.BadSignature, verifier.Verify(payload + "." + signature, Now).Failure);
        Assert.False(verifier.Verify(payload + "." + signature, Now).Ok);

        // A PEM whose body is not a usable key leaves the verifier with no keys, and a disposed
        // verifier reports the same failure.
        using var keyless = new LicenceVerifier("jallanex", new[] { "-----BEGIN PUBLIC KEY-----\nAAAA\n-----END PUBLIC KEY-----" });
        Assert.Equal(TokenFailure.NoKeys, keyless.Verify(payload + "." + signature, Now).Failure);
        verifier.Dispose();
        Assert.Equal(TokenFailure.NoKeys, verifier.Verify(payload + "." + signature, Now).Failure);
    }

    [Fact]
    public void LicenceFileParsingRefusesBadFiles()
    {
        string[] keys = { ProgramKey };
        // The body has every field but the sig line.
        string body = LicenceData.Header + "\nlid: L1\nprod: jallanex\ned: desktop+cloud\nsvc: https://x\nsec: s";
        string sig = Convert.ToBase64String(RandomNumberGenerator.GetBytes(64));

        // Whitespace-only text and text over MaxLength both count as empty input.
        Assert.Equal(LicenceFailure.EmptyInput, LicenceParser.ParseLicence("  \n", keys).Failure);
        Assert.Equal(LicenceFailure.EmptyInput, LicenceParser.ParseLicence(new string('x', LicenceData.MaxLength + 1), keys).Failure);
        Assert.Equal(LicenceFailure.BadHeader, LicenceParser.ParseLicence("Other/1\nsig: " + sig, keys).Failure);
        // A missing sig line, or a sig that is not base64, is Malformed; with only junk keys the
        // result is NoKeys.
        Assert.Equal(LicenceFailure.Malformed, LicenceParser.ParseLicence(body, keys).Failure);
        Assert.Equal(LicenceFailure.Malformed, LicenceParser.ParseLicence(body + "\nsig: ***", keys).Failure);
        Assert.Equal(LicenceFailure.NoKeys, LicenceParser.ParseLicence(body + "\nsig: " + sig, new[] { "junk" }).Failure);
        // A CRLF before the sig line is still parsed, so this fails only at the signature, and a
        // failed result has no File.
        LicenceResult refused = LicenceParser.ParseLicence(body + "\r\nsig: " + sig, keys);
        Assert.Equal(LicenceFailure.BadSignature, refused.Failure);
        Assert.False(refused.Ok);
        Assert.Null(refused.File);
    }

    [Fact]
    public void PosteHashIsLowercaseSha256OfTheDomainPrefixedFingerprint()
    {
        // The expected hash is SHA-256 of "JallaNex/poste/v1\n" followed by the input, in
        // lowercase hex.
        string hash = PosteHash.ComputeHash("abc");
        string expected = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("JallaNex/poste/v1\nabc"))).ToLowerInvariant();
        Assert.Equal(expected, hash);
        Assert.True(PosteHash.IsValidHash(hash));
        // Uppercase hex, or a hash one character short, is not valid.
        Assert.False(PosteHash.IsValidHash(hash.ToUpperInvariant()));
        Assert.False(PosteHash.IsValidHash(hash.Substring(1)));
    }
}
