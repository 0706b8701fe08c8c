/*
 * Keeps one saved login record on disk, encrypted with Windows DPAPI. Read decrypts, deserializes
 * and checks the record, and falls back to a fresh record with a new device ID when the file is
 * missing, the wrong size, unreadable or invalid. Write validates, serializes and encrypts the
 * record, then replaces the file through a temporary copy. Both paths go through Transform, which
 * copies bytes into unmanaged memory for the crypt32 calls and zeroes each buffer that held
 * plaintext or native output.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace FlightDeck;

internal sealed record SavedCredentials(string DeviceId, string Username, string RefreshToken,
    bool Remember, bool AutoLogin);

internal sealed class CredentialVault
{
    private readonly string folder, file;

    public CredentialVault(string root)
    {
        folder = Path.Combine(root, "Platform");
        file = Path.Combine(folder, "credentials.dpapi");
    }

    public SavedCredentials Read()
    {
        try
        {
            if (File.Exists(file))
            {
                var length = new FileInfo(file).Length;
                // Empty files and files of 32 KB or more are not decrypted and yield a fresh
                // record.
                if (length > 0 && length < 32768)
                {
                    var plain = Unprotect(File.ReadAllBytes(file));
                    try
                    {
                        var value = JsonSerializer.Deserialize<SavedCredentials>(plain, PlatformClient.Json);
                        // These are the same limits Write enforces, so anything Write accepted
                        // passes here; a record that fails them is dropped without a log entry.
                        if (value is not null && ValidId(value.DeviceId) && value.Username is { Length: <= 24 } &&
                            value.RefreshToken is { Length: <= 4096 }) return value;
                    }
                    finally { CryptographicOperations.ZeroMemory(plain); }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException
            or JsonException or ArgumentException)
        {
            // Only the listed exception types are absorbed; any other exception propagates to the
            // caller.
            App.Log.Write("WARN", "Platform", "Saved login could not be read; credential content omitted");
        }
        // The fallback ID is a 32-digit hex GUID, which is inside ValidId's 16–80 range; nothing
        // is saved until Write is called.
        return new SavedCredentials(Guid.NewGuid().ToString("N"), "", "", false, false);
    }

    public void Write(SavedCredentials saved)
    {
        // AutoLogin requires Remember, because without Remember the token is stored empty below.
        if (!ValidId(saved.DeviceId) || saved.Username.Length > 24 || saved.RefreshToken.Length > 4096 ||
            (saved.AutoLogin && !saved.Remember))
            throw new InvalidOperationException("登录保存选项无效。");
        // The refresh token is kept only when Remember is set; the device ID and username are
        // written either way.
        var plain = JsonSerializer.SerializeToUtf8Bytes(saved with
        {
            RefreshToken = saved.Remember ? saved.RefreshToken : ""
        }, PlatformClient.Json);
        byte[] secret;
        try { secret = Protect(plain); }
        finally { CryptographicOperations.ZeroMemory(plain); }
        Directory.CreateDirectory(folder);
        // The new file is written under a unique sibling name and then moved over the target, so
        // an interrupted write leaves the previous file rather than a truncated one.
        var temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temp, secret);
            File.Move(temp, file, true);
        }
        finally
        {
            // The temp file remains only if the write or move threw.
            if (File.Exists(temp)) File.Delete(temp);
            CryptographicOperations.ZeroMemory(secret);
        }
    }

    public void Clear(string deviceId)
    {
        if (File.Exists(file)) File.Delete(file);
    }

    /// <summary>
    /// Allows 16 to 80 ASCII letters, digits, hyphens or underscores, and rejects null.
    /// </summary>
    internal static bool ValidId(string value) => value is { Length: >= 16 and <= 80 } &&
        value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /// <summary>
    /// Matches the native DATA_BLOB layout: a byte count followed by a pointer.
    /// </summary>
    private struct Blob
    {
        public int Length;
        public nint Data;
    }

    [System.Runtime.InteropServices.DllImport("crypt32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode,
        SetLastError = true)]
    private static extern bool CryptProtectData(ref Blob input, string? description, nint entropy,
        nint reserved, nint prompt, int flags, out Blob output);

    [System.Runtime.InteropServices.DllImport("crypt32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode,
        SetLastError = true)]
    private static extern bool CryptUnprotectData(ref Blob input, nint description, nint entropy,
        nint reserved, nint prompt, int flags, out Blob output);

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint value);

    private static byte[] Protect(byte[] value) => Transform(value, true);

    private static byte[] Unprotect(byte[] value) => Transform(value, false);

    private static byte[] Transform(byte[] value, bool protect)
    {
        // Copies the array into unmanaged memory so the native call gets a fixed pointer and the
        // copy can be zeroed afterwards.
        var input = new Blob { Length = value.Length, Data = System.Runtime.InteropServices.Marshal.AllocHGlobal(value.Length) };
        var output = new Blob();
        try
        {
            System.Runtime.InteropServices.Marshal.Copy(value, 0, input.Data, value.Length);
            // Flag 1 forbids any UI prompt, and no extra entropy is passed.
            var ok = protect
                ? CryptProtectData(ref input, "QUAVANO EFB device session", 0, 0, 0, 1, out output)
                : CryptUnprotectData(ref input, 0, 0, 0, 0, 1, out output);
            if (!ok) throw new CryptographicException(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
            // Output outside 1–32768 bytes counts as a failure, which matches Read's file-size
            // bound.
            if (output.Length is < 1 or > 32768) throw new CryptographicException("凭据保护失败。");
            var result = new byte[output.Length];
            System.Runtime.InteropServices.Marshal.Copy(output.Data, result, 0, result.Length);
            return result;
        }
        finally
        {
            for (var i = 0; i < input.Length; i++)
                System.Runtime.InteropServices.Marshal.WriteByte(input.Data, i, 0);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(input.Data);
            // output.Data stays 0 unless crypt32 allocated a buffer, and only that buffer is
            // released with LocalFree.
            if (output.Data != 0)
            {
                for (var i = 0; i < output.Length; i++)
                    System.Runtime.InteropServices.Marshal.WriteByte(output.Data, i, 0);
                LocalFree(output.Data);
            }
        }
    }
}
