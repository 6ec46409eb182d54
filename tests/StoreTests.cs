/*
 * Checks the store's data rules and two main-window flows. Stock follows every saved or deleted
 * outbound and inbound record, and codes, phones and barcodes are checked for form and duplicates.
 * Member and item lookups accept exact or unique-prefix input, and data survives a close and
 * reopen, including import of tab-separated files. The MainForm tests reach private fields and
 * methods through Field and Invoke, while AnswerDialogs closes the message box each save shows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace FenvaVo.Tests {
  public class StoreTests {
    /// <summary>
    /// Takes the price separately from the item, so a test can leave a line unpriced.
    /// </summary>
    static OutLine Line(Item it, int qty, decimal? price) {
      return new OutLine { ItemId = it.Id, ItemName = it.Name, Spec = it.Spec, Unit = it.Unit, Qty = qty, Price = price };
    }

    [Fact]
    public void SaveOutTakesStockAndDeleteGivesItBack() {
      TestUtil.Fresh();
      var m = Store.AddMember("A01", "张三", "一科", "", "");
      var pen = Store.AddItem("笔", "黑", "支", 2.5m, 10, "");
      var cup = Store.AddItem("杯子", "", "个", null, 5, "");
      var lines = new List<OutLine> { Line(pen, 2, 2.5m), Line(cup, 1, null) };
      var rec = Store.SaveOut(m, lines, new DateTime(2026, 12, 1, 9, 0, 0), "备注");
      // Stock falls by each line's quantity: 10 - 2 = 8 pens and 5 - 1 = 4 cups; the total counts
      // only priced lines, 2 × 2.5 = 5.
      Assert.Equal(8, pen.Stock);
      Assert.Equal(4, cup.Stock);
      Assert.Equal(5m, rec.Total);
      Assert.Equal("张三", rec.MemberName);
      // The record keeps copies of the lines, so later changes to the caller's list don't reach
      // it.
      Assert.NotSame(lines[0], rec.Lines[0]);
      lines[0].Qty = 99;
      Assert.Equal(2, rec.Lines[0].Qty);

      var none = Store.SaveOut(m, new List<OutLine> { Line(cup, 1, null) }, DateTime.Now, "");
      // With no priced line the total is null, not 0.
      Assert.Null(none.Total);

      Store.DeleteOutRecord(rec);
      // Deleting returns only this record's stock: pens go back to 10, while cups stay at 4
      // because the second record still holds one.
      Assert.Equal(10, pen.Stock);
      Assert.Equal(4, cup.Stock);
      Assert.Single(Store.Outs);
    }

    [Fact]
    public void SaveInAddsStockAndDeleteTakesItBack() {
      TestUtil.Fresh();
      var it = Store.AddItem("纸", "A4", "包", null, 3, "");
      var rec = Store.SaveIn(it, 7, 20m, "补货", "文具店");
      Assert.Equal(10, it.Stock);
      Assert.Equal("文具店", Store.Ins.Single().Supplier);
      Store.DeleteInRecord(rec);
      Assert.Equal(3, it.Stock);
      Assert.Empty(Store.Ins);

      rec = Store.SaveIn(it, 7, null, "", "");
      // Once the item is deleted, deleting its inbound record must leave the stock of the item
      // added afterwards alone.
      Store.DeleteItem(it);
      var glue = Store.AddItem("胶水", "", "", null, 50, "");
      Store.DeleteInRecord(rec);
      Assert.Equal(50, glue.Stock);
    }

    [Fact]
    public void MemberRules() {
      TestUtil.Fresh();
      var a = Store.AddMember("A01", "张三", "", "13912345678", "");
      // Codes compare without case, the member's own id is excluded, and an empty code never
      // counts as taken.
      Assert.True(Store.CodeExists("a01", 0));
      Assert.False(Store.CodeExists("A01", a.Id));
      Assert.False(Store.CodeExists("", 0));

      Assert.Equal("", Store.PhoneError("", 0));
      Assert.Contains("只能填数字", Store.PhoneError("139x", 0));
      Assert.Contains("位数不够", Store.PhoneError("12345", 0));
      // Too many digits, eleven digits that don't fit the mobile pattern, a dashed number outside
      // 10 to 12 digits and a plain nine-digit number each get their own message.
      Assert.Contains("太长", Store.PhoneError("1234567890123456", 0));
      Assert.Contains("手机号码格式不对", Store.PhoneError("12012345678", 0));
      Assert.Contains("10-12 位", Store.PhoneError("010-1234", 0));
      Assert.Contains("7-8 位本地号码", Store.PhoneError("123456789", 0));
      // Spaces, dashes and a +86 prefix are ignored in the duplicate check, so this matches the
      // stored number unless the member's own id is passed.
      Assert.Contains("已经存在", Store.PhoneError("+86 139 1234 5678", 0));
      Assert.Equal("", Store.PhoneError("139-1234-5678", a.Id));
      Assert.Equal("", Store.PhoneError("0755-12345678", 0));

      var it = Store.AddItem("笔", "", "", null, 1, "");
      Assert.False(Store.MemberUsed(a.Id));
      Store.SaveOut(a, new List<OutLine> { Line(it, 1, null) }, DateTime.Now, "");
      Assert.True(Store.MemberUsed(a.Id));
    }

    [Fact]
    public void ItemRules() {
      TestUtil.Fresh();
      var it = Store.AddItem("笔", "", "", null, 1, "", " 690123 ");
      // The barcode is stored trimmed, and a blank one never counts as existing.
      Assert.Equal("690123", it.Barcode);
      Assert.True(Store.BarcodeExists("690123", 0));
      Assert.False(Store.BarcodeExists("690123", it.Id));
      Assert.False(Store.BarcodeExists(" ", 0));
      Assert.False(Store.ItemUsed(it.Id));
      var m = Store.AddMember("", "李四", "", "", "");
      Store.SaveOut(m, new List<OutLine> { Line(it, 1, null) }, DateTime.Now, "");
      Assert.True(Store.ItemUsed(it.Id));
    }

    [Fact]
    public void ResolveExactThenUniquePrefix() {
      TestUtil.Fresh();
      var a = Store.AddMember("A01", "张三", "", "13912345678", "");
      var b = Store.AddMember("A02", "张三丰", "", "13800000000", "");
      Store.AddMember("B01", "王五", "", "", "");
      // An exact match comes before a prefix, so 张三 finds A01 although it also starts 张三丰; a
      // prefix shared by two active members, like A0, finds nobody.
      Assert.Same(a, Store.ResolveMember("张三"));
      Assert.Same(b, Store.ResolveMember("a02 张三丰"));
      Assert.Same(a, Store.ResolveMember("139"));
      Assert.Null(Store.ResolveMember("A0"));
      b.Active = false;
      Assert.Same(a, Store.ResolveMember("A0"));
      // Inactive members are never returned, and no other member is taken in a's place.
      b.Active = true; a.Active = false;
      Assert.Null(Store.ResolveMember("张三"));

      var pen = Store.AddItem("笔", "黑", "", null, 0, "", "690001");
      var pen2 = Store.AddItem("笔", "红", "", null, 0, "", "690002");
      // Items follow the same rule: a name shared by two pens, or a barcode prefix both share,
      // finds nothing, while a unique spec, full barcode or id does.
      Assert.Null(Store.ResolveItem("笔"));
      Assert.Same(pen2, Store.ResolveItem("690002"));
      Assert.Same(pen, Store.ResolveItem("黑"));
      Assert.Null(Store.ResolveItem("6900"));
      Assert.Same(pen, Store.ResolveItem(pen.Id.ToString()));
    }

    [Fact]
    public void LegacyTsvIsImported() {
      // InitAt on a directory holding only the .tsv files imports them; the last member column is
      // the active flag, 0 for 李四.
      Store.Close();
      string dir = Path.Combine(Path.GetTempPath(), "fenvavo-test-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(dir);
      File.WriteAllLines(Path.Combine(dir, "settings.tsv"), new[] { "unitName\t某单位" });
      File.WriteAllLines(Path.Combine(dir, "members.tsv"), new[] { "3\t张三\t一科\t139\t\t1", "4\t李四\t\t\t\t0" });
      File.WriteAllLines(Path.Combine(dir, "items.tsv"), new[] { "7\t笔\t黑\t支\t2.5\t9\t\t690001" });
      File.WriteAllLines(Path.Combine(dir, "out_records.tsv"), new[] { "1\t2020-05-01 10:00:00\t3\t张三\t\t5" });
      File.WriteAllLines(Path.Combine(dir, "out_lines.tsv"), new[] { "1\t7\t笔\t黑\t支\t2\t2.5" });
      Store.InitAt(dir);
      Assert.Equal("某单位", Store.GetSetting("unitName"));
      Assert.False(Store.FindMember(4).Active);
      Assert.Equal("690001", Store.FindItem(7).Barcode);
      Assert.Equal(2.5m, Store.FindItem(7).Price);
      var rec = Store.Outs.Single();
      Assert.Equal(new DateTime(2020, 5, 1, 10, 0, 0), rec.Time);
      Assert.Equal(2, rec.Lines.Single().Qty);
    }

    [Fact]
    public void DataIsReadBackAfterReopen() {
      string dir = TestUtil.Fresh();
      var m = Store.AddMember("A01", "张三", "一科", "", "");
      var it = Store.AddItem("笔", "黑", "支", 1.1m, 5, "", "690001");
      Store.SaveOut(m, new List<OutLine> { Line(it, 2, 1.1m) }, new DateTime(2026, 1, 2, 3, 4, 5), "n");
      Store.SaveIn(it, 1, null, "", "店");
      Store.SetSetting("unitName", "单位");
      Store.Close();
      Store.InitAt(dir);
      Assert.Equal("A01 张三", Store.Members.Single().Display);
      // Stock reads back as 5 - 2 + 1 = 4 and the total as 2 × 1.1 = 2.2, so decimals and a null
      // price survive the reopen.
      Assert.Equal(4, Store.Items.Single().Stock);
      Assert.Equal(1.1m, Store.Items.Single().Price);
      var rec = Store.Outs.Single();
      Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5), rec.Time);
      Assert.Equal(2.2m, rec.Total);
      Assert.Equal("黑", rec.Lines.Single().Spec);
      Assert.Null(Store.Ins.Single().Price);
      Assert.Equal("单位", Store.GetSetting("unitName"));
    }

    [Fact]
    public void MainFormBuildsItsSevenTabs() {
      TestUtil.Fresh();
      using (var f = new MainForm("admin")) {
        var tabs = f.Controls[0].Controls.OfType<TabControl>().Single();
        Assert.Equal(7, tabs.TabPages.Count);
      }
    }

    [Fact]
    public void ItemSavedAfterInboundKeepsTheNewStock() {
      TestUtil.Fresh();
      var pen = Store.AddItem("笔", "", "支", null, 10, "");
      using (var f = new MainForm("admin"))
      using (AnswerDialogs(f)) {
        f.Show();
        ((TabControl)Field(f, "mainTabs")).SelectedIndex = 4;
        ((ComboBox)Field(f, "inItem")).SelectedItem = pen;
        ((NumericUpDown)Field(f, "inQty")).Value = 5;
        Invoke(f, "SaveInbound");
        var grid = (DataGridView)Field(f, "itemGrid");
        Assert.Same(pen, grid.SelectedRows[0].Tag);
        // After the inbound save the item grid reselects the pen and shows 15, so the UpdateItem
        // call that follows writes 15 back rather than the older 10.
        Assert.Equal("15", ((TextBox)Field(f, "itStock")).Text);
        Invoke(f, "UpdateItem");
        Assert.Equal(15, pen.Stock);
      }
    }

    [Fact]
    public void SavedOutboundIsInTheShownReport() {
      TestUtil.Fresh();
      var pen = Store.AddItem("笔", "", "支", null, 10, "");
      Store.AddMember("A01", "张三", "", "", "");
      using (var f = new MainForm("admin"))
      using (AnswerDialogs(f)) {
        f.Show();
        ((ComboBox)Field(f, "outMember")).Text = "张三";
        ((List<OutLine>)Field(f, "outLines")).Add(Line(pen, 3, null));
        Invoke(f, "SaveOutbound");
        // The report shown after the save already includes the 3 pens just taken out.
        Assert.Equal(3, ((ReportData)Field(f, "lastReport")).TotalQty);
      }
    }

    // Closes the message box that each save shows.
    static Timer AnswerDialogs(MainForm f) {
      // A Windows Forms timer ticks on the UI thread, which a modal message box keeps pumping, and
      // closes every open form except the main window; disposing the returned timer stops it.
      var answer = new Timer { Interval = 100 };
      answer.Tick += delegate { foreach (Form d in Application.OpenForms.Cast<Form>().Where(x => x != f).ToList()) d.Close(); };
      answer.Start();
      return answer;
    }

    static object Field(MainForm f, string name) {
      return typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
    }

    static void Invoke(MainForm f, string name) {
      typeof(MainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, null);
    }
  }
}
