using System;
using MqCenCore;
using MqUtilsNET;

namespace RecordImporter
{
    /// <summary>
    /// The resume point of a paged import and the time of its last completed run, kept on the
    /// import rule's configuration record so that an interrupted run can go on where it stopped.
    /// </summary>
    class ImportContinuation
    {
        private ImportRule _importRule;

        public ImportContinuation(ImportRule importRule)
        {
            _importRule = importRule;
            LastImportedItemInDB = _importRule.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.Resume_Point);
        }

        /// <summary>
        /// The last item (serial number) saved by an earlier run; empty when that run completed.
        /// </summary>
        public string LastImportedItemInDB { get; private set; }

        public DateTime GetLastCompletedImportTS()
        {
            return _importRule.DtsRecord.GetFieldValue(ConfigurationItem.DtsFields.Last_Completed_Import).IfNullDate();
        }

        /// <summary>
        /// Items come in ascending order, so a page whose last item is not past the stored resume
        /// point was imported by an earlier run.
        /// </summary>
        public bool IsPageAlreadyProcessed(string lastItemOfPage, ProgressOfItemsProcessed progress)
        {
            bool alreadyProcessed = !string.IsNullOrEmpty(LastImportedItemInDB)
                && string.CompareOrdinal(lastItemOfPage ?? "", LastImportedItemInDB) <= 0;
            if (alreadyProcessed)
                MqEventLog.LogInformation($"Page {progress.CurrentPage} ends at {lastItemOfPage}, which was imported before {LastImportedItemInDB}", MqEventLog.EventLogLevel.Verbose);
            return alreadyProcessed;
        }

        public void SetResumePoint(string lastItemProcessed, FieldValueCollection valuesToSave)
        {
            valuesToSave.Add(ConfigurationItem.DtsFields.Resume_Point, lastItemProcessed);
        }

        /// <summary>
        /// Marks the import complete: the next run starts from the beginning.
        /// </summary>
        public void ClearResumePoint(FieldValueCollection valuesToSave)
        {
            valuesToSave.Add(ConfigurationItem.DtsFields.Resume_Point, "");
            valuesToSave.Add(ConfigurationItem.DtsFields.Last_Completed_Import, DateTime.Now);
        }
    }
}
