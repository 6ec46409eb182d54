using System;
using System.Security.Cryptography;
using System.Text;

namespace FenvaVo {
  /// <summary>
  /// Admin login, password hashing and the per-account security question. Accounts live in
  /// Store.Admins; the security question is kept in the settings table.
  /// </summary>
  static class AdminAuth {
    public static string CurrentUser = "";

    // The primary admin is the account named admin, compared ignoring case like FindAdmin.
    public static bool CurrentIsPrimary {
      get { return string.Equals(CurrentUser, "admin", StringComparison.OrdinalIgnoreCase); }
    }

    public static string NewSalt() {
      byte[] b = new byte[16];
      using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider()) rng.GetBytes(b);
      return Hex(b);
    }

    // SHA-256 of salt followed by password, as lower-case hex. The migrated old settings use the
    // same form.
    public static string HashPassword(string salt, string password) {
      using (SHA256 sha = SHA256.Create())
        return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(salt + password)));
    }

    static string Hex(byte[] b) {
      StringBuilder sb = new StringBuilder(b.Length * 2);
      foreach (byte x in b) sb.Append(x.ToString("x2"));
      return sb.ToString();
    }

    public static bool Verify(string user, string password) {
      AdminUser a = Store.FindAdmin(user);
      return a != null && string.Equals(HashPassword(a.Salt, password), a.Hash, StringComparison.OrdinalIgnoreCase);
    }

    public static bool ResetPassword(string user, string newPassword) {
      AdminUser a = Store.FindAdmin(user);
      if (a == null) return false;
      string salt = NewSalt();
      return Store.UpdateAdminPassword(a.Id, salt, HashPassword(salt, newPassword));
    }

    // Runs after Store.Init: an empty admins table (nothing migrated) gets admin / 123456.
    public static void EnsureDefaultAdmin() {
      if (Store.Admins.Count > 0) return;
      string salt = NewSalt();
      Store.AddAdmin("admin", salt, HashPassword(salt, "123456"));
    }

    // "" when the new password may be used, otherwise the message to show.
    public static string CheckNewPassword(string password, string again) {
      if (password.Length < 6) return "新密码至少 6 位。";
      if (password != again) return "两次输入的新密码不一致。";
      return "";
    }

    // ===== 密保问题 =====
    // Keys carry the account name in lower case, since account names are unique ignoring case.
    static string Key(string part, string user) {
      return "secq." + part + "." + user.Trim().ToLowerInvariant();
    }

    public static string GetQuestion(string user) {
      return Store.GetSetting(Key("question", user));
    }

    // The answer is stored trimmed and lower-cased, salted and hashed like a password.
    public static void SetQuestion(string user, string question, string answer) {
      string salt = NewSalt();
      Store.SetSetting(Key("question", user), question.Trim());
      Store.SetSetting(Key("salt", user), salt);
      Store.SetSetting(Key("hash", user), HashPassword(salt, answer.Trim().ToLowerInvariant()));
    }

    // A deleted account's question must not pass to a later account of the same name.
    public static void ClearQuestion(string user) {
      foreach (string part in new[] { "question", "salt", "hash" }) Store.SetSetting(Key(part, user), "");
    }

    public static bool CheckAnswer(string user, string answer) {
      string hash = Store.GetSetting(Key("hash", user));
      if (hash.Length == 0) return false;
      return HashPassword(Store.GetSetting(Key("salt", user)), answer.Trim().ToLowerInvariant()) == hash;
    }
  }
}
