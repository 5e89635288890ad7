// Stand-in for Rebus.Diagnostics, which no registry here serves: each received message is handled inside an
// Activity of its own, child of the sender's activity whose id the message carries.
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Rebus.Messages;
using Rebus.Pipeline;

namespace Rebus.Config
{
    public static class DiagnosticsConfigurationExtensions
    {
        private const string ActivityIdHeader = "traceparent";

        public static OptionsConfigurer EnableDiagnosticSources(this OptionsConfigurer configurer)
        {
            configurer.Decorate<IPipeline>(c => new PipelineStepConcatenator(c.Get<IPipeline>())
                .OnReceive(new ActivityIncomingStep(), PipelineAbsolutePosition.Front)
                .OnSend(new ActivityOutgoingStep(), PipelineAbsolutePosition.Back));
            return configurer;
        }

        private class ActivityIncomingStep : IIncomingStep
        {
            public async Task Process(IncomingStepContext context, Func<Task> next)
            {
                var message = context.Load<TransportMessage>();
                using var activity = new Activity("Rebus.Process");
                if (message.Headers.TryGetValue(ActivityIdHeader, out var parentId))
                {
                    activity.SetParentId(parentId);
                }
                activity.Start();
                await next();
            }
        }

        private class ActivityOutgoingStep : IOutgoingStep
        {
            public Task Process(OutgoingStepContext context, Func<Task> next)
            {
                var message = context.Load<TransportMessage>();
                if (Activity.Current is not null)
                {
                    message.Headers[ActivityIdHeader] = Activity.Current.Id;
                }
                return next();
            }
        }
    }
}
