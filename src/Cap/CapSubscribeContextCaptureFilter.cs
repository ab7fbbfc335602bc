/*
 * Captures, for each CAP delivery, the message id, topic and group from the delivered message
 * headers and attaches them to the deserialized argument object through a ConditionalWeakTable.
 * BaseTenantCapSubscribe later reads them back by that same instance. Each delivery's context
 * therefore travels with its own object and lives only as long as that object does.
 */
using DotNetCore.CAP.Filter;
using DotNetCore.CAP.Internal;
using ELROLIN.Common.Base.Models.Dtos.Cap;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace ELROLIN.Common.Base.Cap
{
    /// <summary>
    /// 单次 CAP 投递的送达上下文（每次投递独立）
    /// </summary>
    public class CapSubscribeExecutionContext
    {
        public string MsgId { get; set; } = "";
        public string Topic { get; set; } = "";
        public string GroupName { get; set; } = "";
    }

    /// <summary>
    /// 订阅执行时捕获 CAP 消息上下文（与生产者无关，仅服务端订阅过滤器）
    /// 上下文挂在反序列化后的消息实例上，避免并发订阅/重试串用 AsyncLocal
    /// </summary>
    public class CapSubscribeContextCaptureFilter : SubscribeFilter
    {
        /// <summary>
        /// Keys are compared by reference and are not kept alive by the table, so an entry
        /// disappears once its message object is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<object, CapSubscribeExecutionContext> ExecutionContextTable = new();

        /// <summary>
        /// 取本次投递的上下文（不是 Out/sent）
        /// </summary>
        public static bool TryGetExecutionContext(object msgDto, out CapSubscribeExecutionContext executionContext)
        {
            // Only the exact instance that was captured finds an entry; null or any other object
            // gives false with a null context.
            executionContext = msgDto != null && ExecutionContextTable.TryGetValue(msgDto, out var ctx)
                ? ctx
                : null;
            return executionContext != null;
        }

        public override Task OnSubscribeExecutingAsync(ExecutingContext context)
        {
            // OfType<object> skips null arguments, so the first non-null argument is taken as the
            // message; with none, nothing is captured.
            var msgDto = context.Arguments?.OfType<object>().FirstOrDefault();
            if (msgDto == null)
            {
                return Task.CompletedTask;
            }

            var consumerContext = (ConsumerContext)context;
            var headers = consumerContext.DeliverMessage?.Headers;
            string msgId = null;
            string topic = null;
            string groupName = null;
            if (headers != null)
            {
                headers.TryGetValue("cap-msg-id", out msgId);
                headers.TryGetValue("cap-msg-name", out topic);
                headers.TryGetValue("cap-msg-group", out groupName);
            }

            // When the cap-msg-name header is missing or empty, the consumer descriptor's topic
            // name is used, e.g. no header and descriptor topic "order.paid" give Topic
            // "order.paid"; other missing values become empty strings.
            var executionContext = BuildExecutionContext(msgId, topic, groupName, consumerContext.ConsumerDescriptor?.TopicName);
            Capture(msgDto, executionContext);
            return Task.CompletedTask;
        }

        internal static CapSubscribeExecutionContext BuildExecutionContext(string msgId, string topic, string groupName,
            string fallbackTopic)
        {
            return new CapSubscribeExecutionContext
            {
                MsgId = msgId ?? "",
                Topic = string.IsNullOrEmpty(topic) ? (fallbackTopic ?? "") : topic,
                GroupName = groupName ?? ""
            };
        }

        /// <summary>
        /// OnSubscribeExecutingAsync 内写入「本次投递」上下文；生命周期随反序列化实例
        /// </summary>
        internal static void Capture(object msgDto, CapSubscribeExecutionContext executionContext)
        {
            if (msgDto == null || executionContext == null)
            {
                return;
            }

            // AddOrUpdate replaces an earlier context for the same instance, where Add would throw
            // on the duplicate key.
            ExecutionContextTable.AddOrUpdate(msgDto, executionContext);
        }
    }
}
