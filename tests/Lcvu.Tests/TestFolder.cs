using System;
using System.IO;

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
