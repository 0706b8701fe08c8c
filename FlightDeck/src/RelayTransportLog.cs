/*
 * Hands one logger only to the HTTPS connection middleware category and turns three TLS handshake
 * events into one line of text for the write callback. Record requires both the event id and the
 * name to match, lets established connections through, and rate-limits the two failure kinds
 * separately through PermitFailure under a lock. Disposal sets a flag that makes Enabled false, so
 * later events are dropped.
 */
namespace FlightDeck;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.ComponentModel;

/// Rate-limited diagnostics for local-listener TLS negotiation outcomes.
/// Only Kestrel's HTTPS connection middleware is observed; log state is never
/// written, only exception types and their HRESULT codes.
public sealed partial class RelayTransportLog : ILoggerProvider
{
    public const string Category = "Microsoft.AspNetCore.Server.Kestrel.Https.Internal.HttpsConnectionMiddleware";
    /// <summary>
    /// Applied per failure kind, so a failed handshake does not hold back a timed-out one.
    /// </summary>
    internal const long FailureIntervalMilliseconds = 10_000;

    private readonly Action<string> write;
    /// <summary>
    /// The clock in milliseconds; the internal constructor allows any source.
    /// </summary>
    private readonly Func<long> milliseconds;
    private readonly ILogger logger;
    private readonly object gate = new();
    private int disposed;
    /// <summary>
    /// long.MinValue marks a failure kind that has never been written.
    /// </summary>
    private long failedAt = long.MinValue;
    private long timedOutAt = long.MinValue;

    public RelayTransportLog(Action<string> write) : this(write, () => Environment.TickCount64)
    {
    }

    internal RelayTransportLog(Action<string> write, Func<long> milliseconds)
    {
        this.write = write ?? throw new ArgumentNullException(nameof(write));
        this.milliseconds = milliseconds ?? throw new ArgumentNullException(nameof(milliseconds));
        logger = new TransportLogger(this);
    }

    /// <summary>
    /// Every other category gets the no-op logger.
    /// </summary>
    public ILogger CreateLogger(string categoryName) =>
        categoryName.Equals(Category, StringComparison.Ordinal) ? logger : NullLogger.Instance;

    /// <summary>
    /// One-way: nothing resets the flag.
    /// </summary>
    public void Dispose() => Interlocked.Exchange(ref disposed, 1);

    /// <summary>
    /// Debug through Critical are enabled; Trace and None are not.
    /// </summary>
    bool Enabled(LogLevel level) =>
        Volatile.Read(ref disposed) == 0 && level >= LogLevel.Debug && level < LogLevel.None;

    void Record(LogLevel level, EventId eventId, Exception? exception)
    {
        if (!Enabled(level)) return;
        var name = (eventId.Id, eventId.Name) switch
        {
            (1, "AuthenticationFailed") => "AuthenticationFailed",
            (2, "AuthenticationTimedOut") => "AuthenticationTimedOut",
            (3, "HttpsConnectionEstablished") => "HttpsConnectionEstablished",
            _ => null
        };
        // Example: failures at 0, 4000 and 10000 ms give output at 0 and 10000, since 10000 - 0 is
        // not below the interval.
        if (name is null || (eventId.Id != 3 && !PermitFailure(eventId.Id))) return;

        // Only event and exception descriptions are written; the log state and formatter are
        // ignored.
        var text = "TLS event=" + name + "; exception=" + Describe(exception);
        var inner = exception?.InnerException;
        if (inner is not null) text += "; innerException=" + Describe(inner);
        // Exceptions from the callback are swallowed so they do not reach the logging caller.
        try { write(text); }
        catch { }
    }

    private sealed class TransportLogger(RelayTransportLog owner) : ILogger
    {
        public bool IsEnabled(LogLevel logLevel) => owner.Enabled(logLevel);

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => EmptyScope.Instance;

        public void Log<TState>(
            LogLevel logLevel,
            EventId eventId,
            TState state,
            Exception? exception,
            Func<TState, Exception?, string> formatter) => owner.Record(logLevel, eventId, exception);
    }

    private sealed class EmptyScope : IDisposable
    {
        public static readonly EmptyScope Instance = new();
        public void Dispose()
        {
        }
    }

    internal static string Describe(Exception? error)
    {
        if (error is null) return "none";
        // Type name plus the HRESULT as unsigned hex, e.g. -2146232800 becomes "/0x80131620".
        var text = (error.GetType().FullName ?? error.GetType().Name) +
            "/0x" + unchecked((uint)error.HResult).ToString("X8", System.Globalization.CultureInfo.InvariantCulture);
        // For Win32 errors the native error code is appended in the same format.
        if (error is Win32Exception native)
            text += "/nativeErrorCode=0x" +
                unchecked((uint)native.NativeErrorCode).ToString("X8", System.Globalization.CultureInfo.InvariantCulture);
        return text;
    }
}

public sealed partial class RelayTransportLog
{
    /// <summary>
    /// Lets a failure of kind 1 (authentication failed) or 2 (timed out) through at most once per
    /// FailureIntervalMilliseconds. A stamp still at long.MinValue has never passed, so it is not
    /// subtracted from and nothing can overflow.
    /// </summary>
    bool PermitFailure(int eventId)
    {
        // Reading and updating a stamp must be atomic across concurrent handshakes.
        lock (gate)
        {
            long now = milliseconds();
            // Chooses the stamp by event id, so each kind has its own window.
            ref long last = ref eventId == 1 ? ref failedAt : ref timedOutAt;
            if (last != long.MinValue && now - last < FailureIntervalMilliseconds) return false;
            last = now;
            return true;
        }
    }
}
