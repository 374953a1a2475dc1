using MqCenCore;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using VNDBUtils;

namespace RecordImporter
{

    /// <summary>
    /// Custom conversion for the user import process, implementing IMPORTRECORDCONVERTER.
    /// You must add a record into the import rule with the assembly filename and classname.
    /// </summary>
    class UserDataConverter : IImportRecordConverter
    {

        /// <summary>
        ///used to implement the IMPORTRECORDCONVERTER interface
        /// </summary>
        public List<MappedField> RequiredMappedFields { get; set; }

        /// <summary>
        ///used to implement the IMPORTRECORDCONVERTER interface.  This allows you to recursively go to the parent and child level mapped data
        ///records, once triggered by the ULTIMATIMPORTER.  You can cause some rather complex and custom conversions if you do this;
        /// Use it with caution.
        /// </summary>
        public bool ConvertPropertiesInLowerLevels
        {
            get { return false; }
        }

        /// <summary>
        ///used to implement the IMPORTRECORDCONVERTER interface
        /// </summary>
        public ImportRule ImportRule { get; set; }

        private  MqCensusSessionCore _session;

        /// <summary>
        /// You must supply a public constructor, setting it to PUBLIC - you can add whatever else you need to make it work with your
        /// object design
        /// </summary>
        public UserDataConverter(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// We've already instiated each reflected property into a mapped data row, let's just modify that mapped data row here, as it is represents 
        /// the final mapped fields to the DataRow that will be used when the vndatarow is inserted into the database.
        /// </summary>
        /// <param name="col"></param>
        /// <param name="record"></param>
        /// <param name="mappedField"></param>
        public void ConvertMappedDataRowColumn(DataColumn col, MappedDataRow record, MappedField mappedField)
        {
            try {
                // Nothing is converted unless the column, record, mapped field and underlying
                // DataRow are all present; a null in any of these leaves the row unchanged.
                if( col != null && record != null && mappedField != null && record.VNDataRow.DataRow != null )
                {
                    MqEventLog.LogInformation("Before convert,[" + mappedField.ExternalFieldName + "] value:" + MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField.ExternalFieldName]));

                    // Department and job title are checked one after the other, then the
                    // choice-value step runs for every field, so a role name written here may be
                    // replaced again by its alias below.
                    if( mappedField.FieldID == UserAccount.DtsFields.Department.ID )
                    {
                        ConvertRecordField_Department(col, record, mappedField, ImportRule);
                    }
                    if( mappedField.FieldID == UserAccount.DtsFields.JobTitle.ID )
                    {
                        ConvertRecordField_Job(col, record, mappedField, ImportRule);
                    }

                    ConvertMappedField_ChoiceValue(col, record, mappedField);

                    MqEventLog.LogInformation("After convert,[" + mappedField.ExternalFieldName + "] value:" + MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField.ExternalFieldName]));
                }
            }
            catch( Exception ex )
            {
                MqEventLog.LogError(ex);
            }
        }

        private void ConvertRecordField_Department(DataColumn col, MappedDataRow record, MappedField mappedField, ImportRule rule)
        {

            try {
                // Roles are created only when the mapped field allows missing choice values to be
                // added; otherwise the department value stays as imported.
                if( col != null && record != null && mappedField.CreateChoiceValIfMissing )
                {
                    string deptName = MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField.ExternalFieldName]);
                    if( deptName != "" )
                    {
                        RolesMgr rolesMgr = new RolesMgr(_session);
                        if( rolesMgr.Exists(Role.Type.Dept, deptName) == false )
                        {
                            //Create the missing role:
                            deptName = rolesMgr.Add(Role.Type.Dept, deptName).ToString();
                        }
                    }
                    // The row is rewritten even when the name was empty or already existed, so a
                    // DBNull source becomes an empty string.
                    record.VNDataRow.DataRow[mappedField.ExternalFieldName] = deptName;
                }
            }
            catch( Exception ex )
            {
                MqEventLog.LogError(ex);
            }
        }

        private void ConvertRecordField_Job(DataColumn col, MappedDataRow record, MappedField mappedField, ImportRule rule)
        {
            try {
                // Same rule as for departments, using the job class role type instead.
                if( col != null && record != null && mappedField.CreateChoiceValIfMissing )
                {
                    string jobName = MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField.ExternalFieldName]);
                    if( jobName != "" )
                    {
                        RolesMgr rolesMgr = new RolesMgr(_session);
                        if( rolesMgr.Exists(Role.Type.JobClass, jobName) == false )
                        {
                            //Create the missing role:
                            jobName = rolesMgr.Add(Role.Type.JobClass, jobName).ToString();
                        }
                    }
                    record.VNDataRow.DataRow[mappedField.ExternalFieldName] = jobName;
                }
            }
            catch( Exception ex )
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// We've already instiated each reflected property into datarow, let's just modify that datarow here
        /// </summary>
        /// <param name="convertedRow"></param>
        /// <param name="property"></param>
        /// <param name="sourceObject"></param>
        public bool ConvertSourceValueToDataRowColumn<T>(System.Data.DataRow convertedRow, PropertyInfo property, T sourceObject)
        {
            // Always returns false and leaves the row untouched.
            return false;
        }

        /// <summary>
        /// We can perform any additional "find before add" or "conditional add" logic here
        /// </summary>
        /// <param name="sourceObject"></param>
        /// <returns></returns>
        public bool ValidateAddDataRow<T>(T sourceObject)
        {
            // Always returns true, so every source record is accepted for adding.
            return true;
        }

        private void ConvertMappedField_ChoiceValue(DataColumn col, MappedDataRow record, MappedField mappedField)
        {
            if( col != null && record != null )
            {
                VNProject usersProj = _session.Projects.GetUsersProject();
                if( usersProj != null )
                {
                    //There are fields that accept NULL for some built-in choice values.  All field choice values have an alias, except for users departmnet and job title.

                    Field field = usersProj.Fields.GetField(mappedField.FieldID);
                    // Only single- and multi-choice fields are touched; other data types keep
                    // their value.
                    if( field != null && (field.DataType == DataType.ChoiceS || field.DataType == DataType.ChoiceM) )
                    {
                        string choiceValue = MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField.ExternalFieldName]);
                        if( choiceValue != "" )
                        {
                            int val;
                            string firstAlias = field.ChoiceValues.FirstNameFromAlias(choiceValue, out val);
                            //if val == 0 and firstAlias == "" then, it didnt have an alias or it could not be found.
                            if( val != 0 && val != VNConstants.constNoValuaName )
                            {
                                choiceValue = firstAlias;
                            }
                        }
                        // Written back even when unchanged, turning a DBNull into an empty string.
                        record.VNDataRow.DataRow[mappedField.ExternalFieldName] = choiceValue;
                    }
                    field = null;
                }
                usersProj = null;
            }
        }

    }
}
