// Stand-in for the Microsoft Graph 4 client library and for the Azure AD tenant behind it.
// NuGet serves Microsoft.Graph 4.54.0 but not the Microsoft.Graph.Core 2.x it needs, so this
// small replacement holds the directory in memory: loaded from graph-directory.json in the working
// directory when a client is made (empty when the file is missing) and written back after every
// change. Sign-in is not rebuilt: the credential is taken and never asked for a token. Only the
// members that the agent calls are here, and what any call returns is a copy without a password.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using Azure.Core;

namespace Microsoft.Graph
{
    public class DirectoryObject
    {
        public string Id { get; set; }
    }

    public class User : DirectoryObject
    {
        public bool? AccountEnabled { get; set; }
        public string DisplayName { get; set; }
        public string MailNickname { get; set; }
        public string GivenName { get; set; }
        public string Surname { get; set; }
        public string CompanyName { get; set; }
        public string UserPrincipalName { get; set; }
        public PasswordProfile PasswordProfile { get; set; }
        public bool? OnPremisesSyncEnabled { get; set; }
    }

    public class PasswordProfile
    {
        public string Password { get; set; }
        public bool? ForceChangePasswordNextSignIn { get; set; }
        public bool? ForceChangePasswordNextSignInWithMfa { get; set; }
    }

    public class DirectoryRole : DirectoryObject
    {
        public string RoleTemplateId { get; set; }
    }

    public class UnifiedRoleDefinition
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string TemplateId { get; set; }
    }

    public class ServiceException : Exception
    {
        public HttpStatusCode StatusCode { get; }

        public ServiceException(HttpStatusCode statusCode, string message) : base(statusCode + ": " + message)
        {
            StatusCode = statusCode;
        }
    }

    /// <summary>
    /// The tenant: its users, its role definitions, and the activated roles with their member ids
    /// by role template id.
    /// </summary>
    class GraphDirectory
    {
        public List<User> Users { get; set; } = new List<User>();
        public List<UnifiedRoleDefinition> RoleDefinitions { get; set; } = new List<UnifiedRoleDefinition>();
        public Dictionary<string, List<string>> ActiveRoles { get; set; } = new Dictionary<string, List<string>>();

        string path;

        public static GraphDirectory Load()
        {
            string path = Path.GetFullPath("graph-directory.json");
            var directory = File.Exists(path) ? JsonSerializer.Deserialize<GraphDirectory>(File.ReadAllText(path)) : new GraphDirectory();
            directory.path = path;
            return directory;
        }

        public void Save()
        {
            File.WriteAllText(path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }

        public User FindUser(string key)
        {
            var user = Users.FirstOrDefault(u => u.Id == key || string.Equals(u.UserPrincipalName, key, StringComparison.OrdinalIgnoreCase));
            if (user == null)
                throw new ServiceException(HttpStatusCode.NotFound, "No user " + key);
            return user;
        }

        public List<string> FindActiveRole(string roleTemplateId)
        {
            if (!ActiveRoles.TryGetValue(roleTemplateId, out var members))
                throw new ServiceException(HttpStatusCode.NotFound, "Role " + roleTemplateId + " is not activated");
            return members;
        }

        public static T Clone<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value));

        public static User Copy(User user)
        {
            var copy = Clone(user);
            copy.PasswordProfile = null;
            return copy;
        }

        /// <summary>
        /// The rule Azure AD applies: at least 8 characters, of at least 3 of lower case, upper
        /// case, digits and symbols.
        /// </summary>
        public static void CheckPassword(PasswordProfile profile)
        {
            string p = profile?.Password ?? "";
            int kinds = (p.Any(char.IsLower) ? 1 : 0) + (p.Any(char.IsUpper) ? 1 : 0) + (p.Any(char.IsDigit) ? 1 : 0)
                + (p.Any(c => !char.IsLetterOrDigit(c)) ? 1 : 0);
            if (p.Length < 8 || kinds < 3)
                throw new ServiceException(HttpStatusCode.BadRequest, "The password does not meet the complexity requirements");
        }

        public void CheckNameFree(string userPrincipalName, string exceptId)
        {
            if (Users.Any(u => u.Id != exceptId && string.Equals(u.UserPrincipalName, userPrincipalName, StringComparison.OrdinalIgnoreCase)))
                throw new ServiceException(HttpStatusCode.BadRequest, "The user principal name " + userPrincipalName + " is already in use");
        }
    }

    public class GraphServiceClient
    {
        readonly GraphDirectory directory;

        public GraphServiceClient(TokenCredential tokenCredential)
        {
            // The directory is read from the file only here, so a client made earlier never sees
            // what a later client writes to the file, whereas with Microsoft Graph every client
            // reads the same live tenant.
            directory = GraphDirectory.Load();
        }

        public UsersCollectionRequestBuilder Users => new UsersCollectionRequestBuilder(directory);
        public DirectoryRolesCollectionRequestBuilder DirectoryRoles => new DirectoryRolesCollectionRequestBuilder(directory);
        public RoleManagementRequestBuilder RoleManagement => new RoleManagementRequestBuilder(directory);
    }

    public class UsersCollectionRequestBuilder
    {
        readonly GraphDirectory directory;
        internal UsersCollectionRequestBuilder(GraphDirectory directory) { this.directory = directory; }

        public UserRequestBuilder this[string key] => new UserRequestBuilder(directory, key);
        public UsersCollectionRequest Request() => new UsersCollectionRequest(directory);
    }

    /// <summary>
    /// One page of users, with the request for the next page, or null after the last.
    /// </summary>
    public class UsersCollectionPage : List<User>
    {
        public UsersCollectionRequest NextPageRequest { get; set; }
    }

    public class UsersCollectionRequest
    {
        const int PageSize = 100;
        readonly GraphDirectory directory;
        readonly int skip;
        internal UsersCollectionRequest(GraphDirectory directory, int skip = 0) { this.directory = directory; this.skip = skip; }

        /// <summary>
        /// The property list is ignored and every stored property but the password comes back,
        /// while Microsoft Graph returns only the selected properties.
        /// </summary>
        public UsersCollectionRequest Select(string value) => this;

        public Task<UsersCollectionPage> GetAsync()
        {
            var page = new UsersCollectionPage();
            page.AddRange(directory.Users.Skip(skip).Take(PageSize).Select(GraphDirectory.Copy));
            if (directory.Users.Count > skip + PageSize)
                page.NextPageRequest = new UsersCollectionRequest(directory, skip + PageSize);
            return Task.FromResult(page);
        }

        /// <summary>
        /// Only a free user principal name and the password rule are checked here; Microsoft Graph
        /// also refuses a new user that lacks accountEnabled, displayName or mailNickname.
        /// </summary>
        public Task<User> AddAsync(User user)
        {
            directory.CheckNameFree(user.UserPrincipalName, null);
            GraphDirectory.CheckPassword(user.PasswordProfile);
            var stored = GraphDirectory.Clone(user);
            stored.Id = Guid.NewGuid().ToString();
            directory.Users.Add(stored);
            directory.Save();
            return Task.FromResult(GraphDirectory.Copy(stored));
        }
    }

    public class UserRequestBuilder
    {
        readonly GraphDirectory directory;
        readonly string key;
        internal UserRequestBuilder(GraphDirectory directory, string key) { this.directory = directory; this.key = key; }

        public UserRequest Request() => new UserRequest(directory, key);
    }

    public class UserRequest
    {
        readonly GraphDirectory directory;
        readonly string key;
        internal UserRequest(GraphDirectory directory, string key) { this.directory = directory; this.key = key; }

        public UserRequest Select(string value) => this;

        public Task<User> GetAsync() => Task.FromResult(GraphDirectory.Copy(directory.FindUser(key)));

        /// <summary>
        /// Applies the values that are set and answers null, as the real call does on its 204.
        /// </summary>
        public Task<User> UpdateAsync(User user)
        {
            var stored = directory.FindUser(key);
            if (user.UserPrincipalName != null)
                directory.CheckNameFree(user.UserPrincipalName, stored.Id);
            if (user.PasswordProfile != null)
            {
                GraphDirectory.CheckPassword(user.PasswordProfile);
                stored.PasswordProfile = user.PasswordProfile;
            }
            stored.AccountEnabled = user.AccountEnabled ?? stored.AccountEnabled;
            stored.DisplayName = user.DisplayName ?? stored.DisplayName;
            stored.MailNickname = user.MailNickname ?? stored.MailNickname;
            stored.GivenName = user.GivenName ?? stored.GivenName;
            stored.Surname = user.Surname ?? stored.Surname;
            stored.CompanyName = user.CompanyName ?? stored.CompanyName;
            stored.UserPrincipalName = user.UserPrincipalName ?? stored.UserPrincipalName;
            directory.Save();
            return Task.FromResult<User>(null);
        }
    }

    /// <summary>
    /// RoleManagement.Directory.RoleDefinitions: the role definitions held in the directory.
    /// </summary>
    public class RoleManagementRequestBuilder
    {
        readonly GraphDirectory directory;
        internal RoleManagementRequestBuilder(GraphDirectory directory) { this.directory = directory; }

        public RoleManagementRequestBuilder Directory => this;
        public RoleManagementRequestBuilder RoleDefinitions => this;
        public RoleDefinitionsCollectionRequest Request() => new RoleDefinitionsCollectionRequest(directory);
    }

    public class RoleDefinitionsCollectionRequest
    {
        readonly GraphDirectory directory;
        internal RoleDefinitionsCollectionRequest(GraphDirectory directory) { this.directory = directory; }

        public RoleDefinitionsCollectionRequest Select(string value) => this;

        public Task<List<UnifiedRoleDefinition>> GetAsync() => Task.FromResult(GraphDirectory.Clone(directory.RoleDefinitions));
    }

    public class DirectoryRolesCollectionRequestBuilder
    {
        readonly GraphDirectory directory;
        internal DirectoryRolesCollectionRequestBuilder(GraphDirectory directory) { this.directory = directory; }

        /// <summary>
        /// The key is "roleTemplateId=" followed by the role template id.
        /// </summary>
        public DirectoryRoleRequestBuilder this[string key] => new DirectoryRoleRequestBuilder(directory, key.Replace("roleTemplateId=", ""));
        public DirectoryRolesCollectionRequest Request() => new DirectoryRolesCollectionRequest(directory);
    }

    public class DirectoryRolesCollectionRequest
    {
        readonly GraphDirectory directory;
        internal DirectoryRolesCollectionRequest(GraphDirectory directory) { this.directory = directory; }

        /// <summary>
        /// Activates the role template; one that no role definition has is refused.
        /// </summary>
        public Task<DirectoryRole> AddAsync(DirectoryRole directoryRole)
        {
            if (!directory.RoleDefinitions.Any(d => d.TemplateId == directoryRole.RoleTemplateId))
                throw new ServiceException(HttpStatusCode.BadRequest, "No role template " + directoryRole.RoleTemplateId);
            if (!directory.ActiveRoles.ContainsKey(directoryRole.RoleTemplateId))
                directory.ActiveRoles.Add(directoryRole.RoleTemplateId, new List<string>());
            directory.Save();
            // The returned role's Id is its template id here, while an activated directory role in
            // Azure AD gets an object id of its own.
            return Task.FromResult(new DirectoryRole { Id = directoryRole.RoleTemplateId, RoleTemplateId = directoryRole.RoleTemplateId });
        }
    }

    public class DirectoryRoleRequestBuilder
    {
        readonly GraphDirectory directory;
        readonly string roleTemplateId;
        internal DirectoryRoleRequestBuilder(GraphDirectory directory, string roleTemplateId) { this.directory = directory; this.roleTemplateId = roleTemplateId; }

        public DirectoryRoleMembersRequest Members => new DirectoryRoleMembersRequest(directory, roleTemplateId, null);
    }

    /// <summary>
    /// Members of an activated role: Members, Members.References and Members[id].Reference, each
    /// with its Request().
    /// </summary>
    public class DirectoryRoleMembersRequest
    {
        readonly GraphDirectory directory;
        readonly string roleTemplateId;
        readonly string memberId;
        internal DirectoryRoleMembersRequest(GraphDirectory directory, string roleTemplateId, string memberId)
        {
            this.directory = directory;
            this.roleTemplateId = roleTemplateId;
            this.memberId = memberId;
        }

        public DirectoryRoleMembersRequest References => this;
        public DirectoryRoleMembersRequest this[string id] => new DirectoryRoleMembersRequest(directory, roleTemplateId, id);
        public DirectoryRoleMembersRequest Reference => this;
        public DirectoryRoleMembersRequest Request() => this;

        public Task<List<DirectoryObject>> GetAsync() =>
            Task.FromResult(directory.FindActiveRole(roleTemplateId).Select(id => new DirectoryObject { Id = id }).ToList());

        public Task AddAsync(DirectoryObject directoryObject)
        {
            var members = directory.FindActiveRole(roleTemplateId);
            if (members.Contains(directoryObject.Id))
                throw new ServiceException(HttpStatusCode.BadRequest, directoryObject.Id + " is already a member of " + roleTemplateId);
            members.Add(directoryObject.Id);
            directory.Save();
            return Task.CompletedTask;
        }

        public Task DeleteAsync()
        {
            if (!directory.FindActiveRole(roleTemplateId).Remove(memberId))
                throw new ServiceException(HttpStatusCode.NotFound, memberId + " is not a member of " + roleTemplateId);
            directory.Save();
            return Task.CompletedTask;
        }
    }
}
