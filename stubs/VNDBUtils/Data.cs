// Stand-in for the host product's VNDBUtils data access: statements built as plain conditions,
// rows over System.Data, and the import data store's tables held in memory.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ADODB;
using MqUtilsNET;

namespace VNDBUtils
{
    public enum OrderDirection { Ascending, Descending }

    public class SQLStatementBuilder
    {
        public string Table { get; private set; }
        public string Column { get; private set; }
        public int Top { get; private set; }
        public List<KeyValuePair<string, object>> Conditions { get; } = new List<KeyValuePair<string, object>>();
        public string SortColumn { get; private set; }
        public OrderDirection SortDirection { get; private set; }

        public void SelectAll(string table)
        {
            Select("*", table, 0);
        }

        public void Select(string column, string table, int top)
        {
            Column = column;
            Table = table;
            Top = top;
        }

        public void AddEqualCondition(string column, object value)
        {
            Conditions.Add(new KeyValuePair<string, object>(column, value));
        }

        public void AddEqualCondition(Field field, object value)
        {
            AddEqualCondition(field.Name, value);
        }

        public void Sort(string column, OrderDirection direction)
        {
            SortColumn = column;
            SortDirection = direction;
        }

        /// <summary>Applies the conditions, sort and top to rows read through getValue.</summary>
        public IEnumerable<T> Apply<T>(IEnumerable<T> rows, Func<T, string, object> getValue)
        {
            rows = rows.Where(r => Conditions.All(c => getValue(r, c.Key).IfNull() == c.Value.IfNull()));
            if (SortColumn != null)
                rows = SortDirection == OrderDirection.Ascending ? rows.OrderBy(r => getValue(r, SortColumn)) : rows.OrderByDescending(r => getValue(r, SortColumn));
            return Top > 0 ? rows.Take(Top) : rows;
        }
    }

    public class VNDataRow
    {
        public VNDataRow(DataRow row)
        {
            DataRow = row;
        }

        public DataRow DataRow { get; }

        public string Get(string column)
        {
            return Get(DataRow, column);
        }

        public int GetL(string column)
        {
            int.TryParse(Get(column), out int value);
            return value;
        }

        public static string Get(DataRow row, string column)
        {
            return ColumnExists(row, column) ? row[column].IfNull() : "";
        }

        public static bool ColumnExists(DataRow row, string column)
        {
            return row != null && column != null && row.Table.Columns.Contains(column);
        }
    }

    public class VNDataTable
    {
        private readonly DataTable _table;

        public VNDataTable(DataTable table)
        {
            _table = table;
        }

        /// <summary>A disconnected recordset with a text field for each column, on its first row.</summary>
        public Recordset ConvertToRecordset()
        {
            Recordset recordset = new RecordsetClass();
            foreach (DataColumn col in _table.Columns)
                recordset.Fields.Append(col.ColumnName, DataTypeEnum.adVarWChar, col.MaxLength > 0 ? col.MaxLength : 500, FieldAttributeEnum.adFldUnspecified, null);
            recordset.Open(null, null, CursorTypeEnum.adOpenUnspecified, LockTypeEnum.adLockUnspecified, -1);
            foreach (DataRow row in _table.Rows)
            {
                recordset.AddNew();
                for (int i = 0; i < _table.Columns.Count; i++)
                    recordset.Fields[i].Value = row.IsNull(i) ? null : row[i].IfNull();
                recordset.Update();
            }
            recordset.MoveFirst();
            return recordset;
        }
    }

    public class VNDataStore
    {
        public enum DataStoreType { DATA_STORE_TYPE_IMPORT }

        /// <summary>The store's tables by name, e.g. tblFieldMap_ImpRule.</summary>
        public DataSet Tables { get; } = new DataSet();

        public List<VNDataRow> ExecuteQuery_GetRows(SQLStatementBuilder statement)
        {
            DataTable table = Tables.Tables[statement.Table];
            if (table == null) return new List<VNDataRow>();
            return statement.Apply(table.Rows.Cast<DataRow>(), (r, c) => VNDataRow.Get(r, c)).Select(r => new VNDataRow(r)).ToList();
        }
    }
}
