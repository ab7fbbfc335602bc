// Stand-in for a CAP message transport (no transport package is served here): an in-memory
// broker that delivers each published message to every consumer group subscribed to its topic.
// Register it with options.UseInMemoryTransport() inside AddCap(...).
using DotNetCore.CAP;
using DotNetCore.CAP.Messages;
using DotNetCore.CAP.Transport;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Concurrent;
using System.Threading.Channels;

namespace ELROLIN.StandIns
{
    public class InMemoryCapBroker
    {
        private readonly ConcurrentDictionary<string, Channel<TransportMessage>> _queues = new();
        private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, byte>> _topics = new();

        public ChannelReader<TransportMessage> Subscribe(string group, IEnumerable<string> topics)
        {
            var groupTopics = _topics.GetOrAdd(group, _ => new ConcurrentDictionary<string, byte>());
            foreach (var topic in topics) groupTopics[topic] = 0;
            return Queue(group).Reader;
        }

        public void Publish(TransportMessage message)
        {
            var name = message.GetName();
            foreach (var (group, topics) in _topics)
            {
                if (!topics.ContainsKey(name)) continue;
                // Each group gets its own copy, marked with the group as a broker does on receipt.
                var headers = new Dictionary<string, string>(message.Headers) { [Headers.Group] = group };
                Queue(group).Writer.TryWrite(new TransportMessage(headers, message.Body.ToArray()));
            }
        }

        private Channel<TransportMessage> Queue(string group) =>
            _queues.GetOrAdd(group, _ => Channel.CreateUnbounded<TransportMessage>());
    }

    public class InMemoryTransport : ITransport
    {
        private readonly InMemoryCapBroker _broker;

        public InMemoryTransport(InMemoryCapBroker broker)
        {
            _broker = broker;
        }

        public BrokerAddress BrokerAddress => new("InMemory", "localhost");

        /// <summary>
        /// Always reports success, whereas CAP's broker transports return a failed OperateResult
        /// when sending throws.
        /// </summary>
        public Task<OperateResult> SendAsync(TransportMessage message)
        {
            _broker.Publish(message);
            return Task.FromResult(OperateResult.Success);
        }
    }

    public class InMemoryConsumerClientFactory : IConsumerClientFactory
    {
        private readonly InMemoryCapBroker _broker;

        public InMemoryConsumerClientFactory(InMemoryCapBroker broker)
        {
            _broker = broker;
        }

        public Task<IConsumerClient> CreateAsync(string groupName, byte groupConcurrent) =>
            Task.FromResult<IConsumerClient>(new InMemoryConsumerClient(_broker, groupName));
    }

    public class InMemoryConsumerClient : IConsumerClient
    {
        private readonly InMemoryCapBroker _broker;
        private readonly string _group;
        private ChannelReader<TransportMessage> _reader;

        public InMemoryConsumerClient(InMemoryCapBroker broker, string group)
        {
            _broker = broker;
            _group = group;
        }

        public BrokerAddress BrokerAddress => new("InMemory", "localhost");

        public Func<TransportMessage, object, Task> OnMessageCallback { get; set; }

        public Action<LogMessageEventArgs> OnLogCallback { get; set; }

        public Task<ICollection<string>> FetchTopicsAsync(IEnumerable<string> topicNames) =>
            Task.FromResult<ICollection<string>>(topicNames.ToList());

        public Task SubscribeAsync(IEnumerable<string> topics)
        {
            _reader = _broker.Subscribe(_group, topics);
            return Task.CompletedTask;
        }

        public async Task ListeningAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            try
            {
                await foreach (var message in _reader.ReadAllAsync(cancellationToken))
                {
                    // The sender is null here, whereas CAP's RabbitMQ client passes the delivery
                    // tag that its CommitAsync and RejectAsync use to acknowledge or reject the
                    // message.
                    await OnMessageCallback(message, null);
                }
            }
            catch (OperationCanceledException) { }
        }

        public Task CommitAsync(object sender) => Task.CompletedTask;

        /// <summary>
        /// Reject does nothing here, so a message is not delivered again. CAP's RabbitMQ client
        /// rejects with requeue, and the broker redelivers the message.
        /// </summary>
        public Task RejectAsync(object sender) => Task.CompletedTask;

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    public static class InMemoryCapOptionsExtensions
    {
        public static CapOptions UseInMemoryTransport(this CapOptions options)
        {
            options.RegisterExtension(new InMemoryCapOptionsExtension());
            return options;
        }

        private class InMemoryCapOptionsExtension : ICapOptionsExtension
        {
            public void AddServices(IServiceCollection services)
            {
                services.AddSingleton(new CapMessageQueueMakerService("InMemory"));
                services.AddSingleton<InMemoryCapBroker>();
                services.AddSingleton<ITransport, InMemoryTransport>();
                services.AddSingleton<IConsumerClientFactory, InMemoryConsumerClientFactory>();
            }
        }
    }
}
