/*
 * Works out which local groups a Google user belongs in. It combines groups mapped from the user's
 * Google group memberships with groups mapped from the user's organizational unit, and joins them
 * into one semicolon-separated string.
 */
using System;
using System.Collections.Generic;
using VNDBUtils;
using MqCenCore;
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using MqUtilsNET;

namespace RecordImporter
{
    class GoogleUser
    {
        /// <summary>
        /// Returns an empty string when either the OU or the user ID is empty. On an exception it
        /// returns whatever was built before the failure.
        /// </summary>
        public string GetVZGroups(string userOU, string userGoogleID, ImportRule rule
            , string googleDomain, DirectoryService directorySvc)
        {
            string groups_Mapped = "";
            try
            {
                if (!string.IsNullOrEmpty(userOU) && !string.IsNullOrEmpty(userGoogleID))
                {
                    // Google is only queried for group memberships when some mapped external group
                    // is not an OU.
                    if (!rule.MappedGroups.AllExternalGroupsAreOUs())
                    {
                        List<string> googleGroups = GetGoogleGroups(userGoogleID, googleDomain, directorySvc);
                        groups_Mapped = rule.MappedGroups.GetGroupsListFromExtGroups(googleGroups);
                    }

                    // The separator is added only if groups were mapped. Example: "A;B" from
                    // Google groups and "C" from the OU give "A;B;C".
                    if (groups_Mapped != "") groups_Mapped += ";";

                    groups_Mapped +=  rule.MappedGroups.GetGroupsListFromOU(userOU);
                    MqEventLog.LogInformation("User " + userGoogleID + " should be mapped to the VZ groups [" + groups_Mapped + "] ", MqEventLog.EventLogLevel.Verbose);
                }
            }
            catch (Exception objException)
            {
                MqEventLog.LogError(objException);
            }

            return groups_Mapped;
        }

        /// <summary>
        /// Returns the display names of the user's groups in the given domain. The result is null
        /// when the response has no group list or the request fails.
        /// </summary>
        public List<string> GetGoogleGroups(string userGoogleID, string googleDomain
            ,Google.Apis.Admin.Directory.directory_v1.DirectoryService directorySvc)
        {
            List<string> googleGroups = null;
            string str_GoogleGroups = "Groups of user: " + userGoogleID;

            try
            {
                GroupsResource.ListRequest getGoogleGroupsRequest = directorySvc.Groups.List();
                getGoogleGroupsRequest.Domain = googleDomain;
                getGoogleGroupsRequest.UserKey = userGoogleID;

                IList<Group> allGroups = getGoogleGroupsRequest.Execute().GroupsValue;
                if (allGroups != null)
                {
                    googleGroups = new List<string>();
                    foreach (Group eachGroup in allGroups)
                    {
                        googleGroups.Add(eachGroup.Name);
                        str_GoogleGroups += "\n" + eachGroup.Name;
                    }
                }
            }
            catch (Exception objException)
            {
                MqEventLog.LogError(objException);
            }

            // Logged even after a failure, showing the user and any groups read before it.
            MqEventLog.LogInformation(str_GoogleGroups, MqEventLog.EventLogLevel.Verbose);
            return googleGroups;
        }
    }
}
