// Stand-in for ExcelDataReader.DataSet, which is not served here: AsDataSet reads every sheet of
// the real ExcelDataReader's IExcelDataReader into a DataTable, the first row as headers if asked.
using System;
using System.Data;

namespace ExcelDataReader
{
    public class ExcelDataTableConfiguration
    {
        public bool UseHeaderRow { get; set; }
    }

    public class ExcelDataSetConfiguration
    {
        public Func<IExcelDataReader, ExcelDataTableConfiguration> ConfigureDataTable { get; set; } = _ => new ExcelDataTableConfiguration();
    }

    public static class ExcelDataReaderExtensions
    {
        public static DataSet AsDataSet(this IExcelDataReader reader, ExcelDataSetConfiguration configuration)
        {
            var dataSet = new DataSet();
            reader.Reset();
            do
            {
                ExcelDataTableConfiguration tableConfig = configuration.ConfigureDataTable(reader);
                DataTable table = new DataTable(reader.Name);
                bool header = tableConfig.UseHeaderRow;
                while (reader.Read())
                {
                    while (table.Columns.Count < reader.FieldCount)
                    {
                        string name = header ? Convert.ToString(reader.GetValue(table.Columns.Count)) : "";
                        if (name == "" || table.Columns.Contains(name)) name = "Column" + table.Columns.Count;
                        // Columns here are always typed object; the library's AsDataSet, with
                        // UseColumnDataType left at its default of true, gives a column the
                        // values' type when all of them share one.
                        table.Columns.Add(name, typeof(object));
                    }
                    if (header) { header = false; continue; }
                    object[] values = new object[table.Columns.Count];
                    for (int i = 0; i < reader.FieldCount; i++)
                        values[i] = reader.GetValue(i) ?? DBNull.Value;
                    table.Rows.Add(values);
                }
                dataSet.Tables.Add(table);
            } while (reader.NextResult());
            return dataSet;
        }
    }
}
