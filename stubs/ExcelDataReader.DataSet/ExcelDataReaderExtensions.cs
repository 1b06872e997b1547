// Stand-in for the ExcelDataReader.DataSet NuGet package, which is not served here: only the member the code calls.
using System.Data;

namespace ExcelDataReader
{
    public static class ExcelDataReaderExtensions
    {
        /// <summary>Every sheet as a DataTable of its rows, with columns named Column0, Column1, ...</summary>
        public static DataSet AsDataSet(this IExcelDataReader reader)
        {
            var result = new DataSet();
            do
            {
                var table = result.Tables.Add(reader.Name);
                while (reader.Read())
                {
                    while (table.Columns.Count < reader.FieldCount)
                        table.Columns.Add("Column" + table.Columns.Count, typeof(object));
                    var row = table.NewRow();
                    for (int i = 0; i < reader.FieldCount; i++)
                        row[i] = reader.GetValue(i) ?? System.DBNull.Value;
                    table.Rows.Add(row);
                }
            } while (reader.NextResult());
            return result;
        }
    }
}
