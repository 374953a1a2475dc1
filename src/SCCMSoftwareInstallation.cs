/*
 * An empty class with only a parameterless constructor and no behavior.
 */
namespace RecordImporter
{
    public class SCCMSoftwareInstallation
    {
        public SCCMSoftwareInstallation()
        {

        }
    }
}
