// Stand-in for the host product's MqUtilsNET value helpers.
using System;
using System.Data;
using System.Globalization;
using ADODB;

namespace MqUtilsNET
{
    public static class MqCenUtils
    {
        /// <summary>The value as text; null and DBNull give an empty string.</summary>
        public static string IfNull(this object value)
        {
            return value == null || value is DBNull ? "" : Convert.ToString(value, CultureInfo.CurrentCulture);
        }

        public static DateTime IfNullDate(this object value)
        {
            return DateTime.TryParse(IfNull(value), out DateTime date) ? date : DateTime.MinValue;
        }

        public static bool IsNumeric(this string value)
        {
            return double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out _);
        }

        public static string URLDecode(string value)
        {
            return Uri.UnescapeDataString(value.Replace('+', ' '));
        }

        public static bool FieldExistsInRec(this Recordset recordset, string fieldName)
        {
            return recordset.Fields.IndexOf(fieldName) >= 0;
        }

        /// <summary>Trims every text cell of the table in place.</summary>
        public static void TrimAllValues(this DataTable table)
        {
            foreach (DataRow row in table.Rows)
                foreach (DataColumn col in table.Columns)
                    if (row[col] is string text)
                        row[col] = text.Trim();
        }
    }
}
