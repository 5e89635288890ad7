using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using Brirelia.BuildingBlocks.AspNetCore.Rebus.Extensions;
using Brirelia.BuildingBlocks.CrossCutting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using RabbitMQ.Client;
using Rebus.Bus;
using Rebus.Config;
using Rebus.Handlers;
using Rebus.Pipeline;
using Rebus.ServiceProvider;
using Serilog;
using Xunit;

namespace Brirelia.BuildingBlocks.AspNetCore.Rebus.Tests
{
    public class RebusTests
    {
        private const string RabbitMq = "amqp://guest:guest@localhost";
        private const string Issuer = "the identity server of the tests";
        private static readonly SymmetricSecurityKey Key = new(Encoding.UTF8.GetBytes("the identity server's signing key of the tests"));
        private static readonly Tenant KnownTenant = new() { Id = Guid.NewGuid() };
        private static readonly ConcurrentDictionary<string, TaskCompletionSource<Seen>> Handled = new();

        public record Ping(string Id, bool SendOn = false);

        public record Seen(User User, Tenant Tenant, string AccessToken, object ActivityTenantId);

        public class PingHandler(IUserAccessor userAccessor, ITenantAccessor tenantAccessor, IBus bus) : IHandleMessages<Ping>
        {
            public async Task Handle(Ping message)
            {
                if (message.SendOn)
                {
                    await bus.SendLocal(new Ping(message.Id + "-sent"));
                }
                var token = MessageContext.Current.Headers.GetValueOrDefault("access_token");
                Result(message.Id).TrySetResult(new Seen(userAccessor.User, tenantAccessor.Tenant, token, Activity.Current?.GetTagItem("TenantId")));
            }
        }

        private class TenantRepository : ITenantRepository
        {
            public Task<Tenant> GetByIdAsync(Guid id) => Task.FromResult(id == KnownTenant.Id ? KnownTenant : null);
        }

        private static TaskCompletionSource<Seen> Result(string id) => Handled.GetOrAdd(id, _ => new(TaskCreationOptions.RunContinuationsAsynchronously));

        private static Task<Seen> WaitFor(string id) => Result(id).Task.WaitAsync(TimeSpan.FromSeconds(10));

        // Beside the library, a service registers the identity server's configuration, the accessors and its tenants.
        private static ServiceProvider Start(Action<ServiceCollection, IConfiguration> addRebus, string rebusStorage = null)
        {
            var services = new ServiceCollection();
            var openId = new OpenIdConnectConfiguration { Issuer = Issuer };
            openId.SigningKeys.Add(Key);
            services.AddSingleton<IConfigurationManager<OpenIdConnectConfiguration>>(new StaticConfigurationManager<OpenIdConnectConfiguration>(openId));
            services.AddScoped<IUserAccessor, UserAccessor>();
            services.AddScoped<ITenantAccessor, TenantAccessor>();
            services.AddSingleton<ITenantRepository, TenantRepository>();
            addRebus(services, new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["ConnectionStrings:RabbitMQ"] = RabbitMq,
                ["ConnectionStrings:RebusStorage"] = rebusStorage
            }).Build());
            var provider = services.BuildServiceProvider();
            provider.StartHostedServices();
            return provider;
        }

        private static ServiceProvider StartService(string serviceName, bool skipInvalidTenant = false, bool useDefaultErrorQueue = false, string rebusStorage = null)
        {
            return Start((services, configuration) => services.AddRebus(configuration, new[] { typeof(PingHandler).Assembly }, serviceName,
                (o, p) => o.SetMaxParallelism(1), null, null, null, useDefaultErrorQueue, skipInvalidTenant), rebusStorage);
        }

        private static string Token(bool withTenant = true, string key = null, string issuer = Issuer, int minutes = 5)
        {
            var claims = new List<Claim> { new("name", "ana") };
            if (withTenant)
            {
                claims.Add(new Claim("brirelia-tenantid", KnownTenant.Id.ToString()));
            }
            var signingKey = key is null ? Key : new SymmetricSecurityKey(Encoding.UTF8.GetBytes(key));
            return new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(issuer, null, claims, null, DateTime.UtcNow.AddMinutes(minutes), new SigningCredentials(signingKey, SecurityAlgorithms.HmacSha256)));
        }

        private static async Task<string> Send(IServiceProvider provider, string header, string value, bool sendOn = false)
        {
            var id = Guid.NewGuid().ToString();
            await provider.GetRequiredService<IBus>().SendLocal(new Ping(id, sendOn), new Dictionary<string, string> { [header] = value });
            return id;
        }

        // Takes the queue's messages until one holds the id, waiting at most the given seconds for more.
        private static async Task<bool> Arrives(string queue, string id, int seconds = 10)
        {
            using var connection = new ConnectionFactory { Uri = new Uri(RabbitMq) }.CreateConnection();
            using var channel = connection.CreateModel();
            channel.QueueDeclare(queue, true, false, false);
            for (var until = DateTime.UtcNow.AddSeconds(seconds); ;)
            {
                var result = channel.BasicGet(queue, true);
                if (result is not null && Encoding.UTF8.GetString(result.Body.Span).Contains(id))
                {
                    return true;
                }
                if (result is null)
                {
                    if (DateTime.UtcNow >= until)
                    {
                        return false;
                    }
                    await Task.Delay(100);
                }
            }
        }

        [Fact]
        public async Task TokenSetsUserAndTenantOfTheHandlersScope()
        {
            var logged = new ConcurrentQueue<string>();
            Log.Logger = new LoggerConfiguration().Filter.ByExcluding(e => { logged.Enqueue(e.Properties["SourceContext"].ToString()); return true; }).CreateLogger();
            await using var provider = StartService("Tests.Token");

            var seen = await WaitFor(await Send(provider, "access_token", Token()));

            Assert.Equal("ana", seen.User.FindFirst("name")?.Value);
            Assert.Same(KnownTenant, seen.Tenant);
            Assert.Equal(KnownTenant.Id, seen.ActivityTenantId);
            Assert.Contains(logged, source => source.Contains("Rebus."));
        }

        [Fact]
        public async Task TenantHeaderSetsTenant()
        {
            await using var provider = StartService("Tests.TenantHeader");

            var seen = await WaitFor(await Send(provider, "brirelia-tenantid", KnownTenant.Id.ToString()));

            Assert.Same(KnownTenant, seen.Tenant);
            Assert.Equal(KnownTenant.Id.ToString(), seen.ActivityTenantId);
        }

        [Fact]
        public async Task InvalidTokenEndsInErrorQueueAfterRetries()
        {
            var token = Token(key: "a key that the identity server never had");
            await using (var provider = StartService("Tests.InvalidToken"))
            {
                foreach (var invalid in new[] { token, Token(minutes: -10), Token(issuer: "another identity server") })
                {
                    Assert.True(await Arrives("Brirelia.Tests.InvalidToken.Error", await Send(provider, "access_token", invalid)));
                }
            }
            await using (var provider = StartService("Tests.InvalidTokenDeadLetter", useDefaultErrorQueue: true))
            {
                Assert.True(await Arrives("Brirelia.DeadLetter", await Send(provider, "access_token", token)));
            }
        }

        [Fact]
        public async Task TokenWithoutTenantIsDroppedOnlyWithSkipInvalidTenant()
        {
            string dropped;
            await using (var provider = StartService("Tests.SkipInvalidTenant", skipInvalidTenant: true))
            {
                dropped = await Send(provider, "access_token", Token(withTenant: false));
                await WaitFor(await Send(provider, "access_token", Token()));
            }
            Assert.False(Handled.ContainsKey(dropped));
            Assert.False(await Arrives("Brirelia.Tests.SkipInvalidTenant.Error", dropped, 0));

            await using (var provider = StartService("Tests.KeepInvalidTenant"))
            {
                Assert.Null((await WaitFor(await Send(provider, "access_token", Token(withTenant: false)))).Tenant);
            }
        }

        [Fact]
        public async Task MessageSentByHandlerCarriesTheHandledToken()
        {
            await using var provider = StartService("Tests.SentByHandler");
            var token = Token();

            var id = await Send(provider, "access_token", token, sendOn: true);

            Assert.Equal(token, (await WaitFor(id + "-sent")).AccessToken);
        }

        [Fact]
        public async Task OneWayBusSendsTheRequestsToken()
        {
            await using var receiver = StartService("Tests.OneWay");
            await using var sender = Start((services, configuration) =>
            {
                services.AddHttpContextAccessor().AddLogging().AddAuthentication().AddJwtBearer("Bearer", o =>
                {
                    o.SaveToken = true;
                    o.TokenValidationParameters = new TokenValidationParameters { IssuerSigningKey = Key, ValidIssuer = Issuer, ValidateAudience = false };
                });
                services.AddOneWayRebus(configuration);
            });

            async Task<string> SendDuringRequest(string authorization, string userToken)
            {
                using var scope = sender.CreateScope();
                var context = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
                context.Request.Headers.Authorization = authorization;
                ((UserAccessor)scope.ServiceProvider.GetRequiredService<IUserAccessor>()).AccessToken = userToken;
                sender.GetRequiredService<IHttpContextAccessor>().HttpContext = context;
                var id = Guid.NewGuid().ToString();
                await sender.GetRequiredService<IBus>().Advanced.Routing.Send("Brirelia.Tests.OneWay", new Ping(id));
                return (await WaitFor(id)).AccessToken;
            }

            var bearer = Token();
            var userToken = Token(withTenant: false);
            Assert.Equal(bearer, await SendDuringRequest("Bearer " + bearer, userToken));
            Assert.Equal(userToken, await SendDuringRequest(null, userToken));
        }

        [Fact]
        public async Task DeferredMessageIsHandledWhenDue()
        {
            await using var provider = StartService("Tests.Deferred", rebusStorage: "Server=localhost;Database=Rebus");
            var id = Guid.NewGuid().ToString();
            var watch = Stopwatch.StartNew();

            await provider.GetRequiredService<IBus>().DeferLocal(TimeSpan.FromSeconds(2), new Ping(id));

            await WaitFor(id);
            Assert.True(watch.Elapsed >= TimeSpan.FromSeconds(2));
        }
    }
}
