/*
 * Rewrites a spreadsheet's asset rows in place so that the location, asset type and
 * allocated-person cells hold record IDs instead of the text typed in the sheet. ConvertAll visits
 * each DataRow once. For each of the three fields it finds the column mapped to it in the rule's
 * MappedFields, looks the text up in the session's locations, the project's asset types or the
 * session's user accounts, and writes the result back into the same cell. Location runs first
 * because a matched location can also fill an empty allocated-person cell, which the person step
 * later reads.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using System.Data;
using System.Linq;

namespace RecordImporter
{
	/// <summary>
	/// Replaces display values in asset rows with record IDs for location, asset type and allocated
	/// person, in place in the DataTable. A mapped column that the table lacks is skipped.
	/// </summary>
	internal class ExcelAssetsDataConverter : ExcelDataConverter
	{
		public void ConvertAll(DataTable records, VNProject project, ImportRule rule)
		{
			try
			{
				//***********************************************
				//Check for any lookups/conversions that need to happen on the records
				//***********************************************

				//Location
				var locField = project.Fields.GetField(Asset.DtsFields.Location);
				if (records != null)
				{
					foreach (DataRow record in records.Rows)
					{
						// Only the first mapping for the location field is used; with none, the
						// row's location text is left untouched.
						var locMappedField = rule.MappedFields.Where(f => f.FieldID == Asset.DtsFields.Location.ID).FirstOrDefault();
						if (locMappedField != null)
						{
							var locVal = VNDBUtils.VNDataRow.Get(record, locMappedField.ExternalFieldName);
							EventLog.LogInformation("ExcelAssetsDataConverter.ConvertAll Before convert, loc value = " + locVal);
							// An empty location cell is not looked up and is not written back.
							if (locVal != "")
							{
								var locs = project.Session.Locations;
								EventLog.LogInformation("Looking by name for " + locVal);
								// A lookup by any key of the existing locations comes first, and
								// FindMatchOrCreateInLevel is called only when that finds nothing.
								var loc = locs.FirstWithAnyKey(locVal);
								if (loc == null)
								{
									EventLog.LogInformation("Looking by alias for " + locVal);
									loc = locs.FindMatchOrCreateInLevel(locVal, null, locField, false);
								}
								if (loc != null)
								{
									locVal = loc.ID.ToString();
									var allocatedMappedField = rule.MappedFields.Where(f => f.FieldID == Asset.DtsFields.Allocated_To_Person.ID).FirstOrDefault();
									if (allocatedMappedField != null && VNDBUtils.VNDataRow.ColumnExists(record, allocatedMappedField.ExternalFieldName))
									{
										var allocatedVal = VNDBUtils.VNDataRow.Get(record, allocatedMappedField.ExternalFieldName);
										// An allocated cell that is empty or holds the none
										// macro's name is set to the built-in Assigned to Location
										// user's name, which the person step below then reads and
										// converts like any other name.
										if (allocatedVal == UserMacros.None.Name || string.IsNullOrEmpty(allocatedVal))
										{
											record[allocatedMappedField.ExternalFieldName] = UserAccount.BuiltinUsers.Assigned_to_Location.Name;
										}
									}
								}
								// This write happens whether or not a location was found: a match
								// replaces the text with the location's ID, while an unmatched
								// name goes back into the cell unchanged.
								record[locMappedField.ExternalFieldName] = locVal;
								EventLog.LogInformation("ExcelAssetsDataConverter.ConvertAll, After convert, loc value = " + record[locMappedField.ExternalFieldName].IfNull());
							}
						}

						//Asset Type
						var assetTypeMappedField = rule.MappedFields.Where(f => f.FieldID == Asset.DtsFields.AssetType.ID).FirstOrDefault();
						// Unlike the location step, this one checks that the mapped column exists
						// in the row before reading it.
						if (assetTypeMappedField != null && VNDBUtils.VNDataRow.ColumnExists(record, assetTypeMappedField.ExternalFieldName))
						{
							EventLog.LogInformation("ExcelAssetsDataConverter.ConvertAll Before convert, asset type value = " + record[assetTypeMappedField.ExternalFieldName].IfNull());
							var assetTypeVal = VNDBUtils.VNDataRow.Get(record, assetTypeMappedField.ExternalFieldName);
							if (assetTypeVal != "")
							{
								// A new AssetTypeCollection is built for each row; an asset type
								// that Get cannot find leaves the text as it was.
								var assetType = new AssetTypeCollection(project).Get(assetTypeVal);
								if (assetType != null)
								{
									assetTypeVal = assetType.ID.ToString();
								}
							}
							record[assetTypeMappedField.ExternalFieldName] = assetTypeVal;
							EventLog.LogInformation("ExcelAssetsDataConverter.ConvertAll, After convert, asset type value = " + record[assetTypeMappedField.ExternalFieldName].IfNull());
						}

						//Allocated To person
						var personMappedField = rule.MappedFields.Where(f => f.FieldID == Asset.DtsFields.Allocated_To_Person.ID).FirstOrDefault();
						if (personMappedField != null && VNDBUtils.VNDataRow.ColumnExists(record, personMappedField.ExternalFieldName))
						{
							EventLog.LogInformation("ExcelAssetsDataConverter.ConvertAll Before convert, allocated to person value = " + record[personMappedField.ExternalFieldName].IfNull());
							var allocatedVal = VNDBUtils.VNDataRow.Get(record, personMappedField.ExternalFieldName);
							// Only text that is non-empty, is neither the none macro's name nor
							// its ID, and is not already numeric is looked up among the user
							// accounts. For example, a cell holding 42 skips the lookup and keeps
							// 42, and an unknown name stays as written.
							if (allocatedVal != "")
							{
								if (allocatedVal != UserMacros.None.Name)
								{
									if (allocatedVal != UserMacros.None.ID.ToString())
									{
										if (!allocatedVal.IsNumeric())
										{
											var user = project.Session.UserAccounts.FirstWithAnyKey(allocatedVal);
											if (user != null)
											{
												allocatedVal = user.ID.ToString();
											}
										}
									}
								}
							}
							record[personMappedField.ExternalFieldName] = allocatedVal;
							EventLog.LogInformation("ExcelAssetsDataConverter.ConvertAll, After convert, allocated to person value = " + record[personMappedField.ExternalFieldName].IfNull());
						}
					}
				}
			}
			catch (Exception ex)
			{
				// One exception ends conversion of all remaining rows, and it is passed on so that
				// the caller does not import a partly converted table.
				EventLog.LogError(ex);
				throw;
			}
		}
	}
}
