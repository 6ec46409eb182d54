using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenvaVo.Tests {
  static class TestUtil {
    // Store is static: each test gets a new empty database in its own folder.
    public static string Fresh() {
      Store.Close();
      string dir = Path.Combine(Path.GetTempPath(), "fenvavo-test-" + Guid.NewGuid().ToString("N"));
      Store.InitAt(dir);
      return dir;
    }
  }
}
