using MqCenCore;

namespace RecordImporter
{
    public partial class GoogleAssetImporter
    {
        /// <summary>
        /// The assets project that the Chromebooks are matched and updated in.
        /// </summary>
        VNProject _assetProject;
    }
}
