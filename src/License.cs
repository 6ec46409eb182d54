using System;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace FenvaVo {
  class LicenseState {
    public bool Licensed, TrialActive, Expired, Revoked;
    public int TrialDaysLeft;
    public string StatusText = "", MachineCode = "", UnitName = "";
  }

  /// <summary>
  /// Trial and licence state kept in the settings table. A code is "WL-" + signature over the
  /// machine code, or "WL1-yyyyMMdd-" + signature over "machine code|yyyyMMdd". Only the maker
  /// holds the private key; this program can check a code but never make one.
  /// </summary>
  static class License {
    const int TrialDays = 90;
    const string PublicKey = "<RSAKeyValue><Modulus>9UTMrDxaDm+mKO9w3tohWEv822q2aitGCfjOHhaSFTe3Dv75a11lTtzjyJOZVbeRNVqXjYEh7W0V6KozNnN/PYYeztwW4qOM1OXe94LqQngRZLNxLzhrtOwRBQzeyGu7D63PdWXX7vs+jPLU60AfzbtT/sEpcFvgZOuugww4ubvPXJmK/DFHD9HvglmrEAK4MkqRwV23zqxq7gL/pa5CRgnSostxQmj4+SJsmmUwsOTFVhxM0L5OvMZM4a+sp3Tres/vxb4842HVUqwzd4hkLShFvdD/LG/kBN+q1LwAB9ZrFT+zqoKA2x/CeracJZpQc+BPp/9W9SCRuIZQ8IeLHQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // 16 upper-case hex digits hashed from the sorted MAC addresses of all non-loopback adapters.
    public static string MachineCode() {
      string[] macs = NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
        .Select(n => n.GetPhysicalAddress().ToString())
        .Where(m => m.Length > 0 && m.Trim('0').Length > 0)
        .OrderBy(m => m, StringComparer.Ordinal).ToArray();
      if (macs.Length == 0) return "";
      using (SHA256 sha = SHA256.Create()) {
        byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("|", macs)));
        return BitConverter.ToString(h, 0, 8).Replace("-", "");
      }
    }

    public static string FormatMachine(string code) {
      StringBuilder sb = new StringBuilder();
      for (int i = 0; i < code.Length; i += 4) {
        if (i > 0) sb.Append('-');
        sb.Append(code.Substring(i, Math.Min(4, code.Length - i)));
      }
      return sb.ToString();
    }

    public static LicenseState Refresh() {
      LicenseState s = new LicenseState();
      s.MachineCode = MachineCode();
      s.UnitName = Store.GetSetting("licenseUnit");

      // The first day is written once. A value that cannot be read, or lies after today, ends the
      // trial rather than starting it again.
      string start = Store.GetSetting("trialStart");
      if (start.Length == 0) {
        start = DateTime.Today.ToString("yyyyMMdd", Inv);
        Store.SetSetting("trialStart", start);
      }
      DateTime first;
      if (DateTime.TryParseExact(start, "yyyyMMdd", Inv, DateTimeStyles.None, out first) && first <= DateTime.Today) {
        int used = (DateTime.Today - first).Days;
        s.TrialActive = used < TrialDays;
        s.TrialDaysLeft = s.TrialActive ? TrialDays - used : 0;
      }

      // The saved code is checked against this machine every time.
      string code = Store.GetSetting("licenseCode");
      string data, sig;
      DateTime end = DateTime.MaxValue;
      bool valid = false;
      if (code.Length > 0 && s.MachineCode.Length > 0 && Parse(code, s.MachineCode, out data, out sig, out end) == "")
        valid = Verify(data, sig);
      s.Expired = valid && end < DateTime.Today;
      s.Revoked = Store.GetSetting("licenseRevoked") == "1";
      s.Licensed = valid && !s.Expired && !s.Revoked;

      if (s.Revoked) s.StatusText = "授权已被管理员停用";
      else if (s.Expired) s.StatusText = "授权已于 " + end.ToString("yyyy-MM-dd", Inv) + " 到期，请续期";
      else if (s.Licensed) s.StatusText = end == DateTime.MaxValue ? "已授权（长期）" : "已授权，有效期至 " + end.ToString("yyyy-MM-dd", Inv);
      else if (s.TrialActive) s.StatusText = "试用中，剩余 " + s.TrialDaysLeft + " 天";
      else s.StatusText = "试用已到期，请授权";
      return s;
    }

    // "" on success, else the reason.
    public static string SaveCode(string code) {
      code = (code ?? "").Trim();
      if (code.Length == 0) return "请输入授权码。";
      string machine = MachineCode();
      string data, sig;
      DateTime end;
      string err = Parse(code, machine, out data, out sig, out end);
      if (err.Length > 0) return err;
      if (end < DateTime.Today) return "授权码已于 " + end.ToString("yyyy-MM-dd", Inv) + " 到期。";
      if (machine.Length == 0) return "没有检测到可用于授权的硬件信息，无法验证授权码。";
      if (!Verify(data, sig)) return "授权码无效或不属于本机（机器码不匹配）。";
      Store.SetSetting("licenseCode", code);
      Store.SetSetting("licenseUnit", Store.GetSetting("unitName"));
      Store.SetSetting("licenseRevoked", "");
      return "";
    }

    // Splits a code into the signed text and the signature. end is DateTime.MaxValue for WL- codes.
    static string Parse(string code, string machine, out string data, out string sig, out DateTime end) {
      data = ""; sig = ""; end = DateTime.MaxValue;
      if (code.StartsWith("WL1-", StringComparison.Ordinal)) {
        string[] p = code.Split(new char[] { '-' }, 3);
        if (p.Length < 3 || p[1].Length != 8 ||
            !DateTime.TryParseExact(p[1], "yyyyMMdd", Inv, DateTimeStyles.None, out end)) {
          end = DateTime.MaxValue;
          return "限期授权码的到期日期无效。";
        }
        data = machine + "|" + p[1];
        sig = p[2];
        return "";
      }
      if (code.StartsWith("WL-", StringComparison.Ordinal)) {
        data = machine;
        sig = code.Substring(3);
        return "";
      }
      return "授权码格式不正确，应以 WL- 或 WL1- 开头。";
    }

    static bool Verify(string data, string sig) {
      byte[] s;
      try { s = Convert.FromBase64String(sig); } catch (FormatException) { return false; }
      using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
        rsa.PersistKeyInCsp = false;
        rsa.FromXmlString(PublicKey);
        return rsa.VerifyData(Encoding.UTF8.GetBytes(data), "SHA256", s);
      }
    }
  }

  /// <summary>
  /// Asks the maker's website whether the saved licence still stands. The answer is kept until
  /// the main window's timer applies it on the UI thread.
  /// </summary>
  static class LicenseGuard {
    static readonly object gate = new object();
    static bool pendingDeleted;
    static string pendingCode = "";

    public static bool IsCheckDay(DateTime day) { return day.DayOfWeek == DayOfWeek.Monday; }

    public static void Start() {
      string code = Store.GetSetting("licenseCode");
      if (code.Length == 0) return;
      string machine = License.MachineCode();
      ThreadPool.QueueUserWorkItem(delegate {
        try {
          OnlineResult r = LicenseOnline.Check(machine, code);
          lock (gate) {
            if (r.Status == "deleted") pendingDeleted = true;
            else if (r.LicenseCode.Length > 0) pendingCode = r.LicenseCode;
          }
        } catch { /* offline use goes on */ }
      });
    }

    public static bool ApplyPending() {
      bool deleted;
      string code;
      lock (gate) {
        deleted = pendingDeleted;
        code = pendingCode;
        pendingDeleted = false;
        pendingCode = "";
      }
      if (deleted) {
        Store.SetSetting("licenseRevoked", "1");
        return true;
      }
      return code.Length > 0 && License.SaveCode(code).Length == 0;
    }
  }
}
