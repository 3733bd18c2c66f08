using System;
using System.IO;

namespace EvraBex.Tests
{
    /// <summary>Shared test helpers. The run script gives the tests a private HOME and registry.</summary>
    static class Env
    {
        /// <summary>A fresh empty folder under the test run's temp folder.</summary>
        public static string TempDir(string name)
        {
            var d = Path.Combine(Path.GetTempPath(), "evrabex-test-" + name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }
    }
}
