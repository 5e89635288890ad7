using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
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
using Rebus.ServiceProvider;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Xunit;

namespace Brirelia.BuildingBlocks.AspNetCore.Rebus.Tests
{
    public class RebusTests
    {
        private const string RabbitMq = "amqp://guest:guest@localhost";
        private static readonly SymmetricSecurityKey SigningKey = new(Encoding.UTF8.GetBytes("the identity server's signing key of the tests"));
        private static readonly Tenant KnownTenant = new() { Id = Guid.NewGuid() };

        private class TenantRepository : ITenantRepository
        {
            public Task<Tenant> GetByIdAsync(Guid id) => Task.FromResult(id == KnownTenant.Id ? KnownTenant : null);
        }

        private class Sink : ILogEventSink
        {
            public readonly List<LogEvent> Events = new();

            public void Emit(LogEvent logEvent)
            {
                lock (Events) Events.Add(logEvent);
            }
        }

        private static IConfiguration Configuration(string rebusStorage = null) => new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string> { ["ConnectionStrings:RabbitMQ"] = RabbitMq, ["ConnectionStrings:RebusStorage"] = rebusStorage })
            .Build();

        // What a service registers beside the library: the identity server's configuration, the accessors and its tenants.
        private static ServiceCollection Services()
        {
            var services = new ServiceCollection();
            var openIdConfiguration = new OpenIdConnectConfiguration();
            openIdConfiguration.SigningKeys.Add(SigningKey);
            services.AddSingleton<IConfigurationManager<OpenIdConnectConfiguration>>(new StaticConfigurationManager<OpenIdConnectConfiguration>(openIdConfiguration));
            services.AddScoped<IUserAccessor, UserAccessor>();
            services.AddScoped<ITenantAccessor, TenantAccessor>();
            services.AddSingleton<ITenantRepository, TenantRepository>();
            return services;
        }

        private static ServiceProvider Start(ServiceCollection services)
        {
            var provider = services.BuildServiceProvider();
            provider.StartHostedServices();
            return provider;
        }

        private static ServiceProvider StartService(string serviceName, bool skipInvalidTenant = false, bool useDefaultErrorQueue = false, string rebusStorage = null)
        {
            var services = Services();
            services.AddRebus(Configuration(rebusStorage), new[] { typeof(PingHandler).Assembly }, serviceName, (o, p) => o.SetMaxParallelism(1), null, null, null, useDefaultErrorQueue, skipInvalidTenant);
            return Start(services);
        }

        private static string Token(bool withTenant = true, SecurityKey key = null)
        {
            var claims = new List<Claim> { new("name", "ana") };
            if (withTenant)
            {
                claims.Add(new Claim("brirelia-tenantid", KnownTenant.Id.ToString()));
            }
            var credentials = new SigningCredentials(key ?? SigningKey, SecurityAlgorithms.HmacSha256);
            return new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(claims: claims, signingCredentials: credentials));
        }

        private static Task Send(IServiceProvider provider, string id, string token = null, Dictionary<string, string> headers = null)
        {
            headers ??= new Dictionary<string, string>();
            if (token is not null)
            {
                headers["access_token"] = token;
            }
            return provider.GetRequiredService<IBus>().SendLocal(new Ping(id), headers);
        }

        // Takes the messages in the queue, waiting up to the given seconds for one whose body holds the id.
        private static async Task<bool> Arrives(string queue, string id, int seconds = 10)
        {
            using var connection = new ConnectionFactory { Uri = new Uri(RabbitMq) }.CreateConnection();
            using var channel = connection.CreateModel();
            channel.QueueDeclare(queue, durable: true, exclusive: false, autoDelete: false);
            for (var until = DateTime.UtcNow.AddSeconds(seconds); ;)
            {
                var result = channel.BasicGet(queue, autoAck: true);
                if (result is not null && Encoding.UTF8.GetString(result.Body.Span).Contains(id))
                {
                    return true;
                }
                if (result is null && DateTime.UtcNow >= until)
                {
                    return false;
                }
                if (result is null)
                {
                    await Task.Delay(100);
                }
            }
        }

        [Fact]
        public async Task TokenSetsUserAndTenantOfTheHandlersScope()
        {
            var sink = new Sink();
            Log.Logger = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.Sink(sink).CreateLogger();
            await using var provider = StartService("Tests.Token");
            var id = Guid.NewGuid().ToString();

            await Send(provider, id, Token());

            var seen = await PingHandler.WaitFor(id);
            Assert.Equal("ana", seen.User.FindFirst("name")?.Value);
            Assert.Same(KnownTenant, seen.Tenant);
            Assert.Equal(KnownTenant.Id, seen.ActivityTenantId);
            lock (sink.Events) Assert.Contains(sink.Events, e => e.Properties["SourceContext"].ToString().Contains("Rebus."));
        }

        [Fact]
        public async Task TenantHeaderSetsTenant()
        {
            await using var provider = StartService("Tests.TenantHeader");
            var id = Guid.NewGuid().ToString();

            await Send(provider, id, headers: new Dictionary<string, string> { ["brirelia-tenantid"] = KnownTenant.Id.ToString() });

            var seen = await PingHandler.WaitFor(id);
            Assert.Same(KnownTenant, seen.Tenant);
            Assert.Null(seen.User);
            Assert.Equal(KnownTenant.Id.ToString(), seen.ActivityTenantId);
        }

        [Fact]
        public async Task InvalidTokenEndsInErrorQueueAfterRetries()
        {
            var otherKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes("a key that the identity server never had"));
            var id = Guid.NewGuid().ToString();
            await using (var provider = StartService("Tests.InvalidToken"))
            {
                await Send(provider, id, Token(key: otherKey));
                Assert.True(await Arrives("Brirelia.Tests.InvalidToken.Error", id));
            }
            await using (var provider = StartService("Tests.InvalidTokenDefaultQueue", useDefaultErrorQueue: true))
            {
                await Send(provider, id, Token(key: otherKey));
                Assert.True(await Arrives("Brirelia.DeadLetter", id));
            }
            Assert.False(PingHandler.Handled.ContainsKey(id));
        }

        [Fact]
        public async Task TokenWithoutTenantIsDroppedOnlyWithSkipInvalidTenant()
        {
            var dropped = Guid.NewGuid().ToString();
            var after = Guid.NewGuid().ToString();
            await using (var provider = StartService("Tests.SkipInvalidTenant", skipInvalidTenant: true))
            {
                await Send(provider, dropped, Token(withTenant: false));
                await Send(provider, after, Token());
                await PingHandler.WaitFor(after);
            }
            Assert.False(PingHandler.Handled.ContainsKey(dropped));
            Assert.False(await Arrives("Brirelia.Tests.SkipInvalidTenant.Error", dropped, seconds: 0));

            await using (var provider = StartService("Tests.KeepInvalidTenant"))
            {
                var id = Guid.NewGuid().ToString();
                await Send(provider, id, Token(withTenant: false));
                Assert.Null((await PingHandler.WaitFor(id)).Tenant);
            }
        }

        [Fact]
        public async Task MessageSentByHandlerCarriesTheHandledToken()
        {
            await using var provider = StartService("Tests.SentByHandler");
            var id = Guid.NewGuid().ToString();
            var token = Token();

            await provider.GetRequiredService<IBus>().SendLocal(new Ping(id, SendOn: true), new Dictionary<string, string> { ["access_token"] = token });

            Assert.Equal(token, (await PingHandler.WaitFor(id + "-sent")).AccessToken);
        }

        [Fact]
        public async Task OneWayBusSendsTheRequestsToken()
        {
            await using var receiver = StartService("Tests.OneWay");
            var services = Services();
            services.AddHttpContextAccessor();
            services.AddLogging();
            services.AddAuthentication().AddJwtBearer("Bearer", o =>
            {
                o.SaveToken = true;
                o.TokenValidationParameters = new TokenValidationParameters { IssuerSigningKey = SigningKey, ValidateIssuer = false, ValidateAudience = false, ValidateLifetime = false };
            });
            services.AddOneWayRebus(Configuration());
            await using var sender = Start(services);
            var httpContextAccessor = sender.GetRequiredService<IHttpContextAccessor>();

            async Task<string> SendDuringRequest(string authorization, string userToken)
            {
                using var scope = sender.CreateScope();
                var httpContext = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
                httpContext.Request.Headers.Authorization = authorization;
                ((UserAccessor)scope.ServiceProvider.GetRequiredService<IUserAccessor>()).AccessToken = userToken;
                httpContextAccessor.HttpContext = httpContext;
                var id = Guid.NewGuid().ToString();
                await sender.GetRequiredService<IBus>().Advanced.Routing.Send("Brirelia.Tests.OneWay", new Ping(id));
                httpContextAccessor.HttpContext = null;
                return (await PingHandler.WaitFor(id)).AccessToken;
            }

            var bearer = Token();
            var userAccessorToken = Token(withTenant: false);
            Assert.Equal(bearer, await SendDuringRequest("Bearer " + bearer, userAccessorToken));
            Assert.Equal(userAccessorToken, await SendDuringRequest(null, userAccessorToken));
        }

        [Fact]
        public async Task DeferredMessageIsHandledWhenDue()
        {
            await using var provider = StartService("Tests.Deferred", rebusStorage: "Server=localhost;Database=Rebus");
            var id = Guid.NewGuid().ToString();
            var sentAt = DateTime.UtcNow;

            await provider.GetRequiredService<IBus>().DeferLocal(TimeSpan.FromSeconds(2), new Ping(id));

            await PingHandler.WaitFor(id);
            Assert.True(DateTime.UtcNow - sentAt >= TimeSpan.FromSeconds(2));
        }
    }
}
