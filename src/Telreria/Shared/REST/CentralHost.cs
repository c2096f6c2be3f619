/*
 * Wraps a REST client for a central host. The constructor puts ClientGuid and an empty DomainGuid
 * into the base's nvc collection. The nested Tech and Domain helpers keep a reference to their
 * owning host and send each request through its Get, _Get, Put and Post methods. Request bodies
 * are serialized with Newtonsoft.Json as UTF-8 application/json, and replies go through the host's
 * Deserialize with a fresh default instance as its second argument. DomainGuid is shared state
 * read by the Domain calls, and GetOtherSetup works on a copy so that shared value stays
 * untouched.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;

namespace Telreria.Shared.REST
{
    class CentralHost : RESTClient
    {
        /// <summary>
        /// Both helpers are built after nvc is filled and point back at this instance, so later
        /// changes to DomainGuid are seen by their calls.
        /// </summary>
        public CentralHost( string centralHostAddress, string clientGuid  ) : base(centralHostAddress, 30)
        {
            nvc.Add("ClientGuid", clientGuid);
            nvc.Add("DomainGuid", "");

            tech = new Tech(this);
            domain = new Domain(this);
        }

        /// <summary>
        /// nvc is replaced by a new collection and each key's value is copied in, so edits to the
        /// copy's entries do not reach the source host. Tech and Domain are rebuilt to point at the
        /// copy, not at the source.
        /// </summary>
        public CentralHost(CentralHost ch) : base(ch.BaseAddress.ToString(), 30)
        {
            nvc = HttpUtility.ParseQueryString(String.Empty);
            foreach (var k in ch.nvc.AllKeys)
                nvc.Add(k, ch.nvc[k]);

            tech = new Tech(this);
            domain = new Domain(this);
        }

        public string DomainGuid 
        {
            get { return nvc.Get("DomainGuid"); }
            // NameValueCollection.Add appends to an existing key instead of replacing it, so the
            // old entry is removed first. Without that, Get would return both values joined by a
            // comma, as in "a,b". Get returns null when the key is absent.
            set { nvc.Remove("DomainGuid"); nvc.Add("DomainGuid", value); }
        }

        public Tech tech;
        public class Tech
        {
            CentralHost  centralHost;

            public Tech(CentralHost centralHost)
            {
                this.centralHost = centralHost;
            }


            public async Task<List<RESTData.Tech>> GetListAsync()
            {
                var jsonResponse = await centralHost._Get("/tech/list", true);
                return centralHost.Deserialize<List<RESTData.Tech>>(jsonResponse, new List<RESTData.Tech>());
            }

            public List<RESTData.Tech> GetList()
            {
                var jsonResponse = centralHost.Get("/tech/list", true);
                return centralHost.Deserialize<List<RESTData.Tech>>(jsonResponse, new List<RESTData.Tech>());
            }

            /// <summary>
            /// Differs from GetDomainSpecificList only in the path it requests.
            /// </summary>
            public List<RESTData.Tech> GetDomainSpecificList_old()
            {
                var jsonResponse = centralHost.Get("/tech/domain_specific_list", true);
                return centralHost.Deserialize<List<RESTData.Tech>>(jsonResponse, new List<RESTData.Tech>());
            }
            public List<RESTData.Tech> GetDomainSpecificList()
            {
                var jsonResponse = centralHost.Get("/tech/domain_specific_type_specific_list", true);
                return centralHost.Deserialize<List<RESTData.Tech>>(jsonResponse, new List<RESTData.Tech>());
            }

            /// <summary>
            /// The result is only the Success flag of the SimpleReturn reply; anything else in the
            /// reply is discarded.
            /// </summary>
            public async Task<bool> SaveAccountInfoAsync(RESTData.AccountInfo ai   )
            {
                var content = new StringContent(JsonConvert.SerializeObject(ai), Encoding.UTF8, "application/json");
                var jsonResponse = await centralHost._Put("/tech/account_info", content);
                var rv = centralHost.Deserialize<RESTData.SimpleReturn>(jsonResponse, new RESTData.SimpleReturn());
                return rv.Success;
            }
            public bool SaveAccountInfo(RESTData.AccountInfo ai)
            {
                var content = new StringContent(JsonConvert.SerializeObject(ai), Encoding.UTF8, "application/json");
                var jsonResponse = centralHost.Put("/tech/account_info", content);
                var rv = centralHost.Deserialize<RESTData.SimpleReturn>(jsonResponse, new RESTData.SimpleReturn());
                return rv.Success;
            }
        }

        public Domain domain;
        public class Domain
        {
            CentralHost centralHost;

            public Domain(CentralHost centralHost)
            {
                this.centralHost = centralHost;
            }

            public bool PostStatus(string status)
            {
                // With no DomainGuid set, returns false without contacting the host.
                // MachineDateTime is local time from DateTime.Now.
                if (centralHost.DomainGuid == null || centralHost.DomainGuid == "")
                    return false;
                var d = new RESTData.Domain
                {
                    DomainGuid = centralHost.DomainGuid,
                    Status = status,
                    MachineDateTime = DateTime.Now
                };
                var content = new StringContent(JsonConvert.SerializeObject(d), Encoding.UTF8, "application/json");
                var jsonResponse = centralHost.Post("/domain/status", content);
                var rv = centralHost.Deserialize<RESTData.SimpleReturn>(jsonResponse, new RESTData.SimpleReturn());
                return rv.Success;
            }

            public bool PostLink( string FromDomainGuid, string ToDomainGuid)
            {
                // The guard checks the host's own DomainGuid, not the two GUIDs passed in, which
                // are sent as given.
                if (centralHost.DomainGuid == null || centralHost.DomainGuid == "")
                    return false;
                var d = new RESTData.DomainLink
                {
                    FromDomainGuid = FromDomainGuid,
                    ToDomainGuid = ToDomainGuid
                };
                var content = new StringContent(JsonConvert.SerializeObject(d), Encoding.UTF8, "application/json");
                var jsonResponse = centralHost.Post("/domain/link", content);
                var rv = centralHost.Deserialize<RESTData.SimpleReturn>(jsonResponse, new RESTData.SimpleReturn());
                return rv.Success;
            }

            public bool PostDataStorage(string Json)
            {
                if (centralHost.DomainGuid == null || centralHost.DomainGuid == "")
                    return false;
                // Json is sent unchanged as the body, so it must already be JSON text; it is not
                // serialized again.
                var content = new StringContent(Json, Encoding.UTF8, "application/json");
                var jsonResponse = centralHost.Post("/domain/datastorage", content);
                var rv = centralHost.Deserialize<RESTData.SimpleReturn>(jsonResponse, new RESTData.SimpleReturn());
                return rv.Success;
            }

            public string GetDataStorage()
            {
                // Returns null when no DomainGuid is set. Otherwise it returns the raw reply
                // string without deserializing it, so parsing is left to the caller.
                if (centralHost.DomainGuid == null || centralHost.DomainGuid == "")
                    return null;
                var jsonResponse = centralHost.Get("/domain/datastorage", true);
                return jsonResponse;
            }

            public async Task<RESTData.Domain> GetSetupAsync()
            {
                var jsonResponse = await centralHost._Get("/domain/setup", true);
                return centralHost.Deserialize<RESTData.Domain>(jsonResponse, new RESTData.Domain());
            }
            public RESTData.Domain GetSetup()
            {
                var jsonResponse = centralHost.Get("/domain/setup", true);
                return centralHost.Deserialize<RESTData.Domain>(jsonResponse, new RESTData.Domain());
            }
            public RESTData.Domain GetOtherSetup(string DomainGuid)
            {
                // Only the copy gets the other DomainGuid, so the swap affects this one request
                // while the shared host keeps its own value. Remove before Add keeps a single
                // value, as in the DomainGuid setter.
                var copy = new CentralHost(centralHost);
                copy.nvc.Remove("DomainGuid");
                copy.nvc.Add("DomainGuid", DomainGuid);
                var jsonResponse = copy.Get("/domain/setup", true);
                return copy.Deserialize<RESTData.Domain>(jsonResponse, new RESTData.Domain());
            }

            public int PostInfo(string DomainName, string MachineName, string AccountType, string FriendlyName, string RmmName, string OU, string UserName,
                string DisplayName, string AccountDescription)
            {
                // Unlike PostStatus, there is no DomainGuid guard, so the current value is sent
                // even when empty. LocalMachineAccounts is true only when AccountType equals
                // Consts.AccountType.LocalMachine.
                var d = new RESTData.Domain
                {
                    DomainGuid = centralHost.DomainGuid,
                    MachineDateTime = DateTime.Now,
                    MachineName = MachineName,
                    Name = DomainName,
                    LocalMachineAccounts = AccountType == Consts.AccountType.LocalMachine,
                    AccountType = AccountType,
                    FriendlyName = FriendlyName,
                    RmmName = RmmName,
                    Version = Consts.Version,
                    OU = OU,
                    UserName = UserName,
                    DisplayName = DisplayName,
                    AccountDescription = AccountDescription
                };
                var content = new StringContent(JsonConvert.SerializeObject(d), Encoding.UTF8, "application/json");
                var jsonResponse = centralHost.Post("/domain/info", content);
                var rv = centralHost.Deserialize<RESTData.SimpleReturn>(jsonResponse, new RESTData.SimpleReturn());
                // The reply's Success flag is mapped to 1, and failure to 0.
                if (!rv.Success)
                    return 0;
                return 1;
            }

            public int PostNew()
            {
                // Sends only DomainGuid and local machine time, with no guard on an empty
                // DomainGuid.
                var d = new RESTData.Domain
                {
                    DomainGuid = centralHost.DomainGuid,
                    MachineDateTime = DateTime.Now
                };
                var content = new StringContent(JsonConvert.SerializeObject(d), Encoding.UTF8, "application/json");
                var jsonResponse = centralHost.Post("/domain/new", content);
                var rv = centralHost.Deserialize<RESTData.SimpleReturn>(jsonResponse, new RESTData.SimpleReturn());
                if (!rv.Success)
                    return 0;
                return 1;
            }

        }
    }
}
