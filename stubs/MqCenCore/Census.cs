// Stand-in for the host product's MqCenCore census database and its sessions: one in-memory
// census per process, which every MqCensusSessionCore opens, as sessions open one database server.
// The example and the tests fill it with plain constructors and collections.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VNDBUtils;

namespace MqCenCore
{
    public class Census
    {
        public static Census Current { get; private set; } = new Census(Path.Combine(Path.GetTempPath(), "census"));

        /// <summary>Starts a new, empty census whose attachments lie under the given folder.</summary>
        public static Census Reset(string attachmentsFolder)
        {
            Current = new Census(attachmentsFolder);
            return Current;
        }

        private Census(string attachmentsFolder)
        {
            AttachmentsFolder = attachmentsFolder;
            LogonInfoFile = Path.Combine(attachmentsFolder, "service.logon");
            Projects.Add(VNProject.ProjTemplate.TMPLT_ASSETS, new VNProject(VNProject.ProjTemplate.TMPLT_ASSETS, typeof(Asset.DtsFields)));
            Projects.Add(VNProject.ProjTemplate.TMPLT_COMPUTER_ASSOCS, new VNProject(VNProject.ProjTemplate.TMPLT_COMPUTER_ASSOCS, null));
            Projects.Add(VNProject.ProjTemplate.TMPLT_USERS, new VNProject(VNProject.ProjTemplate.TMPLT_USERS, typeof(UserAccount.DtsFields)));
            Projects.Add(VNProject.ProjTemplate.TMPLT_CONFIGURATION, new VNProject(VNProject.ProjTemplate.TMPLT_CONFIGURATION, typeof(ConfigurationItem.DtsFields)));
            var builtin = new FieldValueCollection(Projects.GetUsersProject());
            builtin.Add(UserAccount.DtsFields.UserName, UserAccount.BuiltinUsers.Assigned_to_Location.Name);
            Projects.GetUsersProject().Records.Add(builtin, UserAccount.BuiltinUsers.Assigned_to_Location.ID);
        }

        /// <summary>The next free ID after the given ones: one more than the highest, or 1.</summary>
        public static int NextID(IEnumerable<int> ids)
        {
            return ids.DefaultIfEmpty(0).Max() + 1;
        }

        public string AttachmentsFolder { get; set; }
        public string LogonInfoFile { get; set; }
        public ProjectCollection Projects { get; } = new ProjectCollection();
        public LocationCollection Locations { get; } = new LocationCollection();
        public List<AssetType> AssetTypes { get; } = new List<AssetType>();
        public List<Role> Roles { get; } = new List<Role>();
        public List<OrganizationAccount> Organizations { get; } = new List<OrganizationAccount>();
        public List<UserGroup> UserGroups { get; } = new List<UserGroup>();
        public List<ImportRule> ImportRules { get; } = new List<ImportRule>();
        public Dictionary<ConfigurationItemManager.Setting, int> Settings { get; } = new Dictionary<ConfigurationItemManager.Setting, int>();
        public VNDataStore ImportDataStore { get; } = new VNDataStore();
    }

    public class MqCensusSessionCore
    {
        public bool IsOpen { get; private set; }
        public ProjectCollection Projects { get { return Census.Current.Projects; } }
        public LocationCollection Locations { get { return Census.Current.Locations; } }
        public UserAccountCollection UserAccounts { get { return new UserAccountCollection(Projects.GetUsersProject()); } }
        public List<UserGroup> UserGroups { get { return Census.Current.UserGroups; } }
        public SettingsCollection Settings { get { return new SettingsCollection(); } }

        /// <summary>Opens the census for a service user; no key is checked.</summary>
        public bool OpenTrustedSession(string user, string censusSessionFile, string key)
        {
            IsOpen = !string.IsNullOrEmpty(user);
            return IsOpen;
        }

        public void CloseSession()
        {
            IsOpen = false;
        }

        public VNProject OpenProject(VNProject.ProjTemplate template)
        {
            return Projects.Get(template);
        }

        public VNDataStore DataStore(VNDataStore.DataStoreType type)
        {
            return Census.Current.ImportDataStore;
        }
    }

    public class ProjectCollection : Dictionary<VNProject.ProjTemplate, VNProject>
    {
        public VNProject Get(VNProject.ProjTemplate template)
        {
            return TryGetValue(template, out VNProject project) ? project : null;
        }

        public VNProject GetUsersProject()
        {
            return Get(VNProject.ProjTemplate.TMPLT_USERS);
        }
    }

    public class ConfigurationItemManager
    {
        public enum Setting { UniqueAssetTagNotRequired }
    }

    public class SettingsCollection
    {
        public int GetSettingValueL(ConfigurationItemManager.Setting setting)
        {
            return Census.Current.Settings.TryGetValue(setting, out int value) ? value : 0;
        }
    }

    /// <summary>The logon file of the host's service: lines of Name=Value.</summary>
    public class VNLogonInfoFile
    {
        public VNLogonInfoFile(string path)
        {
            if (File.Exists(path))
                foreach (string line in File.ReadAllLines(path))
                {
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    string name = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                    if (name == "User") User = value;
                    if (name == "CenSessionFile") CenSessionFile = value;
                }
        }

        public string User { get; }
        public string CenSessionFile { get; }

        public static string GetServiceLogonInfoFile()
        {
            return Census.Current.LogonInfoFile;
        }
    }
}
