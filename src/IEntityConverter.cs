using System;
using System.Collections.Generic;
using System.Reflection;
using MqCenCore;
using System.Data;

namespace RecordImporter
{
    /// <summary>
    /// Imports the rows of a DataTable and adds the imported records to the named groups.
    /// </summary>
    public interface IRecordImporter
    {
        void Import(DataTable records, string[] addToGroups);
    }

    public interface IImportRecordConverter
    {
        ImportRule ImportRule { get; set; }
        /// <summary>
        /// Fills a single column of a mapped row with the value the mapped field describes.
        /// </summary>
        void ConvertMappedDataRowColumn(DataColumn col, MappedDataRow mappedRecord,  MappedField mappedField);
        List<MappedField> RequiredMappedFields { get; }
        /// <summary>
        /// When true, properties of nested objects are converted as well, not only top-level ones.
        /// </summary>
        bool ConvertPropertiesInLowerLevels { get; }
        bool ConvertSourceValueToDataRowColumn<T>(DataRow convertedRow, PropertyInfo property, T sourceObject);
        bool ValidateAddDataRow<T>(T sourceObject);
    }


    /// <summary>
    /// Interface for the entity converter.
    /// </summary>
    /// <typeparam name="T">The type of source objects to convert.</typeparam>
    /// <typeparam name="U">The type of converted configuration objects.</typeparam>
    public interface IExternalEntityConverter<T, U>
    {
        MqCenCore.FieldValueCollection AdditionalFieldValues { get; set; }
        /// <summary>
        /// Writes the converted values into targetObject; the bool reports success.
        /// </summary>
        bool Convert(T sourceObj, U targetObject);
        bool ValidateAdd(T sourceObj);
    }
}
