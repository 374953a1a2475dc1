/*
 * Runs scheduled spreadsheet imports of asset records. For each Excel asset rule that is due,
 * ImportAssets calls InitializeImport and then lists the .xlsx, .xls and .csv files in the rule's
 * import folder. It reads each file's first sheet, or the whole CSV, into a trimmed DataTable,
 * adds mappings for unmapped columns, replaces names with IDs, hands the table to AssetImportRule,
 * and finally calls FinalizeImport. A failure while one file is converted or imported only drops
 * that file, while an exception outside that step ends the whole run.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using System.Data;
using System.Data.OleDb;
using System.Globalization;
using System.IO;
using ExcelDataReader;
using VNDBUtils;

namespace RecordImporter
{
	public class ExcelImporter
	{
		private const string EXT_XLSX = ".xlsx";
		private const string EXT_XLS = ".xls";
		private const string EXT_CSV = ".csv";

		private MqCensusSessionCore _session;

		public ExcelImporter(MqCensusSessionCore session)
		{
			_session = session;
		}

		/// <summary>
		/// Runs each due spreadsheet asset import rule over the files of its folder.
		/// </summary>
		public void ImportAssets()
		{
			try
			{
				// The assets template project supplies the fields and the folder path used for
				// every rule.
				VNProject project = _session.Projects.Get(VNProject.ProjTemplate.TMPLT_ASSETS);
				foreach (ImportRule rule in ImportRuleCollection.Load(ImportRule.ImportEntityType.DTAssets, ImportRule.SourceSystemType.Excel, _session))
				{
					// A rule that is not due is skipped, and neither InitializeImport nor
					// FinalizeImport is called for it.
					if (!rule.IsTimeToRun())
						continue;

					rule.InitializeImport();
					// files is null when the folder is missing or has no matching file;
					// FinalizeImport still runs in that case.
					VNAttachmentCollection files = GetFolderFiles(project, rule);
					if (files != null)
					{
						foreach (VNAttachment file in files)
						{
							DataTable records = GetSrcData(file, true);
							if (records != null)
							{
								// A file whose rows fail to convert is not imported; the other files are.
								try
								{
									ExcelAssetsDataConverter converter = new ExcelAssetsDataConverter();
									converter.LoadAdditionalMappings(records, project, rule);
									// Additional mappings must be loaded first so that ConvertAll
									// and Import see columns matched by header name.
									converter.ConvertAll(records, project, rule);
									new AssetImportRule(_session, rule).Import(records);
								}
								catch (Exception ex)
								{
									EventLog.LogError(ex);
								}
							}
						}
					}
					rule.FinalizeImport();
				}
			}
			catch (Exception ex)
			{
				EventLog.LogError(ex);
			}
		}

		private DataTable GetSrcData(VNAttachment file, bool trimValues)
		{
			DataTable records = null;
			try
			{
				// GetFolderFiles marks every file it returns as system-sourced; a file with
				// another source, or with an unsupported extension, leaves records null.
				if (file.Source == AttachmentSource.System)
				{
					// Extensions are matched without regard to case, so ".XLSX" files are read too.
					if (file.Name.EndsWith(EXT_XLSX, StringComparison.OrdinalIgnoreCase))
					{
						records = GetSrcData_xlsx(file);
					}
					else if (file.Name.EndsWith(EXT_XLS, StringComparison.OrdinalIgnoreCase))
					{
						records = GetSrcData_xls(file);
					}
					else if (file.Name.EndsWith(EXT_CSV, StringComparison.OrdinalIgnoreCase))
					{
						records = GetSrcData_csv(file);
					}
				}

				if (records != null)
				{
					if (trimValues)
					{// Trim all  of the strings in the record set
						records.TrimAllValues();
					}
				}
			}
			catch (Exception ex)
			{
				EventLog.LogError(ex);
			}


			return records;
		}

		private DataTable GetSrcData_xlsx(VNAttachment file)
		{
			DataTable records = null;
			FileStream stream = null;
			try
			{
				stream = File.Open(file.Path(ConfigurationItem.DtsFields.ImportFiles.GID), FileMode.Open, FileAccess.Read);
				//Reads both binary and OpenXml Excel files
				IExcelDataReader reader = ExcelReaderFactory.CreateReader(stream);
				//Choose to treat the top row of each worksheet as headers
				ExcelDataSetConfiguration config = new ExcelDataSetConfiguration()
				{
					ConfigureDataTable = _ => new ExcelDataTableConfiguration()
					{
						UseHeaderRow = true
					}
				};
				//Read the spreadsheet in as a DataSet
				DataSet dataSet = reader.AsDataSet(config);
				if (dataSet != null)
				{
					// Only the first worksheet is read. With UseHeaderRow set, its top row
					// supplies the column names that the rule's mappings are matched against.
					records = dataSet.Tables[0];
				}
			}
			catch (Exception ex)
			{
				EventLog.LogError(ex);
			}
			finally
			{
				stream?.Close();
			}

			return records;
		}

		private DataTable GetSrcData_xls(VNAttachment file)
		{
			DataTable records = null;
			OleDbConnection connection = null;

			try
			{
				connection = new OleDbConnection("Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + file.Path(ConfigurationItem.DtsFields.ImportFiles.GID) + ";Extended Properties=\"Excel 8.0;IMEX=0;HDR=Yes\"");
				connection.Open();

				//Find 1st tab name
				string firstSheetName = "Sheet1$";
				// Sheet1$ is used only when the schema query lists no tables; otherwise the first
				// table name the provider returns is read.
				DataTable userTables = connection.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, null);
				if (userTables != null)
				{
					if (userTables.Rows.Count > 0)
					{
						firstSheetName = userTables.Rows[0]["TABLE_NAME"].ToString();
					}
				}

				OleDbCommand cmd = new OleDbCommand("SELECT * FROM [" + firstSheetName + "]", connection);
				OleDbDataAdapter da = new OleDbDataAdapter(cmd);

				records = new DataTable();
				records.Locale = CultureInfo.CurrentCulture;
				da.Fill(records);
			}
			catch (Exception ex)
			{
				EventLog.LogError(ex);
				// Any failure, including one partway through Fill, returns null instead of a
				// partly filled table.
				records = null;
			}
			finally
			{
				connection?.Close();
			}
			return records;
		}

		private DataTable GetSrcData_csv(VNAttachment file)
		{
			DataTable records = null;

			try
			{
				records = CSV.CSVFileToDataSet(file.Path(ConfigurationItem.DtsFields.ImportFiles.GID), true);
			}
			catch (Exception ex)
			{
				EventLog.LogError(ex);
			}

			return records;
		}

		private VNAttachmentCollection GetFolderFiles(VNProject project, ImportRule rule)
		{
			VNAttachmentCollection attachments = null;

			try
			{
				string[] EXTS = { EXT_XLSX, EXT_XLS, EXT_CSV };
				VNAttachment attachment = new VNAttachment(project);
				// This attachment exists only to work out the folder from the rule's ID; the
				// variable is reused for each file found.
				attachment.ID = rule.ID;
				string folder = attachment.BasePath(ConfigurationItem.DtsFields.ImportFiles.GID);

				if (Directory.Exists(folder))
				{
					EventLog.LogInformation("GetFolderFiles looking for files in " + folder, EventLog.EventLogLevel.Trace);
					foreach (string ext in EXTS)
					{
						// The pattern "*.xls" also matches .xlsx files on Windows, so a file is
						// only taken when its extension is the one searched for.
						foreach (string file in Directory.GetFiles(folder, "*" + ext))
						{
							if (!Path.GetExtension(file).Equals(ext, StringComparison.OrdinalIgnoreCase))
								continue;
							// Name holds the full path returned by GetFiles, and GetSrcData checks
							// that path's extension to choose a reader.
							attachment = new VNAttachment(project);
							attachment.Name = file;
							attachment.Source = AttachmentSource.System;
							EventLog.LogInformation("Found " + file, EventLog.EventLogLevel.Trace);

							// The collection is created on the first match, so a folder with no
							// matching files yields null.
							if (attachments == null)
								attachments = new VNAttachmentCollection(project);

							attachments.Add(attachment);
						}
					}
				}
			}
			catch (Exception ex)
			{
				EventLog.LogError(ex);
			}

			return attachments;
		}
	}
}
