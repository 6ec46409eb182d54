/*
 * Sends form-encoded POST requests to one fixed endpoint and maps each JSON reply onto an
 * OnlineResult. Each public method only names an action and its field pairs. Post builds the body
 * with a fixed software field, sends it under timeouts, and reads the known keys, so keys the
 * reply leaves out come back as false, 0 or empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace FenvaVo {
  /// <summary>
  /// One reply from license_api.php. Strings are never null.
  /// </summary>
  class OnlineResult {
    public bool Ok;
    public int Id;
    public string Message = "", Status = "", LicenseCode = "", AdminNote = "", NewPassword = "", AdminUser = "";
  }

  /// <summary>
  /// Licence requests and admin password resets on the maker's website. Network and reply errors
  /// are thrown to the caller.
  /// </summary>
  static class LicenseOnline {
    const string ApiUrl = "http://updates.example/license_api.php";

    public static OnlineResult Apply(string machine, string unit, string reason) {
      return Post("apply", "machine", machine, "unit", unit, "reason", reason);
    }

    public static OnlineResult Status(string machine, int id) {
      // Ids are formatted with the invariant culture so that they are always plain ASCII digits.
      return Post("status", "machine", machine, "id", id.ToString(CultureInfo.InvariantCulture));
    }

    public static OnlineResult Cancel(string machine, int id) {
      return Post("cancel", "machine", machine, "id", id.ToString(CultureInfo.InvariantCulture));
    }

    public static OnlineResult Check(string machine, string code) {
      return Post("check", "machine", machine, "code", code);
    }

    public static OnlineResult ResetApply(string machine, string unit, string user, string reason, string contact) {
      return Post("reset_apply", "machine", machine, "unit", unit, "user", user, "reason", reason, "contact", contact);
    }

    public static OnlineResult ResetStatus(string machine, int id) {
      return Post("reset_status", "machine", machine, "id", id.ToString(CultureInfo.InvariantCulture));
    }

    // fields holds name, value pairs.
    static OnlineResult Post(string action, params string[] fields) {
      // Only the values are escaped; the action and field names go in as written.
      StringBuilder form = new StringBuilder("software=fenvavo&action=" + action);
      // Fields are read two at a time, so the array must have an even length; for example,
      // (machine, M1, id, 7) appends &machine=M1&id=7.
      for (int i = 0; i < fields.Length; i += 2)
        form.Append("&" + fields[i] + "=" + Uri.EscapeDataString(fields[i + 1] ?? ""));
      byte[] body = Encoding.UTF8.GetBytes(form.ToString());
      HttpWebRequest req = (HttpWebRequest)WebRequest.Create(ApiUrl);
      req.Method = "POST";
      req.ContentType = "application/x-www-form-urlencoded";
      // Same caps as the update check: 12 s for the response and for each read or write.
      req.Timeout = 12000; req.ReadWriteTimeout = 12000;
      // The length is the UTF-8 byte count, not the character count, since values may be
      // non-ASCII.
      req.ContentLength = body.Length;
      using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
      string text;
      // GetResponse throws on HTTP error statuses and timeouts, and those exceptions reach the
      // caller unchanged.
      using (WebResponse resp = req.GetResponse())
      using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) text = sr.ReadToEnd();

      // Valid JSON that is not an object, such as an array or a bare string, gives null and so a
      // FormatException.
      Dictionary<string, object> d = new JavaScriptSerializer().DeserializeObject(text) as Dictionary<string, object>;
      if (d == null) throw new FormatException("服务器返回的内容无法识别。");
      OnlineResult r = new OnlineResult();
      // Convert accepts JSON booleans and numbers, and also strings such as "true" or "7".
      r.Ok = Convert.ToBoolean(Get(d, "ok"), CultureInfo.InvariantCulture);
      r.Id = Convert.ToInt32(Get(d, "id"), CultureInfo.InvariantCulture);
      r.Message = Str(d, "message");
      r.Status = Str(d, "status");
      r.LicenseCode = Str(d, "license_code");
      r.AdminNote = Str(d, "admin_note");
      r.NewPassword = Str(d, "new_password");
      r.AdminUser = Str(d, "admin_user");
      return r;
    }

    // A missing key or JSON null gives null, which Convert turns into false, 0 or "".
    static object Get(Dictionary<string, object> d, string key) {
      object v;
      d.TryGetValue(key, out v);
      return v;
    }

    static string Str(Dictionary<string, object> d, string key) {
      return Convert.ToString(Get(d, key), CultureInfo.InvariantCulture);
    }
  }
}
