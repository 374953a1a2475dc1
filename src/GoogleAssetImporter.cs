/*
 * Pulls Chrome OS devices for the rule's tenant from the Google Admin Directory API, one page at a
 * time, and writes their mapped values onto matching asset records. In the other direction, it
 * pushes each asset's organizational unit back to Google where the two differ. Both directions
 * share GetDevicesRequest, which builds a list request of up to 100 devices per page, sorted
 * ascending by serial number and filtered by the rule's source filter. Both also stop early once
 * the rule's maximum item count is reached, where zero means no limit. On import, BeforeImport
 * prepares the converter, ImportPage loads each page, and AfterPageImport saves the running total
 * and a resume point on the rule record before fetching the next page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VNDBUtils;
using MqCenCore;
using MqUtilsNET;
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using RecordImporter.Enums;

namespace RecordImporter
{
    public partial class GoogleAssetImporter
    {
        /// <summary>
        /// Used both as the request's MaxResults and as the PageSize reported in progress, so one
        /// page holds at most 100 devices.
        /// </summary>
        const int MAX_RESULTS_PER_QUERY_PAGE = 100;
        const string IMPORT_FOLDER_CHROMEBOOKS = @"Import\ExternalData\ChromeOsDevices";
        const string CHROMEBOOK_IMPORT_FILE = "ChromeOSDevices.xml";

        MqCensusSessionCore _session;
        DirectoryService _directoryService;
        ImportRule _importRule;

        /// <summary>
        /// Read from the rule's MaximumItems field; every check against it also lets a value of 0
        /// through, so 0 means no limit.
        /// </summary>
        int _maxToProcess;

        public GoogleAssetImporter(DirectoryService directoryService
            , MqCensusSessionCore session
            , ImportRule importRule)
        {
            _directoryService = directoryService;
            _session = session;
            _importRule = importRule;

            // The limit is read once here, so a change to MaximumItems during a run has no effect
            // until a new importer is built.
            _maxToProcess = _importRule.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.MaximumItems);

            _assetProject = _session.OpenProject(VNProject.ProjTemplate.Asset);
        }

        public void Import()
        {
            Import_Chromebooks();
        }

        private void Import_Chromebooks()
        {
            try
            {
                // With no directory service nothing is queried, nothing is logged and the rule's
                // log is not committed.
                if (_directoryService != null)
                {
                    _importRule.Logger.LogInformation("Getting list for Directory Name:" + _directoryService.Name, MqEventLog.EventLogLevel.Verbose);

                    //Prepare Progress monitoring for each processed page
                    ImportContinuation impContinuation = new ImportContinuation(_importRule);
                    // LastItemProcessed starts from the serial number saved by an earlier run.
                    // ImportPage_Chromebook moves it forward as devices are accepted, and
                    // AfterPageImport stores it as the next resume point.
                    ProgressOfItemsProcessed importProgress = new ProgressOfItemsProcessed()
                    {
                        CurrentPage = 1,
                        LastItemProcessed = impContinuation.LastImportedItemInDB,
                        PageSize = MAX_RESULTS_PER_QUERY_PAGE,
                        TotalProcessed = 0
                    };

                    // Prepare the Request for Chromebooks
                    ChromeosdevicesResource.ListRequest chromeRequest = GetDevicesRequest();

                    // Only the first page is fetched here; every later page replaces
                    // chromeDevicesPage through the ref parameter of AfterPageImport_Google.
                    ChromeOsDevices chromeDevicesPage = chromeRequest.Execute();
                    if (chromeDevicesPage != null)
                    {
                        // The converter receives the continuation's last imported item and last
                        // completed import time, so it can judge devices against the previous run.
                        GoogleAssetDataConverter googleConverter = new GoogleAssetDataConverter(_assetProject, _session, _importRule
                        , impContinuation.LastImportedItemInDB
                            , impContinuation.GetLastCompletedImportTS());

                        if (BeforeImport(googleConverter))
                        {
                            // The loop ends when AfterPageImport returns false or when
                            // AfterPageImport_Google sets the page to null after the last page.
                            while (chromeDevicesPage != null && chromeDevicesPage.Chromeosdevices != null)
                            {
                                // Because the request sorts ascending by serial number, the last
                                // device holds the highest serial on the page and serves as the
                                // page's marker. An empty device list makes Last() throw, which
                                // ends the import through the outer catch.
                                string lastDevice = chromeDevicesPage.Chromeosdevices.Last().SerialNumber;

                                if (impContinuation.IsPageAlreadyProcessed(lastDevice
                                    , importProgress) == false)
                                {
                                    ImportPage(chromeDevicesPage, googleConverter, importProgress);
                                }

                                // Skipped pages still pass through AfterPageImport, so paging
                                // advances past them and the running total is saved.
                                if (!AfterPageImport(chromeRequest, ref chromeDevicesPage
                                    , importProgress, impContinuation))
                                    break;
                            }
                        }
                    }

                    // Reached only if nothing above threw; on an exception the catch below logs it
                    // without committing the rule's log.
                    _importRule.CommitLog();
                    MqEventLog.LogInformation($"Finished importing for Tenant:{_importRule.TenantID}, total items processed: {importProgress.TotalProcessed}", MqEventLog.EventLogLevel.Verbose);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// The query text is the rule's Source_Filter_2 value as stored, and the same request
        /// object is reused for every page by changing only its PageToken.
        /// </summary>
        private ChromeosdevicesResource.ListRequest GetDevicesRequest()
        {
            bool existsLastImportedDate = false;
            DateTime lastImportDate = DateTime.MinValue;
            const string dateFormat = "yyyy-MM-dd'T'hh:mm:ss";

            ChromeosdevicesResource.ListRequest listRequest = _directoryService.Chromeosdevices.List(_importRule.TenantID);
            listRequest.MaxResults = MAX_RESULTS_PER_QUERY_PAGE;
            // Serial-number order is what makes the last device of each page its highest, which
            // Import_Chromebooks relies on to mark pages.
            listRequest.OrderBy = ChromeosdevicesResource.ListRequest.OrderByEnum.SerialNumber;
            listRequest.Projection = ChromeosdevicesResource.ListRequest.ProjectionEnum.FULL;
            listRequest.SortOrder = ChromeosdevicesResource.ListRequest.SortOrderEnum.ASCENDING;

            string searchQuery = _importRule.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.Source_Filter_2);

            //Only get Chromebooks that were enrolled after the last retrived device enrollment time
            if (existsLastImportedDate)
                searchQuery += " AND register:" + lastImportDate.ToString(dateFormat) + "..";

            listRequest.Query = searchQuery;

            string log_Message = "Querying the Google Directory:" + _directoryService.Name 
                        + " for Chromebooks. Using the query: " + searchQuery;
            _importRule.Logger.LogInformation(log_Message, MqEventLog.EventLogLevel.Verbose);
            return listRequest;
        }

        private DateTime GetLastEnrollmentTS()
        {
            SQLStatementBuilder stm = new SQLStatementBuilder();
            stm.Select(Asset.DtsFields.Source_Enrollment_Time.Name, "tblDts", 1);
            stm.AddEqualCondition(Asset.DtsFields.IntegrationSource, _importRule.ID);
            stm.Sort(Asset.DtsFields.Source_Enrollment_Time.Name, OrderDirection.Descending);
            var lastEnrollmentTS = _session.Projects.Get(VNProject.ProjTemplate.Asset).ExecuteScalar(stm);

            return lastEnrollmentTS.IfNullDate();
        }

        /// <summary>
        /// Must run before any page is imported, because LoadAssetCommonData copies the
        /// AdditionalFieldValues set here onto every asset.
        /// </summary>
        bool BeforeImport(GoogleAssetDataConverter googleConverter)
        {
            FieldValueCollection additionalValues = new FieldValueCollection(_session.Projects.Get(VNProject.ProjTemplate.Asset));
            // Each imported asset is tagged with this rule's ID as its integration source.
            additionalValues.Add(Asset.DtsFields.IntegrationSource, _importRule.ID);

            googleConverter.CustomConverter = googleConverter;
            googleConverter.AdditionalFieldValues = additionalValues;

            // Always returns true, so the page loop runs whenever a first page was returned.
            return true;
        }

        bool AfterPageImport_Google(ChromeosdevicesResource.ListRequest chromeRequest, ref ChromeOsDevices chromeDevicesPage
           , ProgressOfItemsProcessed importProgress)
        {
            bool continueQuerying = false;
		
		    // A null or empty NextPageToken means the page just handled was the last one.
		    if (chromeDevicesPage.NextPageToken != null && chromeDevicesPage.NextPageToken.Length > 0)
            {
                continueQuerying = true;
                chromeRequest.PageToken = chromeDevicesPage.NextPageToken;
                // The next page is fetched before the caller checks the item limit, so this
                // request is made even when that check then stops the loop.
                chromeDevicesPage = chromeRequest.Execute();
			}
		    else
            {
                // Setting the page to null also ends the while loop in Import_Chromebooks.
                chromeDevicesPage = null;
		    }
		
		    return continueQuerying;
		}

        /// <summary>
        /// Runs after every page, imported or skipped. It saves progress to the rule record,
        /// advances to the next page and applies the item limit, returning whether to go on.
        /// </summary>
        bool AfterPageImport(ChromeosdevicesResource.ListRequest chromeRequest, ref ChromeOsDevices chromeDevicesPage
           , ProgressOfItemsProcessed importProgress, ImportContinuation impContinuation)
        {
            bool continueQuerying = false;
            FieldValueCollection valuesToSave = _importRule.DtsRecord.FieldValuesToSave();
            // The total stored here counts the page just handled, before the next page is fetched.
            valuesToSave.Add(ConfigurationItem.DtsFields.Total_Processed, importProgress.TotalProcessed);

            continueQuerying = AfterPageImport_Google(chromeRequest, ref chromeDevicesPage, importProgress);

            if (continueQuerying)
            {
                if (impContinuation.IsPageAlreadyProcessed(importProgress.LastItemProcessed
                        , importProgress) == false)
                {
                    // When more pages remain, the last accepted serial number becomes the resume
                    // point, so a stopped run can later skip the pages up to it.
                    impContinuation.SetResumePoint(importProgress.LastItemProcessed, valuesToSave);
                }
            }
            else
            {
                // After the last page the resume point is cleared, so the next run starts again
                // from the first page.
                impContinuation.ClearResumePoint(valuesToSave);
            }

            // Progress is written after every page rather than once at the end, so a run that
            // stops partway leaves its total and resume point stored.
            _importRule.DtsRecord.Update(valuesToSave, false);

            // Example: with a limit of 150 and pages of 100, the total is 100 after page 1 and the
            // loop goes on. After page 2 it is 200, so the loop stops here.
            if (importProgress.TotalProcessed >= _maxToProcess && _maxToProcess > 0 )
            {
                continueQuerying = false;
                MqEventLog.LogInformation("Exiting the import because there's a limit of " + _maxToProcess, MqEventLog.EventLogLevel.Minimal);
            }

            return continueQuerying;
        }

        void ImportPage(ChromeOsDevices chromeDevicesPage
            , GoogleAssetDataConverter googleConverter
            , ProgressOfItemsProcessed importProgress)
        {
            // The limit only decides whether a page starts; a started page is imported whole, so
            // the total can pass the limit by up to one page.
            if (importProgress.TotalProcessed <= _maxToProcess || _maxToProcess == 0)
            {
                ImportPage_Chromebook(chromeDevicesPage.Chromeosdevices, googleConverter,
                    importProgress);
            }
        }

        void ImportPage_Chromebook(IList<ChromeOsDevice> chromeDevicesPage
            , IExternalEntityConverter<ChromeOsDevice, AssetBase> converter
            , ProgressOfItemsProcessed importProgress)
        {
			// ImportAsset catches its own errors, so one failing device is usually lost alone. An
			// exception outside it stops only the rest of this page, and the next page is still
			// processed.
			try
			{
				if (chromeDevicesPage != null && chromeDevicesPage.Count > 0)
				{
					foreach (ChromeOsDevice assetSrc in chromeDevicesPage)
					{
						// Devices rejected by ValidateAdd still count towards TotalProcessed but
						// do not move LastItemProcessed.
						if (converter.ValidateAdd(assetSrc))
						{
							ImportAsset(assetSrc, converter, _assetProject, _importRule);
							importProgress.LastItemProcessed = assetSrc.SerialNumber;
						}
						importProgress.TotalProcessed += 1;
					}
				}
			}
			catch (Exception objException)
			{
				MqEventLog.LogError(objException);
			}
		}
				
        /// <summary>
        /// Builds an asset from the device using the mapped fields and then the common fields, and
        /// looks for an existing asset that matches it. Only a match is updated; with no match
        /// nothing is stored for the device.
        /// </summary>
        void ImportAsset(ChromeOsDevice assetSrc, IExternalEntityConverter<ChromeOsDevice, AssetBase> converter,
            VNProject project, ImportRule rule)
		{
			try
			{
				if (assetSrc != null)
				{
					var assetToImport = new AssetBase();
					assetToImport.AdditionalData = new FieldValueCollection(project);

					// A failure while loading is rethrown and caught below, so no asset is updated
					// with partly loaded data.
					LoadAssetData(assetToImport, assetSrc, converter, project);
					LoadAssetCommonData(assetToImport, assetSrc, converter, project, rule);

					MqEventLog.LogInformation("Looking for an existing asset with tSID:" + assetToImport.ExternalID, MqEventLog.EventLogLevel.Verbose);
					var ruleAssetImportRule = new AssetImportRule(_session, rule);

					Asset existingAsset = ruleAssetImportRule.FindExistingAssetMatch(assetToImport);
					rule.Logger.LogInformation("Importing Asset - Serial Number: " 
						+ assetToImport.AdditionalData.GetValueS(Asset.DtsFields.SerialNumber)
						+ ", Asset Tag: " + assetToImport.AdditionalData.GetValueS(Asset.DtsFields.AssetTag)
						, MqEventLog.EventLogLevel.Verbose);
					if (existingAsset != null)
					{
						ruleAssetImportRule.UpdateAsset(assetToImport, existingAsset);
					}
				}
			}
			catch (Exception objException)
			{
				MqEventLog.LogError(objException);
			}
		}

        void LoadAssetData(AssetBase assetToImport, ChromeOsDevice assetSrc
            , IExternalEntityConverter<ChromeOsDevice, AssetBase> converter, VNProject project)
        {
			try
			{
				if (assetToImport.AdditionalData == null)
				{
					assetToImport.AdditionalData = new FieldValueCollection(project);
				}

				// The converter fills the asset first, and the mapped fields are added to
				// AdditionalData after it.
				converter.Convert(assetSrc, assetToImport);

				foreach (MappedField mappedFld in _importRule.MappedFields)
				{
					if (!mappedFld.Disabled)
					{
						// Mapped fields whose FieldID is not found in the asset project are
						// skipped without a log entry.
						Field fieldInRepo = _assetProject.Fields.GetField(mappedFld.FieldID);
						if (fieldInRepo != null)
						{
							object valueFromSource = ConvertPropertyToValue(mappedFld, assetSrc);
							assetToImport.AdditionalData.Add(fieldInRepo, valueFromSource);
							// ConvertPropertyToValue never returns null, so ToString here cannot
							// fail on a missing value.
							_importRule.Logger.LogInformation("Adding field " + fieldInRepo.Caption 
								+ " for Asset:" + valueFromSource.ToString(), MqEventLog.EventLogLevel.Verbose);
						}
					}
				}

				MqEventLog.LogInformation($"Loaded asset with external id: {assetToImport.ExternalID} from a source of type:{assetSrc.GetType()}", MqEventLog.EventLogLevel.Verbose);
			}
			catch (Exception objException)
			{
				// Passed on, so that the caller updates no asset with partly loaded data.
				MqEventLog.LogError(objException);
				throw;
			}
		}

        /// <summary>
        /// Reads the device property named by the mapped field's ExternalFieldName and normalizes
        /// its value. A null or missing value becomes an empty string, so the field is written as
        /// blank rather than left out.
        /// </summary>
        object ConvertPropertyToValue(MappedField mappedFld, object srcObject)
		{			
			object valueToImport = ObjectPropertiesCollection.GetPropValue(mappedFld.ExternalFieldName, srcObject);
            if (valueToImport != null)
            {              
                switch (ImportToDataTableConverter.GetValueType(valueToImport))
                {
                    case PropertyValueType.DateTimeType:
                        // Dates become short date strings in the current culture, so the time part
                        // is dropped.
                        valueToImport = ((DateTime)valueToImport).ToShortDateString();
                        break;
                    case PropertyValueType.IntegerType:
                        // Integers are kept as they are.
                        break;
                    case PropertyValueType.StringType:
                        valueToImport = valueToImport.ToString();
                        break;
                    // Values of an unknown type are logged at Error level but still returned
                    // unchanged.
                    case PropertyValueType.Unknown:
                        MqEventLog.LogInformation(mappedFld.ExternalFieldName + " is of a type unknown.", MqEventLog.EventLogLevel.Error);
                        break;
                    default:
                        break;
                }
            }
            else
			{
				valueToImport = string.Empty;
			}

			return valueToImport;
		}

        /// <summary>
        /// Adds the fields shared by every imported asset: import time, source type and name, and
        /// the converter's additional values.
        /// </summary>
        void LoadAssetCommonData(AssetBase assetToImport, ChromeOsDevice assetSrc
           , IExternalEntityConverter<ChromeOsDevice, AssetBase>converter, VNProject project,
           ImportRule rule)
		{
			try
			{
				if (assetToImport.AdditionalData == null)
				{
					assetToImport.AdditionalData = new FieldValueCollection(project);
				}

                    // Date and time come from two separate DateTime.Now calls in local time.
                    assetToImport.AdditionalData.Add(Asset.DtsFields.Last_Imported_Date,DateTime.Now);
                    assetToImport.AdditionalData.Add(Asset.DtsFields.Last_Imported_Time,DateTime.Now);
                    assetToImport.AdditionalData.Add(Asset.DtsFields.Source_Type,rule.ImportSource);
				    assetToImport.AdditionalData.Add(Asset.DtsFields.Source_Name, rule.Name);

                // These values are set by BeforeImport, so it must have run first. A failure here
                // is only logged, and the asset is still matched and updated with the fields added
                // above.
                assetToImport.AdditionalData.Add(converter.AdditionalFieldValues.List);
			}
			catch (Exception objException)
			{
				MqEventLog.LogError(objException);
			}
		}

        /// <summary>
        /// Writes one page of devices to an XML file in the server's ChromeOsDevices import folder,
        /// adding Manufacturer and IntegrationSource as extra fields.
        /// </summary>
        private void ProcessDevicesPageToImport(Google.Apis.Admin.Directory.directory_v1.Data.ChromeOsDevices chromeDevicesPage, GoogleAssetDataConverter googleConverter, int runningTotal, int pageNumber)
        {
            ExtDataConversionParams conversionParams = new ExtDataConversionParams();
            conversionParams.AdditionalFields = new string[] { Asset.DtsFields.Manufacturer.Name
                , Asset.DtsFields.IntegrationSource.Name};

            conversionParams.OutputFolderPath = System.IO.Path.Combine(BRAVOVIOInstallationPaths.ServerFolder(), IMPORT_FOLDER_CHROMEBOOKS);
            // Example: with a running total of 200 and a page of 100 devices, the file name
            // carries the range 201-300.
            conversionParams.OutputFileName = GetExportFileName(runningTotal + 1, runningTotal + chromeDevicesPage.Chromeosdevices.Count);

            // Convert page to an XML file - each page has a set number of Chromebooks (unless it's the last page). 
            googleConverter.ConvertToXML(chromeDevicesPage.Chromeosdevices, conversionParams);

            MqEventLog.LogInformation($"Getting {chromeDevicesPage.Chromeosdevices.Count} in one query page {pageNumber}. from a running total of {runningTotal} devices, for Directory Name:{_directoryService.Name}", MqEventLog.EventLogLevel.Verbose);
        }

        /// <summary>
        /// Example result: "ChromeOSDevices.xml_201-300_" followed by a six-digit number and
        /// ".xml". The random part lies between 100000 and 999998, so it keeps files for the same
        /// range apart.
        /// </summary>
        private string GetExportFileName(int startRange, int EndRange)
        {
            var rand = new Random();
            return (CHROMEBOOK_IMPORT_FILE + "_" + startRange + "-" + EndRange + "_" + rand.Next(100000, 999999) + ".xml");
        }

        //Go through the list of assets from Google Directory; 
        //Check the OU from Google with the OU listed in the asset record
        //If it is different, call the patch code so that the OU in Google = OU listed in the asset

        public void UpdateDevicesInGoogle(IExternalEntityActionExecuter googleClient)
        {
			// Pages through the same device query as the import. It keeps no resume point and
			// saves no progress to the rule record.
			try
			{
				if (this._directoryService != null)
				{
					MqEventLog.LogInformation("Getting list for Directory Name:" + this._directoryService.Name, MqEventLog.EventLogLevel.Verbose);

					//Prepare Progress monitoring for each processed page
					ProgressOfItemsProcessed processProgress = new ProgressOfItemsProcessed()
					{
						CurrentPage = 0,
						LastItemProcessed = "",
						PageSize = MAX_RESULTS_PER_QUERY_PAGE,
						TotalProcessed = 0
					};

					// Prepare the Request for Chromebooks
					ChromeosdevicesResource.ListRequest chromeRequest = GetDevicesRequest();

					ChromeOsDevices chromeDevicesPage = chromeRequest.Execute();
					if (chromeDevicesPage != null)
					{
						while (chromeDevicesPage != null && chromeDevicesPage.Chromeosdevices != null)
						{
							// The total is checked before each fetch, while the import checks it
							// after.
							processProgress.CurrentPage++;
							UpdateDevicesInGoogle(chromeDevicesPage.Chromeosdevices, processProgress, googleClient);
							processProgress.OnPageComplete("UpdateDevicesInGoogle");

							// If there are more pages & the maxToProcess is not exceeded, get the nextPageToken and send it to query it
							if (!string.IsNullOrEmpty(chromeDevicesPage.NextPageToken) 
							    &&(processProgress.TotalProcessed < _maxToProcess || _maxToProcess == 0)) 
                            {                              
								// Another page is fetched only while the total is under the limit.
								// Example: with a limit of 250, the total is 200 after two pages,
								// so page 3 is read; after it the total is 300 and the loop stops.
								chromeRequest.PageToken = chromeDevicesPage.NextPageToken;
								chromeDevicesPage = chromeRequest.Execute();
							}
							else
							{
								// This message is written whenever the loop ends, whether by the
								// limit or because the last page was reached.
								MqEventLog.LogInformation("Limit of " + _maxToProcess + " items to process. 0 means no limit.", MqEventLog.EventLogLevel.Minimal);
								{
									chromeDevicesPage = null;
								}
							}
						}
					}

					MqEventLog.LogInformation($"Finished for Tenant:{this._importRule.TenantID}, total items processed: {processProgress.TotalProcessed}", MqEventLog.EventLogLevel.Verbose);
				}
				else
					MqEventLog.LogInformation("The Google Directory Service is null", MqEventLog.EventLogLevel.Minimal);
		}
			catch (Exception objException)
			{
				MqEventLog.LogError(objException);
			}
		}

		/// <summary>
		/// Compares each device's organizational unit in Google with the one on the asset record
		/// found by the device's DeviceId. Where they differ, the asset's value is sent to Google.
		/// </summary>
		private void UpdateDevicesInGoogle(IList<ChromeOsDevice> chromeDevicesPage
			, ProgressOfItemsProcessed processProgress
		    , IExternalEntityActionExecuter googleClient)
		{
			try
			{
				VNProject projAsset = this._session.Projects.Get(VNProject.ProjTemplate.Asset);
				foreach(ChromeOsDevice device in chromeDevicesPage)
				{
					string OU_Google = device.OrgUnitPath;
					DtsRecord recAsset = projAsset.Records.GetRecordWithExternalID(device.DeviceId);
					if (recAsset != null)
					{						
						string OU_VZ = recAsset.GetFieldValueS(Asset.DtsFields.Organizational_Unit);

						// Only the local value is pushed to Google; Google's value is never
						// written back onto the asset.
						if (! DtsField_Text.Equal(OU_Google, OU_VZ)) 
                        {
						    VNQuery queryRegChromebooks = projAsset.Queries.Get(95);
						    //Only performed if the Chromebook is in the query @ID = 95 (Registered Chromebooks from Google)
						    if (recAsset.InQuery(queryRegChromebooks))
						    {   
                                MqEventLog.LogInformation($"Asset ID:{recAsset.ID} has an OU in VZ:\n{OU_VZ} but the OU in Google is:\n{OU_Google}", MqEventLog.EventLogLevel.Minimal);
                                // The update goes through the caller's googleClient, not through
                                // this class's directory service.
                                googleClient.UpdateOU(device.DeviceId, OU_VZ, _importRule);
                            }
                        } 
                        else 
                        {
						    MqEventLog.LogInformation($"Asset ID:{recAsset.ID} has an OU in VZ:\n{OU_VZ} and it is in sync with the OU in Google.", MqEventLog.EventLogLevel.Minimal);
                        }
					}
					// Devices with no matching asset record are still counted and still move
					// LastItemProcessed.
					processProgress.LastItemProcessed = device.SerialNumber;
					processProgress.TotalProcessed += 1;
				}
			}
			catch (Exception objException)
			{
				MqEventLog.LogError(objException);
			}
		}
	}
}
