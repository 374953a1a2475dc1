/*
 * Imports directory users into the users project one page at a time. SyncPage builds a table of
 * strings with one column for each mapped external field, fills it from the objects' properties of
 * the same name, and passes it to Import. Import wraps each row in a MappedDataRow, lets the
 * optional CustomConverter rewrite the mapped columns, and then calls ImportUser. ImportUser adds
 * or updates the record, counts the outcome on the rule's TotalAdded, TotalSynchronized or
 * TotalErrors, and joins the user to the named internal groups. SyncPage catches and logs errors
 * for the whole page, while Import catches and logs them per row, so one failing row does not stop
 * the rows after it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using Microsoft.Graph;
using MqCenCore;
using MqUtilsNET;
using static MqUtilsNET.MqEventLog;

namespace RecordImporter
{
    /// <summary>
    /// Imports pages of directory users into the users project: each user is matched on its
    /// external ID, created or updated, and added to the given internal groups.
    /// </summary>
    public class UserImportRule : IRecordImporter
    {
        private MqCensusSessionCore _session;
        /// <summary>
        /// Looked up once in the constructor, and then used for every page.
        /// </summary>
        private VNProject _projectUsers;

        public UserImportRule(MqCensusSessionCore session, ImportRule impRuleDefinition)
        {
            _session = session;
            ImpRuleDefinition = impRuleDefinition;
            _projectUsers = session.Projects.GetUsersProject();
        }

        public ImportRule ImpRuleDefinition { get; set; }

        /// <summary>
        /// When this is null, cells are copied straight from the properties and no row is filtered
        /// out.
        /// </summary>
        public IImportRecordConverter CustomConverter { get; set; }

        /// <summary>
        /// Turns the page into a table with a column for each mapped external field, filled from
        /// the objects' properties of the same name, then imports it.
        /// </summary>
        public void SyncPage(IList<DirectoryObject> page, string[] addToGroups)
        {
            try
            {
                DataTable records = new DataTable();
                // The mapped names come as one comma-separated string, and empty entries are
                // dropped, so "id,,mail" gives two columns. A repeated name makes Columns.Add
                // throw, and the catch below then skips the whole page.
                foreach (string externalName in ImpRuleDefinition.GetExternalFieldNamesList().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    records.Columns.Add(externalName, typeof(string));

                foreach (DirectoryObject sourceObject in page)
                {
                    // The converter can reject an object before any row is made for it.
                    if (CustomConverter != null && !CustomConverter.ValidateAddDataRow(sourceObject))
                        continue;

                    DataRow row = records.NewRow();
                    foreach (DataColumn col in records.Columns)
                    {
                        PropertyInfo property = sourceObject.GetType().GetProperty(col.ColumnName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                        // The converter gets the first chance at each cell. If it returns true it
                        // has filled the cell itself, and the raw value is not written. A missing
                        // property leaves the cell as DBNull.
                        if (property != null && (CustomConverter == null || !CustomConverter.ConvertSourceValueToDataRowColumn(row, property, sourceObject)))
                            row[col] = MqCenUtils.IfNull(property.GetValue(sourceObject));
                    }
                    records.Rows.Add(row);
                }

                Import(records, addToGroups);
            }
            catch (Exception ex) { MqEventLog.LogError(ex); }
        }

        public void Import(DataTable records, string[] addToGroups)
        {
            foreach (DataRow row in records.Rows)
            {
                try
                {
                    MappedDataRow mappedRecord = new MappedDataRow(ImpRuleDefinition.MappedFields, row);
                    if (CustomConverter != null)
                    {
                        // Only enabled mappings whose external name is a column of the table are
                        // passed to the converter.
                        foreach (MappedField mappedField in ImpRuleDefinition.MappedFields.Where(f => !f.Disabled && records.Columns.Contains(f.ExternalFieldName)))
                            CustomConverter.ConvertMappedDataRowColumn(records.Columns[mappedField.ExternalFieldName], mappedRecord, mappedField);
                    }
                    ImportUser(mappedRecord, addToGroups);
                }
                catch (Exception ex) { MqEventLog.LogError(ex); }
            }
        }

        private void ImportUser(MappedDataRow userRecord, string[] addToGroups)
        {
            string externalID = userRecord.Get(UserAccount.DtsFields.ExternalID);
            // A user without an external ID cannot be matched, so it counts as an error and no
            // record is written.
            if (string.IsNullOrEmpty(externalID))
            {
                ImpRuleDefinition.TotalErrors++;
                ImpRuleDefinition.Logger.LogInformation("Failed to import a user without an external ID", EventLogLevel.LoggingLevel1);
                return;
            }

            // Mapped values come first, so the default values only fill the fields left unmapped.
            FieldValueCollection userValues = new FieldValueCollection(_projectUsers);
            userValues.Load(userRecord.VNDataRow, ImpRuleDefinition.MappedFields);
            userValues.Add(ImpRuleDefinition.GetDefaultValues(_projectUsers).List);

            // An existing record is found by its external ID. If Update returns false, that counts
            // as an error and the user is not added to any group.
            DtsRecord userRec = _projectUsers.Records.GetRecord(UserAccount.DtsFields.ExternalID, externalID);
            if (userRec == null)
            {
                userRec = _projectUsers.Records.Add(userValues);
                ImpRuleDefinition.TotalAdded++;
                ImpRuleDefinition.Logger.LogInformation("User " + userRec.ID + " added with external ID: " + externalID, EventLogLevel.Verbose);
            }
            else if (userRec.Update(userValues))
            {
                ImpRuleDefinition.TotalSynchronized++;
                ImpRuleDefinition.Logger.LogInformation("User " + userRec.ID + " synchronized with external ID: " + externalID, EventLogLevel.Verbose);
            }
            else
            {
                ImpRuleDefinition.TotalErrors++;
                ImpRuleDefinition.Logger.LogInformation("Failed to synchronize the user with external ID: " + externalID, EventLogLevel.LoggingLevel1);
                return;
            }

            // A null group list counts as none. An unknown group only logs a warning, and the
            // Contains check keeps a user from being added to the same group twice.
            foreach (string groupName in addToGroups ?? new string[0])
            {
                UserGroup group = _session.UserGroups.Find(g => g.Name == groupName);
                if (group == null)
                    MqEventLog.LogWarning("There is no internal group " + groupName + " to add user " + userRec.ID + " to.");
                else if (!group.Members.Contains(userRec.ID))
                    group.Members.Add(userRec.ID);
            }
        }
    }
}
