/*
 * Adds in-memory field mappings for spreadsheet columns that an import rule does not map, so that
 * the conversion and import steps that read the rule's MappedFields also see them.
 */
using System;
using System.Data;
using MqCenCore;
using MqUtilsNET;

namespace RecordImporter
{
	internal class ExcelDataConverter
	{
		public void LoadAdditionalMappings(DataTable records, VNProject tgtProject, ImportRule rule)
		{
			try
			{
				if (records != null)
				{
					foreach (DataColumn col in records.Columns)
					{
						if (!rule.MappedFields.Exists(x => x.ExternalFieldName == col.ColumnName))//Non-standard field detected, get it's mapping
						{
							EventLog.LogWarning("There is no mapping for " + col.ColumnName + " in the " + rule.Name + " import rule field mappings.");
							if (tgtProject != null)
							{
								// A column is matched to a project field by its header text; when
								// no field matches, the warning above is the only effect.
								var tgtFld = tgtProject.Fields.GetField(col.ColumnName, true);
								if (tgtFld != null)
								{
									var mappedField = new MappedField(tgtProject.Session, rule.ID);
									mappedField.ExternalFieldName = col.ColumnName;
									mappedField.FieldID = tgtFld.ID;
									EventLog.LogInformation("Adding mapping in memory for " + col.ColumnName + " to " + tgtFld.ID);
									rule.MappedFields.Add(mappedField);
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Errors are logged and not rethrown, so conversion still runs with whatever
				// mappings were added before the failure.
				EventLog.LogError(ex);
			}
		}
	}
}
