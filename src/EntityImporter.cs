using System.Collections.Generic;
using MqCenCore;
using RecordImporter.Enums;

namespace RecordImporter
{
     /// <summary>
    /// Interface declaration for the entity importer.
    /// </summary>
    /// <typeparam name="T">The type of source entities to import.</typeparam>
    interface IEntityImporter<T>
    {
        /// <summary>
        /// Initializes the import process.
        /// </summary>
        /// <returns>True for success.</returns>
        bool InitializeImport();

        /// <summary>
        /// Imports the source entities to the target destination(s).
        /// </summary>
        /// <param name="entitiesToImport">The source entities collection.</param>
        void Import(List<T> entitiesToImport);

        /// <summary>
        /// Finalizes the import process. This is performed after all entities are processed.
        /// </summary>
        void FinalizeImport();
    }

    public interface IExternalEntityActionExecuter
    {
        /// <summary>
        /// Moves the external entity identified by externalID into the organisational unit newOU
        /// under the given rule; the return value reports success.
        /// </summary>
        bool UpdateOU(string externalID, string newOU, ImportRule importRule);
    }
}
