/*
 * Builds monthly, yearly and daily outbound reports from a small seeded data set and checks
 * totals, grouping, period labels and the xlsx export. Seed fills a fresh store; each test then
 * passes Reports.Build a date inside the wanted period and a mode name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace FenvaVo.Tests {
  public class ReportsTests {
    /// <summary>
    /// Arguments must alternate item and int quantity; name, spec, unit and price are copied from
    /// the item.
    /// </summary>
    static List<OutLine> Lines(params object[] itemQty) {
      var list = new List<OutLine>();
      for (int i = 0; i < itemQty.Length; i += 2) {
        var it = (Item)itemQty[i];
        list.Add(new OutLine { ItemId = it.Id, ItemName = it.Name, Spec = it.Spec, Unit = it.Unit, Qty = (int)itemQty[i + 1], Price = it.Price });
      }
      return list;
    }

    // Two members in March 2026 (one later deleted), a priced pen and an unpriced paper, and one
    // record in April that the March report must leave out.
    static void Seed() {
      TestUtil.Fresh();
      var a = Store.AddMember("A01", "张三", "财务科", "", "");
      var b = Store.AddMember("A02", "李四", "后勤", "", "");
      var pen = Store.AddItem("笔", "黑", "支", 2.5m, 100, "");
      var paper = Store.AddItem("纸", "A4", "包", null, 50, "");
      Store.SaveOut(a, Lines(pen, 4), new DateTime(2026, 3, 5, 9, 0, 0), "");
      Store.SaveOut(b, Lines(pen, 2, paper, 3), new DateTime(2026, 3, 20, 10, 0, 0), "");
      Store.SaveOut(a, Lines(paper, 1), new DateTime(2026, 3, 5, 15, 0, 0), "");
      Store.SaveOut(a, Lines(pen, 7), new DateTime(2026, 4, 1, 8, 0, 0), "");
      Store.DeleteMember(b);
    }

    [Fact]
    public void MonthlyReportSumsPersonsItemsAndDays() {
      Seed();
      var r = Reports.Build(new DateTime(2026, 3, 15), "monthly");
      // Only March counts: 4 + 2 + 3 + 1 = 10 pieces, and only pens are priced, so 6 pens at 2.5
      // give 15.
      Assert.Equal(10, r.TotalQty);
      Assert.Equal(15m, r.TotalAmount);
      Assert.Equal("2026年03月", r.PeriodLabel);
      Assert.Equal("202603", r.FileLabel);

      // The deleted member still appears under its recorded name, but its department shows empty.
      Assert.Equal(new[] { "张三|财务科|5|10", "李四||5|5" },
        r.Persons.Select(p => p.Name + "|" + p.Dept + "|" + p.Qty + "|" + p.Amount.ToString("0.##")));
      Assert.Equal(new[] { "张三|笔|4|10", "张三|纸|1|0", "李四|笔|2|5", "李四|纸|3|0" },
        r.PersonItems.Select(p => p.Name + "|" + p.ItemName + "|" + p.Qty + "|" + p.Amount.ToString("0.##")));
      // Day 5 holds 4 pens and 1 paper, so 5 pieces worth 10; day 20 gives 5 pieces worth 5, and
      // monthly rows leave the label empty.
      Assert.Equal(new[] { "5||5|10", "20||5|5" },
        r.Daily.Select(d => d.Day + "|" + d.Label + "|" + d.Qty + "|" + d.Amount.ToString("0.##")));

      Assert.Equal(4, r.Details.Count);
      // Details are sorted by time, not save order, so the 15:00 paper on day 5 comes second;
      // because it is unpriced, its amount is null rather than 0.
      Assert.Equal(new DateTime(2026, 3, 5, 15, 0, 0), r.Details[1].Time);
      Assert.Null(r.Details[1].Amount);
    }

    [Fact]
    public void YearlyRowsPerMonthAndDailyPeriod() {
      Seed();
      var y = Reports.Build(new DateTime(2026, 3, 15), "yearly");
      Assert.Equal("2026年", y.PeriodLabel);
      Assert.Equal("2026", y.FileLabel);
      // Yearly rows are per month, and April's 7 pens now count.
      Assert.Equal(new[] { "3月|10", "4月|7" }, y.Daily.Select(d => d.Label + "|" + d.Qty));

      var d1 = Reports.Build(new DateTime(2026, 3, 5, 12, 0, 0), "daily");
      Assert.Equal("2026年03月05日", d1.PeriodLabel);
      Assert.Equal("20260305", d1.FileLabel);
      Assert.Equal(5, d1.TotalQty);
      // A daily report covers the whole date of the time given, so the 09:00 and 15:00 records
      // give 5.
      Assert.Equal(new[] { "5|" }, d1.Daily.Select(d => d.Day + "|" + d.Label));
      Assert.Equal("日报", Reports.ModeName(d1.Mode));
    }

    [Fact]
    public void ExportWritesFiveSheetsWithNumbers() {
      Seed();
      string path = Path.Combine(Store.DataDir, "r.xlsx");
      Reports.ExportXlsx(Reports.Build(new DateTime(2026, 3, 15), "monthly"), path);
      using (var zip = new ZipArchive(File.OpenRead(path))) {
        XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        var book = XDocument.Load(zip.GetEntry("xl/workbook.xml").Open());
        Assert.Equal(new[] { "按人员统计", "人员商品明细", "按日期统计", "按日期明细", "出库明细" },
          book.Descendants(ns + "sheet").Select(s => (string)s.Attribute("name")));
        var sheet = XDocument.Load(zip.GetEntry("xl/worksheets/sheet1.xml").Open());
        var d2 = sheet.Descendants(ns + "c").Single(c => (string)c.Attribute("r") == "D2");
        // With no t attribute the cell is stored as a number; D2 holds the first person's amount
        // of 10.
        Assert.Null(d2.Attribute("t"));
        Assert.Equal(10m, decimal.Parse(d2.Value, System.Globalization.CultureInfo.InvariantCulture));
      }
    }
  }
}
