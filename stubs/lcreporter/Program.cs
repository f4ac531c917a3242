// Stand-in for lcreporter.exe, the report renderer that lcvu starts with
// "lcreporter.exe <report type> <xml file> <language>". It does not lay out a report: it reads the
// report XML and prints each table as text.
using System;
using System.Data;
using System.Linq;

namespace lcreporter
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: lcreporter <report type> <xml file> [language]");
                return 1;
            }

            DataSet report = new DataSet();
            report.ReadXml(args[1]);

            Console.WriteLine("{0} ({1})", args[0], args.Length > 2 ? args[2] : "");
            foreach (DataTable table in report.Tables)
            {
                Console.WriteLine();
                Console.WriteLine(table.TableName);
                Console.WriteLine(string.Join("\t", table.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
                foreach (DataRow row in table.Rows)
                    Console.WriteLine(string.Join("\t", row.ItemArray));
            }
            return 0;
        }
    }
}
