/*
 * Tests the import of assets from files: Converter.ConvertCSVToXML turns CSV text into XML in the
 * import folder, and AssetImportRule.ImportFromFile then reads that folder and updates each asset
 * whose ExternalID equals a row's tSID, using the field map rows that the constructor puts in the
 * import data store. The constructor empties the import folder and seeds three assets, so every
 * test starts from the same files and records. The last test writes objects straight to XML
 * through a Converter subclass, then reads the file back with the ADO XML reader to check each
 * column's value.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using ADODB;
using MqCenCore;
using Xunit;

namespace RecordImporter.Tests
{
    public class ChromebookFileImportTests : TestCensus
    {
        /// <summary>The folder that ImportFromFile names; under Mono a name in the working directory.</summary>
        private const string ImportFolder = @"C:\Program Files (x86)\ExampleVendor\ConnectServer\Import\ExternalData\ChromeOsDevices";

        /// <summary>
        /// Deleting and recreating the folder keeps files left by an earlier test, such as a
        /// .processing file, out of the next run. The nID 46 rows map orgUnitPath and model, and
        /// the nID 47 row maps annotatedAssetId. The three assets get ExternalIDs dev-1 to dev-3
        /// and OU /Old, and the tests read them back as asset IDs 1 to 3.
        /// </summary>
        public ChromebookFileImportTests()
        {
            if (Directory.Exists(ImportFolder)) Directory.Delete(ImportFolder, true);
            Directory.CreateDirectory(ImportFolder);
            DataTable fieldMap = Census.ImportDataStore.Tables.Tables.Add("tblFieldMap_ImpRule");
            foreach (string col in new[] { "nID", "tExternalFieldName", "tInternalFieldName", "tInternalTableName", "nInternalDSID" })
                fieldMap.Columns.Add(col);
            fieldMap.Rows.Add("46", "orgUnitPath", Asset.DtsFields.Organizational_Unit.Name, "tblDts", "0");
            fieldMap.Rows.Add("46", "model", Asset.DtsFields.Name.Name, "tblDts", "0");
            fieldMap.Rows.Add("47", "annotatedAssetId", Asset.DtsFields.AssetTag.Name, "tblDts", "0");
            for (int i = 1; i <= 3; i++)
                AddRecord(Assets, Asset.DtsFields.ExternalID, "dev-" + i, Asset.DtsFields.Name, "Chromebook " + i, Asset.DtsFields.Organizational_Unit, "/Old");
        }

        /// <summary>
        /// Writes the CSV under the test's Folder and converts it into ImportFolder as name.xml. It
        /// then moves that file's write time back by ageInDays days, so a test can choose which
        /// file counts as the older one. Returns the XML path.
        /// </summary>
        private string WriteXml(string name, string csv, int ageInDays = 0)
        {
            string csvPath = Path.Combine(Folder, name + ".csv");
            File.WriteAllText(csvPath, csv);
            new Converter().ConvertCSVToXML(csvPath, new ExtDataConversionParams { OutputFolderPath = ImportFolder, OutputFileName = name + ".xml" });
            string xmlPath = Path.Combine(ImportFolder, name + ".xml");
            File.SetLastWriteTime(xmlPath, DateTime.Now.AddDays(-ageInDays));
            return xmlPath;
        }

        /// <summary>
        /// Reads one field of the asset with the given record ID, as text.
        /// </summary>
        private string Value(int assetID, VNDBUtils.Field field)
        {
            return Assets.Records.Get(assetID).GetFieldValueS(field);
        }

        [Fact]
        public void ConvertCSVToXML_ThenImportFromFile_UpdatesTheAssetsThatTheRowsMatch()
        {
            // dev-1 fills every mapped column, dev-2 leaves orgUnitPath and annotatedAssetId
            // empty, and dev-9 matches no asset.
            string xml = WriteXml("devices", "tSID,orgUnitPath,model,annotatedAssetId\ndev-1,/Staff,Pixelbook,TAG-1\ndev-2,,HP 14,\ndev-9,/Lost,Acer,\n");

            AssetImportRule.ImportFromFile(Session, 0, 0);

            // dev-9 adds no record, so the count stays at the three seeded assets.
            Assert.Equal(3, Assets.Records.Count);
            // annotatedAssetId is mapped only in the nID 47 row, and the test expects TAG-1 not to
            // reach the asset tag.
            Assert.Equal(new[] { "/Staff", "Pixelbook", "" }, new[] { Value(1, Asset.DtsFields.Organizational_Unit), Value(1, Asset.DtsFields.Name), Value(1, Asset.DtsFields.AssetTag) });
            // An empty orgUnitPath leaves the asset's /Old in place instead of clearing it, while
            // the name is still updated.
            Assert.Equal(new[] { "/Old", "HP 14" }, new[] { Value(2, Asset.DtsFields.Organizational_Unit), Value(2, Asset.DtsFields.Name) });
            // An updated asset gets Source_Type set to the number of the ORS source type.
            Assert.Equal(((int)Asset.SourceType.ORS).ToString(), Value(2, Asset.DtsFields.Source_Type));
            // Asset 3 has no row in the file, so it keeps its values and gets no Source_Type.
            Assert.Equal(new[] { "/Old", "Chromebook 3", "" }, new[] { Value(3, Asset.DtsFields.Organizational_Unit), Value(3, Asset.DtsFields.Name), Value(3, Asset.DtsFields.Source_Type) });
            // After a full run, neither the XML file nor a .processing copy of it is left.
            Assert.False(File.Exists(xml) || File.Exists(xml + ".processing"));
        }

        [Fact]
        public void ImportFromFile_TakesTheOldestFiles_AndKeepsThemAsProcessingWithAPerFileLimit()
        {
            // newer.xml has age 0 and older.xml is two days old, so older.xml is the one picked
            // first.
            WriteXml("newer", "tSID,model\ndev-3,Newer\n");
            WriteXml("older", "tSID,model\ndev-1,Older\ndev-9,None\ndev-2,Older\n", 2);

            // With 1 and 1, the test expects only older.xml to be read and only its first row,
            // dev-1, to be applied; dev-2, further down the same file, is left unchanged.
            AssetImportRule.ImportFromFile(Session, 1, 1);

            Assert.Equal(new[] { "Older", "Chromebook 2", "Chromebook 3" }, new[] { Value(1, Asset.DtsFields.Name), Value(2, Asset.DtsFields.Name), Value(3, Asset.DtsFields.Name) });
            // The unread file stays as it was, and the partly read one is kept, renamed with
            // .processing.
            Assert.Equal(new[] { "newer.xml", "older.xml.processing" }, Directory.GetFiles(ImportFolder).Select(Path.GetFileName).OrderBy(f => f));

            // A second run with zeros applies newer.xml and removes it, but it does not pick up
            // older.xml.processing, so asset 2 keeps its constructor name.
            AssetImportRule.ImportFromFile(Session, 0, 0);

            Assert.Equal(new[] { "Chromebook 2", "Newer" }, new[] { Value(2, Asset.DtsFields.Name), Value(3, Asset.DtsFields.Name) });
            Assert.Equal(new[] { "older.xml.processing" }, Directory.GetFiles(ImportFolder).Select(Path.GetFileName));
        }

        /// <summary>
        /// The properties span string, list, date, int and bool, so the conversion test can check
        /// how each kind is written.
        /// </summary>
        public class Device
        {
            public string DeviceId { get; set; }
            public string SerialNumber { get; set; }
            public List<string> Tags { get; set; }
            public DateTime Enrolled { get; set; }
            public int Count { get; set; }
            public bool Active { get; set; }
        }

        /// <summary>Sends DeviceId, upper-cased, to tSID and to a column of its own; skips serial "skip".</summary>
        class DeviceConverter : Converter
        {
            /// <summary>
            /// Marks DeviceId as the only property that Convert handles; the test expects every
            /// other property to be written under its own name.
            /// </summary>
            public override bool IsException(System.Reflection.PropertyInfo sourcePropInfo)
            {
                return sourcePropInfo.Name == "DeviceId";
            }

            /// <summary>
            /// Writes the value under tSID and names DeviceId as a second column for the same
            /// value, so for d-1 both columns read D-1.
            /// </summary>
            public override string Convert<T>(T sourceObj, object sourceValue, System.Reflection.PropertyInfo sourcePropInfo, object targetConvertedValues, ref string targetFieldName, out string additionalTargetFieldName)
            {
                targetFieldName = "tSID";
                additionalTargetFieldName = "DeviceId";
                return sourceValue.ToString().ToUpper();
            }

            /// <summary>
            /// Returning false leaves the object out of the output, which is how d-2 is dropped in
            /// the test.
            /// </summary>
            public override bool ValidateAdd<T>(T sourceValue)
            {
                return (sourceValue as Device).SerialNumber != "skip";
            }
        }

        [Fact]
        public void ConvertToXML_ConvertsValueTypes_AppliesTheConverter_AndAddsTheAdditionalFieldValues()
        {
            // d-2 has serial "skip" and is dropped; d-3 has an empty Tags list and default values
            // for everything else.
            var devices = new List<Device>
            {
                new Device { DeviceId = "d-1", SerialNumber = "SN-1", Tags = new List<string> { "first", "second" }, Enrolled = new DateTime(2026, 3, 4, 5, 6, 7), Count = 7, Active = true },
                new Device { DeviceId = "d-2", SerialNumber = "skip" },
                new Device { DeviceId = "d-3", SerialNumber = "SN-3", Tags = new List<string>() }
            };
            // Values in AdditionalFieldValues go onto every written row; IntegrationSource 20
            // shows up under the column nIntegrationSource for both rows.
            var converter = new DeviceConverter { AdditionalFieldValues = new FieldValueCollection(Assets) };
            converter.AdditionalFieldValues.Add(Asset.DtsFields.IntegrationSource, 20);

            converter.ConvertToXML(devices, new ExtDataConversionParams { AdditionalFields = new[] { Asset.DtsFields.IntegrationSource.Name }, OutputFolderPath = Folder, OutputFileName = "devices.xml" });

            // The reader types every column as wide text, so numbers come back as strings such as
            // "7" and "20".
            Recordset rs = MqUtilsNET.XML.ADOXMLToRecordset(Path.Combine(Folder, "devices.xml"));
            Assert.Equal(2, rs.RecordCount);
            string[] columns = { "nIntegrationSource", "tSID", "DeviceId", "SerialNumber", "Tags", "Enrolled", "Count", "Active" };
            // For d-1 the test expects only the first tag, the date part of Enrolled in the
            // current culture's short format, Count as "7", and an empty Active for true.
            Assert.Equal(new object[] { "20", "D-1", "D-1", "SN-1", "first", new DateTime(2026, 3, 4).ToShortDateString(), "7", "" }, columns.Select(c => rs.Fields[c].Value));
            rs.MoveNext();
            // For d-3 the empty Tags list gives "", and only the first five columns are checked.
            Assert.Equal(new object[] { "20", "D-3", "D-3", "SN-3", "" }, columns.Take(5).Select(c => rs.Fields[c].Value));
        }
    }
}
