// Stand-in for Rebus.Events, which no registry here serves: handlers raised before each message is sent
// (awaited in turn, before it is serialized) and before each received message is handled.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Rebus.Bus;
using Rebus.Messages;
using Rebus.Pipeline;
using Rebus.Pipeline.Receive;
using Rebus.Pipeline.Send;

namespace Rebus.Config
{
    public delegate Task MessageSentEventHandler(IBus bus, Dictionary<string, string> headers, object message, OutgoingStepContext context);

    public delegate void MessageHandledEventHandler(IBus bus, Dictionary<string, string> headers, object message, IncomingStepContext context, MessageHandledEventHandlerArgs args);

    public class MessageHandledEventHandlerArgs
    {
    }

    public class EventConfigurer : IOutgoingStep, IIncomingStep
    {
        private IBus _bus;

        public event MessageSentEventHandler BeforeMessageSent;

        public event MessageHandledEventHandler BeforeMessageHandled;

        public async Task Process(OutgoingStepContext context, Func<Task> next)
        {
            var message = context.Load<Message>();
            foreach (MessageSentEventHandler handler in BeforeMessageSent?.GetInvocationList() ?? Array.Empty<Delegate>())
            {
                await handler(_bus, message.Headers, message.Body, context);
            }
            await next();
        }

        public Task Process(IncomingStepContext context, Func<Task> next)
        {
            var message = context.Load<Message>();
            BeforeMessageHandled?.Invoke(_bus, message.Headers, message.Body, context, new MessageHandledEventHandlerArgs());
            return next();
        }

        internal void Register(OptionsConfigurer options)
        {
            options.Decorate<IBus>(c => _bus = c.Get<IBus>());
            options.Decorate<IPipeline>(c => new PipelineStepInjector(c.Get<IPipeline>())
                .OnSend(this, PipelineRelativePosition.Before, typeof(SerializeOutgoingMessageStep))
                .OnReceive(this, PipelineRelativePosition.Before, typeof(DispatchIncomingMessageStep)));
        }
    }

    public static class EventsConfigurationExtensions
    {
        public static RebusConfigurer Events(this RebusConfigurer configurer, Action<EventConfigurer> configure)
        {
            var events = new EventConfigurer();
            configure(events);
            return configurer.Options(events.Register);
        }
    }
}
