/*
 * Aggregates outbound records in a day, month or year window into per-person, per-person-and-item,
 * per-day and per-line figures, then writes them as an .xlsx file assembled by hand. Build reads
 * Store.Outs and looks up departments with Store.FindMember. ExportXlsx turns each list into a
 * header row plus data rows, generates the package's XML parts, and zips them with
 * System.IO.Compression.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;

namespace FenvaVo {
  /// <summary>
  /// Day is the day of the month, or the month number in a yearly report, where Label holds the
  /// month text.
  /// </summary>
  class DailyStat {
    public int Day, Qty;
    public string Label = "";
    public decimal Amount;
  }

  class DetailStat {
    public DateTime Time;
    public string MemberName = "", ItemName = "", Spec = "", Unit = "";
    public int Qty;
    public decimal? Price, Amount;
  }

  class PersonStat {
    public string Name = "", Dept = "";
    public int Qty;
    public decimal Amount;
  }

  class PersonItemStat {
    public string Name = "", Dept = "", ItemName = "", Spec = "", Unit = "";
    public int Qty;
    public decimal Amount;
  }

  /// <summary>
  /// TotalAmount counts unpriced lines as zero.
  /// </summary>
  class ReportData {
    public string Mode = "", PeriodLabel = "", FileLabel = "";
    public int TotalQty;
    public decimal TotalAmount;
    public List<DailyStat> Daily = new List<DailyStat>();
    public List<DetailStat> Details = new List<DetailStat>();
    public List<PersonStat> Persons = new List<PersonStat>();
    public List<PersonItemStat> PersonItems = new List<PersonItemStat>();
  }

  static class Reports {
    public static string ModeName(string mode) {
      // Any mode other than daily or yearly is named 月报, matching Build's fallback.
      return mode == "daily" ? "日报" : (mode == "yearly" ? "年报" : "月报");
    }

    // mode is "daily", "monthly" or "yearly"; anything else is taken as monthly.
    public static ReportData Build(DateTime day, string mode) {
      var ci = CultureInfo.InvariantCulture;
      var rd = new ReportData { Mode = mode };
      DateTime start, end;
      if (mode == "daily") {
        // The window is half-open, start inclusive and end exclusive, so a record exactly at
        // midnight belongs to the next period.
        start = day.Date; end = start.AddDays(1);
        rd.PeriodLabel = start.ToString("yyyy年MM月dd日", ci); rd.FileLabel = start.ToString("yyyyMMdd", ci);
      } else if (mode == "yearly") {
        start = new DateTime(day.Year, 1, 1); end = start.AddYears(1);
        rd.PeriodLabel = start.ToString("yyyy年", ci); rd.FileLabel = start.ToString("yyyy", ci);
      } else {
        // For example, a day on the 17th gives the 1st of that month up to the 1st of the next.
        start = new DateTime(day.Year, day.Month, 1); end = start.AddMonths(1);
        rd.PeriodLabel = start.ToString("yyyy年MM月", ci); rd.FileLabel = start.ToString("yyyyMM", ci);
      }
      bool yearly = mode == "yearly";

      var persons = new Dictionary<int, PersonStat>();
      var personItems = new Dictionary<string, PersonItemStat>();
      var days = new Dictionary<int, DailyStat>();
      // Sorted by time and then by id, so Details and the first-seen order of Persons and
      // PersonItems are repeatable.
      var recs = Store.Outs.Where(r => r.Time >= start && r.Time < end).OrderBy(r => r.Time).ThenBy(r => r.Id);
      foreach (var r in recs) {
        PersonStat ps;
        if (!persons.TryGetValue(r.MemberId, out ps)) {
          var m = Store.FindMember(r.MemberId);
          // The person takes the name saved on their first record in the window; a member no
          // longer found gets an empty department.
          ps = new PersonStat { Name = r.MemberName, Dept = m == null ? "" : m.Dept };
          persons[r.MemberId] = ps;
          rd.Persons.Add(ps);
        }
        // A record on the 9th gives key 9; in a yearly report a record in March gives key 3,
        // labelled 3月.
        int key = yearly ? r.Time.Month : r.Time.Day;
        DailyStat ds;
        if (!days.TryGetValue(key, out ds)) {
          ds = new DailyStat { Day = key, Label = yearly ? key + "月" : "" };
          days[key] = ds;
        }
        foreach (var ln in r.Lines) {
          // An unpriced line adds quantity but zero amount to the sums, while its detail row keeps
          // Amount null.
          decimal amt = ln.Amount ?? 0;
          rd.Details.Add(new DetailStat { Time = r.Time, MemberName = r.MemberName, ItemName = ln.ItemName,
            Spec = ln.Spec, Unit = ln.Unit, Qty = ln.Qty, Price = ln.Price, Amount = ln.Amount });
          // Member id and item id joined by a slash, so member 12 taking item 5 gives 12/5.
          string pik = r.MemberId + "/" + ln.ItemId;
          PersonItemStat pi;
          if (!personItems.TryGetValue(pik, out pi)) {
            pi = new PersonItemStat { Name = ps.Name, Dept = ps.Dept, ItemName = ln.ItemName, Spec = ln.Spec, Unit = ln.Unit };
            personItems[pik] = pi;
            rd.PersonItems.Add(pi);
          }
          pi.Qty += ln.Qty; pi.Amount += amt;
          ps.Qty += ln.Qty; ps.Amount += amt;
          ds.Qty += ln.Qty; ds.Amount += amt;
          rd.TotalQty += ln.Qty; rd.TotalAmount += amt;
        }
      }
      // Buckets sorted by key; days or months without records have no entry.
      rd.Daily = days.Values.OrderBy(d => d.Day).ToList();
      return rd;
    }

    // Writes a minimal .xlsx: one worksheet per report grid, inline strings, no styles part.
    public static void ExportXlsx(ReportData rd, string path) {
      // Names are matched to the sheets list by position, so both must keep the same order.
      string[] names = { "按人员统计", "人员商品明细", "按日期统计", "按日期明细", "出库明细" };
      var sheets = new List<IEnumerable<object[]>>();
      sheets.Add(Rows(new object[] { "人员", "部门/科室", "数量", "金额" },
        rd.Persons.Select(p => new object[] { p.Name, p.Dept, p.Qty, p.Amount })));
      sheets.Add(Rows(new object[] { "人员", "部门/科室", "商品", "规格", "单位", "数量", "金额" },
        rd.PersonItems.Select(p => new object[] { p.Name, p.Dept, p.ItemName, p.Spec, p.Unit, p.Qty, p.Amount })));
      sheets.Add(Rows(new object[] { "日期", "数量", "金额" },
        rd.Daily.Select(d => new object[] { d.Label.Length > 0 ? d.Label : d.Day + "日", d.Qty, d.Amount })));
      sheets.Add(Rows(new object[] { "日期", "人员", "商品", "规格", "单位", "数量", "金额" },
        rd.Details.Select(d => new object[] { d.Time.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
          d.MemberName, d.ItemName, d.Spec, d.Unit, d.Qty, d.Amount })));
      sheets.Add(Rows(new object[] { "时间", "人员", "商品", "规格", "单位", "数量", "单价", "金额" },
        rd.Details.Select(d => new object[] { d.Time.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
          d.MemberName, d.ItemName, d.Spec, d.Unit, d.Qty, d.Price, d.Amount })));

      const string head = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n";
      const string rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
      const string main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
      var types = new StringBuilder(head + "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
        + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
        + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
        + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>");
      var book = new StringBuilder(head + "<workbook xmlns=\"" + main + "\" xmlns:r=\"" + rel + "\"><sheets>");
      var bookRels = new StringBuilder(head + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">");
      // Parts are numbered from 1: sheet i is sheet i's file, relationship rId i and sheetId i,
      // which keeps the three lists aligned.
      for (int i = 1; i <= names.Length; i++) {
        types.Append("<Override PartName=\"/xl/worksheets/sheet" + i + ".xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>");
        book.Append("<sheet name=\"" + names[i - 1] + "\" sheetId=\"" + i + "\" r:id=\"rId" + i + "\"/>");
        bookRels.Append("<Relationship Id=\"rId" + i + "\" Type=\"" + rel + "/worksheet\" Target=\"worksheets/sheet" + i + ".xml\"/>");
      }
      types.Append("</Types>");
      book.Append("</sheets></workbook>");
      bookRels.Append("</Relationships>");

      // FileMode.Create replaces any existing file at the path.
      using (var fs = new FileStream(path, FileMode.Create))
      using (var zip = new ZipArchive(fs, ZipArchiveMode.Create)) {
        Entry(zip, "[Content_Types].xml", types.ToString());
        Entry(zip, "_rels/.rels", head + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
          + "<Relationship Id=\"rId1\" Type=\"" + rel + "/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
        Entry(zip, "xl/workbook.xml", book.ToString());
        Entry(zip, "xl/_rels/workbook.xml.rels", bookRels.ToString());
        for (int i = 0; i < sheets.Count; i++)
          Entry(zip, "xl/worksheets/sheet" + (i + 1) + ".xml", head + SheetXml(sheets[i], main));
      }
    }

    static IEnumerable<object[]> Rows(object[] header, IEnumerable<object[]> rows) {
      // The header always comes first, so an empty report still writes a one-row sheet.
      return new[] { header }.Concat(rows);
    }

    // Strings become inline strings, numbers stay numbers, null leaves the cell out.
    static string SheetXml(IEnumerable<object[]> rows, string ns) {
      var sb = new StringBuilder("<worksheet xmlns=\"" + ns + "\"><sheetData>");
      int r = 0;
      foreach (var row in rows) {
        r++;
        sb.Append("<row r=\"" + r + "\">");
        for (int c = 0; c < row.Length; c++) {
          object v = row[c];
          // A null value skips the cell but still advances the column, so the cells after it keep
          // their letters.
          if (v == null) continue;
          // Single letters from A onwards are enough for the widest sheet's eight columns, A to H.
          string cell = (char)('A' + c) + r.ToString(CultureInfo.InvariantCulture);
          if (v is string)
            sb.Append("<c r=\"" + cell + "\" t=\"inlineStr\"><is><t xml:space=\"preserve\">" + SecurityElement.Escape((string)v) + "</t></is></c>");
          else
            sb.Append("<c r=\"" + cell + "\"><v>" + Convert.ToString(v, CultureInfo.InvariantCulture) + "</v></c>");
        }
        sb.Append("</row>");
      }
      sb.Append("</sheetData></worksheet>");
      return sb.ToString();
    }

    static void Entry(ZipArchive zip, string name, string text) {
      // UTF8Encoding(false) writes no byte order mark before the XML declaration.
      using (var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false)))
        w.Write(text);
    }
  }
}
