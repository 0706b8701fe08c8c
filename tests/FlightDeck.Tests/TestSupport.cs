using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using FlightDeck;

namespace FlightDeck.Tests;

static class TestSupport
{
    /// <summary>SqliteRead calls Windows' "winsqlite3"; here the same API comes from Debian's libsqlite3.</summary>
    [ModuleInitializer]
    internal static void MapSqlite() =>
        NativeLibrary.SetDllImportResolver(typeof(PlatformClient).Assembly, (name, assembly, path) =>
            name == "winsqlite3" ? NativeLibrary.Load("libsqlite3.so.0") : IntPtr.Zero);

    public static string TempFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "flightdeck-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }
}

/// <summary>An HTTP handler that answers from a function and records each request.</summary>
sealed class FakeHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<HttpRequestMessage> Requests { get; } = [];
    /// <summary>Each request's body as text, read before the client disposes it.</summary>
    public List<string> Bodies { get; } = [];
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Requests.Add(request);
        Bodies.Add(request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken));
        return answer(request);
    }

    public static HttpResponseMessage Text(string body, HttpStatusCode status = HttpStatusCode.OK, string type = "text/plain") =>
        new(status) { Content = new StringContent(body, System.Text.Encoding.UTF8, type) };
}
