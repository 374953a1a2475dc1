// Stand-in for the host product's MqHRITActionExec library: only its GoogleDirectory
// namespace, which MSGraphDataConverter imports and takes nothing from.
namespace MqHRITActionExec.GoogleDirectory
{
    public static class GoogleDirectoryNamespace
    {
    }
}
