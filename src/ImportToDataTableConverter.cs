using System;
using System.Collections;
using RecordImporter.Enums;

namespace RecordImporter
{
    /// <summary>
    /// Classifies source values for conversion into import values.
    /// </summary>
    static class ImportToDataTableConverter
    {
        /// <summary>
        /// Lists are checked first, so a list of strings is a collection, not a string.
        /// </summary>
        public static PropertyValueType GetValueType(object value)
        {
            if (value is IList)
                return PropertyValueType.CollectionType;

            if (value is DateTime)
                return PropertyValueType.DateTimeType;

            if (value is int)
                return PropertyValueType.IntegerType;

            if (value is string)
                return PropertyValueType.StringType;

            return PropertyValueType.Unknown;
        }
    }
}
