/*
 * Unit tests for the PowerSchool, Google and JSON helpers, each run against the fresh census that
 * TestCensus sets up. One helper builds a small PowerSchool table and an import rule for every
 * PowerSchool case. The other tests call a converter or a static method directly. The expected
 * values then show how IDs, locations, teachers, categories, group lists and desk locations come
 * out.
 */
using System.Data;
using System.Linq;
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using MqCenCore;
using Newtonsoft.Json;
using RecordImporter.Entities;
using Xunit;

namespace RecordImporter.Tests
{
    public class InternalPartsTests : TestCensus
    {
        /// <summary>
        /// Builds a four-column table from the given rows, maps each column to a user field, and
        /// converts the table in place. The Category default comes from categoryDefault, and the
        /// converter runs with the given school, which may be null.
        /// </summary>
        private DataTable ConvertPowerSchoolRows(string categoryDefault, VNLocation school, params string[][] rows)
        {
            var rule = new ImportRule(40, "PowerSchool", ImportRule.ImportEntityType.DTUsers, ImportRule.SourceSystemType.Excel);
            rule.DefaultValues.Add(new DefaultValueField { FieldID = UserAccount.DtsFields.Category.ID, DefaultValue = categoryDefault });
            Map(rule, "id", UserAccount.DtsFields.ExternalID_PowerSchool);
            Map(rule, "school", UserAccount.DtsFields.Location);
            Map(rule, "teacher", UserAccount.DtsFields.Homeroom_Teacher);
            Map(rule, "staff_type", UserAccount.DtsFields.Category);
            // The columns are added in the same order as the values in each row array, so row[0]
            // is the id, row[1] the school, and so on.
            var table = new DataTable();
            foreach (string col in new[] { "id", "school", "teacher", "staff_type" })
                table.Columns.Add(col);
            foreach (string[] row in rows)
                table.Rows.Add(row);
            // ConvertAll writes into the same DataTable, so the caller reads the converted values
            // from the table it gets back.
            new PowerSchoolDataConverter().ConvertAll(table, Session, rule, school);
            return table;
        }

        [Fact]
        public void PowerSchoolDataConverter_PrefixesIDs_SetsTheSchool_LooksUpTeachers_AndMapsStaffTypes()
        {
            // The Category choice values are shared through the static DtsFields, so they are
            // cleared to keep values left by other tests from changing the category results.
            UserAccount.DtsFields.Category.ChoiceValues.Clear();
            var district = new VNLocation { ID = 1, Name = "District" };
            var school = new VNLocation { ID = 2, Name = "North School", Parent = district };
            Census.Locations.AddRange(new[] { district, school });
            // Both users are named Smith but sit at different locations (3 and 2), so the teacher
            // lookup must pick the Smith whose location is the converted school (ID 2).
            AddRecord(Users, UserAccount.DtsFields.UserName, "osmith", UserAccount.DtsFields.Last_Name, "Smith", UserAccount.DtsFields.Category, 3, UserAccount.DtsFields.Location, 3);
            AddRecord(Users, UserAccount.DtsFields.UserName, "jsmith", UserAccount.DtsFields.Last_Name, "Smith", UserAccount.DtsFields.Category, 3, UserAccount.DtsFields.Location, 2);

            DataTable students = ConvertPowerSchoolRows("1", school, new[] { "1042", "old", "Smith", "1" }, new[] { "", "old", "Jones", "4" });

            // With default "1" and North School: "1042" becomes "s1042", the school becomes the
            // full path "District\North School", "Smith" becomes jsmith (the Smith at location 2),
            // and staff type "1" becomes "3".
            Assert.Equal(new object[] { "s1042", "District\\North School", "jsmith", "3" }, students.Rows[0].ItemArray);
            // An empty id stays empty, "Jones" matches no user and becomes "", and staff type "4"
            // becomes "2".
            Assert.Equal(new object[] { "", "District\\North School", "", "2" }, students.Rows[1].ItemArray);
            // With default "2" the prefix is "t". With a null school, the school and teacher
            // columns are left as they came.
            Assert.Equal(new object[] { "t1042", "old", "Smith", "2" }, ConvertPowerSchoolRows("2", null, new[] { "1042", "old", "Smith", "2" }).Rows[0].ItemArray);
            // A category default that is not a number makes the conversion throw FormatException.
            Assert.Throws<System.FormatException>(() => ConvertPowerSchoolRows("Student", null, new[] { "1042", "old", "Smith", "2" }));
        }

        [Fact]
        public void SingleOrArrayConverter_GivesAListForASingleObjectAndForAnArray()
        {
            // "student" holds a single object here and an array on the next line, and both are
            // expected to come out as a list of students.
            Assert.Equal(new[] { "1" }, JsonConvert.DeserializeObject<PowerSchool.PowerSchoolStudentContainer>("{\"students\":{\"student\":{\"id\":\"1\"}}}").students.student.Select(s => s.id));
            Assert.Equal(new[] { "1", "2" }, JsonConvert.DeserializeObject<PowerSchool.PowerSchoolStudentContainer>("{\"students\":{\"student\":[{\"id\":\"1\"},{\"id\":\"2\"}]}}").students.student.Select(s => s.id));
            // The staff object is single, but its school_affiliation is an array, so both shapes
            // can occur in one document.
            PowerSchool.PowerSchoolStaffDetail staff = JsonConvert.DeserializeObject<PowerSchool.PowerSchoolStaffContainer>("{\"staffs\":{\"staff\":{\"id\":\"7\",\"school_affiliations\":{\"school_affiliation\":[{\"school_id\":\"2\"},{\"school_id\":\"3\"}]}}}}").staffs.staff.Single();
            Assert.Equal(new[] { "2", "3" }, staff.school_affiliations.school_affiliation.Select(a => a.school_id));
            Assert.Equal(new[] { "North" }, JsonConvert.DeserializeObject<PowerSchool.PowerSchoolSchoolContainer>("{\"schools\":{\"school\":{\"name\":\"North\"}}}").schools.school.Select(s => s.name));
            // The single _field object is also read as a one-item list.
            Assert.Equal(new[] { "grade" }, JsonConvert.DeserializeObject<PowerSchool.PowerSchoolTableExtension>("{\"_field\":{\"name\":\"grade\",\"value\":\"5\"}}")._field.Select(f => f.name));
        }

        [Fact]
        public void GoogleUser_GetVZGroups_JoinsTheMappedGoogleGroupsWithTheGroupsOfTheOU()
        {
            var rule = new ImportRule(50, "Google users", ImportRule.ImportEntityType.DTUsers, ImportRule.SourceSystemType.Google);
            // The OU paths are mapped level by level, so a user in a sub-OU can pick up the group
            // of each ancestor path.
            rule.MappedGroups.List.Add(new MappedEntity { ExternalName = "/Students", InternalName = "Students" });
            rule.MappedGroups.List.Add(new MappedEntity { ExternalName = "/Students/Grade1", InternalName = "Grade 1" });
            var directory = new DirectoryService();
            directory.AllGroups.Add(new Group { Id = "g1", Name = "Chess Club", Email = "chess@example.org" });
            directory.AllGroups.Add(new Group { Id = "g2", Name = "Choir", Email = "choir@other.org" });
            directory.GroupMembers["g1"] = new[] { "u1" }.ToList();
            directory.GroupMembers["g2"] = new[] { "u1" }.ToList();
            var user = new GoogleUser();

            // With no directory only the OU path counts: "/Students/Grade1" gives its parent
            // "Students" first, then "Grade 1".
            Assert.Equal("Students;Grade 1", user.GetVZGroups("/Students/Grade1", "u1", rule, "example.org", null));

            rule.MappedGroups.List.Add(new MappedEntity { ExternalName = "Chess Club", InternalName = "Chess" });
            rule.MappedGroups.List.Add(new MappedEntity { ExternalName = "Choir", InternalName = "Singers" });
            // Choir is left out because its email domain (other.org) differs from "example.org".
            // Google groups come before the OU groups. "/Students/Grade2" is unmapped, so only
            // "Students" is added.
            Assert.Equal("Chess;Students", user.GetVZGroups("/Students/Grade2", "u1", rule, "example.org", directory));
            // "/Staff" maps to nothing, so the Google part is followed by a bare separator.
            Assert.Equal("Chess;", user.GetVZGroups("/Staff", "u1", rule, "example.org", directory));
            Assert.Equal("", user.GetVZGroups("/Staff", "u2", rule, "example.org", directory));
            // GetGoogleGroups gives null, not an empty list, both for a user in no group and when
            // there is no directory.
            Assert.Null(user.GetGoogleGroups("u2", "example.org", directory));
            Assert.Null(user.GetGoogleGroups("u1", "example.org", null));
        }

        [Fact]
        public void GoogleLocation_ConvertTo_CopiesTheFields_ClearsADeskArea_AndTakesTheOrganizationCountry()
        {
            var organization = new OrganizationAccount { Name = "District", Country = "Canada" };

            LocationBase loc = GoogleLocation.ConvertTo(new UserLocation { Area = "Toronto", BuildingId = "B1", FloorName = "2", FloorSection = "East", DeskCode = "D7" }, organization);

            // Area becomes City, BuildingId becomes Building_School, FloorName becomes Floor,
            // FloorSection becomes Room and DeskCode becomes RoomSubLocation. The country comes
            // from the organization, not from the user location.
            Assert.Equal(new[] { "Canada", "Toronto", "B1", "2", "East", "D7" }, new[] { loc.Country, loc.City, loc.Building_School, loc.Floor, loc.Room, loc.RoomSubLocation });
            // An Area of "desk" in any letter case leaves City empty.
            Assert.Equal("", GoogleLocation.ConvertTo(new UserLocation { Area = "DeSk" }, organization).City);
        }
    }
}
