/*
 * Registers three incoming Rebus steps in a fixed chain: a per-message DI scope is opened ahead of
 * handler activation, token validation runs right after it, and tenant validation runs right after
 * that. Each step is added by its own IPipeline decoration, and each later decoration anchors on
 * the step type that the earlier one inserted.
 */
using Rebus.Config;
using Rebus.Pipeline;
using Rebus.Pipeline.Receive;
using System;
using Brirelia.BuildingBlocks.AspNetCore.Rebus.Pipeline;

namespace Brirelia.BuildingBlocks.AspNetCore.Rebus.Extensions
{
    public static class OptionsConfigurerExtensions
    {
        public static OptionsConfigurer AddBrireliaIncomingSteps(this OptionsConfigurer optionsConfigurer, IServiceProvider rootProvider, bool skipInvalidTenant = false)
        {
            optionsConfigurer.Decorate<IPipeline>(p =>
            {
                var pipeline = p.Get<IPipeline>();
                var step = new CreateScopeIncomingStep(rootProvider);
                return new PipelineStepInjector(pipeline)
                    .OnReceive(step, PipelineRelativePosition.Before, typeof(ActivateHandlersStep));
            });
            // Anchored on CreateScopeIncomingStep, so it relies on the decoration above having
            // inserted that step first.
            optionsConfigurer.Decorate<IPipeline>(p =>
            {
                var pipeline = p.Get<IPipeline>();
                var step = new ValidateTokenIncomingStep(skipInvalidTenant);
                return new PipelineStepInjector(pipeline)
                    .OnReceive(step, PipelineRelativePosition.After, typeof(CreateScopeIncomingStep));
            });
            // The same skipInvalidTenant flag reaches both validation steps.
            optionsConfigurer.Decorate<IPipeline>(p =>
            {
                var pipeline = p.Get<IPipeline>();
                var step = new ValidateTenantIncomingStep(skipInvalidTenant);
                return new PipelineStepInjector(pipeline)
                    .OnReceive(step, PipelineRelativePosition.After, typeof(ValidateTokenIncomingStep));
            });
            return optionsConfigurer;
        }
    }
}
