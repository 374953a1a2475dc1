// Stand-in for the Microsoft Graph client library (the served 4.x needs Microsoft.Graph.Core 2.x,
// which is not served): the request builders that RecordImporter calls, over an in-memory tenant.
// Every request is handed to the IAuthenticationProvider and refused without a bearer token.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Microsoft.Graph
{
    public interface IAuthenticationProvider
    {
        Task AuthenticateRequestAsync(HttpRequestMessage request);
    }

    public class ServiceException : Exception
    {
        /// <summary>
        /// Unlike the library's ServiceException, this one carries no Error object and no
        /// StatusCode property; the status shows only in the message text.
        /// </summary>
        public ServiceException(HttpStatusCode statusCode, string message) : base((int)statusCode + " " + statusCode + ": " + message)
        {
        }
    }

    public class DirectoryObject
    {
        public string Id { get; set; }
    }

    public class User : DirectoryObject
    {
        public string DisplayName { get; set; }
        public string GivenName { get; set; }
        public string Surname { get; set; }
        public string UserPrincipalName { get; set; }
        public string Mail { get; set; }
        public string JobTitle { get; set; }
        public string Department { get; set; }
        public string OfficeLocation { get; set; }
        public string CompanyName { get; set; }
        public DirectoryObject Manager { get; set; }
    }

    public class Group : DirectoryObject
    {
        public string DisplayName { get; set; }
        public List<DirectoryObject> Members { get; } = new List<DirectoryObject>();
    }

    /// <summary>The in-memory tenant that every GraphServiceClient of the process reads.</summary>
    public static class GraphTenant
    {
        public static List<User> Users { get; } = new List<User>();
        public static List<Group> Groups { get; } = new List<Group>();
        public static User SignedInUser { get; set; }
        /// <summary>How many members a page of a group's members holds.</summary>
        public static int PageSize { get; set; } = 100;

        public static void Clear()
        {
            Users.Clear();
            Groups.Clear();
            SignedInUser = null;
            PageSize = 100;
        }
    }

    public class GraphServiceClient
    {
        public GraphServiceClient(IAuthenticationProvider authenticationProvider)
        {
            AuthenticationProvider = authenticationProvider;
        }

        public IAuthenticationProvider AuthenticationProvider { get; }
        public UserRequestBuilder Me { get { return new UserRequestBuilder(this, "me", () => GraphTenant.SignedInUser); } }
        public UsersRequestBuilder Users { get { return new UsersRequestBuilder(this); } }
        public GroupsRequestBuilder Groups { get { return new GroupsRequestBuilder(this); } }

        /// <summary>Authenticates a request for the path and runs the query when it carries a bearer token.</summary>
        internal async Task<T> SendAsync<T>(string path, Func<T> query)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "https://graph.microsoft.com/v1.0/" + path);
            await AuthenticationProvider.AuthenticateRequestAsync(request);
            var auth = request.Headers.Authorization;
            if (auth == null || auth.Scheme != "Bearer" || string.IsNullOrWhiteSpace(auth.Parameter))
                throw new ServiceException(HttpStatusCode.Unauthorized, "InvalidAuthenticationToken: Access token is empty.");
            return query();
        }

        internal static T NotFound<T>(T found, string what)
        {
            if (found == null) throw new ServiceException(HttpStatusCode.NotFound, "Request_ResourceNotFound: " + what);
            return found;
        }

        /// <summary>A copy of the object with the id and only the selected text properties.</summary>
        internal static T SelectProperties<T>(T source, string select) where T : DirectoryObject
        {
            // With no select, this stub returns the stored tenant object itself, not a copy, so a
            // caller's changes alter the tenant. The real service returns a default set of
            // properties.
            if (string.IsNullOrEmpty(select) || source == null) return source;
            var names = select.Split(',').Select(n => n.Trim());
            var copy = (T)Activator.CreateInstance(source.GetType());
            copy.Id = source.Id;
            foreach (string name in names)
            {
                // Unknown names in the select are skipped here, where the real service answers
                // with 400 Bad Request. A selected property that is not a string stays null in the
                // copy.
                PropertyInfo prop = source.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (prop != null && prop.PropertyType == typeof(string)) prop.SetValue(copy, prop.GetValue(source));
            }
            return copy;
        }
    }

    public class UsersRequestBuilder
    {
        private readonly GraphServiceClient _client;

        internal UsersRequestBuilder(GraphServiceClient client)
        {
            _client = client;
        }

        public UserRequestBuilder this[string id]
        {
            // Id and UserPrincipalName are compared case-sensitively here, whereas the real
            // service matches a user principal name regardless of case.
            get { return new UserRequestBuilder(_client, "users/" + id, () => GraphTenant.Users.Find(u => u.Id == id || u.UserPrincipalName == id)); }
        }
    }

    public class UserRequestBuilder
    {
        private readonly GraphServiceClient _client;
        private readonly string _path;
        private readonly Func<User> _user;

        internal UserRequestBuilder(GraphServiceClient client, string path, Func<User> user)
        {
            _client = client;
            _path = path;
            _user = user;
        }

        public DirectoryObjectRequestBuilder Manager
        {
            get { return new DirectoryObjectRequestBuilder(_client, _path + "/manager", () => GraphServiceClient.NotFound(_user(), _path).Manager); }
        }

        public UserRequest Request()
        {
            return new UserRequest(_client, _path, _user);
        }
    }

    public class UserRequest
    {
        private readonly GraphServiceClient _client;
        private readonly string _path;
        private readonly Func<User> _user;
        private string _select;

        internal UserRequest(GraphServiceClient client, string path, Func<User> user)
        {
            _client = client;
            _path = path;
            _user = user;
        }

        public UserRequest Select(string select)
        {
            _select = select;
            return this;
        }

        public Task<User> GetAsync()
        {
            return _client.SendAsync(_path + "?$select=" + _select, () => GraphServiceClient.SelectProperties(GraphServiceClient.NotFound(_user(), _path), _select));
        }
    }

    public class DirectoryObjectRequestBuilder
    {
        private readonly GraphServiceClient _client;
        private readonly string _path;
        private readonly Func<DirectoryObject> _object;

        internal DirectoryObjectRequestBuilder(GraphServiceClient client, string path, Func<DirectoryObject> obj)
        {
            _client = client;
            _path = path;
            _object = obj;
        }

        public DirectoryObjectRequestBuilder Request()
        {
            return this;
        }

        public Task<DirectoryObject> GetAsync()
        {
            return _client.SendAsync(_path, () => GraphServiceClient.NotFound(_object(), _path));
        }
    }

    public interface IGraphServiceGroupsCollectionPage : IList<Group>
    {
    }

    public class GraphServiceGroupsCollectionPage : List<Group>, IGraphServiceGroupsCollectionPage
    {
        public GraphServiceGroupsCollectionPage(IEnumerable<Group> groups) : base(groups)
        {
        }
    }

    public class GroupsRequestBuilder
    {
        private readonly GraphServiceClient _client;
        private string _filter;

        internal GroupsRequestBuilder(GraphServiceClient client)
        {
            _client = client;
        }

        public GroupRequestBuilder this[string id]
        {
            get { return new GroupRequestBuilder(_client, id); }
        }

        public GroupsRequestBuilder Request()
        {
            return this;
        }

        /// <summary>Takes the filter displayName eq '...', with '' for a quote inside the value.</summary>
        public GroupsRequestBuilder Filter(string filter)
        {
            _filter = filter;
            return this;
        }

        public Task<IGraphServiceGroupsCollectionPage> GetAsync()
        {
            return _client.SendAsync<IGraphServiceGroupsCollectionPage>("groups?$filter=" + _filter, () =>
            {
                IEnumerable<Group> groups = GraphTenant.Groups;
                if (!string.IsNullOrEmpty(_filter))
                {
                    // Only a single displayName eq clause is understood; any other filter the real
                    // service would accept fails here with BadRequest.
                    Match match = Regex.Match(_filter, @"^\s*displayName\s+eq\s+'((?:[^']|'')*)'\s*$");
                    if (!match.Success) throw new ServiceException(HttpStatusCode.BadRequest, "Invalid filter clause: " + _filter);
                    string name = match.Groups[1].Value.Replace("''", "'");
                    groups = groups.Where(g => g.DisplayName == name);
                }
                // All matching groups come back in one page with no next-page request, whereas the
                // real service pages large group lists.
                return new GraphServiceGroupsCollectionPage(groups);
            });
        }
    }

    public class GroupRequestBuilder
    {
        private readonly GraphServiceClient _client;
        private readonly string _id;

        internal GroupRequestBuilder(GraphServiceClient client, string id)
        {
            _client = client;
            _id = id;
        }

        public GroupMembersCollectionWithReferencesRequest Members
        {
            get { return new GroupMembersCollectionWithReferencesRequest(_client, _id, 0, null); }
        }
    }

    public interface IGroupMembersCollectionWithReferencesRequest
    {
        Task<IGroupMembersCollectionWithReferencesPage> GetAsync();
    }

    public interface IGroupMembersCollectionWithReferencesPage : IList<DirectoryObject>
    {
        IGroupMembersCollectionWithReferencesRequest NextPageRequest { get; }
    }

    public class GroupMembersCollectionWithReferencesPage : List<DirectoryObject>, IGroupMembersCollectionWithReferencesPage
    {
        public IGroupMembersCollectionWithReferencesRequest NextPageRequest { get; internal set; }
    }

    /// <summary>A page of a group's members, from the skip-th member on, with the selected properties.</summary>
    public class GroupMembersCollectionWithReferencesRequest : IGroupMembersCollectionWithReferencesRequest
    {
        private readonly GraphServiceClient _client;
        private readonly string _groupId;
        private readonly int _skip;
        private string _select;

        internal GroupMembersCollectionWithReferencesRequest(GraphServiceClient client, string groupId, int skip, string select)
        {
            _client = client;
            _groupId = groupId;
            _skip = skip;
            _select = select;
        }

        public GroupMembersCollectionWithReferencesRequest Request()
        {
            return this;
        }

        public GroupMembersCollectionWithReferencesRequest Select(string select)
        {
            _select = select;
            return this;
        }

        public Task<IGroupMembersCollectionWithReferencesPage> GetAsync()
        {
            // The skip token here is a plain member offset into the group's list, where the real
            // service hands back an opaque token.
            return _client.SendAsync<IGroupMembersCollectionWithReferencesPage>($"groups/{_groupId}/members?$select={_select}&$skiptoken={_skip}", () =>
            {
                Group group = GraphServiceClient.NotFound(GraphTenant.Groups.Find(g => g.Id == _groupId), "groups/" + _groupId);
                var page = new GroupMembersCollectionWithReferencesPage();
                page.AddRange(group.Members.Skip(_skip).Take(GraphTenant.PageSize).Select(m => GraphServiceClient.SelectProperties(m, _select)));
                if (_skip + GraphTenant.PageSize < group.Members.Count)
                    page.NextPageRequest = new GroupMembersCollectionWithReferencesRequest(_client, _groupId, _skip + GraphTenant.PageSize, _select);
                return page;
            });
        }
    }
}
