// Stand-in for the host product's MqUtilsNET installation paths: the server folder is the
// folder the running program was started from.
using System;

namespace MqUtilsNET
{
    public static class BRAVOVIOInstallationPaths
    {
        public static string ServerFolder()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }
    }
}
