/*
 * A P/Invoke layer over the SQLite C API built around the single static handle db. Exec runs
 * statements that return no rows. Prepare hands back a statement that the caller binds with
 * 1-based parameter indexes, steps, reads with 0-based column indexes, and then either resets for
 * reuse or finalizes. Strings cross as UTF-8 byte arrays. Check turns every result code except
 * success, row and done into an exception.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace FenvaVo {
  /// <summary>
  /// The SQLite C library, called directly. One database is open at a time; statements are raw
  /// handles that the caller finalizes. Every SQLite error throws with sqlite3_errmsg.
  /// </summary>
  static class Db {
    const string Lib = "sqlite3";
    /// <summary>
    /// SQLite's codes for a row being ready and a statement being finished, and its column type
    /// code for NULL.
    /// </summary>
    const int ROW = 100, DONE = 101, NULL = 5;
    /// <summary>
    /// SQLITE_TRANSIENT: SQLite copies bound text before the call returns, so the managed array
    /// need not outlive BindText.
    /// </summary>
    static readonly IntPtr Transient = new IntPtr(-1);
    /// <summary>
    /// Zero means no connection is open; Close relies on this to be safe to call twice.
    /// </summary>
    static IntPtr db = IntPtr.Zero;

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern int sqlite3_open_v2(byte[] file, out IntPtr db, int flags, IntPtr vfs);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern int sqlite3_close(IntPtr db);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern IntPtr sqlite3_errmsg(IntPtr db);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern int sqlite3_exec(IntPtr db, byte[] sql, IntPtr cb, IntPtr arg, out IntPtr err);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern void sqlite3_free(IntPtr p);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern int sqlite3_prepare_v2(IntPtr db, byte[] sql, int len, out IntPtr st, IntPtr tail);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern int sqlite3_step(IntPtr st);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern int sqlite3_reset(IntPtr st);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern int sqlite3_clear_bindings(IntPtr st);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern int sqlite3_finalize(IntPtr st);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern int sqlite3_bind_int(IntPtr st, int i, int v);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern int sqlite3_bind_double(IntPtr st, int i, double v);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern int sqlite3_bind_null(IntPtr st, int i);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern int sqlite3_bind_text(IntPtr st, int i, byte[] v, int len, IntPtr destructor);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern int sqlite3_column_int(IntPtr st, int i);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern double sqlite3_column_double(IntPtr st, int i);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern IntPtr sqlite3_column_text(IntPtr st, int i);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern int sqlite3_column_bytes(IntPtr st, int i);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern int sqlite3_column_type(IntPtr st, int i);

    /// <summary>
    /// Appends a zero byte because the native calls that take these arrays read them as C strings.
    /// Null becomes empty text.
    /// </summary>
    static byte[] Utf8(string s) { return Encoding.UTF8.GetBytes((s ?? "") + "\0"); }

    static int Check(int rc) {
      // ROW and DONE are accepted so that Step can pass its result through.
      if (rc != 0 && rc != ROW && rc != DONE) throw new Exception(Utf8Text(sqlite3_errmsg(db), -1));
      return rc;
    }

    public static void Open(string path) {
      // Closing first means that opening another file drops the previous connection.
      Close();
      // SQLITE_OPEN_READWRITE | SQLITE_OPEN_CREATE
      int rc = sqlite3_open_v2(Utf8(path), out db, 0x2 | 0x4, IntPtr.Zero);
      if (rc != 0) {
        // SQLite may hand back a handle even when opening fails, so the message is read from it
        // before Close releases it.
        string msg = Utf8Text(sqlite3_errmsg(db), -1);
        Close();
        throw new Exception(msg);
      }
    }

    public static void Close() {
      if (db == IntPtr.Zero) return;
      sqlite3_close(db);
      db = IntPtr.Zero;
    }

    public static void Exec(string sql) {
      IntPtr err;
      int rc = sqlite3_exec(db, Utf8(sql), IntPtr.Zero, IntPtr.Zero, out err);
      if (rc == 0) return;
      // SQLite allocates the message, so it is copied out first and then released with
      // sqlite3_free.
      string msg = err != IntPtr.Zero ? Utf8Text(err, -1) : "SQLite error " + rc;
      if (err != IntPtr.Zero) sqlite3_free(err);
      throw new Exception(msg);
    }

    public static IntPtr Prepare(string sql) {
      IntPtr st;
      // Length -1 makes SQLite read up to the zero byte that Utf8 appended.
      Check(sqlite3_prepare_v2(db, Utf8(sql), -1, out st, IntPtr.Zero));
      return st;
    }

    /// <summary>
    /// True while a row is available, false once DONE is returned; any error code throws.
    /// </summary>
    public static bool Step(IntPtr st) { return Check(sqlite3_step(st)) == ROW; }
    /// <summary>
    /// Reset alone keeps earlier bindings; clearing them makes any parameter left unbound run as
    /// NULL next time.
    /// </summary>
    public static void Reset(IntPtr st) { sqlite3_reset(st); sqlite3_clear_bindings(st); }
    public static void Finalize(IntPtr st) { sqlite3_finalize(st); }

    public static void BindInt(IntPtr st, int i, int v) { Check(sqlite3_bind_int(st, i, v)); }
    public static void BindText(IntPtr st, int i, string v) {
      // No trailing zero here: the explicit byte length marks the end of the text. A null string
      // binds as empty text, not SQL NULL.
      byte[] b = Encoding.UTF8.GetBytes(v ?? "");
      Check(sqlite3_bind_text(st, i, b, b.Length, Transient));
    }
    public static void BindDouble(IntPtr st, int i, decimal? v) {
      // A null decimal binds SQL NULL. Other values are converted to double, so digits beyond
      // double precision are rounded.
      Check(v.HasValue ? sqlite3_bind_double(st, i, (double)v.Value) : sqlite3_bind_null(st, i));
    }

    public static int Int(IntPtr st, int i) { return sqlite3_column_int(st, i); }
    public static double Double(IntPtr st, int i) { return sqlite3_column_double(st, i); }
    public static bool IsNull(IntPtr st, int i) { return sqlite3_column_type(st, i) == NULL; }
    /// <summary>
    /// A NULL column gives a null pointer and comes back as empty text; IsNull tells the two apart.
    /// </summary>
    public static string Text(IntPtr st, int i) {
      IntPtr p = sqlite3_column_text(st, i);
      if (p == IntPtr.Zero) return "";
      // sqlite3_column_bytes is called after column_text, so it reports the UTF-8 length in bytes,
      // not in characters.
      return Utf8Text(p, sqlite3_column_bytes(st, i));
    }

    // len -1 reads up to the terminating zero.
    static string Utf8Text(IntPtr p, int len) {
      // Counts bytes up to the zero terminator when no length is given.
      if (len < 0) { len = 0; while (Marshal.ReadByte(p, len) != 0) len++; }
      byte[] b = new byte[len];
      Marshal.Copy(p, b, 0, len);
      return Encoding.UTF8.GetString(b);
    }
  }
}
