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

    public class EventConfigurer
    {
        public event MessageSentEventHandler BeforeMessageSent;

        public event MessageHandledEventHandler BeforeMessageHandled;

        internal IBus Bus { get; set; }

        internal async Task RaiseBeforeMessageSent(Message message, OutgoingStepContext context)
        {
            foreach (MessageSentEventHandler handler in BeforeMessageSent?.GetInvocationList() ?? Array.Empty<Delegate>())
            {
                await handler(Bus, message.Headers, message.Body, context);
            }
        }

        internal void RaiseBeforeMessageHandled(Message message, IncomingStepContext context)
        {
            BeforeMessageHandled?.Invoke(Bus, message.Headers, message.Body, context, new MessageHandledEventHandlerArgs());
        }
    }

    public static class EventsConfigurationExtensions
    {
        public static RebusConfigurer Events(this RebusConfigurer configurer, Action<EventConfigurer> configure)
        {
            var events = new EventConfigurer();
            configure(events);
            return configurer.Options(o =>
            {
                o.Decorate<IBus>(c => events.Bus = c.Get<IBus>());
                o.Decorate<IPipeline>(c => new PipelineStepInjector(c.Get<IPipeline>())
                    .OnSend(new BeforeMessageSentStep(events), PipelineRelativePosition.Before, typeof(SerializeOutgoingMessageStep))
                    .OnReceive(new BeforeMessageHandledStep(events), PipelineRelativePosition.Before, typeof(DispatchIncomingMessageStep)));
            });
        }

        private class BeforeMessageSentStep : IOutgoingStep
        {
            private readonly EventConfigurer _events;

            public BeforeMessageSentStep(EventConfigurer events) => _events = events;

            public async Task Process(OutgoingStepContext context, Func<Task> next)
            {
                await _events.RaiseBeforeMessageSent(context.Load<Message>(), context);
                await next();
            }
        }

        private class BeforeMessageHandledStep : IIncomingStep
        {
            private readonly EventConfigurer _events;

            public BeforeMessageHandledStep(EventConfigurer events) => _events = events;

            public Task Process(IncomingStepContext context, Func<Task> next)
            {
                _events.RaiseBeforeMessageHandled(context.Load<Message>(), context);
                return next();
            }
        }
    }
}
