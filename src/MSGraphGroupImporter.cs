/*
 * Imports a Microsoft Graph group's members into the census one page at a time. The member request
 * selects only the external field names of the user import rule. For each page, a new
 * MSGraphDataConverter is installed as the rule's CustomConverter, and SyncPage runs with the
 * internal group name. The loop then follows NextPageRequest. Exceptions are logged and not
 * rethrown, so the returned task completes even when the import failed partway.
 */
using ExcelDataReader.Log;
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Microsoft.Graph;
using MqCenCore;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using static MqUtilsNET.MqEventLog;

namespace RecordImporter
{
    class MSGraphGroupImporter 
    {
        private MqCensusSessionCore _session = null;
        private UserImportRule _importUserRule = null;
        private Microsoft.Graph.GraphServiceClient _graphSvcClient = null;
        public MSGraphGroupImporter(UserImportRule importUserRule, MqCensusSessionCore session, Microsoft.Graph.GraphServiceClient graphSvcClient)
        {
            _session = session;
            _importUserRule = importUserRule;
            _graphSvcClient = graphSvcClient;
        }

        /// <summary>
        /// Pages through the group's members and syncs each page into the census, adding every
        /// imported user to the given internal group. A cancelled import stops before its next page.
        /// </summary>
        public async Task ImportUsers(Microsoft.Graph.Group group, string addToInternalGroup, CancellationToken cancel)
        {
            try
            {
                IGroupMembersCollectionWithReferencesPage membersPage = null;
                //Get the members page with the request object it self
                MqEventLog.LogInformation("MSGraphGroupImporter.ImportUsers: Getting Users from group " + group.DisplayName, m_logEvents: EventLogLevel.All, sMethod: "ImportUsers");


                // The rule's external field names go to Select as they are, so members carry only
                // the mapped properties.
                string Properties = _importUserRule.ImpRuleDefinition.GetExternalFieldNamesList();

                membersPage = await _graphSvcClient.Groups[group.Id].Members.Request().Select(Properties).GetAsync();

                while (membersPage != null && !cancel.IsCancellationRequested)
                {
                    MqEventLog.LogInformation(@"MSGraphGroupImporter, GetAzureUsers: there are " + membersPage.Count + " to import from group: '" + group.DisplayName + "'", m_logEvents: EventLogLevel.Information, sMethod: "ImportUsers");

                    // An empty page ends the import, even when a next-page request exists.
                    if (membersPage.Count <= 0)
                    {
                        break;
                    }
                    IList<DirectoryObject> listMembers = membersPage;
                    // A fresh converter is built from the rule's definition on every page. It
                    // replaces any CustomConverter the caller set on the rule.
                    _importUserRule.CustomConverter = new MSGraphDataConverter(_session, _graphSvcClient, _importUserRule.ImpRuleDefinition);
                    _importUserRule.SyncPage(listMembers, new String[] { addToInternalGroup });
                    // A missing next-page request marks the last page. Checking here skips the log
                    // line and request below.
                    if (membersPage.NextPageRequest == null)
                    {
                        break;
                    }
                    MqEventLog.LogInformation("MSGraphGroupImporter. GetAzureUsers: there are more users to import from " + group.DisplayName, m_logEvents: EventLogLevel.Information, sMethod: "ImportUsers");
                    membersPage = await membersPage.NextPageRequest.GetAsync();
                }

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    }
}
