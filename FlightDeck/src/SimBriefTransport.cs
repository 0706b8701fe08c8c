/*
 * Builds HttpClients that can open connections only to the listed SimBrief hosts. The connect
 * callback resolves the host itself through the Windows DNS API, drops private, loopback and
 * link-local IPv4 addresses, and tries the rest in order. PlanPath builds the request path for
 * fetching a plan by numeric user id or by user name.
 */
using System.Net; using System.Net.Sockets; using System.Runtime.InteropServices;

namespace FlightDeck;

public static class SimBriefTransport
{
    [DllImport("dnsapi.dll", EntryPoint = "DnsQuery_W", CharSet = CharSet.Unicode)]
    private static extern int Query(string name, ushort type, uint options, nint servers, out nint result, nint reserved);
    [DllImport("dnsapi.dll", EntryPoint = "DnsRecordListFree")]
    private static extern void DnsRecordListFree(nint records, int freeType);
    private static readonly string[] Hosts = ["www.simbrief.com", "simbrief.com", "api.simbrief.com"];
    public static bool Allowed(string host) => Hosts.Contains(host, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Checks the host list first, so a request to any other host fails when its connection is
    /// opened. Records are walked as a linked list: the next pointer sits at offset 0, the type
    /// after two pointers, and the IPv4 data at 32 or 24 bytes depending on pointer size. The list
    /// is freed even if parsing throws.
    /// </summary>
    private static IPAddress[] Resolve(string host)
    {
        if (!Allowed(host)) throw new InvalidOperationException("Unapproved upstream host");
        const ushort A = 1; const uint DnsOnly = 0x48;
        int status = Query(host, A, DnsOnly, IntPtr.Zero, out var records, IntPtr.Zero);
        if (status != 0) throw new IOException("SimBrief DNS lookup failed: " + status);
        var addresses = new List<IPAddress>();
        try
        {
            for (var item = records; item != IntPtr.Zero; item = Marshal.ReadIntPtr(item))
                if (Marshal.ReadInt16(item, IntPtr.Size * 2) == A)
                {
                    var value = new byte[4];
                    Marshal.Copy(IntPtr.Add(item, IntPtr.Size == 8 ? 32 : 24), value, 0, 4);
                    var address = new IPAddress(value);
                    // Drops loopback, 0/8, 10/8, 127/8, 192.168/16, 172.16/12 and 169.254/16
                    // addresses.
                    if (!IPAddress.IsLoopback(address) && value[0] != 0 && value[0] != 10 && value[0] != 127 &&
                        !(value[0] == 192 && value[1] == 168) &&
                        !(value[0] == 172 && value[1] is >= 16 and <= 31) &&
                        !(value[0] == 169 && value[1] == 254)) addresses.Add(address);
                }
        }
        finally { DnsRecordListFree(records, 1); }
        if (addresses.Count == 0) throw new IOException("No public SimBrief DNS address");
        return addresses.ToArray();
    }
    public static HttpClient Create(bool decompress = true)
    {
        // Connections are recycled after three minutes, so new ones go through the callback and
        // resolve the host again.
        return new HttpClient(new SocketsHttpHandler
        {
            UseProxy = false,
            UseCookies = false,
            AllowAutoRedirect = false,
            AutomaticDecompression = decompress ? DecompressionMethods.All : DecompressionMethods.None,
            PooledConnectionLifetime = TimeSpan.FromMinutes(3),
            ConnectCallback = async (context, token) =>
            {
                var addresses = await Task.Run(() => Resolve(context.DnsEndPoint.Host), token);
                Exception? failure = null;
                foreach (var address in addresses)
                {
                    var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                    try { await socket.ConnectAsync(new IPEndPoint(address, context.DnsEndPoint.Port), token); return new NetworkStream(socket, true); }
                    // Try the next public record. Every address was verified before connecting.
                    catch (Exception exception) { socket.Dispose(); token.ThrowIfCancellationRequested(); failure = exception; }
                }
                // Reached only when every address failed, with the last failure as the inner
                // exception. Cancellation is rethrown inside the loop instead.
                throw new IOException("Cannot connect to SimBrief", failure);
            }
        }) { Timeout = TimeSpan.FromSeconds(25) };
    }
    /// <summary>
    /// All-digit accounts are sent as userid and others as username, escaped. An empty format omits
    /// the json parameter. For example, account 12345 with the default format gives
    /// ?userid=12345&amp;json=v2.
    /// </summary>
    public static string PlanPath(string account, string format = "v2") =>
        $"/api/xml.fetcher.php?{(account.All(char.IsAsciiDigit) ? "userid" : "username")}={Uri.EscapeDataString(account)}{(format.Length > 0 ? "&json=" + format : "")}";
}
