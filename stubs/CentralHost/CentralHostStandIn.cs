// Stand-in for the central service, which cannot be had here: a small web app that keeps, by
// ClientGuid, each client's techs and domains in a JSON state file, and serves only the calls that
// the agent's pass makes. It loads the file given as its first argument and writes it back after
// every request that changes it. Start it as
//   dotnet run --project stubs/CentralHost -- <state file> --urls http://127.0.0.1:5080
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Telreria;

namespace CentralHostStub
{
    public class State
    {
        public Dictionary<string, Client> Clients { get; set; } = new Dictionary<string, Client>();
    }

    public class Client
    {
        public List<RESTData.Tech> Techs { get; set; } = new List<RESTData.Tech>();
        public List<DomainState> Domains { get; set; } = new List<DomainState>();
    }

    /// <summary>
    /// One domain: its setup (with its DomainGuid), the data storage text as the agent sent it,
    /// the newest account info of each tech, and the last info and status received.
    /// </summary>
    public class DomainState
    {
        public RESTData.Domain Setup { get; set; }
        public string DataStorage { get; set; }
        public List<RESTData.AccountInfo> AccountInfos { get; set; } = new List<RESTData.AccountInfo>();
        public RESTData.Domain Info { get; set; }
        public RESTData.Domain Status { get; set; }
    }

    public static class CentralHostStandIn
    {
        public static void Main(string[] args)
        {
            Build(args[0], args.Skip(1).ToArray()).Run();
        }

        public static WebApplication Build(string stateFile, string[] args)
        {
            var fileOptions = new JsonSerializerOptions { IncludeFields = true, PropertyNameCaseInsensitive = true, WriteIndented = true };
            var state = JsonSerializer.Deserialize<State>(File.ReadAllText(stateFile), fileOptions);
            var gate = new object();

            var builder = WebApplication.CreateBuilder(args);
            builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.IncludeFields = true);
            var app = builder.Build();

            // The client and domain named by the query, or null when either is unknown.
            DomainState Find(HttpRequest request, out Client client)
            {
                state.Clients.TryGetValue(request.Query["ClientGuid"].ToString(), out client);
                string domainGuid = request.Query["DomainGuid"].ToString();
                return client?.Domains.FirstOrDefault(d => d.Setup != null && d.Setup.DomainGuid == domainGuid);
            }

            IResult Read(HttpRequest request, Func<Client, DomainState, IResult> read)
            {
                lock (gate)
                {
                    var domain = Find(request, out var client);
                    return domain == null ? Results.NotFound() : read(client, domain);
                }
            }

            IResult Change(HttpRequest request, Action<DomainState> change)
            {
                lock (gate)
                {
                    var domain = Find(request, out _);
                    if (domain == null)
                        return Results.NotFound();
                    change(domain);
                    File.WriteAllText(stateFile, JsonSerializer.Serialize(state, fileOptions));
                }
                return Results.Ok(new RESTData.SimpleReturn().AllGood());
            }

            app.MapGet("/tech/domain_specific_type_specific_list", (HttpRequest request) => Read(request, (client, domain) => Results.Ok(client.Techs)));
            app.MapPut("/tech/account_info", (HttpRequest request, RESTData.AccountInfo info) => Change(request, domain =>
            {
                domain.AccountInfos.RemoveAll(a => a.TechId == info.TechId);
                domain.AccountInfos.Add(info);
            }));
            app.MapGet("/domain/setup", (HttpRequest request) => Read(request, (client, domain) => Results.Ok(domain.Setup)));
            app.MapGet("/domain/datastorage", (HttpRequest request) => Read(request, (client, domain) => Results.Content(domain.DataStorage ?? "", "application/json")));
            app.MapPost("/domain/datastorage", async (HttpRequest request) =>
            {
                string body = await new StreamReader(request.Body).ReadToEndAsync();
                return Change(request, domain => domain.DataStorage = body);
            });
            app.MapPost("/domain/info", (HttpRequest request, RESTData.Domain info) => Change(request, domain => domain.Info = info));
            app.MapPost("/domain/status", (HttpRequest request, RESTData.Domain status) => Change(request, domain => domain.Status = status));
            return app;
        }
    }
}
