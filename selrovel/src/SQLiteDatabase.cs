using System.Data;
using System.Data.SQLite;

namespace selrovel
{
    /// <summary>
    /// Runs SQL against one SQLite file, opening a connection for each call. Opening a file that
    /// does not exist creates it. Errors are thrown to the caller.
    /// </summary>
    public class SQLiteDatabase
    {
        private string connectionString;

        public SQLiteDatabase(string fileName)
        {
            connectionString = "Data Source=" + fileName;
        }

        /// <summary>
        /// Returns the number of rows changed.
        /// </summary>
        public int ExecuteNonQuery(string sql)
        {
            using (SQLiteConnection con = new SQLiteConnection(connectionString))
            {
                con.Open();
                using (SQLiteCommand cmd = new SQLiteCommand(sql, con))
                {
                    return cmd.ExecuteNonQuery();
                }
            }
        }

        public DataTable GetDataTable(string sql)
        {
            DataTable dt = new DataTable();
            using (SQLiteConnection con = new SQLiteConnection(connectionString))
            {
                con.Open();
                using (SQLiteCommand cmd = new SQLiteCommand(sql, con))
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    dt.Load(reader);
                }
            }
            return dt;
        }
    }
}
