/*
 * Publishes an inbox business message for one tenant as a CAP event. The receiver list is cleaned
 * first, and if it ends up empty a warning is logged and nothing is published. Otherwise a payload
 * is built from a new message id, a type looked up from the category, and the caller's fields,
 * wrapped with the tenant id, and sent on the "sys.biz.msg.generate" topic.
 */
using DotNetCore.CAP;
using ELROLIN.Common.Base.Cap;
using ELROLIN.Common.Base.Helpers;
using ELROLIN.Common.Base.Models;
using ELROLIN.Common.Base.Models.Dtos.Cap;
using ELROLIN.Common.Base.Services.Interface;
using ELROLIN.Core.Dependency;
using Microsoft.Extensions.Logging;

namespace ELROLIN.Common.Base.Services.Implement
{
    /// <summary>
    /// 业务推送消息（ISysBizMsgManager）的默认实现。
    /// 通过 ICapPublisher 发布 sys.biz.msg.generate 事件。
    /// </summary>
    public class SysBizMsgManager : ISysBizMsgManager, IDependency
    {
        private readonly ICapPublisher _capPublisher;
        private readonly ILogger<SysBizMsgManager> logger;

        public SysBizMsgManager(ICapPublisher capPublisher, ILogger<SysBizMsgManager> logger)
        {
            _capPublisher = capPublisher;
            this.logger = logger;
        }

        public void PushInBoxBizMsg(Guid orgId, string msgCate, List<long> userIdList, string title, string content, string bizId = null, EnumSysMsgSeverity severity = EnumSysMsgSeverity.中, string webPath = null)
        {
            // A null list becomes empty, and duplicates and non-positive ids are removed; for
            // example, [5, 5, 0, -1, 7] becomes [5, 7].
            var normalizedUserIdList = (userIdList ?? new List<long>()).Distinct().Where(x => x > 0).ToList();
            if (normalizedUserIdList.Count == 0)
            {
                // Returning here means the caller gets no exception when there are no receivers,
                // only this warning.
                logger.LogWarning($"站内消息推送跳过：接收人为空（msgCate={msgCate}，title={title}）");
                return;
            }

            // Every call gets a new id in "N" format (32 hex digits, no hyphens), so two identical
            // calls produce two separate messages.
            var msgId = Guid.NewGuid().ToString("N");
            // The type comes from the category through SysBizMsgCateMapper and is sent as its
            // integer value.
            var msgType = (int)SysBizMsgCateMapper.GetType(msgCate);
            // Empty bizId and webPath are sent as null rather than as empty strings.
            var payload = TenantCapMsgFactory.Create(
                orgId,
                new
                {
                    msgId,
                    msgCate,
                    msgType,
                    bizId = string.IsNullOrEmpty(bizId) ? null : bizId,
                    severity,
                    userIdList = normalizedUserIdList,
                    title,
                    content,
                    webPath = string.IsNullOrEmpty(webPath) ? null : webPath
                });

            _capPublisher.PublishWrap("sys.biz.msg.generate", payload);
        }
    }
}
