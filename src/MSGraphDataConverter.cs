/*
 * Rewrites single columns of Microsoft Graph user rows into census values before import.
 * ConvertMappedDataRowColumn picks a helper by the field ID. A location key becomes a location ID.
 * An empty email takes the user name. An empty supervisor takes the manager's display name,
 * fetched from Graph. A missing organization is created. The column then goes to the shared
 * UserDataConverter. Every change is written in place into the record's DataRow under the mapped
 * external field name. Each helper catches and logs its own exceptions, so one failed field leaves
 * its value as it was and the other fields still convert.
 */
using ExcelDataReader.Log;
using Microsoft.Graph;
using MqCenCore;
using MqHRITActionExec.GoogleDirectory;
using MqUtilsNET;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using static MqUtilsNET.MqEventLog;
using static RecordImporter.GoogleGroupManagement;

namespace RecordImporter
{
    class MSGraphDataConverter : IImportRecordConverter
    {
       MqCensusSessionCore _session = null;
       GraphServiceClient _client =null;
       UserDataConverter _userDataConverter=null;
       /// <summary>
       /// Setting ImportRule later changes only this field, which the helpers receive. The
       /// UserDataConverter keeps the rule it was given in the constructor.
       /// </summary>
       ImportRule _importRule = null;

       public List<MappedField> RequiredMappedFields { get; set; }
       public bool ConvertPropertiesInLowerLevels
       {
           get
           {
               return false;
           }

       }

       public MSGraphDataConverter(MqCensusSessionCore session, GraphServiceClient client, ImportRule importRule)
       {
           _session = session;
           _client = client;
           _userDataConverter = new UserDataConverter(_session);
           _importRule = importRule;
           _userDataConverter.ImportRule = _importRule;
       }

       public ImportRule ImportRule
       {
           get
           {
               return _importRule;
           }
           set
           {
               _importRule = value;
           }
       }
        public void ConvertMappedDataRowColumn(System.Data.DataColumn col, MqCenCore.MappedDataRow record, MqCenCore.MappedField mappedField)
        {
            try
            {
                // When the record has no DataRow, nothing is logged and no converter runs, not
                // even the shared one.
                if ((col != null) && (record != null) && (mappedField != null) && (record.VNDataRow.DataRow != null))
                {
                    MqEventLog.LogInformation("Before convert,[" + mappedField.ExternalFieldName + "] value:"+MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField.ExternalFieldName]), m_logEvents: EventLogLevel.All, sMethod: "ConvertMappedDataRowColumn");
                    if (mappedField.FieldID == MqCenCore.UserAccount.DtsFields.Location.ID)
                    {
                        ConvertRecordField_Location(col, record, mappedField, _importRule);
                    }
                    //Email = UserName when there is no email
                    if (mappedField.FieldID == MqCenCore.UserAccount.DtsFields.Email_1.ID)
                    {
                        ConvertRecordField_Email(col, record, mappedField, _importRule);
                    }

                    //Get supervisor user if empty, external id is required
                    if (mappedField.FieldID == MqCenCore.UserAccount.DtsFields.Supervisor.ID)
                    {
                        ConvertRecordField_Supervisor(col, record, mappedField, _importRule);
                    }
                    if (mappedField.FieldID == MqCenCore.UserAccount.DtsFields.Organization.ID){
                            ConvertRecordField_Organization(col, record, mappedField, _importRule);
                    }
                    //check data converter
                    _userDataConverter.ConvertMappedDataRowColumn(col, record, mappedField);
                        
                    MqEventLog.LogInformation("After convert,[" + mappedField.ExternalFieldName + "] value:"+MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField.ExternalFieldName]), m_logEvents: EventLogLevel.All, sMethod: "ConvertMappedDataRowColumn");
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
        private void ConvertRecordField_Location(System.Data.DataColumn col, MqCenCore.MappedDataRow record, MqCenCore.MappedField mappedField, MqCenCore.ImportRule rule)
        {
            try
            {
                if ((col != null) && (record != null))
                {
                    var locValue = MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField.ExternalFieldName]);
                    if (locValue != "")
                    {
                        // When the lookup finds no match, the raw value stays in the column for
                        // the shared converter to handle.
                        var location = _session.Locations.FirstWithAnyKey(locValue);
                        if (location!=null)
                        {
                            // The location's ID, as text, replaces the key that matched it.
                            locValue = location.ID.ToString();
                            record.VNDataRow.DataRow[mappedField.ExternalFieldName] = locValue;
                        }
                        
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        private void ConvertRecordField_Email(System.Data.DataColumn col, MqCenCore.MappedDataRow record, MqCenCore.MappedField mappedField, MqCenCore.ImportRule rule)
        {
            try
            {
                if ((col != null) && (record != null))
                {
                    //user name
                    var userName =  rule.MappedFields.Where(f => f.FieldID == MqCenCore.UserAccount.DtsFields.UserName.ID).FirstOrDefault();
                    if (mappedField != null && userName != null)
                    {
                        // Example: email "" and user name "abc" makes the email "abc". An email
                        // that is already filled is never overwritten.
                        if (MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField.ExternalFieldName]) == "" &&
                            MqCenUtils.IfNull(record.VNDataRow.DataRow[userName.ExternalFieldName]) != "")
                        {
                            record.VNDataRow.DataRow[mappedField.ExternalFieldName] = MqCenUtils.IfNull(record.VNDataRow.DataRow[userName.ExternalFieldName]);
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        private void ConvertRecordField_Supervisor(System.Data.DataColumn col, MqCenCore.MappedDataRow record, MqCenCore.MappedField mappedField, MqCenCore.ImportRule rule)
        {
            try
            {
                if ((col != null) && (record != null))
                {
                    //user external id
                    var userExtId = rule.MappedFields.Where(f => f.FieldID == MqCenCore.UserAccount.DtsFields.ExternalID.ID).FirstOrDefault();
                    if (mappedField != null && userExtId != null)
                    {
                        if (MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField.ExternalFieldName]) == "")
                        {
                            string sManagerName = "";
                            string userID = MqCenUtils.IfNull(record.VNDataRow.DataRow[userExtId.ExternalFieldName]);
                            if (userID != "")
                            {
                                try
                                {
                                    // The call blocks on .Result. Any exception, including a cast
                                    // failure when the manager is not a User, lands in the catch
                                    // below and is logged as a missing manager.
                                    User userSupervisor = (User)_client.Users[userID].Manager.Request().GetAsync().Result;
                                    if (userSupervisor != null)
                                    {
                                        sManagerName = userSupervisor.DisplayName;
                                    }
                                }
                                catch
                                {
                                    MqEventLog.LogInformation("User " + userID + " doesn't have a manager", m_logEvents: EventLogLevel.Warning, sMethod: "ConvertRecordField_Supervisor");
                                }
                            }
                            // Only a non-empty display name is written, so a user without a
                            // manager keeps an empty supervisor.
                            if (sManagerName != "")
                            {
                                record.VNDataRow.DataRow[mappedField.ExternalFieldName] = sManagerName;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
        private void ConvertRecordField_Organization(System.Data.DataColumn col, MqCenCore.MappedDataRow record, MqCenCore.MappedField mappedField, MqCenCore.ImportRule rule)
        {
            try
            {
                // Unless the field allows creating missing choice values, this helper leaves the
                // column untouched.
                if ((col != null) && (record != null) && mappedField.CreateChoiceValIfMissing)
                {
                    string orgValue = MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField.ExternalFieldName]);
                    if (orgValue != "")
                    {
                        // A new collection is built for each row, so the existence check reads the
                        // session's current organizations on every call.
                        var orgs = new OrganizationCollection(_session);
                        if (!orgs.Exists(orgValue))
                        {
                            UserAccountBase tmpOrg = new UserAccountBase();
                            tmpOrg.Name = orgValue;
                            // Create returns the new organization's ID, which replaces the name.
                            // Example: a missing "Sales" is created, and its ID is written. An
                            // existing name is written back unchanged.
                            orgValue = orgs.Create(tmpOrg).ToString();
                        }
                    }
                    record.VNDataRow.DataRow[mappedField.ExternalFieldName] = orgValue;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
        /// <summary>
        /// Returns false for every property and source object.
        /// </summary>
        public bool ConvertSourceValueToDataRowColumn<T>(DataRow convertedRow, System.Reflection.PropertyInfo property, T sourceObject)
       {
           return false;
       }
       /// <summary>
       /// Accepts every source object by returning true.
       /// </summary>
       public bool ValidateAddDataRow<T>(T sourceObject)
       //Validate object and return false if object is not valid to import
       {
           return true;
           
       }
    }
}
