/*
 * Base for the importer tests: each test object gets its own temporary folder and a census reset
 * onto it, with the Graph fake cleared. Test parallelization is turned off for the whole assembly,
 * because the census, GraphTenant and the static field definitions are shared state.
 */
using System;
using System.IO;
using MqCenCore;
using VNDBUtils;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RecordImporter.Tests
{
    /// <summary>A new, empty census for each test, under a folder of its own.</summary>
    public abstract class TestCensus
    {
        protected readonly Census Census;
        protected readonly MqCensusSessionCore Session = new MqCensusSessionCore();
        /// <summary>
        /// A new GUID per test object keeps each test's census files apart from every other test's.
        /// </summary>
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "ri-tests", Guid.NewGuid().ToString("N"));

        protected TestCensus()
        {
            Directory.CreateDirectory(Folder);
            // The folder has to exist before the census is reset onto it.
            Census = Census.Reset(Folder);
            // GraphTenant is static, so users and groups left by an earlier test are cleared here.
            Microsoft.Graph.GraphTenant.Clear();
        }

        protected VNProject Assets { get { return Census.Projects.Get(VNProject.ProjTemplate.TMPLT_ASSETS); } }

        protected VNProject Users { get { return Census.Projects.GetUsersProject(); } }

        protected static void Map(ImportRule rule, string externalName, Field field, bool createChoiceValIfMissing = false)
        {
            // Each mapping is appended, so the call order sets its index in rule.MappedFields.
            rule.MappedFields.Add(new MappedField(new MqCensusSessionCore(), rule.ID) { ExternalFieldName = externalName, FieldID = field.ID, CreateChoiceValIfMissing = createChoiceValIfMissing });
        }

        /// <summary>Adds a record with the pairs of field and value.</summary>
        protected static DtsRecord AddRecord(VNProject project, params object[] fieldsAndValues)
        {
            FieldValueCollection values = project.FieldValuesToSave();
            // Reads the arguments two at a time as a field followed by its value, so an odd count
            // would run past the end of the array.
            for (int i = 0; i < fieldsAndValues.Length; i += 2)
                values.Add((Field)fieldsAndValues[i], fieldsAndValues[i + 1]);
            return project.Records.Add(values);
        }
    }
}
