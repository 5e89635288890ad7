using Microsoft.Extensions.DependencyInjection;
using Rebus.Pipeline;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Brirelia.BuildingBlocks.CrossCutting;

namespace Brirelia.BuildingBlocks.AspNetCore.Rebus.Pipeline
{
    /// <summary>
    /// Sets the tenant from the "brirelia-tenantid" header. Because it runs after the token step,
    /// this replaces any tenant taken from the token's claim.
    /// </summary>
    public class ValidateTenantIncomingStep : IIncomingStep
    {
        private bool skipInvalidTenant;

        public ValidateTenantIncomingStep(bool skipInvalidTenant)
        {
            this.skipInvalidTenant = skipInvalidTenant;
        }

        // This is the main driver of the step - it receives the current step context which in this
        // case will contain all sorts of valuable information, then at the bottom of this method
        // it will call next() to hand over to the next step in the pipeline.
        public async Task Process(IncomingStepContext context, Func<Task> next)
        {
            // This depends on CreateScopeIncomingStep having run earlier in the pipeline.
            var scope = context.Load<IServiceScope>() ?? throw new InvalidOperationException("Scope não definido");

            var headers = MessageContext.Current.Headers;

            // Without this header, the message continues with whatever tenant the token step set,
            // if any.
            if (headers.TryGetValue("brirelia-tenantid", out var tenantId))
            {
                if (tenantId is not null)
                {
                    var provider = scope.ServiceProvider;
                    var tenantAccessor = provider.GetService<ITenantAccessor>();
                    var tenantRepository = scope.ServiceProvider.GetRequiredService<ITenantRepository>();
                    // A value that is not a GUID throws a FormatException, so the message fails
                    // and goes through the retry strategy.
                    var parsedTenantId = Guid.Parse(tenantId);
                    var tenant = await tenantRepository.GetByIdAsync(parsedTenantId);
                    tenantAccessor.Tenant = tenant;
                    if (Activity.Current != null)
                    {
                        Activity.Current.AddTag("TenantId", tenantId);
                    }
                }
                else
                {
                    // With skipInvalidTenant set, a null header value ends processing without
                    // calling next, so no handler runs. Without the flag, the message continues
                    // with no tenant set here.
                    if (skipInvalidTenant) return;
                }
            }

            // continue invoking the pipeline - if we didn't do this, the message would be gone =)
            await next();
        }
    }
}
