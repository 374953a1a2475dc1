using MqCenCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace RecordImporter
{  
    /// <summary>
    /// Converts one source field into its target value and may name an extra target field to fill.
    /// </summary>
    public interface IDataFieldConverter
    {
       
        /// <summary>
        /// The list of fields from MetadataAdmin that are required for this converter. The actual physical data is found in the hrit table.
        /// </summary>
        List<MappedField> RequiredMappedFields { get; }     
       
        /// <summary>
        /// "True" if the data field should not be processed by the converter, otherwise, "False".
        /// </summary>
        /// <param name="sourcePropInfo">The property info for the data field.</param>
        /// <returns>True if data field is exception.</returns>
        bool IsException(PropertyInfo sourcePropInfo);          
        /// <summary>
        /// targetFieldName is ref, so the converter can redirect the value to another field;
        /// additionalTargetFieldName must be assigned on every return path.
        /// </summary>
        string Convert<T>(T sourceObj, Object sourceValue, PropertyInfo sourcePropInfo, Object targetConvertedValues, ref string targetFieldName, out String additionalTargetFieldName);
        bool ValidateAdd<T>(T sourceObj);
    }
}
