// Stand-in for Rebus.Diagnostics, which no registry here serves: each received message is handled inside an
// Activity of its own, child of the sender's activity whose id the message carries.
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Rebus.Messages;
using Rebus.Pipeline;

namespace Rebus.Config
{
    public class DiagnosticsStep : IIncomingStep, IOutgoingStep
    {
        private const string ActivityIdHeader = "traceparent";

        public async Task Process(IncomingStepContext context, Func<Task> next)
        {
            using var activity = new Activity("Rebus.Process");
            if (context.Load<TransportMessage>().Headers.TryGetValue(ActivityIdHeader, out var parentId))
            {
                activity.SetParentId(parentId);
            }
            activity.Start();
            await next();
        }

        public Task Process(OutgoingStepContext context, Func<Task> next)
        {
            if (Activity.Current is not null)
            {
                context.Load<TransportMessage>().Headers[ActivityIdHeader] = Activity.Current.Id;
            }
            return next();
        }
    }

    public static class DiagnosticsConfigurationExtensions
    {
        public static void EnableDiagnosticSources(this OptionsConfigurer configurer)
        {
            var step = new DiagnosticsStep();
            configurer.Decorate<IPipeline>(c => new PipelineStepConcatenator(c.Get<IPipeline>())
                .OnReceive(step, PipelineAbsolutePosition.Front)
                .OnSend(step, PipelineAbsolutePosition.Back));
        }
    }
}
