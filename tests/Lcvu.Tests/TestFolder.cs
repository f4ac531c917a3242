using System;
using System.IO;

// The program's database path, queue path and the wcl stand-in's device list are process-wide, so
// the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace selrovel.Tests
{
    /// <summary>
    /// A new empty folder under the system temp folder for one test.
    /// </summary>
    static class TestFolder
    {
        public static string Create()
        {
            string folder = Path.Combine(Path.GetTempPath(), "lcvu-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
