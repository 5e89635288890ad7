using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using Brirelia.BuildingBlocks.AspNetCore.Rebus.Example;
using Brirelia.BuildingBlocks.AspNetCore.Rebus.Extensions;
using Brirelia.BuildingBlocks.CrossCutting;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using Rebus.Bus;
using Rebus.Handlers;
using Serilog;

Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();
var builder = WebApplication.CreateBuilder(args);
var configuration = builder.Configuration;
var tenantIds = configuration.GetSection("Tenants").Get<Guid[]>();

// Stand-in for the identity server, a sign-in service that is not rebuilt: its configuration holds the SigningKey,
// which JwtBearer checks the requests' tokens with, and which signs the token logged at start, good for an hour.
var signingKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(configuration["SigningKey"]));
var openIdConfiguration = new OpenIdConnectConfiguration { Issuer = "the example's identity server" };
openIdConfiguration.SigningKeys.Add(signingKey);
builder.Services.AddSingleton<IConfigurationManager<OpenIdConnectConfiguration>>(new StaticConfigurationManager<OpenIdConnectConfiguration>(openIdConfiguration));
builder.Services.AddAuthentication().AddJwtBearer("Bearer", o =>
{
    o.SaveToken = true;
    o.TokenValidationParameters = new TokenValidationParameters { IssuerSigningKey = signingKey, ValidIssuer = openIdConfiguration.Issuer, ValidateAudience = false };
});
builder.Services.AddAuthorization();
builder.Services.AddHttpContextAccessor();
builder.Services.AddScoped<IUserAccessor, UserAccessor>();
builder.Services.AddScoped<ITenantAccessor, TenantAccessor>();
builder.Services.AddSingleton<ITenantRepository>(new TenantRepository(tenantIds));
if (configuration.GetValue<bool>("OneWay"))
{
    builder.Services.AddOneWayRebus(configuration);
}
else
{
    builder.Services.AddRebus(configuration, new[] { typeof(TextMessage).Assembly }, "Example", null);
}

var app = builder.Build();
app.UseAuthentication();
app.UseAuthorization();
app.MapPost("/messages", async (string text, IBus bus) =>
{
    await bus.Advanced.Routing.Send("Brirelia.Example", new TextMessage(text));
    return Results.Accepted();
}).RequireAuthorization();

var claims = new[] { new Claim("name", "ana"), new Claim("brirelia-tenantid", tenantIds[0].ToString()) };
var token = new JwtSecurityToken(openIdConfiguration.Issuer, null, claims, null, DateTime.UtcNow.AddHours(1), new SigningCredentials(signingKey, SecurityAlgorithms.HmacSha256));
Log.Information("Token to try the service with: {Token}", new JwtSecurityTokenHandler().WriteToken(token));
app.Run();

namespace Brirelia.BuildingBlocks.AspNetCore.Rebus.Example
{
    public record TextMessage(string Text);

    public class TextMessageHandler(IUserAccessor userAccessor, ITenantAccessor tenantAccessor) : IHandleMessages<TextMessage>
    {
        public Task Handle(TextMessage message)
        {
            Log.Information("Handled {Text} from {User} of tenant {TenantId}", message.Text, userAccessor.User?.FindFirst("name")?.Value, tenantAccessor.Tenant?.Id);
            return Task.CompletedTask;
        }
    }

    public class TenantRepository(Guid[] tenantIds) : ITenantRepository
    {
        public Task<Tenant> GetByIdAsync(Guid id) => Task.FromResult(tenantIds.Contains(id) ? new Tenant { Id = id } : null);
    }
}
