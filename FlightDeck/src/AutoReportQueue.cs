/*
 * Turns ERROR and FATAL log entries into redacted reports and uploads them in the background,
 * keeping unsent ones in a JSON file. Observe only writes to a bounded channel. A single worker,
 * Pump, drains it every two seconds, trims and persists the pending list, and posts batches. A
 * report leaves the list only when the server returns a valid code for its client id, and Dispose
 * lets the worker write out what remains.
 */
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace FlightDeck;

public sealed record AutoDiagnosticReport(string ClientId,DateTimeOffset Time,string Level,string Area,string Message,string? Exception,string HostVersion);
public sealed record SubmittedReport(string ClientId,string Code);
public sealed record SubmittedReports(SubmittedReport[] Reports);
/// <summary>
/// The body of POST /api/v1/diagnostics/reports: the value travels as "reports", the same name
/// the reply uses.
/// </summary>
public sealed record Envelope<T>(T Reports);

/// Durable, privacy-bounded automatic diagnostics. Pending bytes are limited
/// and only the final server code is accepted as a receipt.
public sealed class AutoReportQueue:IDisposable
{const int QueueLimit=128,BatchLimit=32,ReportCount=256,FileLimit=512*1024,PersistLimit=500000;
private readonly PlatformSession session;private readonly Diagnostics log;private readonly string file,receipts;
/// <summary>
/// In Wait mode TryWrite on a full channel returns false instead of blocking, so Observe never
/// stalls the logging thread.
/// </summary>
private readonly Channel<AutoDiagnosticReport> ingress=Channel.CreateBounded<AutoDiagnosticReport>(new BoundedChannelOptions(QueueLimit){FullMode=BoundedChannelFullMode.Wait,SingleReader=true});
private readonly CancellationTokenSource stop=new();private readonly Task worker;
/// <summary>
/// Only the constructor and the worker touch pending, so it has no lock; queued counts it plus
/// items still in the channel.
/// </summary>
private readonly List<AutoDiagnosticReport> pending=new();private int queued;private long dropped;private string lastCode="";
public int PendingCount=>Math.Max(0,Volatile.Read(ref queued));
public string LastCode=>Volatile.Read(ref lastCode);
public long DroppedCount=>Interlocked.Read(ref dropped);

public AutoReportQueue(PlatformSession current,Diagnostics diagnostics,string userRoot)
{session=current;log=diagnostics;string directory=Path.Combine(userRoot,"Diagnostics");Directory.CreateDirectory(directory);
file=Path.Combine(directory,"pending-reports.json");receipts=Path.Combine(directory,"last-report.json");
// Only a file of at most 512 KiB is read; its newest 256 entries are filtered to ERROR and FATAL
// and redacted again.
try{if(File.Exists(file)&&new FileInfo(file).Length<=FileLimit)pending.AddRange((JsonSerializer.Deserialize<AutoDiagnosticReport[]>(File.ReadAllText(file),PlatformClient.Json)??[]).TakeLast(ReportCount).Where(x=>x.Level is"ERROR"or"FATAL").Select(Redact));
if(File.Exists(receipts)&&new FileInfo(receipts).Length<4096){using var doc=JsonDocument.Parse(File.ReadAllText(receipts));lastCode=doc.RootElement.GetProperty("code").GetString()??"";}}
catch(Exception e)when(e is IOException or UnauthorizedAccessException or JsonException or KeyNotFoundException or InvalidOperationException)
{log.Write("WARN","AutoReport","Pending diagnostic metadata unavailable; no shared log history read",null);}
// queued is set before subscribing so Observe's increments aren't overwritten; the worker starts
// last.
queued=pending.Count;log.EntryRecorded+=Observe;
worker=Task.Run(Pump);
}

private static AutoDiagnosticReport Redact(AutoDiagnosticReport report)=>report with{Area=DiagnosticPrivacy.Area(report.Area),Message=DiagnosticPrivacy.Redact(report.Message,2000),Exception=report.Exception is null?null:DiagnosticPrivacy.Redact(report.Exception,4000)};

private void Observe(LogEntry entry)
{if(entry.Level is not("ERROR"or"FATAL")||stop.IsCancellationRequested)return;
string trail=string.Join("\n",(entry.Actions??[]).TakeLast(6).Select(value=>DiagnosticPrivacy.Redact(value,240)));
string? detail=entry.Exception is null?null:DiagnosticPrivacy.Redact(entry.Exception,2400);
// The blank-line separator is added only when exception text precedes the action trail.
if(trail.Length>0)detail+=(detail?.Length>0?"\n\n":"")+"最近操作（脱敏）：\n"+trail;
var report=Redact(new AutoDiagnosticReport(Guid.NewGuid().ToString("N"),entry.Time,entry.Level,entry.Area,entry.Message,detail,ProductVersion.PublicVersion));
if(ingress.Writer.TryWrite(report))Interlocked.Increment(ref queued);else Interlocked.Increment(ref dropped);}

private async Task Pump()
{var retryAfter=DateTimeOffset.MinValue;
try{while(!stop.IsCancellationRequested)
{bool changed=false;
while(ingress.Reader.TryRead(out var incoming)){pending.Add(incoming);changed=true;}
// Oldest reports go first until at most 256 remain within 500000 UTF-8 bytes, each counted as
// dropped; 260 after draining sheds 4.
while(pending.Count>ReportCount||Encoding.UTF8.GetByteCount(JsonSerializer.Serialize(pending,PlatformClient.Json))>PersistLimit)
{pending.RemoveAt(0);Interlocked.Decrement(ref queued);Interlocked.Increment(ref dropped);changed=true;}
if(changed)Persist();
if(pending.Count>0&&DateTimeOffset.UtcNow>=retryAfter)
{var batch=new List<AutoDiagnosticReport>();
// The report that pushes the envelope past 60000 bytes is removed again and ends the batch.
foreach(var report in pending.Take(BatchLimit)){batch.Add(report);if(Encoding.UTF8.GetByteCount(JsonSerializer.Serialize(new Envelope<List<AutoDiagnosticReport>>(batch),PlatformClient.Json))>60000){batch.RemoveAt(batch.Count-1);break;}}
var submitted=batch.ToArray();
try{var envelope=await session.OnlineCall((api,token)=>api.Post<SubmittedReports>("/api/v1/diagnostics/reports",new Envelope<AutoDiagnosticReport[]>(submitted),token,stop.Token),stop.Token);
// A receipt counts only if its client id was sent in this batch and its code has 1 to 100 ASCII
// letters, digits, hyphens or underscores.
var accepted=(envelope.Reports??[]).Where(x=>submitted.Any(b=>b.ClientId==x.ClientId)&&x.Code is{Length:>0 and <=100}&&x.Code.All(c=>char.IsAsciiLetterOrDigit(c)||c is '-'or'_')).ToArray();
foreach(var receipt in accepted)
{int removed=pending.RemoveAll(x=>x.ClientId==receipt.ClientId);Interlocked.Add(ref queued,-removed);Volatile.Write(ref lastCode,receipt.Code);}
Persist();
if(accepted.Length>0)AtomicWrite(receipts,JsonSerializer.Serialize(new{Code=LastCode,Saved=DateTimeOffset.UtcNow},PlatformClient.Json));
// Retry in 10 seconds after progress, otherwise 60.
retryAfter=DateTimeOffset.UtcNow.AddSeconds(accepted.Length>0?10:60);}
catch(OperationCanceledException)when(stop.IsCancellationRequested){return;}catch(Exception){retryAfter=DateTimeOffset.UtcNow.AddSeconds(60);}
}
await Task.Delay(2000,stop.Token);}}
catch(OperationCanceledException){}
finally
{while(ingress.Reader.TryRead(out var incoming))pending.Add(incoming);
// On shutdown, leftover channel items are kept, the list is cut to the newest 256 and written once
// more.
if(pending.Count>ReportCount)pending.RemoveRange(0,pending.Count-ReportCount);Persist();}
}
private void Persist()
{try{string document=JsonSerializer.Serialize(pending,PlatformClient.Json);
while(pending.Count>0&&Encoding.UTF8.GetByteCount(document)>PersistLimit){pending.RemoveAt(0);Interlocked.Decrement(ref queued);Interlocked.Increment(ref dropped);document=JsonSerializer.Serialize(pending,PlatformClient.Json);}
// A failed write counts a drop though the reports stay in memory.
AtomicWrite(file,document);}catch(Exception e)when(e is IOException or UnauthorizedAccessException){Interlocked.Increment(ref dropped);}
}
/// <summary>
/// A partial write exists only under the .tmp name before the move replaces the target.
/// </summary>
private static void AtomicWrite(string path,string value){string temp=path+".tmp";File.WriteAllText(temp,value);File.Move(temp,path,true);}
/// <summary>
/// The worker gets up to two seconds for its final persist before the token is disposed.
/// </summary>
public void Dispose(){log.EntryRecorded-=Observe;ingress.Writer.TryComplete();stop.Cancel();try{worker.Wait(TimeSpan.FromSeconds(2));}catch(AggregateException){}stop.Dispose();}
}
