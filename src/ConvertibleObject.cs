using ADODB;
using MqCenCore;
using MqUtilsNET;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace RecordImporter
{
	/// <summary>
	/// Wraps one object so its public properties can be written as a new row of an ADODB recordset,
	/// with the converter deciding whether the row is added and how special fields are stored.
	/// </summary>
	internal class ConvertibleObject<T>
	{
		private T _objToConvert;
		private IDataFieldConverter _converter;

		public ConvertibleObject(T objToConvert, IDataFieldConverter converter)
		{
			_objToConvert = objToConvert;
			_converter = converter;
		}

		public void ConvertToRecord(Recordset recordset, System.Reflection.PropertyInfo[] props)
		{
			try
			{
				//Only convert if there is a converter and the converter is able to validate adding a record for the passed object
				if (_converter != null && _converter.ValidateAdd<T>(_objToConvert))
				{
					// AddNew must come before the field copies so the values land on the new row;
					// Update then commits it.
					recordset.AddNew();
					CopyValuesToRS(recordset, props);
					recordset.Update();
				}
			}
			catch (Exception ex)
			{
				// Errors are logged and swallowed, so a failed row never stops the caller's loop
				// over the other objects.
				MqEventLog.LogError(ex);
			}
		}

		/// <summary>
		/// Each property is copied in its own try block, so one bad field is logged and the rest
		/// are still written.
		/// </summary>
		private void CopyValuesToRS(Recordset recordset, PropertyInfo[] props)
		{
			try
			{
				foreach (var property in props)
				{
					CopyPropertyValueToRS(recordset, property);
				}
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
			}
		}

		/// <summary>
		/// Properties with no same-named field in the recordset are skipped entirely, even if the
		/// converter would map them elsewhere.
		/// </summary>
		private void CopyPropertyValueToRS(Recordset recordset, PropertyInfo property)
		{
			try
			{
				bool normalConvert = true;
				if (recordset.FieldExistsInRec(property.Name))
				{
					object val = property.GetValue(_objToConvert); //Get value from object being converted to a record

					string result = "";
					string columnName = property.Name;
					string mappedFieldName = "";

					//Only perform special field conversion if an EntityDataConverter is used and it has conversion handlers for this field
					if (_converter != null && _converter.IsException(property))
					{
						// The converter may rename the target column through columnName and name a
						// second field to receive the same value.
						result = _converter.Convert<T>(_objToConvert, val, property, recordset, ref columnName, out mappedFieldName);
						normalConvert = false; //Indicate that a special conversion adjusted the store value and in that case the value is not gotten directly by treating it as a primitive and converting it as such
					}

					if (normalConvert)
					{
						if (val != null)
						{
							switch (GetValueType(val))
							{
								case DataType.CollectionType:
									//For collections get only the first value in the collecion then treat it as a string

									result = ManageCollectionTypes(_objToConvert, property, val);
									break;
								case DataType.DateTimeType:
									result = ((DateTime)val).ToShortDateString();
									break;
								case DataType.IntegerType:
									result = ((int)val).ToString();
									break;
								case DataType.StringType:
									result = val.ToString();
									break;
								// Values of any other type, such as bool or decimal, leave result
								// empty, so the field is written as an empty string.
								default:
									break;
							}
						}
						else
						{
							result = string.Empty;
						}
					}

					// Every value, converter results included, passes through
					// RemoveSpecialCharacters, which returns it unchanged, before it is stored.
					result = Converter.RemoveSpecialCharacters(result);

					if (recordset.FieldExistsInRec(columnName))
					{
						recordset.Fields[columnName].Value = result;
					}
					else
					{
						MqEventLog.LogWarning("[" + columnName + "] doesn't exist in the target recordset.");
					}

					// Only set when a special conversion ran; the same cleaned value is written to
					// both fields.
					if (!string.IsNullOrEmpty(mappedFieldName))
					{
						if (recordset.FieldExistsInRec(mappedFieldName))
						{
							recordset.Fields[mappedFieldName].Value = result;
						}
						else
						{
							MqEventLog.LogWarning("[" + mappedFieldName + "] doesn't exist in the target recordset.");
						}
					}
				}
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
			}
		}

		private DataType GetValueType(object value)
		{
			// The list check comes first because a List<string> would otherwise fall through to
			// Unknown.
			if (IsList(value))
				return DataType.CollectionType;

			if (value.GetType() == typeof(DateTime))
				return DataType.DateTimeType;

			if (value.GetType() == typeof(int))
				return DataType.IntegerType;

			if (value.GetType() == typeof(string))
				return DataType.StringType;

			return DataType.Unknown;

		}

		private bool IsList(object value)
		{
			return value is IList || IsGenericList(value);
		}

		private bool IsGenericList(object value)
		{
			var type = value.GetType();

			return type.IsGenericType && (typeof(List<>) == type.GetGenericTypeDefinition());
		}

		/// <summary>
		/// Returns the first element's ToString(), or an empty string for an empty list or a first
		/// element that is not a string.
		/// </summary>
		private string ManageCollectionTypes(object obj, PropertyInfo property, object value)
		{
			string result = string.Empty;

			IList list = value as IList;
			if (list.Count > 0)
			{
				//Cast the collection to a generic collection of values and get the 1st item
				var item = list.Cast<object>().FirstOrDefault();
				//Attempt to cast it into a string and get the value if it can be cast into a string
				if (TryCast(item, out string _))
				{
					result = item.ToString();
				}
			}

			return result;
		}

		private static bool TryCast<TTarget>(object obj, out TTarget result)
		{
			if (obj is TTarget)
			{
				result = (TTarget)obj;
				return true;
			}
			result = default(TTarget);
			return false;
		}

		private enum DataType
		{
			IntegerType,
			StringType,
			CollectionType,
			DateTimeType,
			Unknown
		}
	}
}
