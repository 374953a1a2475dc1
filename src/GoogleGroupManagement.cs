namespace RecordImporter
{
    /// <summary>
    /// Google group management; MSGraphDataConverter imports its static members and uses none.
    /// </summary>
    static class GoogleGroupManagement
    {
    }
}
