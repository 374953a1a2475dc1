// Stand-in for the host product's MqCenCore import rules: mapped fields and groups, default
// values, schedule, counters, log, and the rule's record in the configuration project.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MqUtilsNET;
using VNDBUtils;

namespace MqCenCore
{
    public class ImportRule
    {
        public enum ImportEntityType { DTAssets, DTUsers }
        public enum SourceSystemType { Excel, Azure, Google }

        public ImportRule(int id, string name, ImportEntityType entityType, SourceSystemType sourceSystem)
        {
            ID = id;
            Name = name;
            EntityType = entityType;
            SourceSystem = sourceSystem;
            VNProject configuration = Census.Current.Projects.Get(VNProject.ProjTemplate.TMPLT_CONFIGURATION);
            DtsRecord = configuration.Records.Add(configuration.FieldValuesToSave());
            Logger = new ImportLogger();
        }

        public int ID { get; }
        public string Name { get; set; }
        public ImportEntityType EntityType { get; }
        public SourceSystemType SourceSystem { get; }
        public int ImportSource { get; set; }
        public string UniqueFields { get; set; }
        public string TenantID { get; set; }
        public string ClientID { get; set; }
        public string SecretKey { get; set; }
        public string ServiceURL { get; set; }
        public DtsRecord DtsRecord { get; }
        public List<MappedField> MappedFields { get; } = new List<MappedField>();
        public MappedGroupCollection MappedGroups { get; } = new MappedGroupCollection();
        public List<DefaultValueField> DefaultValues { get; } = new List<DefaultValueField>();
        public ScheduledTask ScheduledTask { get; } = new ScheduledTask();
        public ImportLogger Logger { get; }
        public List<string> Log { get; } = new List<string>();
        public int TotalAdded { get; set; }
        public int TotalSynchronized { get; set; }
        public int TotalErrors { get; set; }

        public FieldValueCollection GetDefaultValues(VNProject project)
        {
            var values = new FieldValueCollection(project);
            foreach (DefaultValueField defaultValue in DefaultValues)
                values.Add(project.Fields.GetField(defaultValue.FieldID), defaultValue.DefaultValue);
            return values;
        }

        /// <summary>The external names of the enabled mapped fields, joined by commas.</summary>
        public string GetExternalFieldNamesList()
        {
            return string.Join(",", MappedFields.Where(f => !f.Disabled).Select(f => f.ExternalFieldName).Distinct());
        }

        public bool IsTimeToRun()
        {
            return ScheduledTask.LastRun.AddMinutes(ScheduledTask.IntervalInMinutes) <= DateTime.Now;
        }

        public bool InitializeImport()
        {
            TotalAdded = TotalSynchronized = TotalErrors = 0;
            Logger.LogInformation("Import started for rule " + Name, MqEventLog.EventLogLevel.LoggingLevel1);
            return true;
        }

        public void FinalizeImport()
        {
            ScheduledTask.LastRun = DateTime.Now;
            Logger.LogInformation($"Import finished for rule {Name}: added {TotalAdded}, synchronized {TotalSynchronized}, errors {TotalErrors}", MqEventLog.EventLogLevel.LoggingLevel1);
            CommitLog();
        }

        /// <summary>Moves the lines logged so far into the rule's log.</summary>
        public void CommitLog()
        {
            Log.AddRange(Logger.Pending);
            Logger.Pending.Clear();
        }
    }

    public class ImportLogger
    {
        public List<string> Pending { get; } = new List<string>();

        public void LogInformation(string message, MqEventLog.EventLogLevel level)
        {
            Pending.Add(message);
            MqEventLog.LogInformation(message, level);
        }
    }

    public class ScheduledTask
    {
        public int IntervalInMinutes { get; set; }
        public DateTime LastRun { get; set; } = DateTime.MinValue;
    }

    public static class ImportRuleCollection
    {
        public static List<ImportRule> Load(ImportRule.ImportEntityType entityType, ImportRule.SourceSystemType sourceSystem, MqCensusSessionCore session)
        {
            return Census.Current.ImportRules.Where(r => r.EntityType == entityType && r.SourceSystem == sourceSystem).ToList();
        }
    }

    public class MappedField
    {
        public MappedField(MqCensusSessionCore session, int ruleID)
        {
            RuleID = ruleID;
        }

        public int RuleID { get; }
        public string ExternalFieldName { get; set; }
        public int FieldID { get; set; }
        public bool Disabled { get; set; }
        public bool CreateChoiceValIfMissing { get; set; }
    }

    public class DefaultValueField
    {
        public int FieldID { get; set; }
        public string DefaultValue { get; set; }
    }

    /// <summary>An external group (a Google OU when its name is a path starting with "/") and its internal group.</summary>
    public class MappedEntity
    {
        public string ExternalName { get; set; }
        public string InternalName { get; set; }
        public bool IsOU { get { return (ExternalName ?? "").StartsWith("/"); } }
    }

    public class MappedGroupCollection
    {
        public List<MappedEntity> List { get; } = new List<MappedEntity>();

        public bool AllExternalGroupsAreOUs()
        {
            return List.All(g => g.IsOU);
        }

        /// <summary>The internal names of the mapped groups named in the list, joined by ";".</summary>
        public string GetGroupsListFromExtGroups(List<string> externalGroups)
        {
            return string.Join(";", List.Where(g => !g.IsOU && externalGroups != null && externalGroups.Contains(g.ExternalName, StringComparer.OrdinalIgnoreCase)).Select(g => g.InternalName));
        }

        /// <summary>The internal names of the OUs that are the given OU or hold it, joined by ";".</summary>
        public string GetGroupsListFromOU(string ou)
        {
            return string.Join(";", List.Where(g => g.IsOU && (string.Equals(ou, g.ExternalName, StringComparison.OrdinalIgnoreCase)
                || ou.StartsWith(g.ExternalName.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase))).Select(g => g.InternalName));
        }
    }

    public class MappedDataRow
    {
        private readonly List<MappedField> _mappedFields;

        public MappedDataRow(List<MappedField> mappedFields, DataRow row)
        {
            _mappedFields = mappedFields;
            VNDataRow = new VNDataRow(row);
        }

        public VNDataRow VNDataRow { get; }

        /// <summary>The row's value for the field's first mapping; "" when it is not mapped.</summary>
        public string Get(Field field)
        {
            MappedField mappedField = _mappedFields.Find(f => f.FieldID == field.ID && !f.Disabled);
            return mappedField == null ? "" : VNDataRow.Get(mappedField.ExternalFieldName);
        }
    }
}
