/*
 * Runs the Azure user import end to end against the in-memory GraphTenant, and also tests the
 * token cache and the field converters it uses. The constructor registers one Azure rule with five
 * field mappings and a "Teachers" to "Staff" group mapping. It also fills GraphTenant with three
 * users in one group. The import tests then check the records, group members and rule counters
 * after one or two runs. The converter tests push a one-row table through
 * ConvertMappedDataRowColumn and read back the first column.
 */
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Microsoft.Graph;
using MqCenCore;
using RecordImporter.Models;
using Xunit;

namespace RecordImporter.Tests
{
    public class MSGraphImporterTests : TestCensus
    {
        /// <summary>
        /// The rule carries the client ID, secret, tenant and a service URL with a {0} placeholder.
        /// The no-token test swaps this URL for one that points at a closed port.
        /// </summary>
        private readonly ImportRule _rule = new ImportRule(30, "Azure users", ImportRule.ImportEntityType.DTUsers, ImportRule.SourceSystemType.Azure) { ClientID = "client", SecretKey = "secret", TenantID = "tenant", ServiceURL = "https://login.microsoftonline.com/{0}" };
        private readonly UserGroup _staff = new UserGroup { Name = "Staff" };

        public MSGraphImporterTests()
        {
            File.WriteAllText(Census.LogonInfoFile, "User=importservice\nCenSessionFile=census.session\n");
            Census.ImportRules.Add(_rule);
            Census.UserGroups.Add(_staff);
            Census.Locations.Add(new VNLocation { ID = 1, Name = "North School" });
            // These five Map calls fix the MappedFields order (0 id, 1 userPrincipalName, 2 mail,
            // 3 officeLocation, 4 manager), and the converter test takes its mappings by those
            // indexes.
            Map(_rule, "id", UserAccount.DtsFields.ExternalID);
            Map(_rule, "userPrincipalName", UserAccount.DtsFields.UserName);
            Map(_rule, "mail", UserAccount.DtsFields.Email_1);
            Map(_rule, "officeLocation", UserAccount.DtsFields.Location);
            Map(_rule, "manager", UserAccount.DtsFields.Supervisor);
            // Members of the external "Teachers" group are expected to end up in the internal
            // "Staff" group.
            _rule.MappedGroups.List.Add(new MappedEntity { ExternalName = "Teachers", InternalName = "Staff" });
            GraphTenant.SignedInUser = new User { Id = "service", DisplayName = "Import Service" };
            var group = new Group { Id = "g-1", DisplayName = "Teachers" };
            for (int i = 1; i <= 3; i++)
            {
                var user = new User { Id = "u" + i, UserPrincipalName = "user" + i + "@example.org", OfficeLocation = "North School", DisplayName = "User " + i };
                GraphTenant.Users.Add(user);
                group.Members.Add(user);
            }
            ((User)group.Members[0]).Manager = group.Members[2];
            GraphTenant.Groups.Add(group);
            // With a page size of 2, the three members come back in two pages, so an import that
            // read only the first page would miss u3.
            GraphTenant.PageSize = 2;
        }

        private void StoreAccessToken(string token)
        {
            // The token is saved into the rule's own stored record, in its AccessToken field.
            FieldValueCollection values = _rule.DtsRecord.FieldValuesToSave();
            values.Add(ConfigurationItem.DtsFields.AccessToken, token);
            _rule.DtsRecord.Update(values);
        }

        private string[] UserValues(VNDBUtils.Field field)
        {
            // The census starts with one user record, as the tests expecting Single(Users.Records)
            // show, so that record is skipped and only imported users are compared.
            return Users.Records.Skip(1).Select(r => r.GetFieldValueS(field)).ToArray();
        }

        [Fact]
        public void ImportUsers_CreatesTheGroupMembersInTheInternalGroup_AndSynchronizesThemWhenDueAgain()
        {
            StoreAccessToken("token");

            new MSGraphImporter().ImportUsers();

            Assert.Equal(new[] { "u1", "u2", "u3" }, UserValues(UserAccount.DtsFields.ExternalID));
            Assert.Equal(new[] { "user1@example.org", "user2@example.org", "user3@example.org" }, UserValues(UserAccount.DtsFields.Email_1));
            // The office location "North School" is stored as its location ID, 1.
            Assert.Equal(new[] { "1", "1", "1" }, UserValues(UserAccount.DtsFields.Location));
            Assert.Equal(new[] { "User 3", "", "" }, UserValues(UserAccount.DtsFields.Supervisor));
            Assert.Equal(Users.Records.Skip(1).Select(r => r.ID), _staff.Members);
            // Counters after the first run: 3 added, 0 synchronized, 0 errors.
            Assert.Equal(new[] { 3, 0, 0 }, new[] { _rule.TotalAdded, _rule.TotalSynchronized, _rule.TotalErrors });

            // A second run over the same users must match the existing records: the count stays at
            // 4 (1 existing plus 3 imported), Staff keeps 3 members, and all 3 count as
            // synchronized.
            new MSGraphImporter().ImportUsers();

            Assert.Equal(4, Users.Records.Count);
            Assert.Equal(3, _staff.Members.Count);
            Assert.Equal(new[] { 0, 3, 0 }, new[] { _rule.TotalAdded, _rule.TotalSynchronized, _rule.TotalErrors });
        }

        [Fact]
        public void ImportUsers_WithoutAnAccessTokenAndNoTokenService_IsRefusedByGraph_AndImportsNothing()
        {
            // Binding to port 0 lets the system pick a free port. Stopping the listener leaves
            // that port closed, so any connection to the service URL is refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _rule.ServiceURL = "https://localhost:" + closedPort + "/{0}";

            new MSGraphImporter().ImportUsers();

            Assert.Single(Users.Records);
            Assert.Empty(_staff.Members);
            // A failed run leaves LastRun at DateTime.MinValue, so the rule is not marked as run.
            Assert.Equal(System.DateTime.MinValue, _rule.ScheduledTask.LastRun);
        }

        [Fact]
        public void ImportUsers_SkipsARuleThatIsNotDue()
        {
            StoreAccessToken("token");
            _rule.ScheduledTask.IntervalInMinutes = 60;
            // Last run 30 minutes ago with a 60-minute interval: the rule is not due yet, so
            // nothing is imported.
            _rule.ScheduledTask.LastRun = System.DateTime.Now.AddMinutes(-30);

            new MSGraphImporter().ImportUsers();

            Assert.Single(Users.Records);
        }

        [Fact]
        public void ADALTokenCache_KeepsOneEntryPerUser_AndReadsOnWhenItsEntryIsRemoved()
        {
            // The static token list is set to null first, so ReadItems has to create it.
            ApplicationDbContext.UserTokenCacheList = null;
            var cache = new ADALTokenCache("user-1");
            for (int i = 0; i < 2; i++)
            {
                // Two rounds for the same user must leave a single entry, not one per round.
                cache.HasStateChanged = true;
                cache.ReadItems();
            }
            Assert.Single(ApplicationDbContext.UserTokenCacheList);

            // After the entry is removed, ReadItems is expected not to add it back.
            ApplicationDbContext.UserTokenCacheList.Clear();
            cache.ReadItems();
            Assert.Empty(ApplicationDbContext.UserTokenCacheList);
        }

        private DataRow Convert(IImportRecordConverter converter, MappedField mappedField, params object[] columnsAndValues)
        {
            var table = new DataTable();
            for (int i = 0; i < columnsAndValues.Length; i += 2)
                table.Columns.Add((string)columnsAndValues[i]);
            table.Rows.Add(Enumerable.Range(0, columnsAndValues.Length / 2).Select(i => columnsAndValues[2 * i + 1]).ToArray());
            // Only the column named by the mapping's ExternalFieldName is converted, but the whole
            // row goes in through MappedDataRow, so the converter can read other columns such as
            // userPrincipalName or id.
            converter.ConvertMappedDataRowColumn(table.Columns[mappedField.ExternalFieldName], new MappedDataRow(_rule.MappedFields, table.Rows[0]), mappedField);
            return table.Rows[0];
        }

        private MappedField Mapping(VNDBUtils.Field field, string externalName, bool createChoiceValIfMissing)
        {
            // The mapping is built on the spot and not added to the rule, so it does not shift the
            // indexes of _rule.MappedFields.
            return new MappedField(Session, _rule.ID) { FieldID = field.ID, ExternalFieldName = externalName, CreateChoiceValIfMissing = createChoiceValIfMissing };
        }

        [Fact]
        public void MSGraphDataConverter_FillsLocationEmailSupervisorAndOrganizationFromTheDirectory()
        {
            var client = new GraphServiceClient(new AzureAuthenticationProvider("client", "secret", _rule.ServiceURL, "tenant", "token"));
            var converter = new MSGraphDataConverter(Session, client, _rule);
            MappedField location = _rule.MappedFields[3], mail = _rule.MappedFields[2], manager = _rule.MappedFields[4];
            Census.Organizations.Add(new OrganizationAccount { ID = 1, Name = "Old Org" });

            // A known location name is replaced by its ID. An unknown name such as "Nowhere" is
            // kept as text.
            Assert.Equal("1", Convert(converter, location, "officeLocation", "North School")[0]);
            Assert.Equal("Nowhere", Convert(converter, location, "officeLocation", "Nowhere")[0]);
            // An empty mail falls back to userPrincipalName. A mail that is present is kept.
            Assert.Equal("a@example.org", Convert(converter, mail, "mail", "", "userPrincipalName", "a@example.org")[0]);
            Assert.Equal("b@example.org", Convert(converter, mail, "mail", "b@example.org", "userPrincipalName", "a@example.org")[0]);
            // An empty manager is filled by looking up the row's id in the directory: u1 gives
            // "User 3", and u2, who has no manager, gives "".
            Assert.Equal("User 3", Convert(converter, manager, "manager", "", "id", "u1")[0]);
            Assert.Equal("", Convert(converter, manager, "manager", "", "id", "u2")[0]);
            // Without CreateChoiceValIfMissing, an unknown organization stays as text and is not
            // created.
            Assert.Equal("New Org", Convert(converter, Mapping(UserAccount.DtsFields.Organization, "companyName", false), "companyName", "New Org")[0]);
            // An existing organization is expected to come back as its name, while a newly created
            // one (next line) comes back as its new ID "2". Only one organization is added
            // overall.
            Assert.Equal("Old Org", Convert(converter, Mapping(UserAccount.DtsFields.Organization, "companyName", true), "companyName", "Old Org")[0]);
            Assert.Equal("2", Convert(converter, Mapping(UserAccount.DtsFields.Organization, "companyName", true), "companyName", "New Org")[0]);
            Assert.Equal(new[] { "Old Org", "New Org" }, Census.Organizations.Select(o => o.Name));
        }

        [Fact]
        public void UserDataConverter_CreatesMissingRolesOnlyWhenAllowed_AndReplacesAChoiceAliasByItsName()
        {
            var converter = new UserDataConverter(Session) { ImportRule = _rule };
            Census.Roles.Add(new Role { ID = 1, Kind = Role.Type.Dept, Name = "Science" });
            // Student gets the alias "Pupil", and the category checks below use this as the only
            // Category choice.
            var student = new VNDBUtils.ChoiceValue { ID = (int)UserAccount.CategoryEnum.Student, Name = "Student" };
            student.Aliases.Add("Pupil");
            UserAccount.DtsFields.Category.ChoiceValues.Clear();
            UserAccount.DtsFields.Category.ChoiceValues.Add(student);

            // An existing department keeps its name. A missing one is created only when allowed,
            // and then its new ID is returned ("2" for Art).
            Assert.Equal("Science", Convert(converter, Mapping(UserAccount.DtsFields.Department, "department", true), "department", "Science")[0]);
            Assert.Equal("2", Convert(converter, Mapping(UserAccount.DtsFields.Department, "department", true), "department", "Art")[0]);
            Assert.Equal("Music", Convert(converter, Mapping(UserAccount.DtsFields.Department, "department", false), "department", "Music")[0]);
            // The job title gets ID "3", after Science (1) and Art (2), so the role IDs run on
            // across kinds.
            Assert.Equal("3", Convert(converter, Mapping(UserAccount.DtsFields.JobTitle, "jobTitle", true), "jobTitle", "Teacher")[0]);
            Assert.Equal("Clerk", Convert(converter, Mapping(UserAccount.DtsFields.JobTitle, "jobTitle", false), "jobTitle", "Clerk")[0]);
            Assert.Equal(new[] { "Dept Science", "Dept Art", "JobClass Teacher" }, Census.Roles.Select(r => r.Kind + " " + r.Name));
            // The alias is matched regardless of case ("pupil" to "Student"). A value with no
            // choice or alias, such as "Adult", passes through unchanged.
            Assert.Equal("Student", Convert(converter, Mapping(UserAccount.DtsFields.Category, "category", false), "category", "pupil")[0]);
            Assert.Equal("Adult", Convert(converter, Mapping(UserAccount.DtsFields.Category, "category", false), "category", "Adult")[0]);
        }
    }
}
