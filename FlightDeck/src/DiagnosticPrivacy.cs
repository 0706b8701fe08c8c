/*
 * Scrubs diagnostic log text before it is kept. Redact cuts a string to length, drops it entirely
 * if it looks like structured sensitive content, then runs a fixed chain of regex replacements and
 * strips control characters. Entry applies this to a LogEntry's text fields only when
 * PrivacyVersion is 1; any other version gets fixed placeholder text and no actions.
 */
using System.Text.RegularExpressions;
namespace FlightDeck;

public record LogEntry(DateTimeOffset Time,string Level,string Session,string Area,string Message,string? Exception,string[] Actions)
{
    /// <summary>
    /// A record built without setting this has 0, so Entry treats it as legacy.
    /// </summary>
    public int PrivacyVersion{get;init;}
}

public static class DiagnosticPrivacy
{
    /// <summary>
    /// All rules except Route are case-insensitive and stop after 50 ms; Redact turns a timeout
    /// into a placeholder.
    /// </summary>
    private static Regex Rule(string expression)=>new(expression,RegexOptions.IgnoreCase|RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(50));
    private static readonly Regex Structured=Rule("(?:<\\s*(?:OFP|account|navlog)\\b|[\"'](?:access_token|refresh_token|password|navlog|flightdeck_local|origin|destination)[\"']\\s*:|-----BEGIN .*PRIVATE KEY-----)");
    private static readonly Regex Url=Rule("(?:https?|file|plugin)://[^\\s<>\"']+");
    private static readonly Regex Email=Rule("\\b[A-Z0-9._%+\\-]+@[A-Z0-9.\\-]+\\.[A-Z]{2,}\\b");
    private static readonly Regex Paths=Rule("(?:[A-Z]:[\\\\/]|\\\\\\\\)[^\\r\\n;,\"<>]*|(?<![A-Z0-9])/(?:Users|home|tmp|var|opt)/[^\\s;,\"<>]*");
    private static readonly Regex Secrets=Rule("\\b(password|passwd|pwd|token|access[_-]?token|refresh[_-]?token|authorization|cookie|secret|api[_-]?key|username|user[_-]?id|account|pilot[_-]?id|email|route|origin|destination|flight[_-]?(?:number|no)|airline|departure|arrival)\\b\\s*[:=]\\s*(?:\"[^\"]*\"|'[^']*'|[^;\\r\\n]+)");
    private static readonly Regex ChineseSecrets=Rule("(密码|令牌|账号|账户|邮箱|用户名|航路|计划正文)\\s*[:=：]\\s*[^;；\\r\\n]+");
    private static readonly Regex Bearer=Rule("\\bBearer\\s+[A-Z0-9._~+/=\\-]+");
    /// <summary>
    /// Case-sensitive, so "EGLL -&gt; KJFK" or "BA123" match but lowercase text does not.
    /// </summary>
    private static readonly Regex Route=new("\\b[A-Z]{4}\\s*(?:→|->|–|—)\\s*[A-Z]{4}\\b|\\b[A-Z]{2,3}[0-9]{2,5}\\b",RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(50));
    private static readonly Regex LongSecret=Rule("\\b[A-Z0-9_+/=\\-]{28,}\\b");
    public static string Redact(string value,int limit=4096)
    {
        // Never reads past 8192 characters, even when a larger limit is passed.
        if(string.IsNullOrEmpty(value))return"";var source=value[..Math.Min(value.Length,Math.Min(limit,8192))];
        try{
            if(Structured.IsMatch(source))return"[sensitive structured content omitted]";
            source=Url.Replace(source,"[url]");
            source=Email.Replace(source,"[email]");
            source=Paths.Replace(source,"[local path]");
            source=Secrets.Replace(source,"$1=[redacted]");
            source=ChineseSecrets.Replace(source,"$1=[已隐藏]");
            source=Bearer.Replace(source,"Bearer [redacted]");
            source=Route.Replace(source,"[flight reference]");
            // A run of 28 or more characters is kept only if it ends in "/0x" plus eight hex
            // digits; every other run becomes [identifier].
            source=LongSecret.Replace(source,m=>m.Value.Length>11&&m.Value[^11..^8].Equals("/0x",StringComparison.OrdinalIgnoreCase)&&m.Value[^8..].All(char.IsAsciiHexDigit)?m.Value:"[identifier]");
            return new string(source.Where(c=>c is'\t'or'\n'or'\r'||!char.IsControl(c)).ToArray());
        }catch(RegexMatchTimeoutException){return"[details omitted]";}
    }
    /// <summary>
    /// "Net.Sync" passes; an empty, 49-character or spaced name becomes "Application".
    /// </summary>
    public static string Area(string? area)=>area is {Length:>0 and <=48}&&area.All(c=>char.IsAsciiLetterOrDigit(c)||c is'-'or'.'or'_')?area!:"Application";
    public static LogEntry Entry(LogEntry entry)
    {
        // Sessions of up to 16 hex digits are kept, including an empty one; null Actions count as
        // empty, and only the last 24 are kept, each cut to 240 characters.
        return entry with{Area=Area(entry.Area),Message=entry.PrivacyVersion==1?Redact(entry.Message):"Legacy record; original details omitted for privacy.",
            Exception=entry.Exception==null?null:entry.PrivacyVersion==1?Redact(entry.Exception,8192):"Legacy exception details omitted.",
            Session=entry.Session is{Length:<=16}&&entry.Session.All(char.IsAsciiHexDigit)?entry.Session!:"legacy",
            Actions=entry.PrivacyVersion==1?(entry.Actions??[]).TakeLast(24).Select(x=>Redact(x,240)).ToArray():[]};
    }
}
