// Stand-in for the host product's MqCenCore projects: fields, records, queries and the
// collections of field values that records are created and updated with, all in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MqUtilsNET;
using VNDBUtils;

namespace MqCenCore
{
    public class VNProject
    {
        public enum ProjTemplate { TMPLT_ASSETS = 1, Asset = 1, TMPLT_COMPUTER_ASSOCS = 2, TMPLT_USERS = 3, TMPLT_CONFIGURATION = 4 }

        /// <summary>A project whose fields are the static Field members of fieldsClass.</summary>
        public VNProject(ProjTemplate template, Type fieldsClass)
        {
            Template = template;
            Records = new RecordCollection(this);
            if (fieldsClass != null)
                Fields.AddRange(fieldsClass.GetFields(BindingFlags.Public | BindingFlags.Static).Select(f => (Field)f.GetValue(null)).Distinct());
        }

        public ProjTemplate Template { get; }
        public MqCensusSessionCore Session { get { return new MqCensusSessionCore(); } }
        public FieldCollection Fields { get; } = new FieldCollection();
        public RecordCollection Records { get; }
        public QueryCollection Queries { get; } = new QueryCollection();

        public FieldValueCollection FieldValuesToSave()
        {
            return new FieldValueCollection(this);
        }

        /// <summary>The selected column of the first record that the statement finds, or null.</summary>
        public object ExecuteScalar(SQLStatementBuilder statement)
        {
            return statement.Apply(Records, (r, c) => r.GetFieldValue(Fields.GetField(c, false))).Select(r => r.GetFieldValue(Fields.GetField(statement.Column, false))).FirstOrDefault();
        }
    }

    public class FieldCollection : List<Field>
    {
        public Field GetField(int id)
        {
            return Find(f => f.ID == id);
        }

        public Field GetField(Field field)
        {
            return GetField(field.ID);
        }

        /// <summary>The field with that name, or with that caption when byCaption is set.</summary>
        public Field GetField(string name, bool byCaption)
        {
            return Find(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)
                || (byCaption && string.Equals(f.Caption, name, StringComparison.OrdinalIgnoreCase)));
        }

        public Field GetFirstField(string name, string tableName, int dataSetID)
        {
            return Find(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase) && string.Equals(f.TableName, tableName, StringComparison.OrdinalIgnoreCase) && f.DataSetID == dataSetID);
        }

        public bool Exists(int id)
        {
            return GetField(id) != null;
        }
    }

    public class RecordCollection : List<DtsRecord>
    {
        private readonly VNProject _project;

        public RecordCollection(VNProject project)
        {
            _project = project;
        }

        public DtsRecord Get(int id)
        {
            return Find(r => r.ID == id);
        }

        /// <summary>The first record whose field holds the value; null for an empty value.</summary>
        public DtsRecord GetRecord(Field field, string value)
        {
            if (string.IsNullOrEmpty(value)) return null;
            return Find(r => string.Equals(r.GetFieldValueS(field), value, StringComparison.OrdinalIgnoreCase));
        }

        public DtsRecord GetRecordWithExternalID(string externalID)
        {
            return GetRecord(_project.Fields.GetField("tSID", false), externalID);
        }

        /// <summary>Creates a record with the values; the ID is the next free one unless given.</summary>
        public DtsRecord Add(FieldValueCollection values, int id = 0)
        {
            var record = new DtsRecord(_project, id > 0 ? id : Census.NextID(this.Select(r => r.ID)));
            Add(record);
            record.Update(values);
            return record;
        }
    }

    public class DtsRecord
    {
        private readonly Dictionary<int, object> _values = new Dictionary<int, object>();

        public DtsRecord(VNProject project, int id)
        {
            Project = project;
            ID = id;
        }

        public int ID { get; }
        public VNProject Project { get; }

        public object GetFieldValue(Field field)
        {
            return field != null && _values.TryGetValue(field.ID, out object value) ? value : null;
        }

        public string GetFieldValueS(Field field)
        {
            return GetFieldValue(field).IfNull();
        }

        public int GetFieldValueL(Field field)
        {
            int.TryParse(GetFieldValueS(field), out int value);
            return value;
        }

        public FieldValueCollection FieldValuesToSave()
        {
            return new FieldValueCollection(Project);
        }

        /// <summary>Writes the values to the record; false when it is no longer in its project.</summary>
        public bool Update(FieldValueCollection values, bool logChanges = true)
        {
            if (!Project.Records.Contains(this)) return false;
            foreach (FieldValue value in values)
                _values[value.ID] = value.Value;
            return true;
        }

        public bool InQuery(VNQuery query)
        {
            return query != null && query.Condition(this);
        }
    }

    public class VNQuery
    {
        public VNQuery(int id, Predicate<DtsRecord> condition)
        {
            ID = id;
            Condition = condition;
        }

        public int ID { get; }
        public Predicate<DtsRecord> Condition { get; }
    }

    public class QueryCollection : List<VNQuery>
    {
        public VNQuery Get(int id)
        {
            return Find(q => q.ID == id);
        }
    }

    public class FieldValue
    {
        public FieldValue(int id, object value)
        {
            ID = id;
            Value = value;
        }

        public int ID { get; }
        public object Value { get; }

        public int ValueL
        {
            get { int.TryParse(Value.IfNull(), out int value); return value; }
        }
    }

    /// <summary>Values to save on a project's records. A field keeps the first value added for it.</summary>
    public class FieldValueCollection : IEnumerable<FieldValue>
    {
        public FieldValueCollection(VNProject project)
        {
            Project = project;
        }

        public VNProject Project { get; }
        public List<FieldValue> List { get; } = new List<FieldValue>();

        public void Add(Field field, object value)
        {
            if (field != null && Get(field) == null)
                List.Add(new FieldValue(field.ID, value));
        }

        public void Add(IEnumerable<FieldValue> values)
        {
            foreach (FieldValue value in values)
                Add(Project.Fields.GetField(value.ID), value.Value);
        }

        public FieldValue Get(Field field)
        {
            return List.Find(v => v.ID == field.ID);
        }

        public object GetValue(Field field, out bool isSet)
        {
            FieldValue value = Get(field);
            isSet = value != null;
            return value?.Value;
        }

        public string GetValueS(Field field)
        {
            return GetValue(field, out _).IfNull();
        }

        /// <summary>Adds the row's value of each enabled mapped field whose column the row has.</summary>
        public void Load(VNDataRow row, List<MappedField> mappedFields)
        {
            foreach (MappedField mappedField in mappedFields.Where(f => !f.Disabled))
                if (VNDataRow.ColumnExists(row.DataRow, mappedField.ExternalFieldName))
                    Add(Project.Fields.GetField(mappedField.FieldID), row.Get(mappedField.ExternalFieldName));
        }

        public IEnumerator<FieldValue> GetEnumerator()
        {
            return List.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public static class DtsField_Text
    {
        /// <summary>Text values compare without regard to case; null equals empty.</summary>
        public static bool Equal(string a, string b)
        {
            return string.Equals(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase);
        }
    }

    public class ConfigurationItem
    {
        public static class DtsFields
        {
            public static readonly Field ImportFiles = new Field(401, "ImportFiles", "Import Files");
            public static readonly Field MaximumItems = new Field(402, "nMaximumItems", "Maximum Items", DataType.Number);
            public static readonly Field Source_Filter_2 = new Field(403, "tSourceFilter2", "Source Filter 2");
            public static readonly Field Total_Processed = new Field(404, "nTotalProcessed", "Total Processed", DataType.Number);
            public static readonly Field AccessToken = new Field(405, "tAccessToken", "Access Token");
            public static readonly Field Resume_Point = new Field(406, "tResumePoint", "Resume Point");
            public static readonly Field Last_Completed_Import = new Field(407, "dLastCompletedImport", "Last Completed Import", DataType.Date);
        }
    }
}
