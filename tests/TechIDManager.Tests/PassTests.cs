extern alias standin;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using TechIDManager.AzureAD;
using Telreria;
using Xunit;
using static Telreria.RESTData;

namespace TechIDManager.Tests
{
    /// <summary>
    /// One agent machine for a test: a working folder with LocalDataStore.json and
    /// graph-directory.json, and the central service stand-in on a loopback port serving one
    /// client with one domain.
    /// </summary>
    public sealed class AgentMachine : IDisposable
    {
        /// <summary>
        /// One key for every test: each tech made by Tech carries its public key, so a test can
        /// decrypt with DecryptS what the agent sent as account info.
        /// </summary>
        public static readonly RSA Key = MakeKey();
        static RSA MakeKey()
        {
            var rsa = new RSA();
            rsa.CreateKey(2048);
            return rsa;
        }

        public readonly WorkFolder Folder = new WorkFolder();
        readonly WebApplication centralHost;

        public AgentMachine(List<Tech> techs, DataStorage storage = null, object graph = null, string centralHostAddress = null)
        {
            storage ??= new DataStorage();
            storage.TenantID = "0a1b2c3d-4e5f-4a6b-8c7d-9e0f1a2b3c4d";
            storage.ClientID = "5e0f7c3a-1b2d-4e6f-8a9b-0c1d2e3f4a5b";
            storage.DomainName = "contoso.example";
            var state = new
            {
                Clients = new Dictionary<string, object>
                {
                    ["client-1"] = new
                    {
                        Techs = techs,
                        Domains = new[] { new { Setup = new Domain { DomainGuid = "domain-1", Hour24ToRun = 0 }, DataStorage = storage.ToJson() } }
                    }
                }
            };
            File.WriteAllText("centralhost.json", JsonSerializer.Serialize(state, new JsonSerializerOptions { IncludeFields = true }));
            if (graph != null)
                File.WriteAllText("graph-directory.json", JsonSerializer.Serialize(graph));
            if (centralHostAddress == null)
            {
                centralHost = standin::CentralHostStub.CentralHostStandIn.Build(Path.GetFullPath("centralhost.json"),
                    new[] { "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning" });
                centralHost.StartAsync().GetAwaiter().GetResult();
                centralHostAddress = centralHost.Urls.First() + "/";
            }
            File.WriteAllText("LocalDataStore.json", JsonSerializer.Serialize(new Dictionary<string, string>
            {
                ["CentralHostAddress"] = centralHostAddress,
                ["ClientGuid"] = "client-1",
                ["DomainGuid"] = "domain-1",
                ["ClientSecret"] = "secret",
                ["FriendlyName"] = "Contoso tenant"
            }));
        }

        public static Tech Tech(int id, string name, string status = "active", string addon = "acme", params string[] groups) =>
            new Tech { TechId = id, Name = name, FirstName = name, LastName = "Tech", PublicKey = Key.PublicKey, Status = status, UserNameAddon = addon, ADGroups = groups.ToList() };

        /// <summary>
        /// Every pre-existing account starts with the password "Old-Passw0rd", so a test can tell
        /// whether a pass replaced it.
        /// </summary>
        public static object GraphUser(string id, string userPrincipalName, bool synced = false) =>
            new { Id = id, UserPrincipalName = userPrincipalName, AccountEnabled = true, OnPremisesSyncEnabled = synced, PasswordProfile = new { Password = "Old-Passw0rd" } };

        public Task Pass() => DomainServiceAzureAD.RunOnce();

        public JsonNode Domain => JsonNode.Parse(File.ReadAllText("centralhost.json"))["Clients"]["client-1"]["Domains"][0];
        public DataStorage Storage => DataStorage.FromJson((string)Domain["DataStorage"]);
        public JsonNode Graph => JsonNode.Parse(File.ReadAllText("graph-directory.json"));
        public JsonNode GraphUserNamed(string userPrincipalName) => Graph["Users"].AsArray().Single(u => (string)u["UserPrincipalName"] == userPrincipalName);
        public JsonNode AccountInfo(int techId) => Domain["AccountInfos"].AsArray().SingleOrDefault(a => (int)a["TechId"] == techId);

        /// <summary>
        /// The host is stopped before the folder is disposed.
        /// </summary>
        public void Dispose()
        {
            if (centralHost != null)
            {
                centralHost.StopAsync().GetAwaiter().GetResult();
                ((IDisposable)centralHost).Dispose();
            }
            Folder.Dispose();
        }
    }

    public class PassTests
    {
        /// <summary>
        /// Each is used both as a role definition's id and as its template id in the test tenant.
        /// </summary>
        const string HelpdeskAdministrator = "729827e3-9c14-49f7-bb1b-9608f156bbb8";
        const string GlobalReader = "f2ef992c-3afb-46b9-b7cf-a126ee74c451";

        [Fact]
        public async Task AccountIsCreatedAndItsCredentialsComeBackEncrypted()
        {
            using var machine = new AgentMachine(new List<Tech> { AgentMachine.Tech(1, "jsmith") });

            await machine.Pass();

            var user = machine.GraphUserNamed("jsmith.acme@contoso.example");
            Assert.True((bool)user["AccountEnabled"]);
            var info = machine.AccountInfo(1);
            Assert.Equal("jsmith.acme@contoso.example", AgentMachine.Key.DecryptS((string)info["EncryptedUserName"]));
            Assert.Equal((string)user["PasswordProfile"]["Password"], AgentMachine.Key.DecryptS((string)info["EncryptedPassword"]));
            Assert.Equal((string)user["Id"], machine.Storage.FindTech("jsmith").ObjectId);
        }

        /// <summary>
        /// The first pass is expected to only activate the missing role, leaving it empty, while
        /// removing u1 from Global Reader, which the tech's groups do not name. The second pass
        /// finds the role active and adds u1.
        /// </summary>
        [Fact]
        public async Task RolesAreActivatedThenAssignedAndRolesNoLongerHeldAreRemoved()
        {
            var graph = new
            {
                Users = new[] { AgentMachine.GraphUser("u1", "jsmith.acme@contoso.example") },
                RoleDefinitions = new[]
                {
                    new { Id = HelpdeskAdministrator, DisplayName = "Helpdesk Administrator", TemplateId = HelpdeskAdministrator },
                    new { Id = GlobalReader, DisplayName = "Global Reader", TemplateId = GlobalReader }
                },
                ActiveRoles = new Dictionary<string, string[]> { [GlobalReader] = new[] { "u1" } }
            };
            using var machine = new AgentMachine(new List<Tech> { AgentMachine.Tech(1, "jsmith", groups: "Helpdesk Administrator") }, graph: graph);

            await machine.Pass();
            Assert.Empty(machine.Graph["ActiveRoles"][HelpdeskAdministrator].AsArray());
            Assert.Empty(machine.Graph["ActiveRoles"][GlobalReader].AsArray());

            await machine.Pass();
            Assert.Equal("u1", (string)machine.Graph["ActiveRoles"][HelpdeskAdministrator][0]);
        }

        /// <summary>
        /// "gone" is active in storage but absent from the tech list, so the sweep after the tech
        /// loop disables it and clears Active. "off" is listed with a non-active status, so its
        /// account is disabled and no account info is sent for it.
        /// </summary>
        [Fact]
        public async Task InactiveAndRemovedTechsAreDisabled()
        {
            var storage = new DataStorage();
            storage.Users.Add(new DataStorage.User { Tech = "gone", ObjectId = "u-gone", Active = true });
            var graph = new
            {
                Users = new[] { AgentMachine.GraphUser("u-gone", "gone.acme@contoso.example"), AgentMachine.GraphUser("u-off", "off.acme@contoso.example") }
            };
            using var machine = new AgentMachine(new List<Tech> { AgentMachine.Tech(1, "jsmith"), AgentMachine.Tech(2, "off", "disabled") }, storage, graph);

            await machine.Pass();

            Assert.False((bool)machine.GraphUserNamed("gone.acme@contoso.example")["AccountEnabled"]);
            Assert.False((bool)machine.GraphUserNamed("off.acme@contoso.example")["AccountEnabled"]);
            Assert.True((bool)machine.GraphUserNamed("jsmith.acme@contoso.example")["AccountEnabled"]);
            Assert.False(machine.Storage.FindTech("gone").Active);
            Assert.Null(machine.AccountInfo(2));
        }

        /// <summary>
        /// A synced account in the tenant puts the pass in hybrid mode. The existing account gets
        /// only its encrypted name back, with an empty password, and keeps its old password. No
        /// account is created for mjones, and the status is expected to report an error.
        /// </summary>
        [Fact]
        public async Task HybridSendsOnlyTheUserNameAndCreatesNoAccount()
        {
            var graph = new
            {
                Users = new[] { AgentMachine.GraphUser("u-sync", "sync@contoso.example", synced: true), AgentMachine.GraphUser("u1", "jsmith.acme@contoso.example") }
            };
            using var machine = new AgentMachine(new List<Tech> { AgentMachine.Tech(1, "jsmith"), AgentMachine.Tech(2, "mjones") }, graph: graph);

            await machine.Pass();

            var info = machine.AccountInfo(1);
            Assert.Equal("jsmith.acme@contoso.example", AgentMachine.Key.DecryptS((string)info["EncryptedUserName"]));
            Assert.Equal("", (string)info["EncryptedPassword"]);
            Assert.Equal("Old-Passw0rd", (string)machine.GraphUserNamed("jsmith.acme@contoso.example")["PasswordProfile"]["Password"]);
            Assert.Equal(2, machine.Graph["Users"].AsArray().Count);
            Assert.Null(machine.AccountInfo(2));
            Assert.StartsWith("Error", (string)machine.Domain["Status"]["Status"]);
        }

        /// <summary>
        /// LastRun yesterday makes passwords due on the first pass, which then sets LastRun to
        /// today. The second pass on the same day is therefore not due and must leave the rotated
        /// password alone. PreviousUserName is set to the current name.
        /// </summary>
        [Fact]
        public async Task PasswordsAreRotatedOnlyWhenDue()
        {
            var storage = new DataStorage { LastRun = DateTime.Now.AddDays(-1) };
            storage.Users.Add(new DataStorage.User { Tech = "jsmith", ObjectId = "u1", PreviousUserName = "jsmith.acme@contoso.example", Active = true });
            var graph = new { Users = new[] { AgentMachine.GraphUser("u1", "jsmith.acme@contoso.example") } };
            using var machine = new AgentMachine(new List<Tech> { AgentMachine.Tech(1, "jsmith") }, storage, graph);

            await machine.Pass();
            string rotated = (string)machine.GraphUserNamed("jsmith.acme@contoso.example")["PasswordProfile"]["Password"];
            Assert.NotEqual("Old-Passw0rd", rotated);
            Assert.Equal(rotated, AgentMachine.Key.DecryptS((string)machine.AccountInfo(1)["EncryptedPassword"]));
            Assert.Equal(DateTime.Today, machine.Storage.LastRun.Date);

            await machine.Pass();
            Assert.Equal(rotated, (string)machine.GraphUserNamed("jsmith.acme@contoso.example")["PasswordProfile"]["Password"]);
        }

        /// <summary>
        /// The domain info posted at the start of the pass is checked, along with an "Ok" status
        /// for a pass without errors.
        /// </summary>
        [Fact]
        public async Task InfoAndStatusAreReported()
        {
            using var machine = new AgentMachine(new List<Tech> { AgentMachine.Tech(1, "jsmith") });

            await machine.Pass();

            var info = machine.Domain["Info"];
            Assert.Equal("contoso.example", (string)info["Name"]);
            Assert.Equal(Consts.AccountType.AzureAD, (string)info["AccountType"]);
            Assert.Equal("Contoso tenant", (string)info["FriendlyName"]);
            Assert.Equal(Environment.MachineName, (string)info["MachineName"]);
            Assert.Equal("Ok", (string)machine.Domain["Status"]["Status"]);
        }

        /// <summary>
        /// The listener is stopped right after the system gives it a port, so nothing listens there
        /// and every call to the central service fails. RunOnce then returns before touching the
        /// tenant, so the tenant file must be byte for byte the same.
        /// </summary>
        [Fact]
        public async Task CentralServiceDownEndsThePassWithoutChanges()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var graph = new { Users = new[] { AgentMachine.GraphUser("u1", "jsmith.acme@contoso.example") } };
            using var machine = new AgentMachine(new List<Tech>(), graph: graph, centralHostAddress: "http://127.0.0.1:" + port + "/");
            string before = File.ReadAllText("graph-directory.json");

            await machine.Pass();

            Assert.Equal(before, File.ReadAllText("graph-directory.json"));
        }

        /// <summary>
        /// The test expects the tech without an addon to be dropped by the catch around new User,
        /// while the pass goes on and creates jsmith's account.
        /// </summary>
        [Fact]
        public async Task TechWithoutCompanyAddOnIsSkippedAndTheOthersAreDone()
        {
            using var machine = new AgentMachine(new List<Tech> { AgentMachine.Tech(1, "nocompany", addon: null), AgentMachine.Tech(2, "jsmith") });

            await machine.Pass();

            Assert.Equal("jsmith.acme@contoso.example", (string)machine.Graph["Users"].AsArray().Single()["UserPrincipalName"]);
            Assert.NotNull(machine.AccountInfo(2));
            Assert.Null(machine.AccountInfo(1));
        }
    }
}
