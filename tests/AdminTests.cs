/*
 * Exercises administrator login rules against a fresh store from TestUtil.Fresh: the default first
 * admin, taking over the separate adminUser, adminSalt and adminHash settings, security-question
 * reset, password change, and adding or deleting admins. Each test starts from an empty data
 * directory, so it calls EnsureDefaultAdmin first to create the account it then logs into. The
 * form helpers return an empty string on success and a message otherwise.
 */
using System;
using Xunit;

namespace FenvaVo.Tests {
  public class AdminTests {
    [Fact]
    public void FirstRunAdminLogsInAndWrongPasswordIsRefused() {
      TestUtil.Fresh();
      AdminAuth.EnsureDefaultAdmin();
      Assert.Single(Store.Admins);
      Assert.True(AdminAuth.Verify("admin", "123456"));
      // Names are trimmed and compared without case, so the padded upper-case form logs in too.
      Assert.True(AdminAuth.Verify(" ADMIN ", "123456"));
      Assert.False(AdminAuth.Verify("admin", "1234567"));
      Assert.False(AdminAuth.Verify("nobody", "123456"));

      // A second start neither adds an admin nor resets the changed password.
      Assert.True(AdminAuth.ResetPassword("admin", "abcdef"));
      // Calling it again after a reset proves it creates the default admin only while none exists.
      AdminAuth.EnsureDefaultAdmin();
      Assert.Single(Store.Admins);
      Assert.True(AdminAuth.Verify("admin", "abcdef"));
      Assert.False(AdminAuth.Verify("admin", "123456"));
      Assert.False(AdminAuth.ResetPassword("nobody", "abcdef"));
    }

    [Fact]
    public void MigratedOldAdminLogsInWithOldPassword() {
      string dir = TestUtil.Fresh();
      Store.SetSetting("adminUser", "boss");
      Store.SetSetting("adminSalt", "s1");
      // SHA-256 hex of "s1" + "oldpass".
      Store.SetSetting("adminHash", "f30ac124442832294f9c9d238f57ccad93b0365b27441a6136c8d8079babac15");
      // Closing and reopening at the same directory makes the three stored settings be read again;
      // the single admin that results keeps the name boss, and no default admin is added.
      Store.Close();
      Store.InitAt(dir);
      AdminAuth.EnsureDefaultAdmin();
      Assert.Single(Store.Admins);
      Assert.True(AdminAuth.Verify("boss", "oldpass"));
      Assert.False(AdminAuth.Verify("admin", "123456"));
    }

    [Fact]
    public void SecurityQuestionResetsOnlyWithTheRightAnswer() {
      TestUtil.Fresh();
      AdminAuth.EnsureDefaultAdmin();
      // Without a question nothing is accepted as the answer.
      Assert.Equal("密保答案不正确。", LocalResetForm.Reset("admin", "", "abcdef", "abcdef"));
      // Question and answer are stored trimmed, and the answer check also ignores case, as the
      // padded BEIJING shows.
      AdminAuth.SetQuestion("admin", " 母校？ ", " Beijing ");
      Assert.Equal("母校？", AdminAuth.GetQuestion("Admin"));
      Assert.True(AdminAuth.CheckAnswer("admin", "  BEIJING"));

      Assert.Equal("密保答案不正确。", LocalResetForm.Reset("admin", "shanghai", "abcdef", "abcdef"));
      // A confirmation that differs is refused, and the next line shows the password stayed at its
      // default.
      Assert.NotEqual("", LocalResetForm.Reset("admin", "beijing", "abcdef", "abcdeg"));
      Assert.True(AdminAuth.Verify("admin", "123456"));
      Assert.Equal("", LocalResetForm.Reset("admin", "beijing", "abcdef", "abcdef"));
      Assert.True(AdminAuth.Verify("admin", "abcdef"));
    }

    [Fact]
    public void PasswordChangeNeedsOldPasswordAndSixMatchingCharacters() {
      TestUtil.Fresh();
      AdminAuth.EnsureDefaultAdmin();
      // Checks run in this order: old password, then a length of at least six, then a
      // case-sensitive match of the two new entries, as abcdeF shows.
      Assert.Equal("原密码不正确。", PasswordForm.Change("admin", "wrong", "abcdef", "abcdef"));
      Assert.Equal("新密码至少 6 位。", PasswordForm.Change("admin", "123456", "abcde", "abcde"));
      Assert.Equal("两次输入的新密码不一致。", PasswordForm.Change("admin", "123456", "abcdef", "abcdeF"));
      Assert.True(AdminAuth.Verify("admin", "123456"));
      Assert.Equal("", PasswordForm.Change("admin", "123456", "abcdef", "abcdef"));
      Assert.True(AdminAuth.Verify("admin", "abcdef"));
    }

    [Fact]
    public void AdminManagementRules() {
      TestUtil.Fresh();
      AdminAuth.EnsureDefaultAdmin();
      Assert.Contains("已存在", AdminManagerForm.Add("Admin", "123456"));
      // The name is trimmed before its length is checked, so one letter in spaces is too short.
      Assert.Contains("2 个字符", AdminManagerForm.Add(" x ", "123456"));
      Assert.Equal("", AdminManagerForm.Add(" clerk ", "654321"));
      Assert.True(AdminAuth.Verify("clerk", "654321"));
      AdminUser clerk = Store.FindAdmin("clerk");

      // CurrentUser is compared without case, so Admin counts as primary; the primary admin may
      // delete others but not itself, and a non-primary admin may not delete even its own account.
      AdminAuth.CurrentUser = "Admin";
      Assert.True(AdminAuth.CurrentIsPrimary);
      Assert.NotEqual("", AdminManagerForm.DeleteError(Store.FindAdmin("admin")));
      Assert.Equal("", AdminManagerForm.DeleteError(clerk));
      AdminAuth.CurrentUser = "clerk";
      Assert.False(AdminAuth.CurrentIsPrimary);
      Assert.NotEqual("", AdminManagerForm.DeleteError(clerk));
    }
  }
}
