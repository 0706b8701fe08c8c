/*
 * Fetches a signed update manifest, checks its signature and every file entry, and builds a fresh
 * staging directory holding the package's files. Manifest must succeed first: it stores the
 * verified envelope in LastEnvelope. Stage verifies that envelope again and refuses a manifest
 * that serializes differently from the signed one. Each file is copied from the current install
 * when its size and SHA-256 match, and is otherwise downloaded under size and time limits. Either
 * way the file is hashed again, and any failure deletes the staging directory.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace FlightDeck;

public sealed class VerifiedPackageClient(Uri origin, Func<CancellationToken,Task<string?>>? token=null, Func<string,string,bool>? verify=null, HttpMessageHandler? handler=null):IDisposable
{
    /// <summary>
    /// When no handler is supplied, redirects are off, so a response cannot move a request past the
    /// origin check in Request.
    /// </summary>
    private readonly HttpClient http=new(handler??new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromMinutes(5)};
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the origin must be https, or http on a loopback host,
    /// and must carry no user info. Any path and query are dropped, keeping only scheme, host and
    /// port.
    /// </summary>
    private readonly Uri origin=new((origin.Scheme=="https" || origin.Scheme=="http" && origin.IsLoopback) && origin.UserInfo.Length==0?origin.GetLeftPart(UriPartial.Authority)+"/":throw new InvalidOperationException("更新服务需要有效 HTTPS 地址。"));
    private readonly Func<CancellationToken,Task<string?>>? token=token;
    private readonly Func<string,string,bool> verify=verify??PlatformTrust.Verify;
    /// <summary>
    /// Set only after Manifest fully succeeds and replaced by the next call; Stage reads it.
    /// </summary>
    public SignedUpdate? LastEnvelope{get;private set;}
    private static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web){MaxDepth=16};
    public async Task<UpdateManifest> Manifest(string id,string version,CancellationToken ct=default)
    {
        // The 30-second deadline is linked to the caller's token. id and version are checked
        // before they are placed in the URL path.
        using var deadline=CancellationTokenSource.CreateLinkedTokenSource(ct);deadline.CancelAfter(TimeSpan.FromSeconds(30));ct=deadline.Token;if(id is not ("tablet" or "flight" or "announcer") || !ValidVersion(version))throw new InvalidOperationException("应用或版本无效。");
        // Only the announcer package sends a bearer token.
        using var request=await Request(HttpMethod.Get,$"/api/v1/packages/{id}/{version}/manifest",id=="announcer",ct);
        // Headers-only completion leaves the body to ReadBounded, which stops once 8 MiB is
        // passed.
        using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,ct);response.EnsureSuccessStatusCode();
        var envelope=JsonSerializer.Deserialize<SignedUpdate>(await ReadBounded(response,8*1024*1024,ct),Json)??throw new InvalidDataException("缺少更新签名。");
        // The signature covers the raw payload text and is checked before that text is decoded or
        // parsed.
        if(!verify(envelope.Payload,envelope.Signature))throw new CryptographicException("更新签名无效，已保留当前版本。");
        // Validate ties the signed id and version to the requested ones, so a validly signed
        // manifest for another package or version fails.
        var manifest=JsonSerializer.Deserialize<UpdateManifest>(PlatformTrust.Decode(envelope.Payload),Json)?? throw new InvalidDataException("更新清单无效。");Validate(manifest,id,version);LastEnvelope=envelope;return manifest;
    }
    public Task<StagedUpdate> Stage(UpdateManifest manifest,string current,string stagingParent,IProgress<string>? progress=null,CancellationToken ct=default)=>Task.Run(()=>StageCore(manifest,current,stagingParent,progress,ct),ct);
    private async Task<StagedUpdate> StageCore(UpdateManifest manifest,string current,string stagingParent,IProgress<string>? progress,CancellationToken ct)
    {
        Validate(manifest,manifest.Id,manifest.Version);
        var envelope=LastEnvelope??throw new InvalidOperationException("请先验证更新清单。");
        var signed=ReadEnvelope(envelope,verify);
        // The caller's manifest must serialize identically to the re-verified signed one; only the
        // signed copy is used afterwards.
        if(JsonSerializer.Serialize(manifest,Json)!=JsonSerializer.Serialize(signed,Json))throw new CryptographicException("更新清单与已验证签名不匹配。");
        manifest=signed;Directory.CreateDirectory(stagingParent);RejectLinks(stagingParent);
        // The package- prefix is what DeleteOwned requires before it deletes.
        var stage=Path.Combine(stagingParent,"package-"+manifest.Id+"-"+Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);long downloaded=0;int reused=0,done=0;
        // Any exception, cancellation included, deletes the partial staging directory and is then
        // rethrown.
        try
        {
            foreach(var file in manifest.Files){ct.ThrowIfCancellationRequested();progress?.Report($"准备文件 {++done}/{manifest.Files.Length}");var destination=In(stage,file.Path);var existing=In(current,file.Path);EnsureParent(destination);
                // File.Copy does not overwrite. The copy is hashed again to catch a file that
                // changed between the check and the copy.
                if(File.Exists(existing)&&await Matches(existing,file,ct)){File.Copy(existing,destination);if(!await Matches(destination,file,ct))throw new CryptographicException("复用文件在复制期间发生变化。");reused++;continue;}
                // Each download gets its own five-minute deadline; the hash checks use only the
                // caller's token.
                using var deadline=CancellationTokenSource.CreateLinkedTokenSource(ct);deadline.CancelAfter(TimeSpan.FromMinutes(5));var transfer=deadline.Token;
                using var request=await Request(HttpMethod.Get,file.Url,manifest.Id=="announcer",transfer);using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,transfer);response.EnsureSuccessStatusCode();
                if(response.Content.Headers.ContentLength is {} length && length!=file.Size)throw new InvalidDataException("下载文件大小与清单不一致。");
                {
                // FileMode.CreateNew fails if the file already exists, so a path listed twice or
                // a planted file cannot be overwritten.
                await using var input=await response.Content.ReadAsStreamAsync(transfer);await using var output=new FileStream(destination,FileMode.CreateNew,FileAccess.Write,FileShare.None,64*1024,true);
                var buffer=new byte[64*1024];long written=0;int read;
                // Reading stops as soon as the body exceeds the declared size, and checked throws
                // on overflow.
                while((read=await input.ReadAsync(buffer,transfer))>0){written=checked(written+read);if(written>file.Size)throw new InvalidDataException("下载内容超过声明大小。");await output.WriteAsync(buffer.AsMemory(0,read),transfer);}
                if(written!=file.Size)throw new InvalidDataException("下载未完成。");downloaded+=written;
                }
                // The inner block has already closed the FileShare.None output stream, so the file
                // can be reopened here for hashing.
                if(!await Matches(destination,file,ct))throw new CryptographicException("文件校验失败，已保留当前版本。");
            }
            await File.WriteAllTextAsync(Path.Combine(stage,".quavano-staged.json"),JsonSerializer.Serialize(manifest,Json),ct);
            await File.WriteAllTextAsync(Path.Combine(stage,".quavano-signature.json"),JsonSerializer.Serialize(envelope,Json),ct);
            return new(stage,manifest,downloaded,reused);
        }catch{DeleteOwned(stage,stagingParent);throw;}
    }
    private async Task<HttpRequestMessage> Request(HttpMethod method,string path,bool authenticated,CancellationToken ct)
    {
        // An absolute path would replace the host when resolved. So the scheme and authority must
        // stay the origin's, with no user info or fragment.
        var url=new Uri(origin,path);if(url.Scheme!=origin.Scheme || url.Authority!=origin.Authority || url.UserInfo.Length>0 || url.Fragment.Length>0)throw new InvalidDataException("更新文件来源不匹配。");
        var request=new HttpRequestMessage(method,url);
        if(authenticated){if(token==null)throw new InvalidOperationException("请先登录并开通此应用。");request.Headers.Authorization=new("Bearer",await token(ct));}
        return request;
    }
    private static async Task<byte[]> ReadBounded(HttpResponseMessage response,int limit,CancellationToken ct)
    {
        // The declared length is only a first check. The counted bytes enforce the limit because
        // the header may be missing or wrong.
        if(response.Content.Headers.ContentLength>limit)throw new InvalidDataException("更新清单过大。");await using var input=await response.Content.ReadAsStreamAsync(ct);using var output=new MemoryStream();var buffer=new byte[65536];int read;
        while((read=await input.ReadAsync(buffer,ct))>0){if(output.Length+read>limit)throw new InvalidDataException("更新清单过大。");output.Write(buffer,0,read);}return output.ToArray();
    }
    public static void Validate(UpdateManifest manifest,string id,string version)
    {
        if(manifest.Id!=id||manifest.Version!=version||!ValidVersion(version)||!ValidVersion(manifest.MinHostVersion)||manifest.Files is not {Length:>0 and <=10000} files)throw new InvalidDataException("更新清单无效。");
        if(manifest.TotalBytes is <1 or >2147483648)throw new InvalidDataException("更新清单无效。");
        var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);long total=0;
        // Each file needs a valid path not under Data, unique ignoring case, with a size up to
        // 536,870,912, 64 hex digits and the exact escaped URL. For id flight, version 1.2.0 and
        // path bin/My App.dll, that URL is /api/v1/packages/flight/1.2.0/files/bin/My%20App.dll.
        foreach(var file in files){if(!SafePath(file.Path)||file.Path.Split('/')[0].Equals("Data",StringComparison.OrdinalIgnoreCase)||!seen.Add(file.Path)||file.Size is <0 or>536870912||!Regex.IsMatch(file.Sha256,"^[A-Fa-f0-9]{64}$")||file.Url!=$"/api/v1/packages/{id}/{version}/files/"+string.Join('/',file.Path.Split('/').Select(Uri.EscapeDataString)))throw new InvalidDataException("更新文件路径或校验信息无效。");total=checked(total+file.Size);}
        if(total!=manifest.TotalBytes)throw new InvalidDataException("更新总大小不一致。");
    }
    public static UpdateManifest ReadEnvelope(SignedUpdate envelope,Func<string,string,bool>? verifier=null)
    {
        // The manifest is validated against its own id and version, so unlike Manifest nothing
        // ties it to a requested package.
        if(!(verifier??PlatformTrust.Verify)(envelope.Payload,envelope.Signature))throw new CryptographicException("更新签名无效。");
        var manifest=JsonSerializer.Deserialize<UpdateManifest>(PlatformTrust.Decode(envelope.Payload),Json)??throw new InvalidDataException("更新清单无效。");Validate(manifest,manifest.Id,manifest.Version);return manifest;
    }
    public static void EnsureParent(string path)
    {
        var directory=Path.GetDirectoryName(path)??throw new IOException("目标路径无效。");
        // Checks the nearest existing ancestor chain for links before creating directories, then
        // checks the new chain as well.
        for(var current=directory;current!=null;current=Path.GetDirectoryName(current))
            if(Directory.Exists(current)){RejectLinks(current);break;}
        Directory.CreateDirectory(directory);RejectLinks(directory);
    }
    /// <summary>
    /// Accepts SemVer 2.0 without build metadata, 1 to 63 characters. 1.2.0-rc.1 passes, while
    /// 01.2.0, 1.2 and 1.2.0+build fail.
    /// </summary>
    public static bool ValidVersion(string value)=>value.Length is > 0 and < 64 && Regex.IsMatch(value,@"^(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)(?:-(?:0|[1-9][0-9]*|[0-9A-Za-z-]*[A-Za-z-][0-9A-Za-z-]*)(?:\.(?:0|[1-9][0-9]*|[0-9A-Za-z-]*[A-Za-z-][0-9A-Za-z-]*))*)?$");
    /// <summary>
    /// Paths are slash-separated, under 240 characters, with no backslash, colon or control
    /// character. Segments must be non-empty, not . or .., with no trailing dot or space and no
    /// device name, so a//b and logs/nul.txt fail.
    /// </summary>
    public static bool SafePath(string value)=>value.Length is > 0 and < 240 && !value.Contains('\\') && !value.Contains(':') && !value.Any(char.IsControl) && value.Split('/').All(x=>x.Length>0 && x is not ("."or"..") && !x.EndsWith('.') && !x.EndsWith(' ') && !Regex.IsMatch(x,"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\\.|$)",RegexOptions.IgnoreCase));
    public static string In(string root,string relative)
    {
        if(!SafePath(relative))throw new InvalidDataException("包路径无效。");var full=Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));var path=Path.GetFullPath(Path.Combine([full,.. relative.Split('/')]));
        // The appended separator keeps a root ending in app from accepting a path under app2; case
        // is ignored.
        if(!path.StartsWith(full+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("包路径越界。");return path;
    }
    public static async Task<bool> Matches(string path,UpdateFile file,CancellationToken ct=default)
    {
        // Any failure but cancellation, such as a missing, locked or linked file, gives false so
        // the file is downloaded instead. Hashing runs only when the lengths match.
        try{RejectLinks(path);await using var input=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,64*1024,true);return input.Length==file.Size&&Convert.ToHexString(await SHA256.HashDataAsync(input,ct)).Equals(file.Sha256,StringComparison.OrdinalIgnoreCase);}
        catch(OperationCanceledException){throw;}catch{return false;}
    }
    public static void RejectLinks(string path)
    {
        // File.GetAttributes throws if a level is missing, so callers pass existing paths.
        for(var current=Path.GetFullPath(path);current!=null;current=Path.GetDirectoryName(current))
            if((File.GetAttributes(current )&FileAttributes.ReparsePoint)!=0)throw new IOException("不接受链接目录或文件。");
    }
    public static int CompareVersions(string first, string second) {
        if (!ValidVersion(first) || !ValidVersion(second))
            throw new InvalidDataException("版本格式无效。");
        string[] leftParts = first.Split('-', 2), rightParts = second.Split('-', 2);
        int result = Version.Parse(leftParts[0]).CompareTo(Version.Parse(rightParts[0]));
        if (result != 0) return result;
        // With equal cores, a release outranks a pre-release: 1.0.0 is above 1.0.0-rc.
        if (leftParts.Length == 1 || rightParts.Length == 1) return leftParts.Length == rightParts.Length ? 0 : leftParts.Length == 1 ? 1 : -1;
        string[] left = leftParts[1].Split('.'), right = rightParts[1].Split('.');
        for (int i = 0; i < Math.Min(left.Length, right.Length); i++) {
            bool leftNumber = left[i].All(char.IsAsciiDigit), rightNumber = right[i].All(char.IsAsciiDigit);
            // Numeric identifiers compare by length, then ordinally, which equals numeric order
            // since leading zeros are barred: rc.2 versus rc.10 gives -1. A numeric identifier
            // ranks below an alphanumeric one.
            result = leftNumber && rightNumber ? left[i].Length != right[i].Length ? left[i].Length.CompareTo(right[i].Length) : string.CompareOrdinal(left[i], right[i])
                : leftNumber != rightNumber ? leftNumber ? -1 : 1 : string.CompareOrdinal(left[i], right[i]);
            if (result != 0) return result;
        }
        return left.Length.CompareTo(right.Length);
    }
    public static void DeleteOwned(string path,string parent)
    {
        var full=Path.GetFullPath(path);var boundary=Path.TrimEndingDirectorySeparator(Path.GetFullPath(parent));
        // Only a directory strictly inside parent, named with the package- prefix that StageCore
        // uses, may be deleted.
        if(!full.StartsWith(boundary+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)||!Path.GetFileName(full).StartsWith("package-",StringComparison.Ordinal))throw new IOException("暂存目录边界无效。");
        if(Directory.Exists(full)){RejectLinks(full);Directory.Delete(full,true);}
    }
    /// <summary>
    /// Disposing the HttpClient also disposes its handler, including a supplied one.
    /// </summary>
    public void Dispose()=>http.Dispose();
}
