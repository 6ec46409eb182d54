/*
 * Main opens the data store, calls AdminAuth.EnsureDefaultAdmin, shows a login dialog and runs the
 * main form, and closes the store when it exits. Store picks a writable data folder, creates the
 * database schema, imports old tab-separated files once, and loads every table into public static
 * lists. Callers change those lists, then call an Add, Update, Delete or Save method, and that
 * method rewrites the whole affected table from the list inside one transaction. Stock counts live
 * on the Item objects. SaveOut, SaveIn and the two record-delete methods adjust them in memory
 * before saving items and records. Store.Init must succeed before any other Store member is used.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace FenvaVo {
  static class Program {
    [STAThread]
    static void Main() {
      Application.EnableVisualStyles();
      // Both rendering calls must come before the first window is created, so they run ahead of
      // Store.Init, which may show a message box.
      Application.SetCompatibleTextRenderingDefault(false);
      // A failure to open or prepare the data, or to ensure the default admin, ends the program
      // here, before any login dialog is shown.
      try {
        Store.Init();
        AdminAuth.EnsureDefaultAdmin();
      } catch (Exception ex) {
        MessageBox.Show("数据文件打开失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        return;
      }
      // The finally closes the store on every later path: a cancelled login, a normal close of the
      // main form, or an exception from either.
      try {
        string user;
        using (LoginForm f = new LoginForm()) {
          // Any result other than OK, such as a closed or cancelled dialog, ends the program. The
          // using block disposes the dialog before the main form starts, so only the user name is
          // carried forward.
          if (f.ShowDialog() != DialogResult.OK) return;
          user = f.UserName;
        }
        Application.Run(new MainForm(user));
      } finally {
        Store.Close();
      }
    }
  }

  /// <summary>
  /// LoadAll and LoadAdmins replace these lists with new instances instead of clearing them, so a
  /// reference kept from before a reload points at the old list.
  /// </summary>
  static class Store {
    /// <summary>
    /// DataDir stays empty until InitAt sets it, so DataFile and P resolve only to bare file names
    /// before then.
    /// </summary>
    public static string DataDir = "";
    public static string DataFile { get { return Path.Combine(DataDir, "fenvavo.db"); } }

    public static List<Member> Members = new List<Member>();
    public static List<Item> Items = new List<Item>();
    public static List<OutRecord> Outs = new List<OutRecord>();
    public static List<InRecord> Ins = new List<InRecord>();
    public static List<AdminUser> Admins = new List<AdminUser>();
    /// <summary>
    /// settings is reached only through GetSetting and SetSetting. Keys are compared
    /// case-sensitively by the default dictionary comparer.
    /// </summary>
    static Dictionary<string,string> settings = new Dictionary<string,string>();

    public static void Init() {
      // Primary target: D:\文来电会员出库. Fallbacks if no
      // write permission: bundled folder, then Documents.
      const string primaryDir = @"D:\文来电会员出库";
      string bundledDir = Path.Combine(Application.StartupPath, "会员出库数据");
      string docsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "文来电会员出库");

      // The primary folder is used only if its drive root exists and a probe file can be written
      // and deleted there.
      bool primaryOk = CanUseDir(primaryDir);
      if (primaryOk) {
        // MigrateLegacy runs before InitAt so that an older fenvavo.db copied into the folder is
        // the one opened, not a new empty file.
        try {
          MigrateLegacy(primaryDir, bundledDir, docsDir);
          InitAt(primaryDir);
          return;  // primary succeeded
        } catch {
          // Any failure in the primary folder is swallowed after closing whatever was opened, and
          // setup starts over in a fallback folder.
          try { Db.Close(); } catch { }
        }
      }

      // The fallback is the folder beside the executable, which CanUseDir creates when it is
      // writable, and otherwise the Documents folder. InitAt failures here are not caught and
      // reach Main.
      string dataDir = bundledDir;
      if (!CanUseDir(dataDir)) { dataDir = docsDir; Directory.CreateDirectory(dataDir); }
      InitAt(dataDir);
    }

    /// <summary>
    /// Any exception counts as unusable. The folder may still be left behind when creating it
    /// worked but the probe write failed.
    /// </summary>
    static bool CanUseDir(string dir) {
      try {
        string root = Path.GetPathRoot(dir);
        if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return false;
        Directory.CreateDirectory(dir);
        string probe = Path.Combine(dir, ".write_test");
        File.WriteAllText(probe, "ok");
        File.Delete(probe);
        return true;
      } catch { return false; }
    }

    // Copy legacy data (old TSV files / earlier db) to the target dir once.
    static string FindLegacyDir(string bundledDir, string docsDir) {
      // A folder holding fenvavo.db is preferred, with the bundled folder first. Otherwise any
      // existing folder is used, and an empty string means there is nothing to migrate.
      if (Directory.Exists(bundledDir) && File.Exists(Path.Combine(bundledDir, "fenvavo.db"))) return bundledDir;
      if (Directory.Exists(docsDir) && File.Exists(Path.Combine(docsDir, "fenvavo.db"))) return docsDir;
      if (Directory.Exists(bundledDir)) return bundledDir;
      if (Directory.Exists(docsDir)) return docsDir;
      return "";
    }

    static void MigrateLegacy(string target, string bundledDir, string docsDir) {
      string src = FindLegacyDir(bundledDir, docsDir);
      // An empty result from FindLegacyDir means neither folder exists, so there is nothing to
      // copy.
      if (string.IsNullOrEmpty(src)) return;
      string fullSrc = Path.GetFullPath(src);
      string fullDst = Path.GetFullPath(target);
      // Paths are compared in full form and ignoring case, so a source that is the target folder
      // itself is not copied onto itself.
      if (string.Equals(fullSrc, fullDst, StringComparison.OrdinalIgnoreCase)) return;
      string[] names = { "fenvavo.db", "settings.tsv", "members.tsv", "items.tsv", "in_records.tsv", "out_records.tsv", "out_lines.tsv" };
      foreach (string name in names) {
        try {
          string sp = Path.Combine(src, name);
          string dp = Path.Combine(target, name);
          // A file is copied only when the target lacks it, so data already in the target is never
          // overwritten. Errors are ignored per file, so one locked file does not stop the rest.
          if (File.Exists(sp) && !File.Exists(dp)) File.Copy(sp, dp, false);
        } catch { }
      }
    }

    /// <summary>
    /// The order matters. DataDir must be set before P and Read are used, the schema must exist
    /// before import, and MigrateAdmins needs settings and Admins already loaded by LoadAll.
    /// </summary>
    public static void InitAt(string dir) {
      DataDir = dir;
      Directory.CreateDirectory(DataDir);
      Db.Open(DataFile);

      // Every statement uses IF NOT EXISTS, so this runs on each launch without touching existing
      // tables. Only out_lines and admins get ids from the database; the other ids are assigned by
      // Store.
      Db.Exec(@"
CREATE TABLE IF NOT EXISTS settings (k TEXT PRIMARY KEY, v TEXT NOT NULL DEFAULT '');
CREATE TABLE IF NOT EXISTS members (id INTEGER PRIMARY KEY, code TEXT NOT NULL DEFAULT '', name TEXT NOT NULL, dept TEXT NOT NULL DEFAULT '', phone TEXT NOT NULL DEFAULT '', note TEXT NOT NULL DEFAULT '', active INTEGER NOT NULL DEFAULT 1);
CREATE TABLE IF NOT EXISTS items (id INTEGER PRIMARY KEY, name TEXT NOT NULL, spec TEXT NOT NULL DEFAULT '', unit TEXT NOT NULL DEFAULT '', barcode TEXT NOT NULL DEFAULT '', price REAL, stock INTEGER NOT NULL DEFAULT 0, note TEXT NOT NULL DEFAULT '');
CREATE TABLE IF NOT EXISTS in_records (id INTEGER PRIMARY KEY, time TEXT NOT NULL, item_id INTEGER NOT NULL, item_name TEXT NOT NULL, qty INTEGER NOT NULL, price REAL, note TEXT NOT NULL DEFAULT '', supplier TEXT NOT NULL DEFAULT '');
CREATE TABLE IF NOT EXISTS out_records (id INTEGER PRIMARY KEY, time TEXT NOT NULL, member_id INTEGER NOT NULL, member_name TEXT NOT NULL, note TEXT NOT NULL DEFAULT '', total REAL);
CREATE TABLE IF NOT EXISTS out_lines (id INTEGER PRIMARY KEY AUTOINCREMENT, out_id INTEGER NOT NULL, item_id INTEGER NOT NULL, item_name TEXT NOT NULL, spec TEXT NOT NULL DEFAULT '', unit TEXT NOT NULL DEFAULT '', qty INTEGER NOT NULL, price REAL);
CREATE TABLE IF NOT EXISTS admins (id INTEGER PRIMARY KEY AUTOINCREMENT, username TEXT NOT NULL UNIQUE, salt TEXT NOT NULL, hash TEXT NOT NULL, created_at TEXT NOT NULL DEFAULT '');
CREATE INDEX IF NOT EXISTS idx_admins_username ON admins(username);
CREATE INDEX IF NOT EXISTS idx_out_lines_out ON out_lines(out_id);
CREATE INDEX IF NOT EXISTS idx_members_code ON members(code);
");
      // These add columns to databases created before the columns existed. On newer databases the
      // column already exists, the statement fails, and the failure is ignored.
      try { Db.Exec("ALTER TABLE items ADD COLUMN barcode TEXT NOT NULL DEFAULT ''"); } catch { }
      try { Db.Exec("ALTER TABLE in_records ADD COLUMN supplier TEXT NOT NULL DEFAULT ''"); } catch { }
      // The barcode index is created after the ALTER above because the column must exist first.
      Db.Exec("CREATE INDEX IF NOT EXISTS idx_items_barcode ON items(barcode);");

      ImportLegacy();
      LoadAll();
      MigrateAdmins();
    }

    public static void Close() { Db.Close(); }

    static bool HasRows(string table) {
      // The table name is joined into the SQL text, so only the fixed table names used in
      // ImportLegacy are passed here.
      IntPtr st = Db.Prepare("SELECT COUNT(*) FROM " + table);
      try { if (Db.Step(st)) return Db.Int(st, 0) > 0; return false; }
      finally { Db.Finalize(st); }
    }

    static void SetSettingDb(string key, string value) {
      // INSERT OR REPLACE means a key repeated in settings.tsv keeps its last value. A null value
      // is stored as an empty string.
      IntPtr st = Db.Prepare("INSERT OR REPLACE INTO settings (k,v) VALUES (?,?)");
      try {
        Db.BindText(st, 1, key);
        Db.BindText(st, 2, value ?? "");
        Db.Step(st);
      } finally { Db.Finalize(st); }
    }

    // One-time import of legacy TSV files into the SQLite database when the
    // database is still empty but the old TSV exports exist.
    static void ImportLegacy() {
      // Import happens only while members, items and out_records are all empty, so once any of
      // them has rows the TSV files are never read again.
      if (HasRows("members") || HasRows("items") || HasRows("out_records")) return;
      // Only these four files trigger an import. A folder holding just in_records.tsv or
      // out_lines.tsv imports nothing.
      bool hasLegacy = File.Exists(P("members.tsv")) || File.Exists(P("items.tsv")) ||
                       File.Exists(P("out_records.tsv")) || File.Exists(P("settings.tsv"));
      if (!hasLegacy) return;

      // The whole import is one transaction. Any failure rolls back every table and rethrows out
      // of InitAt.
      Db.Exec("BEGIN");
      try {
        foreach (string ln in Read("settings.tsv")) {
          if (ln.Trim().Length == 0) continue;
          string[] c = ln.Split('\t');
          // Settings lines are key then value. Lines with fewer than two fields are skipped and
          // extra fields are ignored.
          if (c.Length < 2) continue;
          SetSettingDb(c[0], c[1]);
        }

        // members.tsv fields are id, name, dept, phone, note, active. The code column is always
        // imported empty.
        IntPtr sm = Db.Prepare("INSERT INTO members (id,code,name,dept,phone,note,active) VALUES (?,?,?,?,?,?,?)");
        try {
          foreach (string ln in Read("members.tsv")) {
            if (ln.Trim().Length == 0) continue;
            string[] c = ln.Split('\t');
            if (c.Length < 2) continue;
            Db.Reset(sm);
            // An id that does not parse becomes 0. For example, "abc" then a tab then a name
            // imports as member 0.
            Db.BindInt(sm, 1, Int(c[0], 0));
            Db.BindText(sm, 2, "");
            Db.BindText(sm, 3, c[1]);
            Db.BindText(sm, 4, c.Length > 2 ? c[2] : "");
            Db.BindText(sm, 5, c.Length > 3 ? c[3] : "");
            Db.BindText(sm, 6, c.Length > 4 ? c[4] : "");
            // A member is inactive only when a sixth field exists and is exactly "0"; a missing
            // field or any other text imports as active.
            Db.BindInt(sm, 7, (c.Length > 5 && c[5] == "0") ? 0 : 1);
            Db.Step(sm);
          }
        } finally { Db.Finalize(sm); }

        // items.tsv keeps barcode as its eighth field while parameters bind in table column order.
        // For example, "5, Pen, (blank), box, 2.5, 10, (blank), ABC" gives id 5, price 2.5, stock
        // 10 and barcode ABC.
        IntPtr si = Db.Prepare("INSERT INTO items (id,name,spec,unit,barcode,price,stock,note) VALUES (?,?,?,?,?,?,?,?)");
        try {
          foreach (string ln in Read("items.tsv")) {
            if (ln.Trim().Length == 0) continue;
            string[] c = ln.Split('\t');
            if (c.Length < 2) continue;
            // New column layout: id,name,spec,unit,price,stock,note,barcode
            Db.Reset(si);
            Db.BindInt(si, 1, Int(c[0], 0));
            Db.BindText(si, 2, c[1]);
            Db.BindText(si, 3, c.Length > 2 ? c[2] : "");
            Db.BindText(si, 4, c.Length > 3 ? c[3] : "");
            Db.BindText(si, 5, c.Length > 7 ? c[7] : "");
            // A price that is blank or unparsable is stored as NULL, not 0.
            Db.BindDouble(si, 6, c.Length > 4 ? Dec(c[4]) : null);
            Db.BindInt(si, 7, c.Length > 5 ? Int(c[5], 0) : 0);
            Db.BindText(si, 8, c.Length > 6 ? c[6] : "");
            Db.Step(si);
          }
        } finally { Db.Finalize(si); }

        IntPtr sin = Db.Prepare("INSERT INTO in_records (id,time,item_id,item_name,qty,price,note,supplier) VALUES (?,?,?,?,?,?,?,?)");
        try {
          foreach (string ln in Read("in_records.tsv")) {
            if (ln.Trim().Length == 0) continue;
            string[] c = ln.Split('\t');
            // In records need at least id, time, item id and item name. Quantity, price, note and
            // supplier are optional.
            if (c.Length < 4) continue;
            Db.Reset(sin);
            Db.BindInt(sin, 1, Int(c[0], 0));
            // Times are reparsed and rewritten in the fixed DtText layout. Text that does not
            // parse is stored as the moment of the import.
            Db.BindText(sin, 2, DtText(Dt(c[1])));
            Db.BindInt(sin, 3, Int(c[2], 0));
            Db.BindText(sin, 4, c[3]);
            Db.BindInt(sin, 5, c.Length > 4 ? Int(c[4], 0) : 0);
            Db.BindDouble(sin, 6, c.Length > 5 ? Dec(c[5]) : null);
            Db.BindText(sin, 7, c.Length > 6 ? c[6] : "");
            Db.BindText(sin, 8, c.Length > 7 ? c[7] : "");
            Db.Step(sin);
          }
        } finally { Db.Finalize(sin); }

        IntPtr so = Db.Prepare("INSERT INTO out_records (id,time,member_id,member_name,note,total) VALUES (?,?,?,?,?,?)");
        try {
          foreach (string ln in Read("out_records.tsv")) {
            if (ln.Trim().Length == 0) continue;
            string[] c = ln.Split('\t');
            // Out records need id, time, member id and member name. The total is the optional
            // sixth field.
            if (c.Length < 4) continue;
            Db.Reset(so);
            Db.BindInt(so, 1, Int(c[0], 0));
            Db.BindText(so, 2, DtText(Dt(c[1])));
            Db.BindInt(so, 3, Int(c[2], 0));
            Db.BindText(so, 4, c[3]);
            Db.BindText(so, 5, c.Length > 4 ? c[4] : "");
            Db.BindDouble(so, 6, c.Length > 5 ? Dec(c[5]) : null);
            Db.Step(so);
          }
        } finally { Db.Finalize(so); }

        // out_lines rows take new ids from AUTOINCREMENT. Each line is tied to its record only
        // through the out_id in its first field.
        IntPtr sl = Db.Prepare("INSERT INTO out_lines (out_id,item_id,item_name,spec,unit,qty,price) VALUES (?,?,?,?,?,?,?)");
        try {
          foreach (string ln in Read("out_lines.tsv")) {
            if (ln.Trim().Length == 0) continue;
            string[] c = ln.Split('\t');
            // Lines need out id, item id, name, spec, unit and quantity. The price is the optional
            // seventh field.
            if (c.Length < 6) continue;
            Db.Reset(sl);
            Db.BindInt(sl, 1, Int(c[0], 0));
            Db.BindInt(sl, 2, Int(c[1], 0));
            Db.BindText(sl, 3, c[2]);
            Db.BindText(sl, 4, c.Length > 3 ? c[3] : "");
            Db.BindText(sl, 5, c.Length > 4 ? c[4] : "");
            Db.BindInt(sl, 6, c.Length > 5 ? Int(c[5], 0) : 0);
            Db.BindDouble(sl, 7, c.Length > 6 ? Dec(c[6]) : null);
            Db.Step(sl);
          }
        } finally { Db.Finalize(sl); }

        Db.Exec("COMMIT");
      } catch {
        try { Db.Exec("ROLLBACK"); } catch { }
        throw;
      }
    }

    static string P(string name) { return Path.Combine(DataDir, name); }
    /// <summary>
    /// Clean turns tabs and line breaks into spaces so that a value cannot split a tab-separated
    /// line.
    /// </summary>
    static string Clean(string s) {
      if (s == null) return "";
      return s.Replace("\t", " ").Replace("\r", " ").Replace("\n", " ");
    }
    static string[] Read(string name) {
      string f = P(name);
      // A missing file reads as no lines, so each import section simply does nothing.
      if (!File.Exists(f)) return new string[0];
      return File.ReadAllLines(f, Encoding.UTF8);
    }
    static void Write(string name, IEnumerable<string> lines) {
      string f = P(name);
      // Writing goes to a .tmp file first and then copies it over the real file, so a failed write
      // leaves the previous file in place.
      string tmp = f + ".tmp";
      File.WriteAllLines(tmp, lines, new UTF8Encoding(false)); // 无 BOM
      File.Copy(tmp, f, true);
      File.Delete(tmp);
    }
    /// <summary>
    /// Any text int.TryParse rejects, such as "12a" or an empty string, gives def.
    /// </summary>
    static int Int(string s, int def) { int v; return int.TryParse(s, out v) ? v : def; }
    /// <summary>
    /// Blank text is null. Otherwise the current culture is tried first, then the invariant
    /// culture, and text neither accepts is null instead of an exception.
    /// </summary>
    static decimal? Dec(string s) {
      if (string.IsNullOrWhiteSpace(s)) return null;
      decimal v;
      if (decimal.TryParse(s, NumberStyles.Number, CultureInfo.CurrentCulture, out v)) return v;
      if (decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out v)) return v;
      return null;
    }
    /// <summary>
    /// Invariant parsing is tried before the current culture. Text neither accepts becomes the
    /// current time, so a bad stored time never throws.
    /// </summary>
    static DateTime Dt(string s) {
      DateTime d;
      if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return d;
      if (DateTime.TryParse(s, out d)) return d;
      return DateTime.Now;
    }
    /// <summary>
    /// A fixed, zero-padded 24-hour layout makes the stored text sort in time order, which the
    /// ORDER BY time queries in LoadAll rely on.
    /// </summary>
    static string DtText(DateTime d) { return d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture); }
    /// <summary>
    /// "0.##" drops trailing zeros, so 12.50 prints as "12.5", 3 as "3", and null as an empty
    /// string.
    /// </summary>
    static string Money(decimal? d) { return d.HasValue ? d.Value.ToString("0.##", CultureInfo.InvariantCulture) : ""; }

    // ===== 读取 / 写入 =====

    static void LoadAll() {
      // Each list is rebuilt from its table in id order, and ids are kept exactly as stored.
      Members = new List<Member>();
      IntPtr st = Db.Prepare("SELECT id,code,name,dept,phone,note,active FROM members ORDER BY id");
      try {
        while (Db.Step(st)) {
          Members.Add(new Member {
            Id = Db.Int(st, 0),
            Code = Db.Text(st, 1),
            Name = Db.Text(st, 2),
            Dept = Db.Text(st, 3),
            Phone = Db.Text(st, 4),
            Note = Db.Text(st, 5),
            Active = Db.Int(st, 6) != 0
          });
        }
      } finally { Db.Finalize(st); }

      Items = new List<Item>();
      st = Db.Prepare("SELECT id,name,spec,unit,barcode,price,stock,note FROM items ORDER BY id");
      try {
        while (Db.Step(st)) {
          Items.Add(new Item {
            Id = Db.Int(st, 0),
            Name = Db.Text(st, 1),
            Spec = Db.Text(st, 2),
            Unit = Db.Text(st, 3),
            Barcode = Db.Text(st, 4),
            Price = Db.IsNull(st, 5) ? (decimal?)null : (decimal)Db.Double(st, 5),
            Stock = Db.Int(st, 6),
            Note = Db.Text(st, 7)
          });
        }
      } finally { Db.Finalize(st); }

      Ins = new List<InRecord>();
      // Sorting on the time text gives chronological order only because SaveIns and ImportLegacy
      // always write times in the DtText layout.
      st = Db.Prepare("SELECT id,time,item_id,item_name,qty,price,note,supplier FROM in_records ORDER BY time,id");
      try {
        while (Db.Step(st)) {
          Ins.Add(new InRecord {
            Id = Db.Int(st, 0),
            Time = Dt(Db.Text(st, 1)),
            ItemId = Db.Int(st, 2),
            ItemName = Db.Text(st, 3),
            Qty = Db.Int(st, 4),
            Price = Db.IsNull(st, 5) ? (decimal?)null : (decimal)Db.Double(st, 5),
            Note = Db.Text(st, 6),
            Supplier = Db.Text(st, 7)
          });
        }
      } finally { Db.Finalize(st); }

      // Lines are grouped by out_id first so that each record picks up its whole list in one
      // lookup. Ordering by row id keeps each list in the order the lines were inserted.
      var lineCache = new Dictionary<int, List<OutLine>>();
      st = Db.Prepare("SELECT out_id,item_id,item_name,spec,unit,qty,price FROM out_lines ORDER BY id");
      try {
        while (Db.Step(st)) {
          int outId = Db.Int(st, 0);
          OutLine ln = new OutLine {
            ItemId = Db.Int(st, 1),
            ItemName = Db.Text(st, 2),
            Spec = Db.Text(st, 3),
            Unit = Db.Text(st, 4),
            Qty = Db.Int(st, 5),
            Price = Db.IsNull(st, 6) ? (decimal?)null : (decimal)Db.Double(st, 6)
          };
          // Lines whose out_id matches no out record are grouped here but never attached. They are
          // gone after the next SaveOuts, which rewrites out_lines only from Outs.
          if (!lineCache.ContainsKey(outId)) lineCache[outId] = new List<OutLine>();
          lineCache[outId].Add(ln);
        }
      } finally { Db.Finalize(st); }

      Outs = new List<OutRecord>();
      st = Db.Prepare("SELECT id,time,member_id,member_name,note,total FROM out_records ORDER BY time,id");
      try {
        while (Db.Step(st)) {
          int id = Db.Int(st, 0);
          OutRecord rec = new OutRecord {
            Id = id,
            Time = Dt(Db.Text(st, 1)),
            MemberId = Db.Int(st, 2),
            MemberName = Db.Text(st, 3),
            Note = Db.Text(st, 4),
            Total = Db.IsNull(st, 5) ? (decimal?)null : (decimal)Db.Double(st, 5)
          };
          // A record with no stored lines keeps the Lines value that OutRecord starts with.
          if (lineCache.ContainsKey(id)) rec.Lines = lineCache[id];
          Outs.Add(rec);
        }
      } finally { Db.Finalize(st); }

      settings = new Dictionary<string,string>();
      st = Db.Prepare("SELECT k,v FROM settings");
      try {
        while (Db.Step(st)) {
          string k = Db.Text(st, 0);
          // Rows with an empty key are not loaded into the dictionary.
          if (k.Length > 0) settings[k] = Db.Text(st, 1);
        }
      } finally { Db.Finalize(st); }

      LoadAdmins();
    }

    /// <summary>
    /// A created_at value that does not parse is shown as the current time. The stored text is not
    /// changed.
    /// </summary>
    static void LoadAdmins() {
      Admins = new List<AdminUser>();
      IntPtr st = Db.Prepare("SELECT id,username,salt,hash,created_at FROM admins ORDER BY id");
      try {
        while (Db.Step(st)) {
          DateTime created;
          string raw = Db.Text(st, 4);
          if (!DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out created))
            created = DateTime.Now;
          Admins.Add(new AdminUser {
            Id = Db.Int(st, 0),
            Username = Db.Text(st, 1),
            Salt = Db.Text(st, 2),
            Hash = Db.Text(st, 3),
            CreatedAt = created
          });
        }
      } finally { Db.Finalize(st); }
    }

    /// <summary>
    /// MigrateAdmins runs only while the admins table is empty. It moves one admin kept in the
    /// settings keys into that table and leaves the settings keys as they are.
    /// </summary>
    static void MigrateAdmins() {
      if (Admins.Count > 0) return;
      string oldUser = GetSetting("adminUser").Trim();
      string oldSalt = GetSetting("adminSalt").Trim();
      string oldHash = GetSetting("adminHash").Trim();
      // All three old values must be non-blank after trimming; otherwise nothing is migrated.
      if (oldUser.Length == 0 || oldSalt.Length == 0 || oldHash.Length == 0) return;
      InsertAdmin(oldUser, oldSalt, oldHash);
      LoadAdmins();
    }

    static void InsertAdmin(string user, string salt, string hash) {
      // Because username is UNIQUE, OR IGNORE turns an insert of an existing name into a silent
      // no-op instead of an error.
      IntPtr st = Db.Prepare("INSERT OR IGNORE INTO admins (username,salt,hash,created_at) VALUES (?,?,?,?)");
      try {
        Db.BindText(st, 1, user);
        Db.BindText(st, 2, salt);
        Db.BindText(st, 3, hash);
        Db.BindText(st, 4, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        Db.Step(st);
      } finally { Db.Finalize(st); }
    }

    public static AdminUser FindAdmin(string username) {
      // A null or blank name finds nothing. Names are trimmed and compared ignoring case.
      string cmp = username == null ? "" : username.Trim();
      if (cmp.Length == 0) return null;
      return Admins.FirstOrDefault(a => a.Username.Equals(cmp, StringComparison.OrdinalIgnoreCase));
    }

    public static bool AdminNameExists(string username, int excludeId) {
      string cmp = username == null ? "" : username.Trim();
      if (cmp.Length == 0) return false;
      // excludeId lets a check on an existing admin skip that admin's own row. AddAdmin passes 0,
      // which no AUTOINCREMENT id takes, since those start at 1.
      return Admins.Any(a => a.Id != excludeId && a.Username.Equals(cmp, StringComparison.OrdinalIgnoreCase));
    }

    public static AdminUser AddAdmin(string username, string salt, string hash) {
      string u = username == null ? "" : username.Trim();
      // AddAdmin returns null when the trimmed name is shorter than two characters, the salt or
      // hash is empty, or the name is already taken ignoring case.
      if (u.Length < 2 || salt.Length == 0 || hash.Length == 0 || AdminNameExists(u, 0)) return null;
      InsertAdmin(u, salt, hash);
      // Admins are reloaded from the table so that the id the database assigned can be found and
      // returned.
      LoadAdmins();
      return FindAdmin(u);
    }

    public static bool UpdateAdminPassword(int id, string salt, string hash) {
      // The result is true even when no admin has this id, because the number of changed rows is
      // not checked.
      if (id <= 0 || salt.Length == 0 || hash.Length == 0) return false;
      IntPtr st = Db.Prepare("UPDATE admins SET salt=?,hash=? WHERE id=?");
      try {
        Db.BindText(st, 1, salt);
        Db.BindText(st, 2, hash);
        Db.BindInt(st, 3, id);
        Db.Step(st);
      } finally { Db.Finalize(st); }
      LoadAdmins();
      return true;
    }

    public static bool DeleteAdmin(int id) {
      // As with the password update, true means only that the id was positive and the statement
      // ran.
      if (id <= 0) return false;
      IntPtr st = Db.Prepare("DELETE FROM admins WHERE id=?");
      try {
        Db.BindInt(st, 1, id);
        Db.Step(st);
      } finally { Db.Finalize(st); }
      LoadAdmins();
      return true;
    }

    /// <summary>
    /// Each Save method deletes every row and reinserts from the list inside one transaction. On
    /// failure only the table rolls back; the in-memory list keeps its changes.
    /// </summary>
    static void SaveMembers() {
      Db.Exec("BEGIN");
      try {
        Db.Exec("DELETE FROM members");
        IntPtr st = Db.Prepare("INSERT INTO members (id,code,name,dept,phone,note,active) VALUES (?,?,?,?,?,?,?)");
        try {
          foreach (var m in Members.OrderBy(x => x.Id)) {
            Db.Reset(st);
            Db.BindInt(st, 1, m.Id);
            Db.BindText(st, 2, m.Code);
            Db.BindText(st, 3, m.Name);
            Db.BindText(st, 4, m.Dept);
            Db.BindText(st, 5, m.Phone);
            Db.BindText(st, 6, m.Note);
            Db.BindInt(st, 7, m.Active ? 1 : 0);
            Db.Step(st);
          }
        } finally { Db.Finalize(st); }
        Db.Exec("COMMIT");
      } catch {
        try { Db.Exec("ROLLBACK"); } catch { }
        throw;
      }
    }

    static void SaveItems() {
      Db.Exec("BEGIN");
      try {
        Db.Exec("DELETE FROM items");
        IntPtr st = Db.Prepare("INSERT INTO items (id,name,spec,unit,barcode,price,stock,note) VALUES (?,?,?,?,?,?,?,?)");
        try {
          foreach (var it in Items.OrderBy(x => x.Id)) {
            Db.Reset(st);
            Db.BindInt(st, 1, it.Id);
            Db.BindText(st, 2, it.Name);
            Db.BindText(st, 3, it.Spec);
            Db.BindText(st, 4, it.Unit);
            Db.BindText(st, 5, it.Barcode);
            Db.BindDouble(st, 6, it.Price);
            Db.BindInt(st, 7, it.Stock);
            Db.BindText(st, 8, it.Note);
            Db.Step(st);
          }
        } finally { Db.Finalize(st); }
        Db.Exec("COMMIT");
      } catch {
        try { Db.Exec("ROLLBACK"); } catch { }
        throw;
      }
    }

    static void SaveIns() {
      Db.Exec("BEGIN");
      try {
        Db.Exec("DELETE FROM in_records");
        IntPtr st = Db.Prepare("INSERT INTO in_records (id,time,item_id,item_name,qty,price,note,supplier) VALUES (?,?,?,?,?,?,?,?)");
        try {
          foreach (var r in Ins.OrderBy(x => x.Time).ThenBy(x => x.Id)) {
            Db.Reset(st);
            Db.BindInt(st, 1, r.Id);
            Db.BindText(st, 2, DtText(r.Time));
            Db.BindInt(st, 3, r.ItemId);
            Db.BindText(st, 4, r.ItemName);
            Db.BindInt(st, 5, r.Qty);
            Db.BindDouble(st, 6, r.Price);
            Db.BindText(st, 7, r.Note);
            Db.BindText(st, 8, r.Supplier);
            Db.Step(st);
          }
        } finally { Db.Finalize(st); }
        Db.Exec("COMMIT");
      } catch {
        try { Db.Exec("ROLLBACK"); } catch { }
        throw;
      }
    }

    static void SaveOuts() {
      Db.Exec("BEGIN");
      try {
        // Lines and records are cleared together so that no line is left pointing at a removed
        // record.
        Db.Exec("DELETE FROM out_lines; DELETE FROM out_records;");
        IntPtr sr = Db.Prepare("INSERT INTO out_records (id,time,member_id,member_name,note,total) VALUES (?,?,?,?,?,?)");
        try {
          foreach (var r in Outs.OrderBy(x => x.Time).ThenBy(x => x.Id)) {
            Db.Reset(sr);
            Db.BindInt(sr, 1, r.Id);
            Db.BindText(sr, 2, DtText(r.Time));
            Db.BindInt(sr, 3, r.MemberId);
            Db.BindText(sr, 4, r.MemberName);
            Db.BindText(sr, 5, r.Note);
            Db.BindDouble(sr, 6, r.Total);
            Db.Step(sr);
          }
        } finally { Db.Finalize(sr); }

        // Lines are written in a second pass after all records. Each line takes its parent
        // record's Id as out_id.
        IntPtr sl = Db.Prepare("INSERT INTO out_lines (out_id,item_id,item_name,spec,unit,qty,price) VALUES (?,?,?,?,?,?,?)");
        try {
          foreach (var r in Outs.OrderBy(x => x.Time).ThenBy(x => x.Id)) {
            foreach (var ln in r.Lines) {
              Db.Reset(sl);
              Db.BindInt(sl, 1, r.Id);
              Db.BindInt(sl, 2, ln.ItemId);
              Db.BindText(sl, 3, ln.ItemName);
              Db.BindText(sl, 4, ln.Spec);
              Db.BindText(sl, 5, ln.Unit);
              Db.BindInt(sl, 6, ln.Qty);
              Db.BindDouble(sl, 7, ln.Price);
              Db.Step(sl);
            }
          }
        } finally { Db.Finalize(sl); }
        Db.Exec("COMMIT");
      } catch {
        try { Db.Exec("ROLLBACK"); } catch { }
        throw;
      }
    }

    public static void SaveSettings() {
      Db.Exec("BEGIN");
      try {
        // The settings table is rewritten in full, so a key removed from the dictionary disappears
        // from the database.
        Db.Exec("DELETE FROM settings");
        IntPtr st = Db.Prepare("INSERT INTO settings (k,v) VALUES (?,?)");
        try {
          foreach (var kv in settings.OrderBy(x => x.Key)) {
            Db.Reset(st);
            Db.BindText(st, 1, kv.Key);
            Db.BindText(st, 2, kv.Value);
            Db.Step(st);
          }
        } finally { Db.Finalize(st); }
        Db.Exec("COMMIT");
      } catch {
        try { Db.Exec("ROLLBACK"); } catch { }
        throw;
      }
    }

    public static string GetSetting(string key) {
      // A missing key reads as an empty string, never null.
      return settings.ContainsKey(key) ? settings[key] : "";
    }
    public static void SetSetting(string key, string value) {
      // Each call rewrites the whole settings table at once. A null value is stored as an empty
      // string.
      settings[key] = value ?? "";
      SaveSettings();
    }

    // ===== 会员相关 =====
    public static Member FindMember(int id) {
      return Members.FirstOrDefault(m => m.Id == id);
    }

    public static Item FindItem(int id) {
      return Items.FirstOrDefault(i => i.Id == id);
    }

    public static Member AddMember(string code, string name, string dept, string phone, string note) {
      // The new id is one above the highest existing id, or 1 when the list is empty. For example,
      // ids 1 and 4 give 5. The code is not checked here; CodeExists is separate.
      int id = 1; foreach (var m in Members) if (m.Id >= id) id = m.Id + 1;
      var mem = new Member { Id = id, Code = code, Name = name, Dept = dept, Phone = phone, Note = note, Active = true };
      Members.Add(mem);
      SaveMembers();
      return mem;
    }

    public static bool CodeExists(string code, int excludeId) {
      string cmp = code == null ? "" : code.Trim();
      // A blank code never counts as a duplicate, so any number of members may have no code.
      if (cmp.Length == 0) return false;
      return Members.Any(m => m.Id != excludeId && m.Code.Equals(cmp, StringComparison.OrdinalIgnoreCase));
    }

    public static string NormalizePhone(string phone) {
      if (phone == null) return "";
      StringBuilder sb = new StringBuilder();
      // Only digits are kept. The country prefix is removed only at these exact lengths, so "+86"
      // plus an 11-digit mobile number (13 digits) becomes the 11 digits.
      foreach (char ch in phone) if (char.IsDigit(ch)) sb.Append(ch);
      string d = sb.ToString();
      if (d.Length == 13 && d.StartsWith("86")) d = d.Substring(2);
      else if (d.Length == 15 && d.StartsWith("0086")) d = d.Substring(4);
      return d;
    }

    public static bool PhoneExists(string phone, int excludeId) {
      string p = NormalizePhone(phone);
      if (p.Length == 0) return false;
      // Both sides are normalised, so numbers written with different spaces, dashes or prefixes
      // still match.
      return Members.Any(m => m.Id != excludeId && NormalizePhone(m.Phone) == p);
    }

    /// <summary>
    /// An empty result means the number is acceptable or blank; any other result is the message to
    /// show.
    /// </summary>
    public static string PhoneError(string phone, int excludeId) {
      if (phone == null) phone = "";
      foreach (char ch in phone) {
        if (!char.IsDigit(ch) && "+-() ".IndexOf(ch) < 0) return "电话号码只能填数字、空格、+、-、括号。";
      }
      string p = NormalizePhone(phone);
      if (p.Length == 0) return "";
      if (p.Length < 7) return "电话号码位数不够，请检查。";
      if (p.Length > 15) return "电话号码太长，请检查。";
      // An 11-digit number starting with 1 counts as a mobile number and needs a second digit from
      // 3 to 9. Otherwise a leading 0 means a landline with area code; for example, "(010)
      // 1234-5678" becomes 11 digits and passes.
      if (p.Length == 11 && p[0] == '1') {
        if (p[1] < '3' || p[1] > '9') return "手机号码格式不对，应为 1 开头的 11 位号码。";
      } else if (p[0] == '0') {
        if (p.Length < 10 || p.Length > 12) return "带区号的固定电话应为 10-12 位。";
      } else if (p.Length != 7 && p.Length != 8) {
        return "电话号码格式不对：手机 11 位、带区号固话 10-12 位，或 7-8 位本地号码。";
      }
      // The duplicate check runs last, so a badly formed number reports its format problem first.
      if (PhoneExists(p, excludeId)) return "电话号码已经存在，请检查是否重复。";
      return "";
    }

    // 扫码枪输入解析：在启用会员里按显示名/编号/姓名/手机完全相等匹配；唯一则返回该会员
    public static Member ResolveMember(string input) {
      string q = input == null ? "" : input.Trim();
      if (q.Length == 0) return null;
      // Only active members are matched. Two or more exact hits, or an exact hit on a deactivated
      // member only, return null straight away, without trying the prefix search.
      var exact = Members.Where(m => (
          m.Display.Equals(q, StringComparison.OrdinalIgnoreCase) ||
          m.Code.Equals(q, StringComparison.OrdinalIgnoreCase) ||
          m.Name.Equals(q, StringComparison.OrdinalIgnoreCase) ||
          m.Phone.Equals(q, StringComparison.OrdinalIgnoreCase))).ToList();
      var hit = exact.Where(m => m.Active).ToList();
      if (hit.Count == 1) return hit[0];
      if (exact.Count > 0) return null;
      // 退而求其次：按编号/姓名/手机前缀命中
      var part = Members.Where(m => m.Active && (
          (m.Code.Length > 0 && m.Code.StartsWith(q, StringComparison.OrdinalIgnoreCase)) ||
          m.Name.StartsWith(q, StringComparison.OrdinalIgnoreCase) ||
          m.Phone.StartsWith(q, StringComparison.OrdinalIgnoreCase))).ToList();
      // The prefix search also needs exactly one active match. For example, a prefix shared by two
      // active names returns null.
      return part.Count == 1 ? part[0] : null;
    }

    /// <summary>
    /// The argument is not read. The edits must already be on an object in Members, and this only
    /// writes the list back.
    /// </summary>
    public static void UpdateMember(Member m) { SaveMembers(); }
    /// <summary>
    /// Removal is by reference, so m must be the same instance that is held in Members.
    /// </summary>
    public static void DeleteMember(Member m) { Members.Remove(m); SaveMembers(); }

    // ===== 货品相关 =====
    public static Item AddItem(string name, string spec, string unit, decimal? price, int stock, string note, string barcode = "") {
      // For example, items 1 and 2 plus an in record for item 7 give the new item id 8.
      int id = 1; foreach (var i in Items) if (i.Id >= id) id = i.Id + 1;
      // Ids still named by in records are skipped, so deleting such a record never changes a new item.
      foreach (var r in Ins) if (r.ItemId >= id) id = r.ItemId + 1;
      var it = new Item { Id = id, Name = name, Spec = spec, Unit = unit,
        Barcode = barcode == null ? "" : barcode.Trim(), Price = price, Stock = stock, Note = note };
      Items.Add(it);
      SaveItems();
      return it;
    }

    public static bool BarcodeExists(string barcode, int excludeId) {
      string cmp = barcode == null ? "" : barcode.Trim();
      if (cmp.Length == 0) return false;
      // A blank barcode never counts as a duplicate, so many items can have none.
      return Items.Any(i => i.Id != excludeId && i.Barcode.Equals(cmp, StringComparison.OrdinalIgnoreCase));
    }

    // 条码/货号/名称/规格 唯一命中则返回，多个返回 null
    public static Item ResolveItem(string input) {
      // Exact matching also accepts the item id as text. Two or more exact hits return null
      // without trying the prefix search.
      string q = input == null ? "" : input.Trim();
      if (q.Length == 0) return null;
      var hit = Items.Where(i => i.Barcode.Equals(q, StringComparison.OrdinalIgnoreCase) ||
        i.Name.Equals(q, StringComparison.OrdinalIgnoreCase) ||
        i.Spec.Equals(q, StringComparison.OrdinalIgnoreCase) ||
        i.Id.ToString().Equals(q, StringComparison.OrdinalIgnoreCase)).ToList();
      if (hit.Count == 1) return hit[0];
      if (hit.Count > 1) return null;
      // The prefix search looks at barcode, name and spec but not id. It also needs exactly one
      // hit.
      var part = Items.Where(i => (i.Barcode.Length > 0 && i.Barcode.StartsWith(q, StringComparison.OrdinalIgnoreCase)) ||
        i.Name.StartsWith(q, StringComparison.OrdinalIgnoreCase) ||
        i.Spec.StartsWith(q, StringComparison.OrdinalIgnoreCase)).ToList();
      return part.Count == 1 ? part[0] : null;
    }

    /// <summary>
    /// As with UpdateMember, the argument is ignored and the whole Items list is saved.
    /// </summary>
    public static void UpdateItem(Item i) { SaveItems(); }
    public static void DeleteItem(Item i) { Items.Remove(i); SaveItems(); }

    // ===== 出库保存：写出库记录、扣库存 =====
    public static OutRecord SaveOut(Member m, List<OutLine> lines, DateTime time, string note) {
      // Each line is copied into the new record, so later changes to the caller's list do not
      // reach it. Stock is reduced without comparing it to what is available.
      int id = 1; foreach (var r in Outs) if (r.Id >= id) id = r.Id + 1;
      var rec = new OutRecord { Id = id, Time = time, MemberId = m.Id, MemberName = m.Name, Note = note };
      foreach (var ln in lines) {
        rec.Lines.Add(new OutLine { ItemId = ln.ItemId, ItemName = ln.ItemName, Spec = ln.Spec,
          Unit = ln.Unit, Qty = ln.Qty, Price = ln.Price });
        // A line whose item no longer exists is still recorded, but it changes no stock.
        var it = FindItem(ln.ItemId);
        if (it != null) it.Stock = it.Stock - ln.Qty;  // 按出库数量扣减库存
      }
      // Only lines with an Amount are summed. Amounts 3 and null give 3, and a record whose lines
      // all lack an Amount gets a null total.
      decimal sum = 0; bool any = false;
      foreach (var ln in rec.Lines) {
        if (ln.Amount != null) { sum += ln.Amount.Value; any = true; }
      }
      rec.Total = any ? sum : (decimal?)null;
      Outs.Add(rec);
      // Items are saved before records, each in its own transaction. If SaveOuts fails, the
      // reduced stock is already stored.
      SaveItems();
      SaveOuts();
      return rec;
    }

    // ===== 入库登记：累加库存、记录入库 =====
    public static InRecord SaveIn(Item item, int qty, decimal? price, string note, string supplier = "") {
      // The time is always the current moment. Quantity is not checked, so a negative qty lowers
      // stock.
      int id = 1; foreach (var r in Ins) if (r.Id >= id) id = r.Id + 1;
      var rec = new InRecord { Id = id, Time = DateTime.Now, ItemId = item.Id, ItemName = item.Name,
        Qty = qty, Price = price, Note = note, Supplier = supplier };
      item.Stock += qty;
      Ins.Add(rec);
      SaveItems();
      SaveIns();
      return rec;
    }

    /// <summary>
    /// Deleting an out record gives back each line's quantity to items that still exist, then saves
    /// stock and records.
    /// </summary>
    public static void DeleteOutRecord(OutRecord rec) {
      if (rec == null) return;
      foreach (var ln in rec.Lines) {
        var it = FindItem(ln.ItemId);
        if (it != null) it.Stock = it.Stock + ln.Qty;
      }
      Outs.Remove(rec);
      SaveItems();
      SaveOuts();
    }

    public static void DeleteInRecord(InRecord rec) {
      if (rec == null) return;
      // This subtracts the recorded quantity, which undoes the add made by SaveIn. If the item no
      // longer exists, the record is removed with no stock change.
      var it = FindItem(rec.ItemId);
      if (it != null) it.Stock = it.Stock - rec.Qty;
      Ins.Remove(rec);
      SaveItems();
      SaveIns();
    }

    // ===== 是否被出库记录引用 =====
    public static bool MemberUsed(int memberId) { return Outs.Any(r => r.MemberId == memberId); }
    /// <summary>
    /// ItemUsed looks only at out record lines, so an item named only by in records counts as
    /// unused.
    /// </summary>
    public static bool ItemUsed(int itemId) { return Outs.Any(r => r.Lines.Any(li => li.ItemId == itemId)); }
  }
}
