/*
 * Opens an SQLite database file read-only through the system winsqlite3 library and runs SQL text
 * against it. Query collects each result row as a dictionary from column name to text, keyed
 * case-insensitively, using a managed callback that sqlite3_exec invokes once per row. Value
 * quotes text as an SQL string literal for building query strings. Dispose closes the handle at
 * most once.
 */
namespace FlightDeck;

using System.Runtime.InteropServices;

public sealed class SqliteRead : IDisposable
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int Callback(IntPtr p, int n, IntPtr values, IntPtr names);

    [DllImport("winsqlite3", CallingConvention = CallingConvention.Cdecl)]
    private static extern int sqlite3_open_v2([MarshalAs(UnmanagedType.LPUTF8Str)] string path, out IntPtr db,
        int flags, IntPtr vfs);

    [DllImport("winsqlite3", CallingConvention = CallingConvention.Cdecl)]
    private static extern int sqlite3_exec(IntPtr db, [MarshalAs(UnmanagedType.LPUTF8Str)] string sql,
        Callback callback, IntPtr p, out IntPtr error);

    [DllImport("winsqlite3", CallingConvention = CallingConvention.Cdecl)]
    private static extern int sqlite3_close(IntPtr db);

    [DllImport("winsqlite3", CallingConvention = CallingConvention.Cdecl)]
    private static extern void sqlite3_free(IntPtr p);

    private IntPtr db;

    public SqliteRead(string path)
    {
        // Flag 1 is SQLITE_OPEN_READONLY. SQLite can hand back a handle even when opening fails,
        // so Dispose closes it before the throw.
        if (sqlite3_open_v2(path, out db, 1, IntPtr.Zero) != 0) {
            Dispose();
            throw new InvalidOperationException("无法只读打开导航数据库。");
        }
    }

    public List<Dictionary<string, string>> Query(string sql)
    {
        var rows = new List<Dictionary<string, string>>();
        Callback callback = (_, n, values, names) => {
            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Null names or values become empty strings, and a repeated column name keeps only its
            // last value.
            for (var i = 0; i < n; i++)
                row[Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(names, i * IntPtr.Size)) ?? ""]
                    = Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(values, i * IntPtr.Size)) ?? "";
            rows.Add(row);
            return 0;
        };
        var result = sqlite3_exec(db, sql, callback, IntPtr.Zero, out var error);
        // Keeps the delegate reachable until sqlite3_exec returns, so the collector cannot reclaim
        // it while native code may still call it.
        GC.KeepAlive(callback);
        if (result != 0) {
            var text = Marshal.PtrToStringUTF8(error) ?? "查询失败";
            // The message buffer is allocated by SQLite and is released only after it has been
            // copied into a managed string.
            sqlite3_free(error);
            throw new InvalidOperationException(text);
        }
        return rows;
    }

    /// <summary>
    /// Doubles embedded quotes, so O'Hare becomes 'O''Hare'.
    /// </summary>
    public static string Value(string text) => "'" + text.Replace("'", "''") + "'";

    public void Dispose()
    {
        if (db == IntPtr.Zero) return;
        sqlite3_close(db);
        db = IntPtr.Zero;
    }
}
