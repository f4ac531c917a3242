using System.IO;
using Xunit;

namespace selrovel.Tests
{
    public class DatabaseTests
    {
        [Fact]
        public void CheckDatabaseCreatesTheFiveTablesOnceAndThenFindsTheFile()
        {
            string folder = TestFolder.Create();
            ErrorLogger.setLogPath(folder);
            DataInterface.setDatabasePath(folder);

            Assert.True(DataInterface.checkDatabase());
            string dbFile = Path.Combine(folder, "locator.db");
            Assert.Equal(dbFile, DataInterface.getDatabaseFileName());
            Assert.True(File.Exists(dbFile));

            var tables = new SQLiteDatabase(dbFile).GetDataTable("SELECT name FROM sqlite_master WHERE type='table' ORDER BY name");
            Assert.Equal(new[] { "Activities", "DeviceStates", "Locations", "Logs", "Measurements" },
                System.Linq.Enumerable.Select(System.Data.DataTableExtensions.AsEnumerable(tables), r => (string)r["name"]));

            // A second start finds the file and creates nothing.
            Assert.True(DataInterface.checkDatabase());
        }
    }
}
