/*
 * Rewrites a table of PowerSchool rows in place before import. The Category default in the rule
 * decides a prefix for external IDs. Each row then gets a prefixed PowerSchool ID. When a school
 * is given, the row's location becomes the school's full name, and the homeroom teacher's last
 * name becomes the user name of a matching teacher. The staff type is mapped to a category.
 * Finally, every column goes through UserDataConverter. Errors are logged and rethrown.
 * PowerSchoolFee holds three IDs, and its CreateInPS returns the constant 1.
 */
using ExcelDataReader.Log;

using MqCenCore;
using MqUtilsNET;

using System;
using System.Data;
using System.Linq;
using static MqUtilsNET.MqEventLog;

namespace RecordImporter
{
    class PowerSchoolDataConverter
    {

        /// <summary>
        /// The Teacher value, 1, is the staff type that the switch below turns into the Teacher
        /// category.
        /// </summary>
        private enum PSStaffType
        {
            NotAssigned = 0,
            Teacher = 1,
            Staff = 2,
            LunchStaff = 3,
            Substitute = 4,
        }

        public void ConvertAll(DataTable records, MqCensusSessionCore session, ImportRule rule, VNLocation schoolLocation)
        {
            try
            {
                UserAccount.CategoryEnum userCategory;
                string userIDPrefix = "";
                UserDataConverter dataConverter = new UserDataConverter(session);
                dataConverter.ImportRule = rule;
                // This null check guards only the prefix lookup. The row loop reads
                // rule.MappedFields directly, so rule must be set whenever records has rows.
                if (rule!=null)
                {
                    //Get category default
                    MqCenCore.DefaultValueField catDefault = rule.DefaultValues.Find(x => x.FieldID == MqCenCore.UserAccount.DtsFields.Category.ID);
                    if (catDefault != null)
                    {
                        // The default is parsed as an int; a non-numeric default throws, the table
                        // is left unconverted and the caller gets the exception.
                        userCategory = (UserAccount.CategoryEnum)int.Parse(catDefault.DefaultValue);
                        // Student gives "s", Staff gives "t", and any other category leaves the
                        // prefix empty.
                        if (userCategory == UserAccount.CategoryEnum.Student)
                        {
                            userIDPrefix = "s";
                        }
                        else if (userCategory == UserAccount.CategoryEnum.Staff)
                        {
                            userIDPrefix = "t";
                        }
                    }
                }
                if (records != null)
                {
                    MappedField extIdMf = null;
                    // Without a prefix, the PowerSchool ID field is not looked up, and IDs stay as
                    // they are.
                    if (userIDPrefix != "")
                    {
                        extIdMf = rule.MappedFields.Where(f => f.FieldID == MqCenCore.UserAccount.DtsFields.ExternalID_PowerSchool.ID).FirstOrDefault();
                    }
                    //check each row to change column value if need
                    foreach (System.Data.DataRow row in records.Rows)
                    {
                        //external id value
                        if (extIdMf != null)
                        {
                            string val = MqCenUtils.IfNull(row[extIdMf.ExternalFieldName]);
                            if (val != "")
                            {
                                MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll Before convert, external ID value = " + val, m_logEvents: EventLogLevel.All, sMethod: "ConvertAll");
                                // Example: with a Student default, "1024" becomes "s1024".
                                // Converting the same table twice would prefix again and give
                                // "ss1024".
                                row[extIdMf.ExternalFieldName] = userIDPrefix + val;
                                MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll After convert, external ID value = " + userIDPrefix + val, m_logEvents: EventLogLevel.All, sMethod: "ConvertAll");
                            }
                        }
                        if (schoolLocation != null)
                        {
                            MappedField webLocMF = rule.MappedFields.Where(f => f.FieldID == MqCenCore.UserAccount.DtsFields.Location.ID).FirstOrDefault();
                            if (webLocMF != null)
                            {
                                MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll Before convert, loc value = " + MqCenUtils.IfNull(row[webLocMF.ExternalFieldName]), m_logEvents: EventLogLevel.All, sMethod: "ConvertAll");
                                // The school's name replaces whatever the row held. Every row gets
                                // the same value.
                                string locValue = schoolLocation.ResolveFullName(3);
                                row[webLocMF.ExternalFieldName] = locValue;
                                MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll, After convert, loc value = " + MqCenUtils.IfNull(row[webLocMF.ExternalFieldName]), m_logEvents: EventLogLevel.All, sMethod: "ConvertAll");
                            }

                            //teacher data field: look up the teacher by last name at schoolLocation and store the user name
                            MappedField teacherMF = rule.MappedFields.Where(f => f.FieldID == MqCenCore.UserAccount.DtsFields.Homeroom_Teacher.ID).FirstOrDefault();
                            if (teacherMF != null)
                            {
                                string val = MqCenUtils.IfNull(row[teacherMF.ExternalFieldName]);
                                if (val != "")
                                {
                                    string teacher = "";
                                    MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll Before convert, teacher value = " + val, m_logEvents: EventLogLevel.All, sMethod: "ConvertAll");
                                    if (schoolLocation != null)
                                    {
                                        // When no teacher matches, teacher stays "" and the column
                                        // is cleared instead of keeping the last name.
                                        teacher = LookupTeacher(val, session, schoolLocation.ID);
                                    }
                                    row[teacherMF.ExternalFieldName] = teacher;
                                    MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll, After convert, teacher value = " + MqCenUtils.IfNull(row[teacherMF.ExternalFieldName]), m_logEvents: EventLogLevel.All, sMethod: "ConvertAll");
                                }
                            }

                        }

                        //convert staff type to category: teachers become Teacher, all others Staff
                        MappedField userCatMF = rule.MappedFields.Where(f => f.FieldID == MqCenCore.UserAccount.DtsFields.Category.ID).FirstOrDefault();
                        if (userCatMF != null)
                        {
                            // The existence check keeps a rule that maps a category to a column
                            // absent from the table from throwing.
                            if (VNDBUtils.VNDataRow.ColumnExists(row, userCatMF.ExternalFieldName))
                            {
                                string staffType = VNDBUtils.VNDataRow.Get(row, userCatMF.ExternalFieldName);
                                
                                if (staffType != "")
                                {
                                    // Category values are stored as the enum's integer text.
                                    // Example: "1" becomes Teacher, while "3" falls back to Staff.
                                    string userCat = ((int)UserAccount.CategoryEnum.Staff).ToString();

                                    MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll Before convert, staff type value = "+  staffType, m_logEvents: EventLogLevel.All, sMethod: "ConvertAll");
                                    switch (staffType)
                                    {
                                        case "1":
                                            userCat = ((int)UserAccount.CategoryEnum.Teacher).ToString();
                                            break; 
                                    }
                                    
                                    row[userCatMF.ExternalFieldName] = userCat;
                                    MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll, After convert, staff type value = " + MqCenUtils.IfNull(row[userCatMF.ExternalFieldName]), m_logEvents: EventLogLevel.All, sMethod: "ConvertAll");
                                }
                            }
                        }
                        // The wrapper sees the values already rewritten above, so
                        // UserDataConverter works on the prefixed ID and the resolved names.
                        MappedDataRow mr = new MappedDataRow(rule.MappedFields, row);
                        foreach (DataColumn col in records.Columns)
                        {
                            // Columns are matched to mapped fields by caption, ignoring case. An
                            // unmapped column gets a null mf, which is still passed on.
                            MappedField mf = rule.MappedFields.FirstOrDefault(f => f.ExternalFieldName.ToLower() == col.Caption.ToLower());
                            dataConverter.ConvertMappedDataRowColumn(col, mr, mf);
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                // Rethrowing keeps the original stack, so the caller can stop the import, unlike
                // the Graph converter, which only logs.
                throw;
            }
        }

        /// <summary>
        /// Searches user accounts for one that matches the last name, the Teacher category and the
        /// location ID all together. It returns that account's Name, or "" when there is no match
        /// or the last name is empty.
        /// </summary>
        private string LookupTeacher(string teacherLastName, MqCensusSessionCore session, int schoolLocation)
        {
            string teacherUserName = "";
            if (teacherLastName != "")
            {
                var teacherUser = session.UserAccounts.FindFirst(
                                         MqCenCore.UserAccount.DtsFields.Last_Name.Name, teacherLastName,
                                         MqCenCore.UserAccount.DtsFields.Category.Name, (int)UserAccount.CategoryEnum.Teacher,
                                         MqCenCore.UserAccount.DtsFields.Location.Name, schoolLocation);
                if (teacherUser != null)
                {
                    teacherUserName = teacherUser.Name;
                }
                
            }
            return teacherUserName;
        }
    }
    class PowerSchoolFee
    {
        public int ID, SchoolID, StudentID;

        public int CreateInPS()
        {
            return 1;
        }

    }
}
