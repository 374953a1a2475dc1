using MqUtilsNET;

namespace RecordImporter
{
    /// <summary>
    /// The progress of a paged import: the page, the last item handled and the running total.
    /// </summary>
    class ProgressOfItemsProcessed
    {
        public int CurrentPage { get; set; }

        public string LastItemProcessed { get; set; }

        public int PageSize { get; set; }

        public int TotalProcessed { get; set; }

        public void OnPageComplete(string callerName)
        {
            MqEventLog.LogInformation($"{callerName}: page {CurrentPage} of up to {PageSize} items done, total processed: {TotalProcessed}, last item: {LastItemProcessed}", MqEventLog.EventLogLevel.Verbose);
        }
    }
}
