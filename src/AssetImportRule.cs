/*
 * Updates or creates assets in the session's assets project from external records. Import sends
 * each mapped DataTable row through ImportAsset. SetAssetData builds an AssetBase,
 * GetExistingAssetID looks for a match, and UpdateAsset or CreateAsset then writes it while
 * counting results on ImpRuleDefinition. The static ImportFromFile pair follows a separate path.
 * It reads ADO XML files from a fixed folder, oldest first, and only updates assets whose external
 * ID already exists. The per-run import and sync logs are instance state, so Import rebuilds them
 * on each call before any row is processed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using ADODB;
using MqCenCore;
using MqUtilsNET;
using VNDBUtils;
using static MqUtilsNET.MqEventLog;

namespace RecordImporter
{
    public partial class AssetImportRule
    {
        #region Class Variables

        /// <summary>
        /// Every step reads projects, settings and data stores through this session. It has to be
        /// assigned before LoadUniqueFields runs.
        /// </summary>
        private MqCensusSessionCore _session;
        /// <summary>
        /// Holds one "id,name,externalID" line for each created asset. Import resets it and writes
        /// it to the event log in one entry when the run ends.
        /// </summary>
        private StringBuilder _logAssetsImported;
        /// <summary>
        /// Same format as _logAssetsImported, but with one line for each successfully updated
        /// asset.
        /// </summary>
        private StringBuilder _logAssetsSynced;

        /// <summary>
        /// Asset field IDs tried in order when matching an incoming asset. The first field that
        /// finds a match wins, so the list order sets the match priority.
        /// </summary>
        private List<int> _uniqueFieldIDs;
        private FieldValueCollection _defValues;

        #endregion

        #region Constructors

        /// <summary>
        /// Calls LoadUniqueFields, which reads settings through _session. That is why _session is
        /// assigned on the line before it.
        /// </summary>
        public AssetImportRule(MqCensusSessionCore session, ImportRule impRuleDefinition)
        {
            ImpRuleDefinition = impRuleDefinition;
            _session = session;
            _uniqueFieldIDs = LoadUniqueFields();
            _projectAssets = session.Projects.Get(VNProject.ProjTemplate.TMPLT_ASSETS);
            _logAssetsImported = new StringBuilder("Imported Assets:\n");
            _logAssetsSynced = new StringBuilder("Synchronized Assets:\n");
        }

        /// <summary>
        /// Builds the match list from the Excel external ID, then the serial number, then the asset
        /// tag. Serial number is therefore tried before asset tag.
        /// </summary>
        private List<int> LoadUniqueFields()
        {
            List<int> uniqueFieldIDs = new List<int>();

            uniqueFieldIDs.Add(Asset.DtsFields.ExternalID_Excel.ID);
            uniqueFieldIDs.Add(Asset.DtsFields.SerialNumber.ID);
            // The asset tag is used for matching unless the setting equals exactly 1. Any other
            // value, including 0, keeps it in the list.
            if (_session.Settings.GetSettingValueL(ConfigurationItemManager.Setting.UniqueAssetTagNotRequired) != 1)
                uniqueFieldIDs.Add(Asset.DtsFields.AssetTag.ID);

            return uniqueFieldIDs;
        }

        #endregion

        public ImportRule ImpRuleDefinition { get; set; }

        public IImportRecordConverter CustomConverter { get; set; }

        #region Import Methods
        /// <summary>
        /// Each row is wrapped in a MappedDataRow using the rule's field mappings and then updated
        /// or created through ImportAsset. Defaults from the rule are computed once and shared by
        /// every row.
        /// </summary>
        public void Import(DataTable records)
        {
            try
            {
                // When the assets project was not found, the call does nothing and writes no
                // summary.
                if (_projectAssets != null)
                {
                    VNProject projCompAssoc = _session.Projects.Get(VNProject.ProjTemplate.TMPLT_COMPUTER_ASSOCS);
                    FieldValueCollection defaultValues = ImpRuleDefinition.GetDefaultValues(_projectAssets);
                    // Resetting here keeps lines from an earlier Import call out of this run's
                    // summary.
                    _logAssetsImported = new StringBuilder("Imported Assets:\n");
                    _logAssetsSynced = new StringBuilder("Synchronized Assets:\n");
                    foreach (DataRow row in records.Rows)
                    {
                        MappedDataRow mappedDataRow = new MappedDataRow(ImpRuleDefinition.MappedFields, row);

                        // ImportAsset catches its own exceptions, so a failing row is logged and
                        // the loop moves on to the next one.
                        ImportAsset(mappedDataRow, defaultValues);
                    }
                    MqEventLog.LogInformation("Imported: " + _logAssetsImported.ToString() + "\nSynced: " + _logAssetsSynced.ToString(), EventLogLevel.LoggingLevel1);
                }
            }
            catch (Exception e) { MqEventLog.LogError(e); }
        }

        #region File import

        /// <summary>
        /// Imports asset information from a XML file
        /// </summary>
        public static void ImportFromFile(MqCensusSessionCore session, int maxFiles, int maxCompPerFile)
        {
            try
            {
                if (session != null)
                {
                    // Files are read from this fixed folder only. If the folder is missing,
                    // GetFiles throws and the catch below logs the error.
                    string externalDataImportFolder = @"C:\Program Files (x86)\ExampleVendor\ConnectServer\Import\ExternalData\ChromeOsDevices";
                    MqEventLog.LogInformation("Looking for xml files in : " + externalDataImportFolder, EventLogLevel.LoggingLevel1);
                    DirectoryInfo di = new DirectoryInfo(externalDataImportFolder);
                    // Sorting by creation time ascending means the maxFiles limit keeps the oldest
                    // files.
                    FileInfo[] files = di.GetFiles("*.xml").OrderBy(f => f.CreationTime).ToArray();
                    for (int i = 0; i < files.Count(); i++)
                    {
                        // With maxFiles > 0 only the oldest maxFiles files are imported. The loop
                        // still walks the rest and skips them, and 0 means no limit.
                        if (i < maxFiles || maxFiles == 0)
                        {
                            ImportFromFile(files[i].FullName, files[i].CreationTime, session, maxCompPerFile);
                        }
                    }
                }
            }
            catch (Exception e) { MqEventLog.LogError(e); }
        }

        /// <summary>
        /// Imports asset information from a XML file
        /// </summary>
        private static void ImportFromFile(string filePath, DateTime fileTS, MqCensusSessionCore session, int maxCompPerFile)
        {
            // Loads one ADO XML file into a Recordset and maps its columns to asset fields through
            // the import field map. Only assets that already exist are updated; this path creates
            // nothing.
            try
            {
                //Prepare for updates
                var projAssets = session.Projects.Get(VNProject.ProjTemplate.TMPLT_ASSETS);
                // Profiler sections time the whole file and each asset update. Finish is reached
                // only when the file existed.
                var prof = new Profiler(true);

                //Validate file existence
                if (!string.IsNullOrEmpty(filePath))
                {
                    MqEventLog.LogInformation("Importing from file: " + filePath, EventLogLevel.LoggingLevel1);
                    if (System.IO.File.Exists(filePath))
                    {
                        List<string> syncedAssetsList = new List<string>();

                        // Create the recordset
                        Recordset rsSourceData = XML.ADOXMLToRecordset(filePath);

                        // The rename happens after the recordset is loaded. The new name no longer
                        // matches the *.xml search, so later runs skip this file.
                        string fileProcessingPath = filePath + ".processing";
                        System.IO.File.Move(filePath, fileProcessingPath);
                        MqEventLog.LogInformation("Recordset loaded from file: " + filePath, EventLogLevel.Verbose);

                        int compTotalProcessed = 0;
                        if (rsSourceData != null)
                        {
                            //Find what us the mobile asset field for the Unique Id that is the DB staging
                            var sqlBuilder = new VNDBUtils.SQLStatementBuilder();
                            sqlBuilder.SelectAll(@"tblFieldMap_ImpRule");
                            // Selects the field-map rows of one fixed import rule ID. Each row
                            // pairs an external column name with an internal field, table and
                            // dataset.
                            sqlBuilder.AddEqualCondition(@"nID", 46);
                            var rows = session.DataStore(VNDataStore.DataStoreType.DATA_STORE_TYPE_IMPORT).ExecuteQuery_GetRows(sqlBuilder);

                            //Iterate rows in object
                            prof.Start($"Processing computers to import from file {filePath}");
                            while (!rsSourceData.EOF)
                            {
                                // compTotalProcessed counts only updated assets, so a limit of N
                                // allows up to N updates. Rows that match no asset never count
                                // toward the limit.
                                if (compTotalProcessed < maxCompPerFile || maxCompPerFile == 0)
                                {
                                    // A fresh collection is built for every source row, so values
                                    // from one row never carry into the next.
                                    FieldValueCollection assetFldValues = projAssets.FieldValuesToSave();

                                    foreach (VNDBUtils.VNDataRow row in rows)
                                    {
                                        string mobileAssetFldExtName = row.Get("tExternalFieldName");
                                        string fieldName = row.Get("tInternalFieldName");
                                        string tableName = row.Get("tInternalTableName");
                                        int dataSetID = row.GetL("nInternalDSID");

                                        VNDBUtils.Field mobileAssetField = projAssets.Fields.GetFirstField(fieldName, tableName, dataSetID);
                                        // A mapped field is only used when it resolves in the
                                        // assets project, its caption does not contain "Marca",
                                        // and the source has that column.
                                        if (mobileAssetField != null
                                            && !mobileAssetField.Caption.Contains("Marca")
                                            && MqCenUtils.FieldExistsInRec(rsSourceData, mobileAssetFldExtName))
                                        {
                                            // Each value is URL-decoded after null is mapped to a
                                            // string by IfNull.
                                            string value = MqCenUtils.URLDecode(MqCenUtils.IfNull(rsSourceData.Fields[mobileAssetFldExtName].Value));
                                            // Blank or whitespace-only values are not added, so
                                            // the update carries no value for that field.
                                            if (!string.IsNullOrWhiteSpace(value))
                                            {
                                                assetFldValues.Add(mobileAssetField, value);
                                            }
                                        }
                                    }
                                    // The source must have a column named like the asset
                                    // ExternalID field. A row whose ID matches no record is logged
                                    // at Verbose only and skipped.
                                    string assetId = MqCenUtils.IfNull(rsSourceData.Fields[Asset.DtsFields.ExternalID.Name].Value);
                                    MqEventLog.LogInformation("Checking asset id: " + assetId, EventLogLevel.Verbose);

                                    //Get asset
                                    DtsRecord assetRec = projAssets.Records.GetRecord(Asset.DtsFields.ExternalID, assetId);
                                    if (assetRec != null)
                                    {
                                        MqEventLog.LogInformation("DtsRecord got for asset id: " + assetId, EventLogLevel.Verbose);

                                        //Update asset
                                        assetFldValues.Add(Asset.DtsFields.Source_Type, (int)Asset.SourceType.ORS);
                                        assetFldValues.Add(Asset.DtsFields.Last_Imported_Date, DateTime.Now);
                                        assetFldValues.Add(Asset.DtsFields.Last_Imported_Time, DateTime.Now);
                                        prof.Start($"Update of asset:{assetId}");
                                        assetRec.Update(assetFldValues);
                                        prof.Stop();

                                        MqEventLog.LogInformation("DtsRecord updated for asset id: " + assetId, EventLogLevel.Verbose);
                                        syncedAssetsList.Add(assetId);

                                        // Only successful matches increment this counter, which is
                                        // what the per-file limit checks.
                                        compTotalProcessed++;
                                    }
                                }
                                // MoveNext sits outside the limit check so the loop always reaches
                                // EOF, even after the limit stops further updates.
                                rsSourceData.MoveNext();
                            }

                            rsSourceData.Close();
                            prof.Stop();

                            MqEventLog.LogInformation(
                                "Updated " + syncedAssetsList.Count +
                                " assets with external ids:\n" + string.Join(", ", syncedAssetsList), EventLogLevel.LoggingLevel1);
                        }

                        // The renamed file is deleted only when there was no per-file limit.
                        // Otherwise it stays in the folder under its .processing name.
                        if (maxCompPerFile == 0)
                        {
                            MqEventLog.LogInformation($"Deleting file {fileProcessingPath}", EventLogLevel.LoggingLevel1);
                            File.Delete(fileProcessingPath);
                        }

                        prof.Finish();
                    }
                }
                // This message is logged even when the path was empty or the file did not exist.
                MqEventLog.LogInformation("Imported from file: " + filePath, EventLogLevel.LoggingLevel1);
            }
            catch (Exception e) { MqEventLog.LogError(e); }
        }

        #endregion
        #endregion

        #region Methods

        /// <summary>
        /// Returns the ID of the first asset of the same type whose unique field equals the
        /// incoming value, or 0. For example, with type 5 and serial "X1", the query is the serial
        /// field = "X1" plus AssetType=5. Serial is checked only if the Excel external ID found
        /// nothing.
        /// </summary>
        private int GetExistingAssetID(AssetBase assetToImport)
        {
            int existingAssetID = 0;
            try
            {
                AssetCollection assetCollection = new AssetCollection(_projectAssets);
                string additionalWhereClause = "";
                int assetTypeID = assetToImport.AssetType;

                // Without a positive asset type, no lookup runs and 0 is returned, so the record
                // will go to CreateAsset.
                if (assetTypeID > 0)
                {
                    additionalWhereClause = Asset.DtsFields.AssetType.Name + "=" + assetTypeID;
                    foreach (int key in _uniqueFieldIDs)
                    {
                        if (_projectAssets.Fields.Exists(key))
                        {
                            VNDBUtils.Field field = _projectAssets.Fields.GetField(key);
                            string fieldValueToFindMatch = MqCenUtils.IfNull(assetToImport.AdditionalData.GetValue(field, out bool isSetField));
                            // A field is used only when the import supplied it and its value is
                            // non-empty. Unset fields never match on empty values.
                            if (!string.IsNullOrEmpty(fieldValueToFindMatch) & isSetField)
                            {
                                int assetFoundId = assetCollection.GetAssetID(field.Name, fieldValueToFindMatch, additionalWhereClause);
                                if (assetFoundId > 0)
                                {
                                    existingAssetID = assetFoundId;

                                    MqEventLog.LogInformation("Match for asset with query: " + field.Name + "=" + fieldValueToFindMatch + "," + additionalWhereClause + "? asset id:" + existingAssetID, EventLogLevel.Verbose);
                                    // Stop at the first match, so later fields in _uniqueFieldIDs
                                    // are not consulted.
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e) { MqEventLog.LogError(e); }
            // Returns 0 both for no match and when an exception was caught and logged.
            return existingAssetID;
        }

        /// <summary>
        /// Runs build, then match, then update-or-create for one row. Any exception is logged here
        /// and not rethrown to Import.
        /// </summary>
        private void ImportAsset(MappedDataRow assetRecord, FieldValueCollection defaultValues)
        {
            try
            {
                if (assetRecord != null)
                {
                    AssetBase assetToImport = new AssetBase();
                    SetAssetData(assetToImport, assetRecord, defaultValues);
                    MqEventLog.LogInformation("Looking for an existing asset with tSID:" + assetToImport.ExternalID, EventLogLevel.Verbose);
                    Asset existingAssetMatch = FindExistingAssetMatch(assetToImport);

                    ImpRuleDefinition.Logger.LogInformation("Importing Asset - Serial Number: " + assetToImport.AdditionalData.GetValueS(Asset.DtsFields.SerialNumber) + ", Asset Tag: " + assetToImport.AdditionalData.GetValueS(Asset.DtsFields.AssetTag), EventLogLevel.Verbose);
                    if (existingAssetMatch != null)
                    {
                        UpdateAsset(assetToImport, existingAssetMatch);
                    }
                    else
                    {
                        CreateAsset(assetToImport);
                    }
                }
            }
            catch (Exception e) { MqEventLog.LogError(e); }
        }

        /// <summary>
        /// Wraps the matched ID in an Asset bound to the assets project. Returns null when the ID
        /// is 0 or a lookup fails.
        /// </summary>
        public Asset FindExistingAssetMatch(AssetBase assetToImport)
        {
            Asset existingAssetMatch = null;
            try
            {
                int existingAssetID = GetExistingAssetID(assetToImport);
                if (existingAssetID > 0)
                {
                    existingAssetMatch = new Asset(_projectAssets, existingAssetID);
                }
            }
            catch (Exception e) { MqEventLog.LogError(e); }
            return existingAssetMatch;
        }

        /// <summary>
        /// Fills assetToImport in a fixed order: external ID, then the import stamps and source
        /// info, then the mapped row values, then the rule defaults.
        /// </summary>
        private void SetAssetData(AssetBase assetToImport, MappedDataRow assetRecord, FieldValueCollection defaultValues)
        {
            try
            {
                assetToImport.ExternalID = assetRecord.Get(Asset.DtsFields.ExternalID);
                // When the mapped row has no external ID, the value is read from the raw row using
                // the rule's UniqueFields instead.
                if (string.IsNullOrEmpty(assetToImport.ExternalID))
                {
                    assetToImport.ExternalID = assetRecord.VNDataRow.Get(ImpRuleDefinition.UniqueFields);
                }
                assetToImport.AdditionalData = new FieldValueCollection(_projectAssets);
                assetToImport.AdditionalData.Add(Asset.DtsFields.Last_Imported_Date, DateTime.Now);
                assetToImport.AdditionalData.Add(Asset.DtsFields.Last_Imported_Time, DateTime.Now);
                assetToImport.AdditionalData.Add(Asset.DtsFields.Source_Type, (int)Asset.SourceType.External_Import);
                assetToImport.AdditionalData.Add(Asset.DtsFields.Source_Name, ImpRuleDefinition.Name);

                // Mapped columns are loaded after the fixed stamps and before the defaults.
                assetToImport.AdditionalData.Load(assetRecord.VNDataRow, ImpRuleDefinition.MappedFields);

                // Rule defaults are added last, after the mapped values.
                assetToImport.AdditionalData.Add(defaultValues.List);
            }
            catch (Exception e) { MqEventLog.LogError(e); }
        }

        /// <summary>
        /// Writes all collected field values onto the matched record through its DtsRecord.
        /// TotalSynchronized goes up on success and TotalErrors on failure.
        /// </summary>
        public void UpdateAsset(AssetBase assetToImport, Asset assetToUpdate)
        {
            string logMsg = "";

            if (assetToUpdate.DtsRecAsset.Update(assetToImport.AdditionalData))
            {
                logMsg = "Asset [" + assetToImport.AdditionalData.GetValueS(Asset.DtsFields.Name) + "] synchronized with external ID: " + assetToImport.ExternalID;
                ImpRuleDefinition.TotalSynchronized++;
                // The line is built from the matched asset's ID and the incoming name and external
                // ID.
                _logAssetsSynced.Append(assetToUpdate.ID + "," + assetToImport.Name + "," + assetToImport.ExternalID + "\n");
                ImpRuleDefinition.Logger.LogInformation(logMsg, EventLogLevel.Verbose);
            }
            else
            {
                ImpRuleDefinition.TotalErrors++;
                logMsg = "Failed to synchronize asset [" + assetToImport.AdditionalData.GetValueS(Asset.DtsFields.Name) + "] with external ID: " + assetToImport.ExternalID;
                ImpRuleDefinition.Logger.LogInformation(logMsg, EventLogLevel.LoggingLevel1);
            }
        }

        /// <summary>
        /// Creates a new asset from the collected values. An asset type ID above 0 is required;
        /// without one, nothing is created and the miss counts as an error.
        /// </summary>
        public void CreateAsset(AssetBase assetToImport)
        {
            string logMsg = "";

            AssetCreator assetCreator = new AssetCreator(_projectAssets);
            int assetTypeID = 0;
            // The type comes from the collected field values, mapped or default. A missing value
            // leaves assetTypeID at 0.
            FieldValue assetTypeValue = assetToImport.AdditionalData.Get(Asset.DtsFields.AssetType);
            if (assetTypeValue != null)
                assetTypeID = assetTypeValue.ValueL;

            if (assetTypeID > 0)
            {
                int newAssetID = assetCreator.Create(assetTypeID, assetToImport.AdditionalData);
                // A result of 0 or less from Create is treated as a failure.
                if (newAssetID > 0)
                {
                    ImpRuleDefinition.TotalAdded++;
                    logMsg = "Asset [" + assetToImport.AdditionalData.GetValueS(Asset.DtsFields.Name) + "] added with external ID: " + assetToImport.ExternalID;
                    _logAssetsImported.Append(newAssetID + "," + assetToImport.Name + "," + assetToImport.ExternalID + "\n");
                }
                else
                {
                    ImpRuleDefinition.TotalErrors++;
                    logMsg = "Failed to add asset [" + assetToImport.AdditionalData.GetValueS(Asset.DtsFields.Name) + "] with external ID: " + assetToImport.ExternalID;
                    MqEventLog.LogWarning(logMsg, EventLogLevel.LoggingLevel1);
                }
            }
            else
            {
                ImpRuleDefinition.TotalErrors++;
                logMsg = "Failed to add asset [" + assetToImport.AdditionalData.GetValueS(Asset.DtsFields.Name) + "] with external ID: " + assetToImport.ExternalID
                    + " because there was no asset type specified";
                MqEventLog.LogWarning(logMsg, EventLogLevel.LoggingLevel1);
            }
            // Every branch also logs its message through the rule's own logger at Verbose.
            ImpRuleDefinition.Logger.LogInformation(logMsg, EventLogLevel.Verbose);
        }

        #endregion
    }
}
