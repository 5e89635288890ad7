using Microsoft.Extensions.DependencyInjection;
using Rebus.Pipeline;
using System;
using System.Diagnostics;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Brirelia.BuildingBlocks.AspNetCore.Rebus.Pipelines;
using Brirelia.BuildingBlocks.CrossCutting;

namespace Brirelia.BuildingBlocks.AspNetCore.Rebus.Pipeline
{
    /// <summary>
    /// Authenticates a message from its "access_token" header and fills the scoped user and tenant
    /// accessors. Messages without that header pass on with no user set.
    /// </summary>
    public class ValidateTokenIncomingStep : IIncomingStep
    {
        private bool skipInvalidTenant;

        public ValidateTokenIncomingStep(bool skipInvalidTenant)
        {
            this.skipInvalidTenant = skipInvalidTenant;
        }

        // This is the main driver of the step - it receives the current step context which in this
        // case will contain all sorts of valuable information, then at the bottom of this method
        // it will call next() to hand over to the next step in the pipeline.
        public async Task Process(IncomingStepContext context, Func<Task> next)
        {
            var scope = context.Load<IServiceScope>() ?? throw new InvalidOperationException("Scope não definido");

            var headers = MessageContext.Current.Headers;

            if (headers.TryGetValue("access_token", out var accessToken))
            {
                var provider = scope.ServiceProvider;
                var configManager = provider.GetRequiredService<Microsoft.IdentityModel.Protocols.IConfigurationManager<Microsoft.IdentityModel.Protocols.OpenIdConnect.OpenIdConnectConfiguration>>();
                // A token that fails validation throws here, so the message fails the same way a
                // handler exception would.
                var jwtValidator = new JwtValidator(configManager);
                var principal = await jwtValidator.Validate(accessToken);
                var userAccessor = provider.GetService<IUserAccessor>();
                userAccessor.User = new User(principal);
                // The claim type matches the header name that ValidateTenantIncomingStep reads
                // later, and that step can overwrite this tenant.
                var tenantClaim = principal.Claims.FirstOrDefault(c => c.Type == "brirelia-tenantid");
                if(tenantClaim is not null)
                {
                    var tenantAccessor = provider.GetService<ITenantAccessor>();
                    var tenantRepository = provider.GetService<ITenantRepository>();
                    // A claim value that is not a GUID throws a FormatException here.
                    var tenantId = Guid.Parse(tenantClaim.Value);
                    var tenant = await tenantRepository.GetByIdAsync(tenantId);
                    tenantAccessor.Tenant = tenant;
                    if (Activity.Current != null)
                    {
                        Activity.Current.AddTag("TenantId", tenantId);
                    }
                }
                else
                {
                    // With skipInvalidTenant set, a valid token without a tenant claim ends
                    // processing without calling next, so handlers never run.
                    if (skipInvalidTenant) return;
                }
            }

            // continue invoking the pipeline - if we didn't do this, the message would be gone =)
            await next();
        }
    }
}
