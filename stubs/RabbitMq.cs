// Stand-in for Rebus.RabbitMq, which no registry here serves: a Rebus transport on RabbitMQ.Client with
// durable queues, persistent messages, BasicGet receives and manual acks. Only what the library calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RabbitMQ.Client;
using Rebus.Bus;
using Rebus.Messages;
using Rebus.Transport;

namespace Rebus.Config
{
    public class RabbitMqOptionsBuilder
    {
    }

    public static class RabbitMqConfigurationExtensions
    {
        public static RabbitMqOptionsBuilder UseRabbitMq(this StandardConfigurer<ITransport> configurer, string connectionString, string inputQueueName)
        {
            configurer.Register(c => new RabbitMqTransport(connectionString, inputQueueName));
            return new RabbitMqOptionsBuilder();
        }

        public static RabbitMqOptionsBuilder UseRabbitMqAsOneWayClient(this StandardConfigurer<ITransport> configurer, string connectionString)
        {
            configurer.Register(c => new RabbitMqTransport(connectionString, null));
            OneWayClientBackdoor.ConfigureOneWayClient(configurer);
            return new RabbitMqOptionsBuilder();
        }
    }

    public class RabbitMqTransport : AbstractRebusTransport, IInitializable, IDisposable
    {
        private readonly IConnection _connection;

        public RabbitMqTransport(string connectionString, string inputQueueName) : base(inputQueueName)
        {
            _connection = new ConnectionFactory { Uri = new Uri(connectionString) }.CreateConnection();
        }

        public void Initialize()
        {
            if (Address is not null)
            {
                CreateQueue(Address);
            }
        }

        public override void CreateQueue(string address)
        {
            using var channel = _connection.CreateModel();
            Declare(channel, address);
        }

        private static void Declare(IModel channel, string queue)
        {
            channel.QueueDeclare(queue, durable: true, exclusive: false, autoDelete: false);
        }

        protected override Task SendOutgoingMessages(IEnumerable<OutgoingTransportMessage> outgoingMessages, ITransactionContext context)
        {
            using var channel = _connection.CreateModel();
            foreach (var outgoing in outgoingMessages)
            {
                Declare(channel, outgoing.DestinationAddress);
                var properties = channel.CreateBasicProperties();
                properties.Persistent = true;
                properties.Headers = outgoing.TransportMessage.Headers.ToDictionary(h => h.Key, h => (object)h.Value);
                channel.BasicPublish("", outgoing.DestinationAddress, properties, outgoing.TransportMessage.Body);
            }
            return Task.CompletedTask;
        }

        public override Task<TransportMessage> Receive(ITransactionContext context, CancellationToken cancellationToken)
        {
            var channel = _connection.CreateModel();
            var result = channel.BasicGet(Address, autoAck: false);
            if (result is null)
            {
                channel.Dispose();
                return Task.FromResult<TransportMessage>(null);
            }
            context.OnAck(_ =>
            {
                channel.BasicAck(result.DeliveryTag, multiple: false);
                return Task.CompletedTask;
            });
            context.OnNack(_ =>
            {
                channel.BasicNack(result.DeliveryTag, multiple: false, requeue: true);
                return Task.CompletedTask;
            });
            context.OnDisposed(_ => channel.Dispose());
            var headers = (result.BasicProperties.Headers ?? new Dictionary<string, object>())
                .ToDictionary(h => h.Key, h => h.Value is byte[] bytes ? Encoding.UTF8.GetString(bytes) : h.Value?.ToString());
            return Task.FromResult(new TransportMessage(headers, result.Body.ToArray()));
        }

        public void Dispose()
        {
            _connection.Dispose();
        }
    }
}
