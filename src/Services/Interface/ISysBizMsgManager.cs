/*
 * Pushes an in-box business message to listed users of an org; bizId and webPath default to null
 * and severity to 中.
 */
using ELROLIN.Common.Base.Models;
using ELROLIN.Core.Dependency;

namespace ELROLIN.Common.Base.Services.Interface
{
    public interface ISysBizMsgManager : IDependency
    {
        void PushInBoxBizMsg(Guid orgId, string msgCate, List<long> userIdList, string title, string content, string bizId = null, EnumSysMsgSeverity severity = EnumSysMsgSeverity.中, string webPath = null);
    }
}
