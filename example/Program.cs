// The start: a console program that does the host import service's part. It fills the
// stand-in census (and the stand-in directories) and runs one RecordImporter job.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Microsoft.Graph;
using MqCenCore;
using MqUtilsNET;
using RecordImporter;
using VNDBUtils;

namespace RecordImporter.Example
{
    /// <summary>
    /// Runs the import job named by the first argument. Every job first gets a fresh, seeded
    /// census, and then prints what the job left in it.
    /// </summary>
    public static class Program
    {
        /// <summary>The folder that AssetImportRule.ImportFromFile reads, as the code names it.</summary>
        public const string ChromebookXmlFolder = @"C:\Program Files (x86)\ExampleVendor\ConnectServer\Import\ExternalData\ChromeOsDevices";

        /// <summary>
        /// Main sets this once, after SeedCensus. Map and every job method pass it on, so they rely
        /// on Main having run first.
        /// </summary>
        static MqCensusSessionCore _session;

        /// <summary>
        /// Returns 1 for a usage error or an unknown job, 2 when csv2xml leaves no output file, and
        /// 0 when a job finishes.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: RecordImporter.Example.exe excel FILE... | csv2xml IN.csv OUT.xml | xml FILE... | google DEVICES.csv | graph USERS.csv");
                return 1;
            }
            // The log sits in the working directory and is deleted first, so it holds only this
            // run. File.Delete does not throw when the file is absent.
            MqEventLog.LogFile = Path.Combine(Environment.CurrentDirectory, "import.log");
            File.Delete(MqEventLog.LogFile);
            // The census is rebuilt under a census folder in the working directory on each run,
            // then seeded before the session is created.
            Census census = Census.Reset(Path.Combine(Environment.CurrentDirectory, "census"));
            SeedCensus(census);
            _session = new MqCensusSessionCore();
            switch (args[0])
            {
                case "excel": return ImportSpreadsheets(census, args.Skip(1));
                case "csv2xml":
                    new Converter().ConvertCSVToXML(args[1], new ExtDataConversionParams { OutputFolderPath = Path.GetDirectoryName(Path.GetFullPath(args[2])), OutputFileName = Path.GetFileName(args[2]) });
                    // The converter's result is not used here. Success is judged only by whether
                    // the file exists afterwards, and details go to import.log.
                    Console.WriteLine(File.Exists(args[2]) ? "Wrote " + args[2] : "No file written; see import.log");
                    return File.Exists(args[2]) ? 0 : 2;
                case "xml": return ImportXmlFiles(census, args.Skip(1));
                case "google": return ImportGoogle(census, args[1]);
                case "graph": return ImportGraph(census, args[1]);
            }
            Console.WriteLine("Unknown job " + args[0]);
            return 1;
        }

        /// <summary>Asset types, locations, people and three assets that the jobs can match.</summary>
        static void SeedCensus(Census census)
        {
            // The google job's default asset type "2" and the three seeded assets all refer to the
            // Chromebook type.
            census.AssetTypes.Add(new AssetType(1, "Laptop"));
            census.AssetTypes.Add(new AssetType(2, "Chromebook"));
            census.AssetTypes.Add(new AssetType(3, "Printer"));
            var north = new VNLocation { ID = 1, Name = "North School" };
            north.Aliases.Add("NS");
            // The room has the school as its parent, and each location has a short alias.
            var room = new VNLocation { ID = 2, Name = "Room 101", Parent = north };
            room.Aliases.Add("R101");
            census.Locations.Add(north);
            census.Locations.Add(room);
            VNProject users = census.Projects.GetUsersProject();
            // These two users have only a user name set.
            foreach (string name in new[] { "alice", "bob" })
            {
                var values = users.FieldValuesToSave();
                values.Add(UserAccount.DtsFields.UserName, name);
                users.Records.Add(values);
            }
            VNProject assets = census.Projects.Get(VNProject.ProjTemplate.TMPLT_ASSETS);
            // For i = 2 this gives "Chromebook 2", external ID dev-002, serial SN-002 and OU
            // /Students/Grade2.
            for (int i = 1; i <= 3; i++)
            {
                var values = assets.FieldValuesToSave();
                values.Add(Asset.DtsFields.AssetType, 2);
                values.Add(Asset.DtsFields.Name, "Chromebook " + i);
                values.Add(Asset.DtsFields.ExternalID, "dev-00" + i);
                values.Add(Asset.DtsFields.SerialNumber, "SN-00" + i);
                values.Add(Asset.DtsFields.Organizational_Unit, "/Students/Grade" + i);
                assets.Records.Add(values);
            }
        }

        /// <summary>
        /// Builds a MappedField for the rule and appends it to rule.MappedFields. externalName is
        /// the source column or property name. Only the graph job's organization, department and
        /// job title mappings ask for missing choice values to be created.
        /// </summary>
        static MappedField Map(ImportRule rule, string externalName, Field field, bool createChoiceValIfMissing = false)
        {
            var mappedField = new MappedField(_session, rule.ID) { ExternalFieldName = externalName, FieldID = field.ID, CreateChoiceValIfMissing = createChoiceValIfMissing };
            rule.MappedFields.Add(mappedField);
            return mappedField;
        }

        static int ImportSpreadsheets(Census census, IEnumerable<string> files)
        {
            // The rule is registered in census.ImportRules and the files are put in place before
            // ExcelImporter runs, because the importer is given only the session.
            var rule = new ImportRule(10, "Spreadsheet assets", ImportRule.ImportEntityType.DTAssets, ImportRule.SourceSystemType.Excel);
            Map(rule, "External ID", Asset.DtsFields.ExternalID);
            Map(rule, "Name", Asset.DtsFields.Name);
            Map(rule, "Serial Number", Asset.DtsFields.SerialNumber);
            Map(rule, "Asset Tag", Asset.DtsFields.AssetTag);
            Map(rule, "Asset Type", Asset.DtsFields.AssetType);
            Map(rule, "Location", Asset.DtsFields.Location);
            Map(rule, "Allocated To", Asset.DtsFields.Allocated_To_Person);
            census.ImportRules.Add(rule);
            // The import folder is the attachment base path of the ImportFiles field for an
            // attachment whose ID is the rule's ID (10) in the assets project.
            string folder = new VNAttachment(census.Projects.Get(VNProject.ProjTemplate.TMPLT_ASSETS)) { ID = rule.ID }.BasePath(ConfigurationItem.DtsFields.ImportFiles.GID);
            System.IO.Directory.CreateDirectory(folder);
            foreach (string file in files)
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), true);

            new ExcelImporter(_session).ImportAssets();

            PrintAssets(Asset.DtsFields.Name, Asset.DtsFields.SerialNumber, Asset.DtsFields.AssetTag, Asset.DtsFields.AssetType, Asset.DtsFields.Location, Asset.DtsFields.Allocated_To_Person);
            PrintCounts(rule);
            return 0;
        }

        static int ImportXmlFiles(Census census, IEnumerable<string> files)
        {
            // All five columns are added without a type, so they are string columns, and the ID 46
            // and data source 0 are stored as text.
            DataTable fieldMap = census.ImportDataStore.Tables.Tables.Add("tblFieldMap_ImpRule");
            foreach (string col in new[] { "nID", "tExternalFieldName", "tInternalFieldName", "tInternalTableName", "nInternalDSID" })
                fieldMap.Columns.Add(col);
            // Each row fills the five columns in order. It links an element name from the XML,
            // such as serialNumber, to the Name of an asset field under ID 46.
            fieldMap.Rows.Add("46", "serialNumber", Asset.DtsFields.SerialNumber.Name, "tblDts", "0");
            fieldMap.Rows.Add("46", "orgUnitPath", Asset.DtsFields.Organizational_Unit.Name, "tblDts", "0");
            fieldMap.Rows.Add("46", "model", Asset.DtsFields.Name.Name, "tblDts", "0");
            System.IO.Directory.CreateDirectory(ChromebookXmlFolder);
            foreach (string file in files)
                File.Copy(file, Path.Combine(ChromebookXmlFolder, Path.GetFileName(file)), true);

            AssetImportRule.ImportFromFile(_session, 0, 0);

            PrintAssets(Asset.DtsFields.Name, Asset.DtsFields.SerialNumber, Asset.DtsFields.Organizational_Unit, Asset.DtsFields.Source_Type);
            return 0;
        }

        static int ImportGoogle(Census census, string devicesCsv)
        {
            var directory = new DirectoryService();
            var devices = new List<ChromeOsDevice>();
            // Each CSV column whose name matches a public ChromeOsDevice property, ignoring case,
            // sets that property. Other columns are ignored, and empty cells leave the property at
            // its default.
            foreach (DataRow row in CSV.CSVFileToDataSet(devicesCsv, true).Rows)
            {
                var device = new ChromeOsDevice();
                foreach (DataColumn col in row.Table.Columns)
                {
                    PropertyInfo prop = typeof(ChromeOsDevice).GetProperty(col.ColumnName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                    if (prop != null && row[col].IfNull() != "")
                        prop.SetValue(device, prop.PropertyType == typeof(string) ? row[col] : (object)DateTime.Parse(row[col].IfNull()));
                }
                devices.Add(device);
            }
            // This key matches the rule's TenantID below, and DirectoryOUMover looks up devices
            // under the same key.
            directory.Devices["my_customer"] = devices;

            var rule = new ImportRule(20, "Google Chromebooks", ImportRule.ImportEntityType.DTAssets, ImportRule.SourceSystemType.Google) { TenantID = "my_customer", ImportSource = (int)Asset.SourceType.Google };
            Map(rule, "model", Asset.DtsFields.Name);
            Map(rule, "annotatedAssetId", Asset.DtsFields.AssetTag);
            // GoogleAssetDataConverter.Convert adds the rule's default values to every converted
            // asset, so each one gets asset type 2.
            rule.DefaultValues.Add(new DefaultValueField { FieldID = Asset.DtsFields.AssetType.ID, DefaultValue = "2" });
            VNProject assets = census.Projects.Get(VNProject.ProjTemplate.TMPLT_ASSETS);
            // Adds query 95 to the assets project. It selects records whose IntegrationSource
            // equals this rule's ID, 20.
            assets.Queries.Add(new VNQuery(95, r => r.GetFieldValueL(Asset.DtsFields.IntegrationSource) == rule.ID));

            var importer = new GoogleAssetImporter(directory, _session, rule);
            importer.Import();
            PrintAssets(Asset.DtsFields.Name, Asset.DtsFields.SerialNumber, Asset.DtsFields.AssetTag, Asset.DtsFields.ExternalID, Asset.DtsFields.Organizational_Unit);

            Console.WriteLine("OU push to Google:");
            // The OU push runs after the import and prints each move it makes.
            importer.UpdateDevicesInGoogle(new DirectoryOUMover(directory, rule.TenantID));
            return 0;
        }

        /// <summary>Moves a device to a new OU in the directory, as the host's Google executer does.</summary>
        class DirectoryOUMover : IExternalEntityActionExecuter
        {
            private readonly DirectoryService _directory;
            private readonly string _customer;

            public DirectoryOUMover(DirectoryService directory, string customer)
            {
                _directory = directory;
                _customer = customer;
            }

            /// <summary>
            /// Finds the device whose DeviceId equals the external ID in this customer's list. If
            /// none matches it returns false and changes nothing. Otherwise it prints the old and
            /// new OU and sets the new one on the device.
            /// </summary>
            public bool UpdateOU(string externalID, string newOU, ImportRule importRule)
            {
                ChromeOsDevice device = _directory.Devices[_customer].Find(d => d.DeviceId == externalID);
                if (device == null) return false;
                Console.WriteLine($"  device {device.DeviceId} ({device.SerialNumber}): {device.OrgUnitPath} -> {newOU}");
                device.OrgUnitPath = newOU;
                return true;
            }
        }

        static int ImportGraph(Census census, string usersCsv)
        {
            var rule = new ImportRule(30, "Azure users", ImportRule.ImportEntityType.DTUsers, ImportRule.SourceSystemType.Azure)
            {
                ClientID = "example-client", SecretKey = "example-secret", TenantID = "example-tenant", ServiceURL = "https://login.microsoftonline.com/{0}"
            };
            Map(rule, "id", UserAccount.DtsFields.ExternalID);
            Map(rule, "userPrincipalName", UserAccount.DtsFields.UserName);
            Map(rule, "surname", UserAccount.DtsFields.Last_Name);
            Map(rule, "mail", UserAccount.DtsFields.Email_1);
            Map(rule, "officeLocation", UserAccount.DtsFields.Location);
            Map(rule, "manager", UserAccount.DtsFields.Supervisor);
            Map(rule, "companyName", UserAccount.DtsFields.Organization, true);
            Map(rule, "department", UserAccount.DtsFields.Department, true);
            Map(rule, "jobTitle", UserAccount.DtsFields.JobTitle, true);
            // The access token is saved on the rule's own configuration record through
            // FieldValuesToSave and Update.
            var token = rule.DtsRecord.FieldValuesToSave();
            token.Add(ConfigurationItem.DtsFields.AccessToken, "example-access-token");
            rule.DtsRecord.Update(token);
            census.ImportRules.Add(rule);
            Directory.CreateDirectory(census.AttachmentsFolder);
            // A logon file and the attachments folder are written before the import.
            File.WriteAllText(census.LogonInfoFile, "User=importservice\nCenSessionFile=census.session\n");

            // The Graph users and groups are kept in static GraphTenant state, which
            // MSGraphImporter, created with no arguments, runs against.
            GraphTenant.SignedInUser = new Microsoft.Graph.User { Id = "service", DisplayName = "Import Service" };
            var managers = new Dictionary<Microsoft.Graph.User, string>();
            foreach (DataRow row in CSV.CSVFileToDataSet(usersCsv, true).Rows)
            {
                var user = new Microsoft.Graph.User();
                foreach (DataColumn col in row.Table.Columns)
                    typeof(Microsoft.Graph.User).GetProperty(col.ColumnName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)?.SetValue(user, row[col].IfNull());
                GraphTenant.Users.Add(user);
                // Manager IDs are stored now and resolved after all rows have been read, so a
                // manager listed after their report is still found.
                managers[user] = VNDataRow.Get(row, "managerId");
                string groupName = VNDataRow.Get(row, "group");
                Microsoft.Graph.Group group = GraphTenant.Groups.Find(g => g.DisplayName == groupName);
                // The first row that names a group creates it on both sides: as a Graph group, as
                // a MappedEntity with the same external and internal name, and as a census
                // UserGroup.
                if (group == null)
                {
                    group = new Microsoft.Graph.Group { Id = Guid.NewGuid().ToString(), DisplayName = groupName };
                    GraphTenant.Groups.Add(group);
                    rule.MappedGroups.List.Add(new MappedEntity { ExternalName = groupName, InternalName = groupName });
                    census.UserGroups.Add(new UserGroup { Name = groupName });
                }
                group.Members.Add(user);
            }
            foreach (var pair in managers)
                pair.Key.Manager = GraphTenant.Users.Find(u => u.Id == pair.Value);

            new MSGraphImporter().ImportUsers();

            VNProject users = census.Projects.GetUsersProject();
            foreach (DtsRecord rec in users.Records)
                Console.WriteLine(string.Join(" | ", new[] { "ID " + rec.ID }.Concat(users.Fields.Select(f => f.Caption + ": " + rec.GetFieldValueS(f)).Where(s => !s.EndsWith(": ")))));
            foreach (UserGroup group in census.UserGroups)
                Console.WriteLine("Group " + group.Name + ": users " + string.Join(", ", group.Members));
            PrintCounts(rule);
            return 0;
        }

        /// <summary>
        /// Reads through Census.Current rather than a census passed in, and prints one line per
        /// asset record with the captions and values of the given fields.
        /// </summary>
        static void PrintAssets(params Field[] fields)
        {
            foreach (DtsRecord rec in Census.Current.Projects.Get(VNProject.ProjTemplate.TMPLT_ASSETS).Records)
                Console.WriteLine("Asset " + rec.ID + " | " + string.Join(" | ", fields.Select(f => f.Caption + ": " + rec.GetFieldValueS(f))));
        }

        static void PrintCounts(ImportRule rule)
        {
            // These totals are counted by the importers as records are added, updated or fail.
            Console.WriteLine($"Rule {rule.Name}: added {rule.TotalAdded}, synchronized {rule.TotalSynchronized}, errors {rule.TotalErrors}");
        }
    }
}
