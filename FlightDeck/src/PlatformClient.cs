/*
 * Defines the data shapes exchanged with the platform (users, entitlements, logins carrying a run
 * grant, registration and recovery results, feedback files), an exception holding a code and
 * optional HTTP status, and the client's default constructor. That constructor points its
 * HttpClient at Address, which falls back to DefaultAddress unless the environment variable holds
 * an absolute https address.
 */
using System.Net;

namespace FlightDeck;

public sealed record PlatformUser(string Id, string Username, string Email, string Role, bool Disabled);
public sealed record PlatformEntitlement(string Sku, DateTimeOffset? ExpiresUtc);
public sealed record RunGrantEnvelope(string Payload, string Signature);
/// <summary>
/// RequiresMfaSetup is false unless the caller passes it explicitly.
/// </summary>
public sealed record PlatformLogin(
    string AccessToken,
    string RefreshToken,
    DateTimeOffset AccessExpiresUtc,
    PlatformUser User,
    PlatformEntitlement[] Entitlements,
    RunGrantEnvelope RunGrant,
    bool RequiresMfaSetup = false);
public sealed record PlatformAccount(PlatformUser User, PlatformEntitlement[] Entitlements);
public sealed record RegistrationResult(PlatformUser User, string RecoveryKey);
public sealed record RecoveryResult(string RecoveryKey);
public sealed record PlatformFeedbackFile(string Name, byte[] Bytes, string? ContentType);

public sealed class PlatformException : Exception
{
    /// <summary>
    /// Status is optional and defaults to null.
    /// </summary>
    public PlatformException(string code, string message, HttpStatusCode? status = null)
        : base(message)
    {
        Code = code;
        Status = status;
    }

    public string Code { get; }
    public HttpStatusCode? Status { get; }
}

public sealed partial class PlatformClient
{
    /// <summary>
    /// The platform address: QUAVANO_PLATFORM_ADDRESS when it holds an absolute https address,
    /// otherwise DefaultAddress.
    /// </summary>
    public static Uri Address => Uri.TryCreate(Environment.GetEnvironmentVariable("QUAVANO_PLATFORM_ADDRESS"), UriKind.Absolute, out var setting) && setting.Scheme == "https" ? setting : DefaultAddress;
    /// <summary>
    /// Address is read once here, so a later change to the environment variable does not affect
    /// this instance.
    /// </summary>
    public PlatformClient() : this(new HttpClient { BaseAddress = Address, Timeout = TimeSpan.FromSeconds(20) }) { }
}
