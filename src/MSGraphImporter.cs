/*
 * Pulls users from Azure groups through Microsoft Graph, driven by the import rules loaded for
 * Azure user imports. ImportUsers opens a session and keeps only the rules that are due. For each
 * rule it builds a Graph client and probes the connection, then runs the per-group syncs between
 * InitializeImport and FinalizeImport. SyncGroupUsers finds the Graph group by display name and
 * hands it to MSGraphGroupImporter, with each wait capped at one hour. Both methods share the
 * session held in a field, which is closed at the end of the run or in the catch block.
 */
using MqCenCore;
using MqUtilsNET;
using Microsoft.Graph;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace RecordImporter
{
    /// <summary>
    /// Imports users from Azure (O365)
    /// 1. Groups are mapped into VC users from an specific site.
    /// 2. Users (top groups) are inserted or synchronized first.
    /// 3. Then subgroups - assign users - update parents
    /// </summary>
    public class MSGraphImporter
    {
        /// <summary>
        /// 3,600,000 ms; this caps both the group lookup and each group's user import.
        /// </summary>
        private const int MAX_WAITING_IMPORT_USERS_FROM_GROUP = 1000 * 60 * 60; // 1 hour
        private MqCensusSessionCore _session;

        public MSGraphImporter()
        {
            // This sets the protocols for the whole process, so it applies to every later
            // connection, not just to Graph calls.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
        }


        /// <summary>
        /// Runs one pass over all due rules, returns nothing and reports only through the event
        /// log; if the session fails to open, it does nothing at all.
        /// </summary>
        public void ImportUsers()
        {
            const string callerName = "GetAzureUsers";
            try
            {
                MqCensusSessionCore session = new MqCensusSessionCore();
                VNLogonInfoFile logonFile = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                if (session.OpenTrustedSession(logonFile.User, logonFile.CenSessionFile, "<trusted-session-key>") )
                {
                    // The field is set only after the open succeeds; SyncGroupUsers and
                    // MSGraphGroupImporter work through it.
                    _session = session;
                    List<ImportRule> lstImportRules = ImportRuleCollection.Load(ImportRule.ImportEntityType.DTUsers, ImportRule.SourceSystemType.Azure, _session);
                    // Rules that are not yet due are dropped, so an empty list means nothing is
                    // due, which is logged as a warning below.
                    lstImportRules = lstImportRules.Where(r => r.IsTimeToRun() ).ToList();
                    if( lstImportRules.Count > 0 )
                    {
                        MqEventLog.LogInformation($"MSGraphImporter.{callerName}. Will import {lstImportRules.Count} rules from Azure");

                        VNProject usersproj = _session.Projects.GetUsersProject();

                        foreach( var importRule in lstImportRules )
                        {
                            UserImportRule userImpRule = new UserImportRule(_session, importRule);
                            // A new client is built for each rule, from that rule's credentials
                            // and the access token saved in its record.
                            var graphClient = new GraphServiceClient(
                                new Models.AzureAuthenticationProvider(
                                    importRule.ClientID,
                                    importRule.SecretKey,
                                    importRule.ServiceURL,
                                    importRule.TenantID,
                                    importRule.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.AccessToken)
                                ));

                            MqEventLog.LogInformation($"GraphServiceClient was created. Interval in minutes: {importRule.ScheduledTask.IntervalInMinutes}\nLastRun: {importRule.ScheduledTask.LastRun}\nGroups to synchronize: {importRule.MappedGroups.List.Count}\nImport Rule: {importRule.ID}\nNow checking if we have access to Azure...");
                            var meTask = graphClient.Me.Request().Select("id,displayName").GetAsync();
                            // The probe waits up to 10 seconds. On timeout the rule is skipped and
                            // neither InitializeImport nor FinalizeImport runs. A faulted probe
                            // throws out of Wait into the outer catch, which ends the whole pass.
                            if( meTask.Wait(10000) )
                            {
                                MqEventLog.LogInformation($"Results of the test connection to Azure. Current user display name: {meTask.Result.DisplayName}");
                                importRule.InitializeImport();
                                // SyncGroupUsers catches its own exceptions, so one failing group
                                // neither stops later groups nor skips FinalizeImport.
                                foreach( MappedEntity mappedUserGroup in importRule.MappedGroups.List )
                                {
                                    SyncGroupUsers(mappedUserGroup, userImpRule, graphClient);
                                }
                                importRule.FinalizeImport();

                            }
                            else
                            {
                                MqEventLog.LogInformation("Could not connect to Azure in a timely manner", MqEventLog.EventLogLevel.Warning);
                            }
                        }
                    }
                    else
                    {
                        MqEventLog.LogInformation($"{callerName}: there are no import rules to execute", MqEventLog.EventLogLevel.Warning);
                    }

                    // On an exception the catch below closes the session instead.
                    _session.CloseSession();
                }
            }
            catch( Exception ex )
            {
                MqEventLog.LogError($"{callerName}: " + ex);
                _session?.CloseSession();
            }
        }

        /// <summary>
        /// Imports one mapped group; every failure is logged and swallowed.
        /// </summary>
        private void SyncGroupUsers(MappedEntity mappedUserGroup, UserImportRule userImpRule, GraphServiceClient graphSvcClient)
        {
            const string callerName = "MSGraphImporter.GetUsers";
            try
            {
                MqEventLog.LogInformation("MSGraphImporter.ImportUsers: Synchronizing with Azure group: " + mappedUserGroup.ExternalName);
                // Doubles single quotes for the OData string literal, so O'Brien becomes
                // 'O''Brien'; a null name becomes an empty filter value.
                string groupName = (mappedUserGroup.ExternalName ?? "").Replace("'", "''");
                var groupCollTask = graphSvcClient.Groups.Request().Filter(@"displayName eq '" + groupName + "'").GetAsync();
                // If the lookup runs past the hour, the group is skipped without a log entry.
                if( groupCollTask.Wait(MAX_WAITING_IMPORT_USERS_FROM_GROUP) )
                {
                    var groupsColl = groupCollTask.Result;
                    MSGraphGroupImporter groupImporter = new MSGraphGroupImporter(userImpRule, _session, graphSvcClient);
                    // Only the first group with that display name is imported; when nothing
                    // matches, nothing is imported or logged.
                    if( groupsColl.Count > 0 )
                    {
                        var fromGroup = groupsColl[0];
                        var cancelImport = new CancellationTokenSource();
                        var impUsers = groupImporter.ImportUsers(fromGroup, mappedUserGroup.InternalName, cancelImport.Token);
                        // On timeout the import is cancelled and waited for: it stops after the page
                        // in hand, before the next group or the finalize step starts.
                        if( impUsers.Wait(MAX_WAITING_IMPORT_USERS_FROM_GROUP) )
                        {
                            MqEventLog.LogInformation($"{callerName}: Finished getting Users from group {fromGroup.DisplayName}");
                        }
                        else
                        {
                            cancelImport.Cancel();
                            impUsers.Wait();
                            MqEventLog.LogWarning($"{callerName}: Timeout exceeded getting Users from group {fromGroup.DisplayName}");
                        }
                    }
                }
            }
            catch( Exception ex )
            {
                MqEventLog.LogError(ex);
            }
        }
    }
}
