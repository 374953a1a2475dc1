/*
 * Tests the import of ChromeOsDevice records from the Google directory into census assets. The
 * constructor fills the service's device list with five devices and seeds assets for the serials
 * SN-1, SN-3 and SN-5, which the import finds by serial; SN-2 and SN-4 match no asset. The rule's
 * settings record, read and written through Config and SetConfig, holds the resume point, item
 * limit, processed count and last completed import between runs, and the tests check these
 * settings as well as the asset values. The last test covers pushing organizational units back to
 * Google.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using MqCenCore;
using Xunit;

namespace RecordImporter.Tests
{
    public class GoogleAssetImporterTests : TestCensus
    {
        /// <summary>
        /// With a page size of 2, the five devices in serial order form three pages: SN-1 and SN-2,
        /// SN-3 and SN-4, then SN-5.
        /// </summary>
        private readonly DirectoryService _directory = new DirectoryService { MaxPageSize = 2 };
        /// <summary>
        /// Rule ID 20 is the value the tests expect in IntegrationSource, and the tenant ID is the
        /// key of the device list.
        /// </summary>
        private readonly ImportRule _rule = new ImportRule(20, "Chromebooks", ImportRule.ImportEntityType.DTAssets, ImportRule.SourceSystemType.Google) { TenantID = "my_customer", ImportSource = (int)Asset.SourceType.Google };

        public GoogleAssetImporterTests()
        {
            Census.AssetTypes.Add(new AssetType(2, "Chromebook"));
            // Listed out of order: the import asks for them by serial number.
            _directory.Devices["my_customer"] = new[] { 5, 3, 1, 4, 2 }.Select(i => new ChromeOsDevice { DeviceId = "d-" + i, SerialNumber = "SN-" + i, Model = "Model " + i, OrgUnitPath = "/Google", LastSync = new DateTime(2026, 12, 1) }).ToList();
            // Only the odd serials get assets, each with a name and a tag the import can
            // overwrite.
            foreach (int i in new[] { 1, 3, 5 })
                AddRecord(Assets, Asset.DtsFields.AssetType, 2, Asset.DtsFields.SerialNumber, "SN-" + i, Asset.DtsFields.Name, "Asset " + i, Asset.DtsFields.AssetTag, "T-" + i);
            Map(_rule, "model", Asset.DtsFields.Name);
            // The default asset type 2 matches the type of the seeded assets.
            _rule.DefaultValues.Add(new DefaultValueField { FieldID = Asset.DtsFields.AssetType.ID, DefaultValue = "2" });
        }

        private string Config(VNDBUtils.Field field)
        {
            return _rule.DtsRecord.GetFieldValueS(field);
        }

        private void SetConfig(VNDBUtils.Field field, object value)
        {
            // Takes the record's values to save, adds the one field and writes them back.
            FieldValueCollection values = _rule.DtsRecord.FieldValuesToSave();
            values.Add(field, value);
            _rule.DtsRecord.Update(values);
        }

        private string[] AssetNames()
        {
            // Names come in record order, so the arrays read assets 1, 3 and 5.
            return Assets.Records.Select(r => r.GetFieldValueS(Asset.DtsFields.Name)).ToArray();
        }

        [Fact]
        public void Import_PagesThroughTheDevices_UpdatesTheMatchingAssets_AndCompletesTheRun()
        {
            new GoogleAssetImporter(_directory, Session, _rule).Import();

            // Each matched asset takes its device's model, and the devices without an asset add no
            // record, as the count of 3 shows.
            Assert.Equal(new[] { "Model 1", "Model 3", "Model 5" }, AssetNames());
            DtsRecord first = Assets.Records[0];
            // The first asset gets d-1 as its external ID, the rule ID 20 as its integration
            // source and 3 as its source type.
            Assert.Equal(new[] { "d-1", "20", "3" }, new[] { first.GetFieldValueS(Asset.DtsFields.ExternalID), first.GetFieldValueS(Asset.DtsFields.IntegrationSource), first.GetFieldValueS(Asset.DtsFields.Source_Type) });
            Assert.Equal(3, Assets.Records.Count);
            Assert.Equal(3, _rule.TotalSynchronized);
            // All five devices count as processed, and a finished run clears the resume point and
            // records when it completed.
            Assert.Equal(new[] { "5", "" }, new[] { Config(ConfigurationItem.DtsFields.Total_Processed), Config(ConfigurationItem.DtsFields.Resume_Point) });
            Assert.NotEqual("", Config(ConfigurationItem.DtsFields.Last_Completed_Import));
        }

        [Fact]
        public void Import_SkipsThePagesUpToTheStoredResumePoint()
        {
            // SN-2 is the last serial handled by an earlier run, so only later serials are
            // processed.
            SetConfig(ConfigurationItem.DtsFields.Resume_Point, "SN-2");

            new GoogleAssetImporter(_directory, Session, _rule).Import();

            // SN-1 is not past the resume point, so asset 1 keeps its name.
            Assert.Equal(new[] { "Asset 1", "Model 3", "Model 5" }, AssetNames());
            // Three devices remain after SN-2: SN-3, SN-4 and SN-5.
            Assert.Equal("3", Config(ConfigurationItem.DtsFields.Total_Processed));
        }

        [Fact]
        public void Import_StopsAfterThePageThatReachesTheItemLimit_AndKeepsTheResumePoint()
        {
            // Page one brings the count to 2, under the limit of 3; page two brings it to 4, so
            // the run stops before SN-5.
            SetConfig(ConfigurationItem.DtsFields.MaximumItems, 3);

            new GoogleAssetImporter(_directory, Session, _rule).Import();

            Assert.Equal(new[] { "Model 1", "Model 3", "Asset 5" }, AssetNames());
            // The count of 4 and the resume point SN-4, the last serial of the page where the run
            // stopped, let the next run carry on, and no completion is recorded.
            Assert.Equal(new[] { "4", "SN-4", "" }, new[] { Config(ConfigurationItem.DtsFields.Total_Processed), Config(ConfigurationItem.DtsFields.Resume_Point), Config(ConfigurationItem.DtsFields.Last_Completed_Import) });
        }

        [Fact]
        public void Import_GivesAnUnmappedOrNullDevicePropertyAnEmptyValue()
        {
            // annotatedUser is a device property left null here, and noSuchProperty names no
            // property.
            Map(_rule, "annotatedUser", Asset.DtsFields.AssetTag);
            Map(_rule, "noSuchProperty", Asset.DtsFields.Manufacturer);

            new GoogleAssetImporter(_directory, Session, _rule).Import();

            // Both cases store "", which also replaces the seeded tags T-1, T-3 and T-5.
            Assert.All(Assets.Records, r => Assert.Equal(new[] { "", "" }, new[] { r.GetFieldValueS(Asset.DtsFields.AssetTag), r.GetFieldValueS(Asset.DtsFields.Manufacturer) }));
            Assert.Equal(3, _rule.TotalSynchronized);
        }

        [Fact]
        public void ValidateAdd_NeedsASerialPastTheResumePoint_AndASyncSinceTheLastCompletedImport()
        {
            // Each converter takes a resume serial and the time of the last completed import.
            var firstRun = new GoogleAssetDataConverter(Assets, Session, _rule, "", DateTime.MinValue);
            var resumed = new GoogleAssetDataConverter(Assets, Session, _rule, "SN-2", DateTime.MinValue);
            var laterRun = new GoogleAssetDataConverter(Assets, Session, _rule, "", new DateTime(2026, 12, 1));

            Assert.True(firstRun.ValidateAdd(new ChromeOsDevice { SerialNumber = "SN-1" }));
            // A device without a serial is refused.
            Assert.False(firstRun.ValidateAdd(new ChromeOsDevice { SerialNumber = "" }));
            // A serial equal to the resume point is refused; only later serials pass.
            Assert.False(resumed.ValidateAdd(new ChromeOsDevice { SerialNumber = "SN-2" }));
            Assert.True(resumed.ValidateAdd(new ChromeOsDevice { SerialNumber = "SN-3" }));
            // After a completed import a device must have synced since then: a sync a day later
            // passes, while a sync a day earlier or no sync time fails.
            Assert.True(laterRun.ValidateAdd(new ChromeOsDevice { SerialNumber = "SN-1", LastSync = new DateTime(2026, 12, 2) }));
            Assert.False(laterRun.ValidateAdd(new ChromeOsDevice { SerialNumber = "SN-1", LastSync = new DateTime(2026, 11, 30) }));
            Assert.False(laterRun.ValidateAdd(new ChromeOsDevice { SerialNumber = "SN-1" }));
        }

        class OUMover : IExternalEntityActionExecuter
        {
            /// <summary>
            /// Records each requested move as "externalID newOU" and reports success.
            /// </summary>
            public readonly List<string> Moves = new List<string>();

            public bool UpdateOU(string externalID, string newOU, ImportRule importRule)
            {
                Moves.Add(externalID + " " + newOU);
                return true;
            }
        }

        [Fact]
        public void UpdateDevicesInGoogle_PushesTheOUOfEachAssetInQuery95ThatDiffers()
        {
            string[] ous = { "/Students", "/Google", "/Staff", "/Other" };
            // d-1 to d-3 carry integration source 20 and d-4 carries 0, while every device in
            // Google has OU /Google.
            for (int i = 1; i <= 4; i++)
                AddRecord(Assets, Asset.DtsFields.ExternalID, "d-" + i, Asset.DtsFields.Organizational_Unit, ous[i - 1], Asset.DtsFields.IntegrationSource, i < 4 ? 20 : 0);
            // Query 95 selects the assets with integration source 20, and those are the assets the
            // update reads.
            Assets.Queries.Add(new VNQuery(95, r => r.GetFieldValueL(Asset.DtsFields.IntegrationSource) == 20));
            var mover = new OUMover();

            new GoogleAssetImporter(_directory, Session, _rule).UpdateDevicesInGoogle(mover);

            // d-2 already has /Google and d-4 is outside the query, so only d-1 and d-3 move, in
            // that order.
            Assert.Equal(new[] { "d-1 /Students", "d-3 /Staff" }, mover.Moves);
        }
    }
}
