/*
 * Turns data into ADO XML files. ConvertCSVToXML goes from a CSV file through a DataTable to a
 * Recordset. ConvertToXML takes a list of objects, and ObjectsToRecordset builds a disconnected
 * Recordset whose columns are string fields. Each object is converted through a ConvertibleObject
 * that calls back into this class. The virtual IsException, Convert and ValidateAdd supply
 * pass-through defaults that subclasses can override. The output path is always OutputFolderPath
 * joined with OutputFileName from the conversion parameters.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Data;
using System.IO;
using System.Linq;
using ADODB;
using MqCenCore;
using MqUtilsNET;
using VNDBUtils;
using static MqUtilsNET.MqEventLog;

namespace RecordImporter
{
    public class Converter : IDataFieldConverter
    {
        #region Properties

        /// <summary>
        /// When set, its RequiredMappedFields add extra columns to every recordset built here.
        /// </summary>
        public IDataFieldConverter CustomConverter { get; set; }

        /// <summary>
        /// Values from this collection are written into each converted record by ConvertToXML. Only
        /// fields whose names exist as recordset columns receive a value.
        /// </summary>
        public FieldValueCollection AdditionalFieldValues { get; set; }

        public List<MappedField> RequiredMappedFields { get; set; }

        #endregion

        #region attributes

        /// <summary>
        /// Set to T on each ObjectsToRecordset call and used only in log messages.
        /// </summary>
        Type _sourceObjectType = null;

        #endregion

        #region Methods

        /// <summary>
        /// Column names and types are logged at Verbose both before and after the conversion to
        /// help trace type mapping.
        /// </summary>
        public void ConvertCSVToXML(string csvFile, ExtDataConversionParams conversionParams)
        {
            try
            {
                String xmlFilePath = Path.Combine(conversionParams.OutputFolderPath, conversionParams.OutputFileName);
                MqEventLog.LogInformation("Converting csv from " + csvFile + " into XML file:" + xmlFilePath, EventLogLevel.Verbose);

                DataTable csvDataTable = CSV.CSVFileToDataSet(csvFile, true);
                if (csvDataTable != null)
                {

                    foreach (DataColumn dc in csvDataTable.Columns)
                        MqEventLog.LogInformation(dc.ColumnName + " is a " + dc.DataType.ToString(), EventLogLevel.Verbose);

                    // VNDataTable performs the DataTable to ADODB Recordset conversion before the
                    // XML write.
                    Recordset recordset = new VNDataTable(csvDataTable).ConvertToRecordset();

                    foreach (ADODB.Field field in recordset.Fields)
                        MqEventLog.LogInformation(field.Name + " is a " + field.Type.ToString(), EventLogLevel.Verbose);

                    XML.RecordsetToADOXML(recordset, xmlFilePath);
                    recordset.Close();
                }
            }
            catch (Exception e) { MqEventLog.LogError(e); }
        }



        /// <summary>
        /// A null list writes nothing. Otherwise the list is converted through ObjectsToRecordset,
        /// passing this converter's AdditionalFieldValues.
        /// </summary>
        public void ConvertToXML<T>(IList<T> sourceCollectionObjects, ExtDataConversionParams conversionParams)
        {
            try
            {
                String xmlFilePath = Path.Combine(conversionParams.OutputFolderPath, conversionParams.OutputFileName);
                MqEventLog.LogInformation("Converting objects into file:" + xmlFilePath, EventLogLevel.Verbose);

                Recordset recordset = null;
                if (sourceCollectionObjects != null)
                {
                    recordset = ObjectsToRecordset(sourceCollectionObjects, conversionParams.AdditionalFields, this.AdditionalFieldValues);

                    MqEventLog.LogInformation("recordset.RecordCount: " + recordset?.RecordCount, EventLogLevel.LoggingLevel1);
                    // No file is written when there are no records or the conversion failed, so an
                    // existing output file is left as it is.
                    if (recordset != null && recordset.RecordCount != 0)
                    {
                        XML.RecordsetToADOXML(recordset, xmlFilePath);
                    }
                    // The recordset is closed whether or not a file was written.
                    recordset?.Close();
                }
            }
            catch (Exception e) { MqEventLog.LogError(e); }
        }

        /// <summary>
        /// Creates ADODB.Recordset out of the collection given
        ///  The additibe fields are saved on the recordset but not on the each object (useful for including values in the output but not changing the objects to be exported).
        /// </summary>
        public Recordset ObjectsToRecordset<T>(IList<T> sourceCollectionObjects, IList<String> additionalFields, FieldValueCollection additionalFldValues)
        {
            Recordset recordset = null;
            try
            {
                _sourceObjectType = typeof(T);
                MqEventLog.LogInformation("Converting objects from type:" + _sourceObjectType.Name, EventLogLevel.Verbose);

                // An empty or null list returns a null recordset, and so does a conversion that
                // fails partway; the callers must handle that.
                if (sourceCollectionObjects != null && sourceCollectionObjects.Count > 0)
                {
                    // Columns come from the runtime type of the first element. Every element is
                    // then converted using that same property list.
                    PropertyInfo[] objProps = sourceCollectionObjects[0].GetType().GetProperties();
                    recordset = CreateRSToSave(objProps, additionalFields);

                    foreach (T sourceData in sourceCollectionObjects)
                    {
                        // Each object gets its own ConvertibleObject, with this converter passed
                        // in so the object can use the overridable hooks.
                        ConvertibleObject<T> importableObj = new ConvertibleObject<T>(sourceData, this);
                        importableObj.ConvertToRecord(recordset, objProps);
                        //Save values for additional fields, if any
                        SaveRecordCustomFields(recordset, additionalFldValues);
                    }
                }
                else
                {
                    MqEventLog.LogInformation("No objects in the collection of " + _sourceObjectType, EventLogLevel.Verbose);
                }
            }
            catch (Exception e) { MqEventLog.LogError(e); recordset = null; }

            return recordset;
        }

        /// <summary>
        /// Does nothing when there is no current record (EOF) or no values. Otherwise it writes
        /// matching fields and commits with Update.
        /// </summary>
        private void SaveRecordCustomFields(Recordset recordset, FieldValueCollection fldValues)
        {
            if (recordset != null && fldValues != null && !recordset.EOF)
            {
                foreach (FieldValue fld in fldValues)
                {
                    // Field IDs are resolved to names through the collection's project, because
                    // recordset columns are addressed by name.
                    var dtsFld = fldValues.Project.Fields.GetField(fld.ID);
                    if (MqCenUtils.FieldExistsInRec(recordset, dtsFld.Name))
                    {
                        recordset.Fields[dtsFld.Name].Value = fld.Value;
                    }
                }
                recordset.Update();
            }
        }

        /// <summary>
        /// Returns its input unchanged.
        /// </summary>
        public static String RemoveSpecialCharacters(String str)
        {
            return str;
        }

        /// <summary>
        /// Builds an unconnected, client-side recordset with keyset cursor and optimistic locking.
        /// ADO requires the fields to be appended before Open on a recordset with no source.
        /// </summary>
        private Recordset CreateRSToSave(PropertyInfo[] objProps, IList<string> additionalFields)
        {
            Recordset recordset;
            recordset = new ADODB.RecordsetClass();
            recordset.ActiveConnection = null;
            recordset.CursorLocation = CursorLocationEnum.adUseClient;
            recordset.CursorType = CursorTypeEnum.adOpenKeyset;
            recordset.LockType = LockTypeEnum.adLockOptimistic;

            CreateRSFields(recordset, objProps, additionalFields);
            recordset.Open(System.Type.Missing, System.Type.Missing, CursorTypeEnum.adOpenUnspecified, LockTypeEnum.adLockUnspecified, -1);

            return recordset;
        }

        /// <summary>
        /// Column order is the additional fields, then the custom converter's required fields, then
        /// tSID, then one column per property. Every column is a wide string of up to 500
        /// characters.
        /// </summary>
        private void CreateRSFields(ADODB.Recordset recordset, PropertyInfo[] props, IList<string> additionalFields)
        {
            if (additionalFields != null)
            {
                foreach (string fld in additionalFields)
                {
                    recordset.Fields.Append(fld, ADODB.DataTypeEnum.adVarWChar, 500, ADODB.FieldAttributeEnum.adFldUnspecified, System.Type.Missing);
                }
            }

            if (CustomConverter != null && CustomConverter.RequiredMappedFields != null)
            {
                foreach (MappedField mappedField in CustomConverter.RequiredMappedFields)
                    recordset.Fields.Append(mappedField.ExternalFieldName, ADODB.DataTypeEnum.adVarWChar, 500, ADODB.FieldAttributeEnum.adFldUnspecified, System.Type.Missing);
            }


            // tSID is always appended, whatever the source type is.
            recordset.Fields.Append("tSID", ADODB.DataTypeEnum.adVarWChar, 500, ADODB.FieldAttributeEnum.adFldUnspecified, System.Type.Missing);



            foreach (PropertyInfo property in props)
            {
                MqEventLog.LogInformation("Adding field to recordset: " + property.Name, EventLogLevel.Verbose);
                recordset.Fields.Append(property.Name, ADODB.DataTypeEnum.adVarWChar, 500, ADODB.FieldAttributeEnum.adFldUnspecified, System.Type.Missing);
            }
        }

        /// <summary>
        /// The default treats no property as an exception; subclasses can override this.
        /// </summary>
        public virtual bool IsException(PropertyInfo sourcePropInfo)
        {
            return false;
        }

        /// <summary>
        /// The default sets no additional target field and returns an empty string.
        /// </summary>
        public virtual string Convert<T>(T sourceObj, object sourceValue, PropertyInfo sourcePropInfo, object targetConvertedValues, ref string targetFieldName, out string additionalTargetFieldName)
        {
            additionalTargetFieldName = "";
            return "";
        }

        /// <summary>
        /// The default accepts every value.
        /// </summary>
        public virtual bool ValidateAdd<T>(T sourceValue)
        {
            return true;
        }
        #endregion
    }

}
