// Stand-in for the host product's MqCenCore assets: the asset project's fields, asset types,
// and the look-up and creation of asset records.
using System;
using System.Linq;
using MqUtilsNET;
using VNDBUtils;

namespace MqCenCore
{
    public class Asset
    {
        public enum SourceType { External_Import = 1, ORS = 2, Google = 3 }

        public static class DtsFields
        {
            public static readonly Field ExternalID = new Field(101, "tSID", "External ID");
            /// <summary>The external ID that spreadsheet rules map; the same field.</summary>
            public static readonly Field ExternalID_Excel = ExternalID;
            public static readonly Field Name = new Field(102, "tName", "Asset Name");
            public static readonly Field SerialNumber = new Field(103, "tSerialNumber", "Serial Number");
            public static readonly Field AssetTag = new Field(104, "tAssetTag", "Asset Tag");
            public static readonly Field AssetType = new Field(105, "nAssetType", "Asset Type", DataType.Number);
            public static readonly Field Location = new Field(106, "nLocation", "Location", DataType.Number);
            public static readonly Field Allocated_To_Person = new Field(107, "nAllocatedTo", "Allocated To", DataType.Number);
            public static readonly Field Source_Type = new Field(108, "nSourceType", "Source Type", DataType.Number);
            public static readonly Field Source_Name = new Field(109, "tSourceName", "Source Name");
            public static readonly Field Last_Imported_Date = new Field(110, "dLastImported", "Last Imported Date", DataType.Date);
            public static readonly Field Last_Imported_Time = new Field(111, "tLastImportedTime", "Last Imported Time");
            public static readonly Field IntegrationSource = new Field(112, "nIntegrationSource", "Integration Source", DataType.Number);
            public static readonly Field Source_Enrollment_Time = new Field(113, "dEnrollmentTime", "Enrollment Time", DataType.Date);
            public static readonly Field Organizational_Unit = new Field(114, "tOU", "Organizational Unit");
            public static readonly Field Manufacturer = new Field(115, "tManufacturer", "Manufacturer");
        }

        public Asset(VNProject project, int id)
        {
            ID = id;
            DtsRecAsset = project.Records.Get(id);
        }

        public int ID { get; }
        public DtsRecord DtsRecAsset { get; }
    }

    /// <summary>An asset to import: its external ID and the values to save.</summary>
    public class AssetBase
    {
        public string ExternalID { get; set; }
        public FieldValueCollection AdditionalData { get; set; }
        public int AssetType { get { return AdditionalData?.Get(Asset.DtsFields.AssetType)?.ValueL ?? 0; } }
        public string Name { get { return AdditionalData?.GetValueS(Asset.DtsFields.Name) ?? ""; } }
    }

    public class AssetType
    {
        public AssetType(int id, string name)
        {
            ID = id;
            Name = name;
        }

        public int ID { get; }
        public string Name { get; }
    }

    public class AssetTypeCollection
    {
        public AssetTypeCollection(VNProject project)
        {
        }

        public AssetType Get(string name)
        {
            return Census.Current.AssetTypes.Find(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class AssetCollection
    {
        private readonly VNProject _project;

        public AssetCollection(VNProject project)
        {
            _project = project;
        }

        /// <summary>
        /// The ID of the first asset whose field holds the value and that meets the where clause
        /// (conditions of the form field=value joined by AND); 0 when none does.
        /// </summary>
        public int GetAssetID(string fieldName, string value, string whereClause)
        {
            var statement = new SQLStatementBuilder();
            statement.AddEqualCondition(fieldName, value);
            foreach (string condition in (whereClause ?? "").Split(new[] { " AND " }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = condition.Split('=');
                statement.AddEqualCondition(parts[0].Trim(), parts[1].Trim().Trim('\''));
            }
            DtsRecord match = statement.Apply(_project.Records, (r, c) => r.GetFieldValueS(_project.Fields.GetField(c, false))).FirstOrDefault();
            return match?.ID ?? 0;
        }
    }

    public class AssetCreator
    {
        private readonly VNProject _project;

        public AssetCreator(VNProject project)
        {
            _project = project;
        }

        /// <summary>Creates an asset of a known type; 0 when the type is unknown.</summary>
        public int Create(int assetTypeID, FieldValueCollection values)
        {
            if (!Census.Current.AssetTypes.Exists(t => t.ID == assetTypeID)) return 0;
            var createValues = new FieldValueCollection(_project);
            createValues.Add(Asset.DtsFields.AssetType, assetTypeID);
            createValues.Add(values);
            return _project.Records.Add(createValues).ID;
        }
    }
}
