/*
 * Exercises the platform HTTP client against a fake handler that records every request and request
 * body. JSON replies are read into result types. Refusals and oversized replies become
 * PlatformException. Paths outside the versioned API are rejected before anything is sent. The
 * file also covers the feedback file limit, grant signature checks through PlatformTrust, and how
 * the platform address is taken from an environment variable.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace FlightDeck.Tests;

public class PlatformTests
{
    /// <summary>
    /// Every client gets an HTTPS base address; the constructor throws ArgumentException for an
    /// HTTP one, as the second test shows.
    /// </summary>
    static PlatformClient Client(FakeHandler handler) => new(new HttpClient(handler) { BaseAddress = new Uri("https://platform.test/") });

    [Fact]
    public async Task RegistrationReturnsTheRecoveryKey()
    {
        var handler = new FakeHandler(_ => FakeHandler.Text("""{"user":{"id":"0123456789abcdef0123","username":"pilot1","email":"p@example.com","role":"user","disabled":false},"recoveryKey":"K-1234"}""", type: "application/json"));
        using var client = Client(handler);

        // Post serializes the anonymous object as the JSON body the handler records. It then reads
        // recoveryKey and the nested user object from the reply.
        var result = await client.Post<RegistrationResult>("/api/v1/auth/register", new { username = "pilot1", password = "abc12345" });

        Assert.Equal("K-1234", result.RecoveryKey);
        Assert.Equal("pilot1", result.User.Username);
        Assert.Contains("\"username\":\"pilot1\"", handler.Bodies[0]);
    }

    [Fact]
    public async Task ServerRefusalsAndOversizedRepliesBecomePlatformErrors()
    {
        // A 403 reply carrying code and message fields surfaces both, together with the HTTP
        // status, on the thrown PlatformException.
        using var refused = Client(new FakeHandler(_ => FakeHandler.Text("""{"code":"RUN_GRANT_UNAVAILABLE","message":"不签发运行许可。"}""", HttpStatusCode.Forbidden)));
        var error = await Assert.ThrowsAsync<PlatformException>(() => refused.Post<PlatformLogin>("/api/v1/auth/login", new { }));
        Assert.Equal(("RUN_GRANT_UNAVAILABLE", "不签发运行许可。", HttpStatusCode.Forbidden), (error.Code, error.Message, error.Status));

        // A reply one character past 512 KiB (524288 + 1) is refused with INVALID_RESPONSE instead
        // of being parsed.
        using var large = Client(new FakeHandler(_ => FakeHandler.Text(new string('x', 524289))));
        Assert.Equal("INVALID_RESPONSE", (await Assert.ThrowsAsync<PlatformException>(() => large.Get<JsonElement>("/api/v1/platform"))).Code);

        var handler = new FakeHandler(_ => FakeHandler.Text("{}"));
        using var client = Client(handler);
        // Each path is rejected with ArgumentException: another API version, a parent-directory
        // segment, a query string, and an absolute URL on another host. The handler sees no
        // request at all.
        foreach (var path in new[] { "/api/v2/platform", "/api/v1/../admin", "/api/v1/a?b=1", "https://other.test/api/v1/x" })
            await Assert.ThrowsAsync<ArgumentException>(() => client.Get<JsonElement>(path));
        Assert.Empty(handler.Requests);
        Assert.Throws<ArgumentException>(() => new PlatformClient(new HttpClient { BaseAddress = new Uri("http://platform.test/") }));
    }

    [Fact]
    public async Task FeedbackUploadRefusesMoreThanSixFiles()
    {
        var handler = new FakeHandler(_ => FakeHandler.Text("{}"));
        using var client = Client(handler);
        var files = Enumerable.Range(0, 7).Select(i => new PlatformFeedbackFile($"{i}.txt", [1], "text/plain")).ToList();
        // Seven files fail with INVALID_FEEDBACK before any request is made. The first six go out
        // together as one request.
        Assert.Equal("INVALID_FEEDBACK", (await Assert.ThrowsAsync<PlatformException>(() => client.UploadFeedback("地图空白", files, "token"))).Code);
        Assert.Empty(handler.Requests);
        await client.UploadFeedback("地图空白", files[..6], "token");
        Assert.Single(handler.Requests);
    }

    [Fact]
    public void GrantSignedWithAnotherKeyIsRefused()
    {
        // Signs with a freshly created P-256 key, so the signature is well formed but not from the
        // key PlatformTrust checks against, and Verify returns false. A signature that is not
        // base64 also returns false instead of throwing.
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("""{"userId":"u","capabilities":["quavano.flight.planning"]}"""));
        var signature = Convert.ToBase64String(other.SignData(PlatformTrust.Decode(payload), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
        Assert.False(PlatformTrust.Verify(payload, signature));
        Assert.False(PlatformTrust.Verify(payload, "not base64"));
    }

    [Fact]
    public void PlatformAddressComesFromTheSettingOnlyWhenItIsHttps()
    {
        // The variable is process-wide, so finally clears it even when an assertion fails. An
        // unset value and an http address both fall back to DefaultAddress; only an https address
        // is used.
        try
        {
            Environment.SetEnvironmentVariable("QUAVANO_PLATFORM_ADDRESS", null);
            Assert.Equal(PlatformClient.DefaultAddress, PlatformClient.Address);
            Environment.SetEnvironmentVariable("QUAVANO_PLATFORM_ADDRESS", "https://127.0.0.1:5443/");
            Assert.Equal(new Uri("https://127.0.0.1:5443/"), PlatformClient.Address);
            Environment.SetEnvironmentVariable("QUAVANO_PLATFORM_ADDRESS", "http://127.0.0.1:5443/");
            Assert.Equal(PlatformClient.DefaultAddress, PlatformClient.Address);
        }
        finally { Environment.SetEnvironmentVariable("QUAVANO_PLATFORM_ADDRESS", null); }
    }
}
