// Stand-in for the host product's MqCenCore people data: user accounts (records of the users
// project), built-in users and macros, roles, organizations and internal user groups.
using System;
using System.Collections.Generic;
using System.Linq;
using VNDBUtils;

namespace MqCenCore
{
    public class UserAccount
    {
        public enum CategoryEnum { Student = 1, Staff = 2, Teacher = 3 }

        public static class DtsFields
        {
            public static readonly Field ExternalID = new Field(201, "tSID", "External ID");
            public static readonly Field UserName = new Field(202, "tUserName", "User Name");
            public static readonly Field Last_Name = new Field(203, "tLastName", "Last Name");
            public static readonly Field Email_1 = new Field(204, "tEmail1", "Email 1");
            public static readonly Field Location = new Field(205, "nLocation", "Location", DataType.Number);
            public static readonly Field Supervisor = new Field(206, "tSupervisor", "Supervisor");
            public static readonly Field Organization = new Field(207, "tOrganization", "Organization");
            public static readonly Field Department = new Field(208, "tDepartment", "Department");
            public static readonly Field JobTitle = new Field(209, "tJobTitle", "Job Title");
            public static readonly Field Category = new Field(210, "nCategory", "Category", DataType.ChoiceS);
            public static readonly Field ExternalID_PowerSchool = new Field(211, "tPowerSchoolID", "PowerSchool ID");
            public static readonly Field Homeroom_Teacher = new Field(212, "tHomeroomTeacher", "Homeroom Teacher");
        }

        public static class BuiltinUsers
        {
            public static readonly UserAccount Assigned_to_Location = new UserAccount(1, "Assigned to Location");
        }

        public UserAccount(int id, string name)
        {
            ID = id;
            Name = name;
        }

        public int ID { get; }
        public string Name { get; }
    }

    public static class UserMacros
    {
        public static readonly UserAccount None = new UserAccount(-1, "None");
    }

    public class UserAccountCollection
    {
        private readonly VNProject _users;

        public UserAccountCollection(VNProject users)
        {
            _users = users;
        }

        /// <summary>The first user whose user name or external ID is the key.</summary>
        public UserAccount FirstWithAnyKey(string key)
        {
            DtsRecord rec = _users.Records.GetRecord(UserAccount.DtsFields.UserName, key) ?? _users.Records.GetRecord(UserAccount.DtsFields.ExternalID, key);
            return ToAccount(rec);
        }

        /// <summary>The first user whose three named fields hold the three values.</summary>
        public UserAccount FindFirst(string field1, object value1, string field2, object value2, string field3, object value3)
        {
            var statement = new SQLStatementBuilder();
            statement.AddEqualCondition(field1, value1);
            statement.AddEqualCondition(field2, value2);
            statement.AddEqualCondition(field3, value3);
            return ToAccount(statement.Apply(_users.Records, (r, c) => r.GetFieldValue(_users.Fields.GetField(c, false))).FirstOrDefault());
        }

        private static UserAccount ToAccount(DtsRecord rec)
        {
            return rec == null ? null : new UserAccount(rec.ID, rec.GetFieldValueS(UserAccount.DtsFields.UserName));
        }
    }

    public class UserAccountBase
    {
        public string Name { get; set; }
    }

    public class OrganizationAccount : UserAccountBase
    {
        public int ID { get; set; }
        public string Country { get; set; }

        public string ResolveCountry()
        {
            return Country ?? "";
        }
    }

    public class OrganizationCollection
    {
        public OrganizationCollection(MqCensusSessionCore session)
        {
        }

        public bool Exists(string name)
        {
            return Census.Current.Organizations.Exists(o => string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Adds an organization with the account's name and returns its new ID.</summary>
        public int Create(UserAccountBase account)
        {
            var orgs = Census.Current.Organizations;
            var org = new OrganizationAccount { ID = Census.NextID(orgs.Select(o => o.ID)), Name = account.Name };
            orgs.Add(org);
            return org.ID;
        }
    }

    public class Role
    {
        public enum Type { Dept, JobClass }

        public int ID { get; set; }
        public Type Kind { get; set; }
        public string Name { get; set; }
    }

    public class RolesMgr
    {
        public RolesMgr(MqCensusSessionCore session)
        {
        }

        public bool Exists(Role.Type kind, string name)
        {
            return Census.Current.Roles.Exists(r => r.Kind == kind && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public int Add(Role.Type kind, string name)
        {
            var roles = Census.Current.Roles;
            var role = new Role { ID = Census.NextID(roles.Select(r => r.ID)), Kind = kind, Name = name };
            roles.Add(role);
            return role.ID;
        }
    }

    /// <summary>An internal group of user accounts, by record ID.</summary>
    public class UserGroup
    {
        public string Name { get; set; }
        public List<int> Members { get; } = new List<int>();
    }
}
