/*
 * Tests the spreadsheet import of assets. ExcelImporter reads the files stored in the rule's
 * folder, ExcelAssetsDataConverter replaces names with census IDs, ExcelDataConverter adds
 * mappings for unmapped columns that name asset fields, and AssetImportRule decides which existing
 * asset a row matches. The constructor gives the census two asset types, a school with a room that
 * has an alias, and one user, and it maps seven spreadsheet columns on the rule that all the tests
 * share. Most tests check the rule's run totals and the text values stored on the asset records.
 */
using System.Data;
using System.IO;
using System.Linq;
using MqCenCore;
using Xunit;

namespace RecordImporter.Tests
{
    public class ExcelImportTests : TestCensus
    {
        /// <summary>
        /// Rule 10 imports assets from Excel; its ID names the subfolder the importer reads.
        /// </summary>
        private readonly ImportRule _rule = new ImportRule(10, "Spreadsheet", ImportRule.ImportEntityType.DTAssets, ImportRule.SourceSystemType.Excel);

        public ExcelImportTests()
        {
            // Asset types 1 and 3 and locations 1 and 2 are the IDs the conversion tests expect in
            // place of the names.
            Census.AssetTypes.Add(new AssetType(1, "Laptop"));
            Census.AssetTypes.Add(new AssetType(3, "Printer"));
            var school = new VNLocation { ID = 1, Name = "North School" };
            var room = new VNLocation { ID = 2, Name = "Room 101", Parent = school };
            // The alias lets "R101" find the room, as well as its own name.
            room.Aliases.Add("R101");
            Census.Locations.Add(school);
            Census.Locations.Add(room);
            AddRecord(Users, UserAccount.DtsFields.UserName, "alice");
            Map(_rule, "External ID", Asset.DtsFields.ExternalID);
            Map(_rule, "Name", Asset.DtsFields.Name);
            Map(_rule, "Serial Number", Asset.DtsFields.SerialNumber);
            Map(_rule, "Asset Tag", Asset.DtsFields.AssetTag);
            Map(_rule, "Asset Type", Asset.DtsFields.AssetType);
            Map(_rule, "Location", Asset.DtsFields.Location);
            Map(_rule, "Allocated To", Asset.DtsFields.Allocated_To_Person);
        }

        /// <summary>
        /// Finds an imported asset by serial number, which every test row carries.
        /// </summary>
        private DtsRecord AssetWith(string serialNumber)
        {
            return Assets.Records.GetRecord(Asset.DtsFields.SerialNumber, serialNumber);
        }

        [Fact]
        public void ImportAssets_CreatesTheRowsOfTheRuleFolderFiles_ThenSynchronizesThemOnTheNextRun()
        {
            Census.ImportRules.Add(_rule);
            // A rule's files live under the ImportFiles attachment folder group, in a subfolder
            // named after the rule ID, here 10.
            string folder = Path.Combine(Folder, ConfigurationItem.DtsFields.ImportFiles.GID, _rule.ID.ToString());
            Directory.CreateDirectory(folder);
            // more.csv adds X-3, whose quoted name holds a comma, and X-4, whose asset type is
            // empty.
            File.Copy(Path.Combine("Data", "assets.xlsx"), Path.Combine(folder, "assets.xlsx"));
            File.WriteAllText(Path.Combine(folder, "more.csv"), "External ID,Name,Serial Number,Asset Tag,Asset Type\nX-3,\"Laptop, three\",SN-300,T-300,Laptop\nX-4,No type,SN-400,T-400,\n");

            new ExcelImporter(Session).ImportAssets();

            // Across both files the test expects three added rows and one error.
            Assert.Equal(3, Assets.Records.Count);
            Assert.Equal(new[] { 3, 0, 1 }, new[] { _rule.TotalAdded, _rule.TotalSynchronized, _rule.TotalErrors });
            DtsRecord printer = AssetWith("SN-200");
            Assert.Equal("Printer two", printer.GetFieldValueS(Asset.DtsFields.Name));
            // The asset type is stored as Printer's ID, 3, and not as its name.
            Assert.Equal("3", printer.GetFieldValueS(Asset.DtsFields.AssetType));
            // Manufacturer is not among the constructor's mappings, yet the test expects the
            // spreadsheet's value on the asset.
            Assert.Equal("Acme", printer.GetFieldValueS(Asset.DtsFields.Manufacturer));
            // The quoted CSV value keeps its comma.
            Assert.Equal("Laptop, three", AssetWith("SN-300").GetFieldValueS(Asset.DtsFields.Name));

            // The second run finds the same assets again and synchronizes them; its totals show 0
            // added, so the totals count one run, not all runs.
            new ExcelImporter(Session).ImportAssets();

            Assert.Equal(3, Assets.Records.Count);
            Assert.Equal(new[] { 0, 3, 1 }, new[] { _rule.TotalAdded, _rule.TotalSynchronized, _rule.TotalErrors });
        }

        [Fact]
        public void ImportAssets_ConvertsEveryRowOfAFileThatLacksAMappedColumn()
        {
            Census.ImportRules.Add(_rule);
            string folder = Path.Combine(Folder, ConfigurationItem.DtsFields.ImportFiles.GID, _rule.ID.ToString());
            Directory.CreateDirectory(folder);
            // rooms.csv has no Name, Asset Tag or Allocated To column although each is mapped, and
            // the test still expects both rows to be imported.
            File.WriteAllText(Path.Combine(folder, "rooms.csv"), "External ID,Serial Number,Asset Type,Location\nX-5,SN-500,Laptop,North School\nX-6,SN-600,Printer,R101\n");

            new ExcelImporter(Session).ImportAssets();

            Assert.Equal(new[] { 2, 0, 0 }, new[] { _rule.TotalAdded, _rule.TotalSynchronized, _rule.TotalErrors });
            // North School becomes location 1, and Laptop becomes type 1.
            Assert.Equal(new[] { "1", "1" }, new[] { AssetWith("SN-500").GetFieldValueS(Asset.DtsFields.Location), AssetWith("SN-500").GetFieldValueS(Asset.DtsFields.AssetType) });
            // R101 finds Room 101 through its alias, giving location 2, and Printer gives type 3.
            Assert.Equal(new[] { "2", "3" }, new[] { AssetWith("SN-600").GetFieldValueS(Asset.DtsFields.Location), AssetWith("SN-600").GetFieldValueS(Asset.DtsFields.AssetType) });
        }

        /// <summary>
        /// Runs ConvertAll on a one-row table with object columns Location, Asset Type and
        /// Allocated To, and returns the row, which ConvertAll changes in place.
        /// </summary>
        private DataRow ConvertRow(string location, string assetType, string person)
        {
            var table = new DataTable();
            foreach (string col in new[] { "Location", "Asset Type", "Allocated To" })
                table.Columns.Add(col, typeof(object));
            table.Rows.Add(location, assetType, person);
            new ExcelAssetsDataConverter().ConvertAll(table, Assets, _rule);
            return table.Rows[0];
        }

        [Fact]
        public void ConvertAll_ReplacesKnownValuesByTheirIDs_AndKeepsOthersAsText()
        {
            // Known names become IDs as strings: North School is 1, Laptop is 1 and the user alice
            // is 2.
            Assert.Equal(new object[] { "1", "1", "2" }, ConvertRow("North School", "Laptop", "alice").ItemArray);
            // An unknown asset type or user is kept as the text given.
            Assert.Equal(new object[] { "2", "Tablet", "bob" }, ConvertRow("R101", "Tablet", "bob").ItemArray);
            // An unknown location, an empty type and "42" all stay as given.
            Assert.Equal(new object[] { "Nowhere", "", "42" }, ConvertRow("Nowhere", "", "42").ItemArray);
        }

        [Fact]
        public void ConvertAll_AllocatesAnAssetWithALocationAndNoPersonToTheLocationUser()
        {
            // The ID of the built-in user that stands for allocation to a location.
            string locationUser = UserAccount.BuiltinUsers.Assigned_to_Location.ID.ToString();
            // A known location with an empty person gets that user.
            Assert.Equal(locationUser, ConvertRow("North School", "Laptop", "")[2]);
            // The name of the None macro also counts as no person.
            Assert.Equal(locationUser, ConvertRow("North School", "Laptop", UserMacros.None.Name)[2]);
            // With an unknown location, an empty person stays empty.
            Assert.Equal("", ConvertRow("Nowhere", "Laptop", "")[2]);
        }

        [Fact]
        public void LoadAdditionalMappings_MapsAnUnmappedColumnThatNamesAProjectField()
        {
            // Name is already mapped, Manufacturer names an asset field, and Colour names none.
            var table = new DataTable();
            table.Columns.Add("Name");
            table.Columns.Add("Manufacturer");
            table.Columns.Add("Colour");

            new ExcelDataConverter().LoadAdditionalMappings(table, Assets, _rule);

            // The constructor's seven mappings plus one for Manufacturer give 8; Colour adds none.
            Assert.Equal(8, _rule.MappedFields.Count);
            Assert.Equal(Asset.DtsFields.Manufacturer.ID, _rule.MappedFields.Single(f => f.ExternalFieldName == "Manufacturer").FieldID);
        }

        /// <summary>
        /// Builds an import asset of type 1 with the three identifiers and returns the ID of the
        /// asset the rule matches it to, or 0 when there is none.
        /// </summary>
        private int MatchOf(string externalID, string serialNumber, string assetTag)
        {
            var asset = new AssetBase { AdditionalData = new FieldValueCollection(Assets) };
            asset.AdditionalData.Add(Asset.DtsFields.AssetType, 1);
            asset.AdditionalData.Add(Asset.DtsFields.ExternalID, externalID);
            asset.AdditionalData.Add(Asset.DtsFields.SerialNumber, serialNumber);
            asset.AdditionalData.Add(Asset.DtsFields.AssetTag, assetTag);
            return new AssetImportRule(Session, _rule).FindExistingAssetMatch(asset)?.ID ?? 0;
        }

        [Fact]
        public void FindExistingAssetMatch_TriesExternalID_ThenSerialNumber_ThenAssetTagUnlessNotRequired()
        {
            // byTag has only tag T-1, bySerial has SN-1 and T-1, and byID has X-1 and SN-1, all of
            // type 1; the last asset has X-2 but type 3.
            int byTag = AddRecord(Assets, Asset.DtsFields.AssetType, 1, Asset.DtsFields.AssetTag, "T-1").ID;
            int bySerial = AddRecord(Assets, Asset.DtsFields.AssetType, 1, Asset.DtsFields.SerialNumber, "SN-1", Asset.DtsFields.AssetTag, "T-1").ID;
            int byID = AddRecord(Assets, Asset.DtsFields.AssetType, 1, Asset.DtsFields.ExternalID, "X-1", Asset.DtsFields.SerialNumber, "SN-1").ID;
            AddRecord(Assets, Asset.DtsFields.AssetType, 3, Asset.DtsFields.ExternalID, "X-2");

            // The external ID match wins, even though bySerial shares both the serial and the tag.
            Assert.Equal(byID, MatchOf("X-1", "SN-1", "T-1"));
            // With an unknown external ID the serial decides, and the test expects bySerial, not
            // byID, although byID also has SN-1.
            Assert.Equal(bySerial, MatchOf("X-9", "SN-1", "T-1"));
            // With only a tag, byTag is expected, although bySerial carries the same tag.
            Assert.Equal(byTag, MatchOf("", "", "T-1"));
            // X-2 exists only on a type 3 asset while the probe is type 1, and the test expects no
            // match.
            Assert.Equal(0, MatchOf("X-2", "", ""));

            // Once unique asset tags are not required, a tag on its own no longer matches.
            Census.Settings[ConfigurationItemManager.Setting.UniqueAssetTagNotRequired] = 1;
            Assert.Equal(0, MatchOf("", "", "T-1"));
        }
    }
}
