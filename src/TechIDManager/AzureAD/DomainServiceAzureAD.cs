using Azure.Identity;
using Microsoft.Graph;
using Telreria;
using Telreria.Shared.REST;
using System;
using System.Linq;
using System.Threading.Tasks;
using static Telreria.Shared.REST.GenericHelper;

namespace TechIDManager.AzureAD
{
    /// <summary>
    /// The agent's service: a pass over the client's techs, then a wait, until it is stopped.
    /// </summary>
    public class DomainServiceAzureAD
    {
        public const int MinutesBetweenPasses = 5;

        static async Task Main()
        {
            while (true)
            {
                try
                {
                    await RunOnce();
                }
                catch (Exception ex)
                {
                    Log(0, "Error in pass: " + ex.ToString());
                }
                await Task.Delay(TimeSpan.FromMinutes(MinutesBetweenPasses));
            }
        }

        /// <summary>
        /// One pass: reads the setup, data storage and techs from the central service, brings each
        /// tech's account up to date in Azure AD, and reports the data storage and a status back.
        /// When the central service does not answer, nothing is changed.
        /// </summary>
        public static async Task RunOnce()
        {
            string address = LocalDataStore.GetStringValue("CentralHostAddress");
            if (address != "")
                Consts.CentralHostAddress = address;
            var centralHost = new CentralHost(Consts.CentralHostAddress, LocalDataStore.GetStringValue("ClientGuid"));
            centralHost.DomainGuid = LocalDataStore.GetStringValue("DomainGuid");

            var setup = centralHost.domain.GetSetup();
            var data_storage = DataStorage.FromJson(centralHost.domain.GetDataStorage());
            if (centralHost.HasLastException())
            {
                Log(0, "The central service did not answer; nothing is changed in this pass.");
                return;
            }
            if (data_storage == null)
                data_storage = new DataStorage();

            string status = "Ok";
            try
            {
                centralHost.domain.PostInfo(data_storage.DomainName, Environment.MachineName, Consts.AccountType.AzureAD,
                    LocalDataStore.GetStringValue("FriendlyName"), LocalDataStore.GetStringValue("RmmName"), LocalDataStore.GetStringValue("OU"),
                    LocalDataStore.GetStringValue("UserName"), LocalDataStore.GetStringValue("DisplayName"), LocalDataStore.GetStringValue("AccountDescription"));

                var graphClient = new GraphServiceClient(new ClientSecretCredential(data_storage.TenantID, data_storage.ClientID, LocalDataStore.GetStringValue("ClientSecret")));
                User.ResetUserRoles();
                User.HybridSetup = await User.LookForSyncedUser(graphClient);

                // LastRun at DateTime.MinValue means no run yet, so the first pass after the hour is due.
                bool passwords_due = data_storage.LastRun.Date < DateTime.Today
                    && DateTime.Now.TimeOfDay >= new TimeSpan(setup.Hour24ToRun, setup.MinuteToRun, 0);

                // A tech list that could not be read would disable every account below. The last
                // exception is cleared first, so that an earlier failed PostInfo does not count.
                centralHost.ClearLastException();
                var techs = centralHost.tech.GetDomainSpecificList();
                if (centralHost.HasLastException())
                    throw new Exception("The tech list could not be read.");

                foreach (var tech in techs)
                {
                    User user;
                    try
                    {
                        user = new User(tech, data_storage);
                    }
                    catch (Exception ex)
                    {
                        Log(0, "Skipping tech " + tech.Name + ": " + ex.Message);
                        continue;
                    }
                    user.pg = new PasswordGenerator(setup.PasswordCriteria);
                    user.update = passwords_due || user.UsernameChange;
                    if (user.active)
                    {
                        await user.CreateOrUpdateUserAccount(centralHost, graphClient);
                        if (user.ErrorCreatingOrUpdating)
                            status = "Error: some accounts could not be created or updated";
                    }
                    else
                        await user.DisableUser(centralHost, graphClient);
                }

                var tech_names = techs.Select(t => t.Name).ToList();
                foreach (var entry in data_storage.Users.Where(u => u.Active && !tech_names.Contains(u.Tech)).ToList())
                {
                    await new User(entry.Tech, data_storage).DisableUser(centralHost, graphClient);
                    entry.Active = false;
                }

                if (passwords_due)
                    data_storage.LastRun = DateTime.Now;
            }
            catch (Exception ex)
            {
                Log(0, "Error in pass: " + ex.ToString());
                status = "Error: " + ex.Message;
            }
            centralHost.domain.PostDataStorage(data_storage.ToJson());
            centralHost.domain.PostStatus(status);
            Log(0, "Pass done: " + status);
        }

        /// <summary>
        /// The level is only a prefix; every level is written to the console, as RESTClient.Log does.
        /// </summary>
        public static void Log(int level, string message)
        {
            Console.WriteLine(level.ToString() + " : " + message);
        }
    }
}
