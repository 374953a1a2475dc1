using System;
using Google.Apis.Admin.Directory.directory_v1.Data;
using MqCenCore;

namespace RecordImporter
{
    /// <summary>
    /// Converts Chromebooks of the Google directory into assets to import.
    /// </summary>
    class GoogleAssetDataConverter : Converter, IExternalEntityConverter<ChromeOsDevice, AssetBase>
    {
        private VNProject _project;
        private MqCensusSessionCore _session;
        private ImportRule _importRule;
        private string _lastImportedItem;
        private DateTime _lastCompletedImportTS;

        public GoogleAssetDataConverter(VNProject project, MqCensusSessionCore session, ImportRule importRule
            , string lastImportedItem, DateTime lastCompletedImportTS)
        {
            _project = project;
            _session = session;
            _importRule = importRule;
            _lastImportedItem = lastImportedItem;
            _lastCompletedImportTS = lastCompletedImportTS;
        }

        /// <summary>
        /// The device ID is the external ID; the serial number and the rule's default values, such
        /// as the asset type, come with it.
        /// </summary>
        public bool Convert(ChromeOsDevice sourceObj, AssetBase targetObject)
        {
            targetObject.ExternalID = sourceObj.DeviceId;
            targetObject.AdditionalData.Add(Asset.DtsFields.ExternalID, sourceObj.DeviceId);
            targetObject.AdditionalData.Add(Asset.DtsFields.SerialNumber, sourceObj.SerialNumber);
            targetObject.AdditionalData.Add(_importRule.GetDefaultValues(_project).List);
            return true;
        }

        /// <summary>
        /// A device needs a serial number past the stored resume point and, once an import has
        /// completed, a sync since that import.
        /// </summary>
        public bool ValidateAdd(ChromeOsDevice sourceObj)
        {
            if (sourceObj == null || string.IsNullOrEmpty(sourceObj.SerialNumber))
                return false;

            if (!string.IsNullOrEmpty(_lastImportedItem) && string.CompareOrdinal(sourceObj.SerialNumber, _lastImportedItem) <= 0)
                return false;

            return _lastCompletedImportTS == DateTime.MinValue || sourceObj.LastSync >= _lastCompletedImportTS;
        }
    }
}
