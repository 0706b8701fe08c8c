/*
 * Packs a user's problem description, optional redacted application log and chosen screenshots or
 * text logs into a local ZIP, or hands the same content to a feedback upload as named byte arrays.
 * Create and Feedback both run Check first, which validates the request and every file on disk.
 * They then pull attachment bytes through the lazy Attachments iterator. That iterator validates
 * each file again and re-reads it with a bounded read, so a file that changes after Check is still
 * rejected. Screenshots are kept byte for byte, while text logs and application log entries are
 * rewritten through DiagnosticPrivacy.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace FlightDeck;

public enum SupportAttachmentKind { Screenshot, Log }
public sealed record SupportAttachment(string Path, SupportAttachmentKind Kind);
public sealed record SupportReportRequest(string Description, bool IncludeApplicationLogs,
    IReadOnlyList<SupportAttachment> Attachments, bool ScreenshotsReviewed);
public sealed record SupportReportResult(string Path, string ReportId, int AttachmentCount);

public static class SupportReport
{
    public const int MaximumAttachments = 6;
    const int MaximumScreenshotBytes = 8 * 1024 * 1024;
    const int MaximumLogBytes = 2 * 1024 * 1024;
    const int MaximumTotalBytes = 24 * 1024 * 1024;
    /// <summary>
    /// Runs once in Check and again per file in Attachments. Any failure throws
    /// InvalidOperationException with a user-facing message. Enum.IsDefined rejects kinds cast from
    /// numbers outside the enum, and links are refused so the checked path is the file actually
    /// read.
    /// </summary>
    public static void ValidateAttachment(SupportAttachment attachment)
    {
        if (!Enum.IsDefined(attachment.Kind) || !Path.IsPathFullyQualified(attachment.Path)) throw new InvalidOperationException("附件路径无效。");
        var file = new FileInfo(attachment.Path);
        if (!file.Exists || file.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new InvalidOperationException("附件不存在，或为不支持的链接文件。");
        // Lower-casing makes ".PNG" or ".Log" pass the same way as their lower-case forms.
        var extension = file.Extension.ToLowerInvariant();
        var allowed = attachment.Kind == SupportAttachmentKind.Screenshot
            ? extension is ".png" or ".jpg" or ".jpeg" : extension is ".txt" or ".log" or ".jsonl";
        if (!allowed) throw new InvalidOperationException("截图仅支持 PNG/JPG，日志仅支持 TXT/LOG/JSONL。");
        // A size equal to the limit passes: a screenshot of exactly 8,388,608 bytes is accepted,
        // and one byte more is not. Empty files are always rejected.
        if (file.Length <= 0 || file.Length > (attachment.Kind == SupportAttachmentKind.Screenshot ? MaximumScreenshotBytes : MaximumLogBytes))
            throw new InvalidOperationException("截图需小于 8 MB，文本日志需小于 2 MB，且不能为空。");
    }

    /// <summary>The rules that the local package and the upload both apply before anything is read.</summary>
    static void Check(SupportReportRequest request)
    {
        // Length counts UTF-16 chars, so 5000 is a char limit and not a byte limit.
        if (string.IsNullOrWhiteSpace(request.Description) || request.Description.Length > 5000)
            throw new InvalidOperationException("请填写问题描述，最多 5000 字。");
        if (request.Attachments.Count > MaximumAttachments) throw new InvalidOperationException("最多添加 6 个附件。");
        if (request.Attachments.Any(a => a.Kind == SupportAttachmentKind.Screenshot) && !request.ScreenshotsReviewed)
            throw new InvalidOperationException("请先确认已检查截图，并遮挡不宜分享的内容。");
        foreach (var attachment in request.Attachments) ValidateAttachment(attachment);
        // Sizes are read from disk again after each file passed on its own. For example, three 8
        // MiB screenshots total exactly 24 MiB and pass, but adding any non-empty log exceeds the
        // limit.
        if (request.Attachments.Sum(attachment => new FileInfo(attachment.Path).Length) > MaximumTotalBytes)
            throw new InvalidOperationException("附件总大小不能超过 24 MB。");
    }

    /// <summary>
    /// The feedback upload takes what the local package holds: the redacted description, the
    /// redacted application log when it is chosen, and the attachments under the same checks.
    /// </summary>
    public static (string Description, IReadOnlyList<PlatformFeedbackFile> Files) Feedback(SupportReportRequest request, Diagnostics diagnostics)
    {
        Check(request);
        var files = new List<PlatformFeedbackFile>();
        // Flush is given up to two seconds and its result is ignored here. Read then skips a
        // second flush.
        if (request.IncludeApplicationLogs)
        {
            diagnostics.Flush(TimeSpan.FromSeconds(2));
            files.Add(new("application-redacted.jsonl", new UTF8Encoding(false).GetBytes(ApplicationLog(diagnostics.Read(flush: false))), "text/plain"));
        }
        foreach (var (name, bytes) in Attachments(request.Attachments))
            files.Add(new(Path.GetFileName(name), bytes, Path.GetExtension(name) switch { ".png" => "image/png", ".jpg" => "image/jpeg", _ => "text/plain" }));
        return (DiagnosticPrivacy.Redact(request.Description, 5000), files);
    }

    public static SupportReportResult Create(string destination, SupportReportRequest request, Diagnostics diagnostics)
    {
        // Requires an absolute path ending in .zip in any letter case before any file is touched.
        if (!Path.IsPathFullyQualified(destination) || !destination.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("请选择 ZIP 文件作为保存位置。");
        Check(request);
        var reportId = Guid.NewGuid().ToString("N");
        // The package is built beside the destination under a per-report name. CreateNew throws
        // instead of reusing a leftover file, and the destination is replaced only once the
        // archive is complete.
        var temporary = destination + "." + reportId + ".tmp";
        // Only when logs are requested does the flush result matter. It is written to
        // feedback.json as bothDiagnosticSources and is otherwise true.
        bool flushed = !request.IncludeApplicationLogs || diagnostics.Flush(TimeSpan.FromSeconds(2));
        var logs = request.IncludeApplicationLogs ? diagnostics.Read(flush: false) : [];
        try
        {
            // Both usings end before File.Move, so the archive is fully written and the stream
            // closed when the file is renamed.
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                Write(zip, "feedback.json", JsonSerializer.Serialize(new { reportSchemaVersion = 1, reportId,
                    createdAt = DateTimeOffset.UtcNow, submission = "local-only", cloudSubmitted = false,
                    description = DiagnosticPrivacy.Redact(request.Description, 5000), includeApplicationLogs = request.IncludeApplicationLogs,
                    bothDiagnosticSources = flushed, attachmentCount = request.Attachments.Count,
                    screenshotPolicy = "User-selected screenshots are original images; visual contents are reviewed by the user, not automatically redacted." },
                    new JsonSerializerOptions { WriteIndented = true }));
                Write(zip, "environment.json", JsonSerializer.Serialize(new { feedbackVersion = ProductVersion.PublicVersion,
                    dotnet = Environment.Version.ToString(), architecture = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString(),
                    detailedLoggingEnabled = diagnostics.DetailedEnabled, droppedMessages = diagnostics.DroppedCount }));
                Write(zip, "README.txt", "这是本地反馈包，尚未上传云端，也未创建云端工单。\n"
                    + "仅包含问题描述、基础运行环境、可选脱敏软件日志和你选择的附件。\n"
                    + "不会采集计划文件、账号配置、Cookie、浏览器资料、语音包、游戏或其他程序信息。\n"
                    + "旧格式日志仅保留时间、级别与来源；原始详细内容不自动加入。\n"
                    + "用户截图按原图加入，分享前请确认已遮挡账号、航路和其他私人内容。\n");
                if (request.IncludeApplicationLogs)
                    Write(zip, "logs/application-redacted.jsonl", ApplicationLog(logs));
                // Attachments runs lazily here. A file that fails its second check throws partway
                // through writing, and finally then deletes the partial temporary file.
                foreach (var (name, bytes) in Attachments(request.Attachments))
                {
                    using var entry = zip.CreateEntry(name, CompressionLevel.Fastest).Open();
                    entry.Write(bytes);
                }
            }
            File.Move(temporary, destination, overwrite: true);
            diagnostics.Write("INFO", "Support", "Local feedback package created; cloudSubmitted=false");
            return new SupportReportResult(destination, reportId, request.Attachments.Count);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Reverses the order Read returns. Each entry is passed through DiagnosticPrivacy.Entry and
    /// written as one JSON object per line.
    /// </summary>
    static string ApplicationLog(IReadOnlyList<LogEntry> logs) => string.Join("\n", logs.Reverse().Select(entry => JsonSerializer.Serialize(DiagnosticPrivacy.Entry(entry))));

    /// <summary>Each attachment as it is shared, under its package name, read once.</summary>
    static IEnumerable<(string Name, byte[] Bytes)> Attachments(IReadOnlyList<SupportAttachment> attachments)
    {
        // Separate counters number each kind from 01 in request order, so original file names
        // never reach the package.
        int screenshots = 0, textLogs = 0;
        foreach (var attachment in attachments)
        {
            ValidateAttachment(attachment);
            var bytes = ReadBounded(attachment.Path, attachment.Kind == SupportAttachmentKind.Screenshot ? MaximumScreenshotBytes : MaximumLogBytes);
            if (attachment.Kind == SupportAttachmentKind.Screenshot)
            {
                // The kind of image is decided from the leading bytes and not from the file's
                // extension. That choice also sets the stored extension, so a PNG file named .jpg
                // is stored as .png.
                bool png = bytes.AsSpan().StartsWith((ReadOnlySpan<byte>)[137, 80, 78, 71, 13, 10, 26, 10]);
                bool jpeg = bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF;
                if (!png && !jpeg) throw new InvalidOperationException("所选截图不是有效的 PNG/JPG 文件。");
                yield return ($"attachments/screenshot-{++screenshots:00}.{(png ? "png" : "jpg")}", bytes);
            }
            else yield return ($"attachments/log-{++textLogs:00}.txt", new UTF8Encoding(false).GetBytes(SanitizeLog(new UTF8Encoding(false, true).GetString(bytes))));
        }
    }

    /// <summary>
    /// FileShare.Read blocks writers while the file is open. The length is checked again against
    /// the limit, and a trailing byte after ReadExactly means the file grew while being read.
    /// </summary>
    internal static byte[] ReadBounded(string path, int maximum)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length <= 0 || stream.Length > maximum) throw new InvalidOperationException("附件大小发生变化，请重新选择。");
        var bytes = new byte[checked((int)stream.Length)]; stream.ReadExactly(bytes);
        if (stream.ReadByte() != -1) throw new InvalidOperationException("附件在读取时发生变化，请重新选择。");
        return bytes;
    }

    internal static string SanitizeLog(string text)
    {
        // When both markers appear anywhere in the text, the whole log is replaced by one line and
        // no part of it is kept.
        if (text.Contains("-----BEGIN", StringComparison.Ordinal) && text.Contains("PRIVATE KEY-----", StringComparison.Ordinal))
            return "[private key material omitted]";
        var result = new StringBuilder(); using var reader = new StringReader(text);
        int lines = 0;
        // The counter is checked after a line is read, so at most 5000 lines are kept and the
        // omission marker appears only once a 5001st line exists.
        while (reader.ReadLine() is { } line && lines++ < 5000)
        {
            // Lines that parse as a LogEntry are rewritten through DiagnosticPrivacy.Entry. A
            // JsonException, or a literal null line, falls through to plain redaction capped at
            // 2048.
            try { if (JsonSerializer.Deserialize<LogEntry>(line) is { } entry) { result.AppendLine(JsonSerializer.Serialize(DiagnosticPrivacy.Entry(entry))); continue; } }
            catch (JsonException)
            { }
            result.AppendLine(DiagnosticPrivacy.Redact(line, 2048));
        }
        if (lines > 5000) result.AppendLine("[remaining lines omitted]");
        return result.ToString();
    }

    static void Write(ZipArchive zip, string name, string value)
    {
        // Disposing the writer also closes the entry stream. The text is written as UTF-8 without
        // a byte-order mark.
        using var writer = new StreamWriter(zip.CreateEntry(name, CompressionLevel.Fastest).Open(), new UTF8Encoding(false));
        writer.Write(value);
    }
}
