using MqCenCore;

namespace RecordImporter
{
    public partial class AssetImportRule
    {
        /// <summary>
        /// The assets project of the session; records are matched, created and updated in it.
        /// </summary>
        private VNProject _projectAssets;
    }
}
