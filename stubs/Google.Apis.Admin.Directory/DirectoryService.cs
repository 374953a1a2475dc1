// Stand-in for Google.Apis.Admin.Directory.directory_v1, which is not served here: an in-memory
// Directory with each customer's Chrome OS devices (listed in pages, ordered by serial number,
// filtered by a query of field:value terms) and each user's groups.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Google.Apis.Admin.Directory.directory_v1.Data;

namespace Google.Apis.Admin.Directory.directory_v1.Data
{
    public class ChromeOsDevice
    {
        public string DeviceId { get; set; }
        public string SerialNumber { get; set; }
        public string OrgUnitPath { get; set; }
        public string Model { get; set; }
        public string Status { get; set; }
        public string AnnotatedAssetId { get; set; }
        public string AnnotatedLocation { get; set; }
        public string AnnotatedUser { get; set; }
        public DateTime? LastSync { get; set; }
    }

    public class ChromeOsDevices
    {
        public IList<ChromeOsDevice> Chromeosdevices { get; set; }
        public string NextPageToken { get; set; }
    }

    public class Group
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
    }

    public class Groups
    {
        public IList<Group> GroupsValue { get; set; }
    }

    public class UserLocation
    {
        public string Area { get; set; }
        public string BuildingId { get; set; }
        public string FloorName { get; set; }
        public string FloorSection { get; set; }
        public string DeskCode { get; set; }
    }
}

namespace Google.Apis.Admin.Directory.directory_v1
{
    public class DirectoryService
    {
        public DirectoryService()
        {
            Chromeosdevices = new ChromeosdevicesResource(this);
            Groups = new GroupsResource(this);
        }

        public string Name { get; set; } = "admin";
        /// <summary>The most devices a page holds, whatever MaxResults asks for.</summary>
        public int MaxPageSize { get; set; } = 300;
        /// <summary>Each customer's devices, by customer ID.</summary>
        public Dictionary<string, List<ChromeOsDevice>> Devices { get; } = new Dictionary<string, List<ChromeOsDevice>>();
        public List<Group> AllGroups { get; } = new List<Group>();
        /// <summary>The IDs of each group's member users, by group ID.</summary>
        public Dictionary<string, List<string>> GroupMembers { get; } = new Dictionary<string, List<string>>();
        public ChromeosdevicesResource Chromeosdevices { get; }
        public GroupsResource Groups { get; }
    }

    public class ChromeosdevicesResource
    {
        private readonly DirectoryService _service;

        internal ChromeosdevicesResource(DirectoryService service)
        {
            _service = service;
        }

        public ListRequest List(string customerId)
        {
            return new ListRequest(_service, customerId);
        }

        public class ListRequest
        {
            public enum OrderByEnum { SerialNumber }
            public enum ProjectionEnum { FULL }
            public enum SortOrderEnum { ASCENDING, DESCENDING }

            private readonly DirectoryService _service;

            internal ListRequest(DirectoryService service, string customerId)
            {
                _service = service;
                CustomerId = customerId;
            }

            public string CustomerId { get; }
            public int? MaxResults { get; set; }
            public OrderByEnum? OrderBy { get; set; }
            /// <summary>
            /// Projection is ignored in this stub and every device comes back whole, whereas the
            /// library's service also offers BASIC, which returns fewer fields.
            /// </summary>
            public ProjectionEnum? Projection { get; set; }
            public SortOrderEnum? SortOrder { get; set; }
            public string Query { get; set; }
            public string PageToken { get; set; }

            /// <summary>The page that PageToken points at; the token of the next page while there is one.</summary>
            public ChromeOsDevices Execute()
            {
                IEnumerable<ChromeOsDevice> devices = _service.Devices.TryGetValue(CustomerId ?? "", out var list) ? list : new List<ChromeOsDevice>();
                foreach (string term in (Query ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int colon = term.IndexOf(':');
                    // Every term here must be field:value and match a device property exactly,
                    // case aside. The real query language also takes free-text terms and more
                    // forms, and it reports bad queries as a GoogleApiException rather than an
                    // ArgumentException.
                    if (colon <= 0) throw new ArgumentException("Invalid query term: " + term);
                    PropertyInfo prop = typeof(ChromeOsDevice).GetProperty(term.Substring(0, colon), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                    if (prop == null) throw new ArgumentException("Invalid query field: " + term);
                    string value = term.Substring(colon + 1);
                    devices = devices.Where(d => string.Equals(Convert.ToString(prop.GetValue(d)), value, StringComparison.OrdinalIgnoreCase)).ToList();
                }
                if (OrderBy == OrderByEnum.SerialNumber)
                    devices = SortOrder == SortOrderEnum.DESCENDING ? devices.OrderByDescending(d => d.SerialNumber, StringComparer.Ordinal) : devices.OrderBy(d => d.SerialNumber, StringComparer.Ordinal);
                // Page tokens here are decimal offsets, so a token of any other form throws
                // FormatException. The real service's tokens are opaque strings.
                int skip = string.IsNullOrEmpty(PageToken) ? 0 : int.Parse(PageToken);
                int size = Math.Min(MaxResults ?? 100, _service.MaxPageSize);
                var all = devices.ToList();
                return new ChromeOsDevices
                {
                    Chromeosdevices = all.Skip(skip).Take(size).ToList(),
                    NextPageToken = skip + size < all.Count ? (skip + size).ToString() : null
                };
            }
        }
    }

    public class GroupsResource
    {
        private readonly DirectoryService _service;

        internal GroupsResource(DirectoryService service)
        {
            _service = service;
        }

        public ListRequest List()
        {
            return new ListRequest(_service);
        }

        public class ListRequest
        {
            private readonly DirectoryService _service;

            internal ListRequest(DirectoryService service)
            {
                _service = service;
            }

            public string Domain { get; set; }
            public string UserKey { get; set; }

            /// <summary>The groups of the domain that UserKey belongs to; GroupsValue is null when there are none.</summary>
            public Groups Execute()
            {
                var groups = _service.AllGroups.Where(g => (string.IsNullOrEmpty(Domain) || (g.Email ?? "").EndsWith("@" + Domain, StringComparison.OrdinalIgnoreCase))
                    && (UserKey == null || (_service.GroupMembers.TryGetValue(g.Id, out var members) && members.Contains(UserKey)))).ToList();
                return new Groups { GroupsValue = groups.Count > 0 ? groups : null };
            }
        }
    }
}
