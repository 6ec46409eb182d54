/*
 * Checks the trial and licence state kept in the store: a new database starts a ninety-day trial
 * dated today, an ended trial disables the trial button of LicenseForm, bad licence codes are
 * refused before anything is saved, and the machine code and check day follow fixed rules.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace FenvaVo.Tests {
  public class LicenseTests {
    /// <summary>
    /// Dates are stored as yyyyMMdd in the invariant culture; offset counts from today, so with
    /// today as day 1, Day(-89) is the 90th day.
    /// </summary>
    static string Day(int offset) {
      return DateTime.Today.AddDays(offset).ToString("yyyyMMdd", CultureInfo.InvariantCulture);
    }

    [Fact]
    public void NewDatabaseStartsNinetyDayTrial() {
      TestUtil.Fresh();
      LicenseState st = License.Refresh();
      Assert.True(st.TrialActive);
      Assert.False(st.Licensed);
      Assert.Equal(90, st.TrialDaysLeft);
      Assert.Contains("90", st.StatusText);
      Assert.Equal(Day(0), Store.GetSetting("trialStart"));
    }

    [Fact]
    public void TrialEndsAfterNinetyDaysAndLocksTrialButton() {
      TestUtil.Fresh();
      Store.SetSetting("trialStart", Day(-89));
      Assert.Equal(1, License.Refresh().TrialDaysLeft);
      // An unreadable first day ends the trial and is not replaced by today.
      Store.SetSetting("trialStart", "x");
      Assert.False(License.Refresh().TrialActive);
      Assert.Equal("x", Store.GetSetting("trialStart"));

      // A start 90 days ago leaves 0 days, while 89 days ago still left 1.
      Store.SetSetting("trialStart", Day(-90));
      LicenseState st = License.Refresh();
      Assert.False(st.TrialActive);
      Assert.Equal(0, st.TrialDaysLeft);
      using (LicenseForm f = new LicenseForm(st)) {
        Button trial = (Button)typeof(LicenseForm).GetField("trial", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
        Assert.False(trial.Enabled);
      }
    }

    [Fact]
    public void SaveCodeRefusesBadCodes() {
      TestUtil.Fresh();
      string junk = Convert.ToBase64String(new byte[256]);
      Assert.Contains("请输入", License.SaveCode("  "));
      Assert.Contains("WL-", License.SaveCode("XX-" + junk));
      Assert.Contains("日期", License.SaveCode("WL1-2099x101-" + junk));
      Assert.Contains("到期", License.SaveCode("WL1-" + Day(-1) + "-" + junk));
      // A code whose form and date pass only reaches the machine match when a machine code can be
      // read, so these cases run only then; the second shows surrounding spaces and line breaks
      // are trimmed first.
      if (License.MachineCode().Length > 0) {
        Assert.Contains("不匹配", License.SaveCode("WL-" + junk));
        Assert.Contains("不匹配", License.SaveCode(" WL1-" + Day(30) + "-" + junk + "\r\n"));
      }
      Assert.Equal("", Store.GetSetting("licenseCode"));
      Assert.False(License.Refresh().Licensed);
    }

    [Fact]
    public void MachineCodeIsGroupedInFours() {
      Assert.Equal("0123-4567-89AB-CDEF", License.FormatMachine("0123456789ABCDEF"));
      Assert.Equal("", License.FormatMachine(""));
      Assert.Matches("^([0-9A-F]{16})?$", License.MachineCode());
    }

    [Fact]
    public void GuardChecksOnMondaysAndHasNothingPending() {
      TestUtil.Fresh();
      Assert.True(LicenseGuard.IsCheckDay(new DateTime(2024, 1, 1)));
      Assert.False(LicenseGuard.IsCheckDay(new DateTime(2024, 1, 2)));
      Assert.False(LicenseGuard.ApplyPending());
    }
  }
}
