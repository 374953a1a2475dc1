using System.Reflection;

namespace RecordImporter
{
    /// <summary>
    /// Reads the public properties of source objects by their external field names.
    /// </summary>
    static class ObjectPropertiesCollection
    {
        /// <summary>
        /// The value of the property named propName, matched without regard to case; null when the
        /// object is null or has no such property.
        /// </summary>
        public static object GetPropValue(string propName, object srcObject)
        {
            if (srcObject == null || string.IsNullOrEmpty(propName))
                return null;

            PropertyInfo property = srcObject.GetType().GetProperty(propName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            return property?.GetValue(srcObject);
        }
    }
}
