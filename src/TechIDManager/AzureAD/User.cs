/*
 * Keeps one technician's cloud directory account in step with the Tech record it is given and with
 * the saved state in DataStorage. The Tech constructor builds the account names from templates;
 * CreateOrUpdateUserAccount then finds or creates the Microsoft Graph user, sets a fresh password,
 * encrypts the password and principal name with the technician's public key for SaveAccountInfo,
 * and writes the object id and name back to the data storage. It then brings the user's directory
 * roles in line with groups, using two static caches that all instances share, that are filled on
 * first use and that are cleared by ResetUserRoles. DisableUser uses the same lookup without
 * creating and only turns the account off.
 */
using Microsoft.Graph;
using Telreria;
using static Telreria.RESTData;
using Telreria.Shared.REST;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using static Telreria.Shared.REST.GenericHelper;

namespace TechIDManager.AzureAD
{
    class User
    {
        /// <summary>
        /// Key passed to data_storage.FindTech and the {user} value in the name templates.
        /// </summary>
        public string user_name;
        public string first_name;
        public string last_name;
        public string company_name;
        /// <summary>
        /// Role display names the user should hold, matched without regard to case against
        /// directory role names; any current role not named here is removed.
        /// </summary>
        public List<string> groups = new List<string>();
        /// <summary>
        /// Set by GetGraphUser when it creates the account; when true, CreateOrUpdateUserAccount
        /// resets the password, saves the credentials and writes the data storage.
        /// </summary>
        public bool update;
        public bool active;
        public string AD_PreviousUserName;
        public string AD_Password;
        /// <summary>
        /// Must be set before CreateOrUpdateUserAccount runs, which calls CreatePassword on it
        /// before any lookup and again after each failed create or password update.
        /// </summary>
        public PasswordGenerator pg;

        public string AD_UserName_NoDomainName;
        public string AD_DomainName;
        public string AD_ShortUserName;
        public string AD_DisplayName;
        public string AD_AccountDescription;
        public string AD_OU;
        public string Azure_ObjectID;
        public int TechId;
        public string PublicKey;
        /// <summary>
        /// Set only by the outer catch of CreateOrUpdateUserAccount, since that method returns
        /// false whether it succeeds or not.
        /// </summary>
        public bool ErrorCreatingOrUpdating = false;
        public bool UsernameChange = false;
        /// <summary>
        /// Shared by all instances. When true a missing account is not created and the password is
        /// never set, so the saved account info carries an empty password.
        /// </summary>
        public static bool HybridSetup = false;
        public static string HybridDomainGuid = "";

        public string AD_UserName { get => AD_UserName_NoDomainName + "@" + AD_DomainName; }

        DataStorage data_storage = null;
        /// <summary>
        /// Leaves the name fields null, so AD_UserName is just "@" and GetGraphUser skips its
        /// lookup by built name, which needs more than five characters.
        /// </summary>
        public User(string user_name, DataStorage data_storage)
        {
            this.data_storage = data_storage;
            this.user_name = user_name;
        }
        public User(Tech tech, DataStorage data_storage)
        {
            this.data_storage = data_storage;

            user_name = tech.Name;
            // Null names become empty because BuildString compares them with "" to pick the
            // fallback display name and to reject templates that need a missing name.
            first_name = tech.FirstName == null ? "" : tech.FirstName;
            last_name = tech.LastName == null ? "" : tech.LastName;
            company_name = tech.UserNameAddon;
            PublicKey = tech.PublicKey;
            active = tech.Status == "active";
            groups.AddRange(tech.ADGroups);
            TechId = tech.TechId;

            // The name fields above must be set first, since BuildString reads them.
            this.AD_UserName_NoDomainName = ActiveDirectoryUtility.SanitizeForActiveDirectoryName(BuildString("UserName"));
            AD_DomainName = data_storage.DomainName;
            AD_DisplayName = BuildString("DisplayName");
            AD_AccountDescription = BuildString("AccountDescription");
            AD_ShortUserName = ActiveDirectoryUtility.MakeSAMAccountName(ActiveDirectoryUtility.SanitizeForActiveDirectoryName(BuildString("UserName")));
            // The saved record supplies the last known principal name and object id, which
            // GetGraphUser tries before the newly built name.
            var data_storage_user = data_storage.FindTech(user_name);
            AD_PreviousUserName = data_storage_user.PreviousUserName;
            Azure_ObjectID = data_storage_user.ObjectId;
            UsernameChange |= AD_UserName != AD_PreviousUserName;
        }

        /// <summary>
        /// Fills a named template from the local store with this technician's values; an empty
        /// stored template falls back to a default for the three known names, while any other name
        /// without a stored template returns "". For example user "jsmith", company "Acme" and no
        /// first name give DisplayName "jsmith.Acme"; with first "Jane" and last "Smith" it becomes
        /// "Jane Smith".
        /// </summary>
        public string BuildString(string which)
        {
            string template = LocalDataStore.GetStringValue(which);
            if (template == "")
            {
                if (which == "DisplayName")
                {
                    if (first_name != "" && last_name != "")
                        template = "{first} {last}";
                    else
                        template = "{user}.{company}";
                }
                if (which == "AccountDescription")
                    template = "Technician account for support from {company}.";
                if (which == "UserName")
                    template = "{user}.{company}";
            }

            // Each placeholder is replaced only where it appears, so a value may be empty as long
            // as the template does not use it; a used placeholder with no value throws, and the
            // Tech constructor passes that exception on.
            template = VerifyAndReplaceValue(template, "{company}", company_name);
            template = VerifyAndReplaceValue(template, "{user}", user_name);
            template = VerifyAndReplaceValue(template, "{first}", first_name);
            template = VerifyAndReplaceValue(template, "{last}", last_name);
            // Initials are the first letter of the name. An empty name gives no initial, so a
            // template that uses it throws like the other placeholders.
            if (first_name != null)
                template = VerifyAndReplaceValue(template, "{firstinitial}", first_name.Length > 0 ? first_name.Substring(0, 1) : "");
            if (last_name != null)
                template = VerifyAndReplaceValue(template, "{lastinitial}", last_name.Length > 0 ? last_name.Substring(0, 1) : "");
            return template;
        }

        /// <summary>
        /// Returns target unchanged when the placeholder is absent, else replaces every occurrence.
        /// The empty check comes after the presence check, so "{first} {last}" with last "" throws,
        /// while "{user}.{company}" with last "" does not.
        /// </summary>
        public string VerifyAndReplaceValue(string target, string toreplace, string replacement)
        {
            if (!target.Contains(toreplace))
                return target;
            if (replacement == "" || replacement == null)
                throw new Exception("Cannot replace \"" + toreplace + "\" in \"" + target + "\" because the replacement has no value.");
            return target.Replace(toreplace, replacement);
        }

        /// <summary>
        /// Looks the account up by stored object id, then by saved principal name, then by the name
        /// built now, stopping at the first hit; each failed lookup is logged and the next one is
        /// tried. With create true and nothing found, it makes the account. When still nothing is
        /// found it throws, even with create false.
        /// </summary>
        async Task<Microsoft.Graph.User> GetGraphUser(DataStorage.User data_storage_user, GraphServiceClient graphClient, bool create = true)
        {
            Microsoft.Graph.User graph_user = null;

            if (data_storage_user.ObjectId != null && data_storage_user.ObjectId != "")
            {
                try
                {
                    Log(0, "Looking for user by Id: " + data_storage_user.ObjectId);
                    // Only these properties are requested, so the other properties of the returned
                    // object are unset.
                    graph_user = await graphClient.Users[data_storage_user.ObjectId].Request().Select("displayName,givenName,identities,userPrincipalName,id,accountEnabled").GetAsync();
                }
                catch (Exception ex)
                {
                    Log(0, "Error finding user by Id " + ex.ToString());
                }
            }
            // The users key takes either an object id or a principal name, so the same call serves
            // the name lookups; names of five characters or fewer are skipped.
            if (graph_user == null && data_storage_user.PreviousUserName != null && data_storage_user.PreviousUserName.Length > 5)
            {
                try
                {
                    Log(0, "Looking for user by name: " + data_storage_user.PreviousUserName);
                    graph_user = await graphClient.Users[data_storage_user.PreviousUserName].Request().Select("displayName,givenName,identities,userPrincipalName,id,accountEnabled").GetAsync();
                    Log(0, "Found user: " + JsonSerializer.Serialize(graph_user));
                }
                catch (Exception ex)
                {
                    Log(0, "Error finding user by name " + ex.ToString());
                }
            }
            if (graph_user == null && AD_UserName != null && AD_UserName.Length > 5)
            {
                try
                {
                    Log(0, "Looking for user by name: " + AD_UserName);
                    graph_user = await graphClient.Users[AD_UserName].Request().Select("displayName,givenName,identities,userPrincipalName,id,accountEnabled").GetAsync();
                    Log(0, "Found user: " + JsonSerializer.Serialize(graph_user));
                }
                catch (Exception ex)
                {
                    Log(0, "Error finding user by name " + ex.ToString());
                }
            }

            if (graph_user == null && create)
            {
                Log(0, "Trying to create user: " + AD_UserName);
                // Up to ten tries; each failure takes a new password from pg, so every attempt
                // sends a different one, and update stays false if all ten fail.
                for (int retry = 0; retry < 10; ++retry)
                {
                    try
                    {
                        Microsoft.Graph.User user_to_create = new Microsoft.Graph.User
                        {
                            AccountEnabled = true,
                            DisplayName = AD_DisplayName,
                            MailNickname = AD_UserName_NoDomainName,
                            GivenName = first_name,
                            Surname = last_name,
                            CompanyName = company_name,
                            UserPrincipalName = AD_UserName
                        };
                        Log(2, "user_to_create: " + JsonSerializer.Serialize(user_to_create));
                        // The password is added after the object is logged, so the logged JSON
                        // does not include it.
                        user_to_create.PasswordProfile = new PasswordProfile { Password = AD_Password };
                        graph_user = await graphClient.Users.Request().AddAsync(user_to_create);
                        update = true;
                        break;
                    }
                    catch (Exception ex)
                    {
                        AD_Password = pg.CreatePassword();
                        Log(1, "Error creating user: " + ex.ToString());
                    }
                }
                // After ten failures graph_user is still null here and the throw below follows.
                Log(0, "created user: " + JsonSerializer.Serialize(graph_user));
            }

            if (graph_user == null)
                throw new Exception("Unable to find or create user for " + user_name);

            return graph_user;
        }

        /// <summary>
        /// Always returns true; a missing account or a failed update is only logged. GetGraphUser
        /// throws rather than returning null when nothing is found, so that case ends in the catch.
        /// </summary>
        public async Task<bool> DisableUser(CentralHost centralHost, GraphServiceClient graphClient)
        {
            var data_storage_user = data_storage.FindTech(user_name);
            Log(0, "DataStorage.User = " + JsonSerializer.Serialize(data_storage_user));
            Log(0, "ObjectId (" + (data_storage_user.ObjectId == null ? "null" : data_storage_user.ObjectId) + ")");
            {
                try
                {
                    var graph_user = await GetGraphUser(data_storage_user, graphClient, false);// false - don't create
                    if (graph_user != null)
                    {
                        graph_user.AccountEnabled = false;
                        await graphClient.Users[graph_user.Id].Request().UpdateAsync(graph_user);
                    }
                }
                catch (Exception ex)
                {
                    Log(0, "Error DisableUser for ( " + user_name + " ):" + ex.ToString());
                }
            }
            return true;
        }

        /// <summary>
        /// Always returns false; failures show only through ErrorCreatingOrUpdating. The password
        /// is made before the lookup so that a new account is created with it; in a hybrid setup a
        /// missing account is not created and the lookup's exception ends in the outer catch.
        /// </summary>
        public async Task<bool> CreateOrUpdateUserAccount(CentralHost centralHost, GraphServiceClient graphClient)
        {
            try
            {
                Log(0, "working on " + user_name + " (" + AD_UserName + ")");
                var data_storage_user = data_storage.FindTech(user_name);
                Log(0, "DataStorage.User = " + JsonSerializer.Serialize(data_storage_user));
                Log(0, "ObjectId (" + (data_storage_user.ObjectId == null ? "null" : data_storage_user.ObjectId) + ")");
                {
                    AD_Password = pg.CreatePassword();
                    Microsoft.Graph.User graph_user = await GetGraphUser(data_storage_user, graphClient, !HybridSetup);

                    // True when GetGraphUser just created the account or a caller set it
                    // beforehand; otherwise the password and stored record are left alone and only
                    // roles are reconciled.
                    if (update)
                    {
                        if (!HybridSetup)
                        {
                            bool success = false;
                            for (int retry = 0; retry < 10; ++retry)
                            {
                                // The profile is rebuilt on each try because AD_Password may have
                                // been replaced after the last failure.
                                graph_user.PasswordProfile = new PasswordProfile
                                {
                                    ForceChangePasswordNextSignIn = false,
                                    ForceChangePasswordNextSignInWithMfa = false,
                                    Password = AD_Password
                                };
                                graph_user.AccountEnabled = true;
                                try
                                {
                                    // A null result from UpdateAsync counts as success. After ten
                                    // tries without it, the exception below goes to the outer
                                    // catch, so no credentials are saved and roles are not
                                    // touched.
                                    if(null == await graphClient.Users[graph_user.Id].Request().UpdateAsync(graph_user))
                                    {
                                        success = true;
                                        break;
                                    }
                                }
                                catch(Exception ex)
                                {
                                    Log(0, "Error updating password: " + ex.ToString());
                                    AD_Password = pg.CreatePassword();
                                }
                            }
                            if(!success)
                            {
                                throw new Exception("failed to update user password");
                            }
                            Log(0, "updated user: (" + user_name + ") " + graph_user.UserPrincipalName);

                            // The password and principal name are encrypted with the technician's
                            // PublicKey before SaveAccountInfo, so only their encrypted forms are
                            // passed on.
                            RSA rsa = new RSA();
                            rsa.PublicKey = PublicKey;
                            AccountInfo accountInfo = new AccountInfo();
                            accountInfo.TechId = TechId;
                            accountInfo.EncryptedPassword = rsa.EncryptS(AD_Password);
                            accountInfo.EncryptedUserName = rsa.EncryptS(graph_user.UserPrincipalName);
                            Log(0, "done with encrypt");
                            centralHost.tech.SaveAccountInfo(accountInfo);
                            Log(0, "done with SaveAccountInfo");
                        } else
                        {
                            Log(0, "no update for user: (" + user_name + ") " + graph_user.UserPrincipalName);
                            RSA rsa = new RSA();
                            rsa.PublicKey = PublicKey;
                            AccountInfo accountInfo = new AccountInfo();
                            accountInfo.TechId = TechId;
                            // No password was set in a hybrid setup, so only the encrypted name is
                            // sent.
                            accountInfo.EncryptedPassword = "";
                            accountInfo.EncryptedUserName = rsa.EncryptS(graph_user.UserPrincipalName);
                            Log(0, "done with encrypt (hybrid)");
                            centralHost.tech.SaveAccountInfo(accountInfo);
                            Log(0, "done with SaveAccountInfo");
                        }

                        // Saving the object id and the actual principal name lets the next
                        // GetGraphUser call find the account by id first, even after a rename; the
                        // whole data storage is posted, not just this record.
                        data_storage_user.ObjectId = graph_user.Id;
                        data_storage_user.PreviousUserName = graph_user.UserPrincipalName;
                        data_storage_user.Active = true;
                        data_storage_user.Tech = user_name;
                        centralHost.domain.PostDataStorage(data_storage.ToJson());
                    }

                    Log(0, "groups: " + JsonSerializer.Serialize(groups));
                    // When the user has a cached entry, this is the cache's own list, so the
                    // removals below also change that entry; roles left in it after the loop are
                    // those groups does not ask for.
                    List<string> CurrentUserRoleIds = await GetUserRoles(graphClient, graph_user.Id);
                    foreach (var group in groups)
                    {
                        Log(0, "Looking at role " + group + " for user " + user_name);
                        // Role names are cached in lower case, so the group name is lowered to
                        // match; an unknown name gives null and the group is skipped.
                        string RoleId = await GetRoleId(graphClient, group.ToLower());
                        if(RoleId != null)
                        {
                            if(!await DoesUserHaveRole(graphClient, graph_user.Id, RoleId))
                            {
                                ServiceException error = null;
                                try
                                {
                                    Log(0, "assigning User " + graph_user.Id + " with role " + RoleId);
                                    DirectoryObject user_to_assign = new DirectoryObject
                                    {
                                        Id = graph_user.Id
                                    };
                                    // Roles are addressed by template id through the
                                    // roleTemplateId= key, matching the ids held in the caches.
                                    await graphClient.DirectoryRoles["roleTemplateId=" + RoleId].Members.References.Request().AddAsync(user_to_assign);
                                }
                                catch (ServiceException ex)
                                {
                                    error = ex;
                                }
                                // NotFound is taken to mean the role is not yet active in the
                                // tenant, so it is activated here and the assignment is left for a
                                // later run.
                                if (error != null && error.StatusCode == HttpStatusCode.NotFound)
                                {
                                    Log(0, "Looks like role " + group + " with RoleId " + RoleId + " is not active so it can't be assigned. Activating that role...");
                                    try
                                    {
                                        var DirectoryRole = new DirectoryRole
                                        {
                                            RoleTemplateId = RoleId
                                        };
                                        await graphClient.DirectoryRoles.Request().AddAsync(DirectoryRole);
                                        Log(0, "Role activated, and an attempt will be made to add role to this user next time.");
                                    }
                                    catch (Exception ex2)
                                    {
                                        Log(0, "Failed activating that role: " + ex2.ToString());
                                    }
                                }
                                else if (error != null)
                                {
                                    Log(0, "Error assigning role " + group + " to user " + user_name + ": " + error.ToString());
                                }
                                error = null;
                            }
                            else
                            {
                                Log(0, "Role already assigned");
                            }

                            // Taking the wanted role out of the list keeps it from being
                            // unassigned below, whether or not it was assigned just now.
                            if (CurrentUserRoleIds.Contains(RoleId))
                                CurrentUserRoleIds.Remove(RoleId);
                        }
                    }
                    // Each role still listed is held by the user but not named in groups; a failed
                    // removal is ignored and the next one is tried.
                    foreach (var rid in CurrentUserRoleIds)
                    {
                        Log(0, "unassigning User " + graph_user.Id + " role " + rid);
                        try
                        {
                            await graphClient.DirectoryRoles["roleTemplateId=" + rid].Members[graph_user.Id].Reference.Request().DeleteAsync();
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            } catch(Exception ex)
            {
                Log(0, "Error CreateOrUpdateUserAccount (outer): " + ex.ToString());
                ErrorCreatingOrUpdating = true;
            }
            Log(0, "Done with " + user_name);
            return false;
        }

        /// <summary>
        /// Forwards to the service-wide logger; here level 0 marks routine steps, 1 create failures
        /// and 2 the object about to be created.
        /// </summary>
        static void Log(int level, string message)
        {
            DomainServiceAzureAD.Log(level, message);
        }


        /// <summary>
        /// Maps a member object id to the template ids of the roles it holds; null means not loaded
        /// yet. Both maps are static, so one load serves every User until ResetUserRoles.
        /// </summary>
        static Dictionary<string, List<string>> UserToRoleId = null;
        static Dictionary<string, string> RoleNameToRoleTemplateId = new Dictionary<string, string>();

        public static void ResetUserRoles()
        {
            UserToRoleId = null;
            // Setting UserToRoleId to null is what makes the next role query reload both maps from
            // the directory.
            RoleNameToRoleTemplateId = new Dictionary<string, string>();
        }

        /// <summary>
        /// A user with no cached entry holds no role, so this returns false rather than throwing.
        /// </summary>
        public static async Task<bool> DoesUserHaveRole(GraphServiceClient graphClient, string UserId, string RoleId)
        {
            await SetupUserRoles(graphClient);
            return UserToRoleId.ContainsKey(UserId) && UserToRoleId[UserId].Contains(RoleId);
        }
        public static async Task<List<string>> GetUserRoles(GraphServiceClient graphClient, string UserId)
        {
            await SetupUserRoles(graphClient);
            if (UserToRoleId.ContainsKey(UserId))
                return UserToRoleId[UserId];
            return new List<string>();
        }
        /// <summary>
        /// RoleName must already be lower case, since keys are stored lowered; returns null for a
        /// name with no role definition.
        /// </summary>
        public static async Task<string> GetRoleId(GraphServiceClient graphClient, string RoleName)
        {
            await SetupUserRoles(graphClient);
            if (RoleNameToRoleTemplateId.ContainsKey(RoleName))
                return RoleNameToRoleTemplateId[RoleName];
            return null;
        }

        /// <summary>
        /// Returns true at the first account that is both synced from on-premises and enabled; null
        /// flags count as false, and false comes only after all pages have been read.
        /// </summary>
        public static async Task<bool> LookForSyncedUser(GraphServiceClient graphClient)
        {
            var users = await graphClient.Users.Request().Select("userPrincipalName,id,accountEnabled,OnPremisesSyncEnabled").GetAsync();
            // The users come a page at a time; every page is looked at.
            while (users != null)
            {
                foreach (var u in users)
                {
                    if(u.OnPremisesSyncEnabled != null && u.OnPremisesSyncEnabled.Value)
                    {
                        if (u.AccountEnabled != null && u.AccountEnabled.Value)
                        {
                            return true;
                        }
                    }
                }
                users = users.NextPageRequest == null ? null : await users.NextPageRequest.GetAsync();
            }
            return false;
        }

        public static async Task<bool> SetupUserRoles(GraphServiceClient graphClient)
        {
            if (UserToRoleId != null)
                return true;
            // The cache is marked as loaded only once the role definitions have been read, so a
            // failed read is tried again on the next query.
            var def = await graphClient.RoleManagement.Directory.RoleDefinitions.Request().Select("DisplayName,Id,TemplateId").GetAsync();
            // Built fresh while RoleNameToRoleTemplateId is kept, so names from earlier loads stay
            // until ResetUserRoles. When two definitions lower to the same name, the first one
            // read wins.
            UserToRoleId = new Dictionary<string, List<string>>();
            foreach (var d in def)
            {
                string RoleId = d.TemplateId;
                string name = d.DisplayName;
                if (!RoleNameToRoleTemplateId.ContainsKey(name.ToLower()))
                    RoleNameToRoleTemplateId.Add(name.ToLower(), RoleId);
                try
                {
                    // A role whose members cannot be read is left out of UserToRoleId, so its
                    // holders appear not to hold it and it is not unassigned from them.
                    var members = await graphClient.DirectoryRoles["roleTemplateId=" + RoleId].Members.Request().GetAsync();
                    foreach (var member in members)
                    {
                        if (!UserToRoleId.ContainsKey(member.Id))
                            UserToRoleId.Add(member.Id, new List<string>());
                        UserToRoleId[member.Id].Add(RoleId);
                    }
                }
                catch (Exception)
                {
                    //don't care
                }
            }
        
            Log(0, "UserToRoleId " + JsonSerializer.Serialize(UserToRoleId, new JsonSerializerOptions { IncludeFields = true }));
            Log(0, "RoleNameToRoleTemplateId " + JsonSerializer.Serialize(RoleNameToRoleTemplateId, new JsonSerializerOptions { IncludeFields = true }));

            return true;
        }
    }
}
