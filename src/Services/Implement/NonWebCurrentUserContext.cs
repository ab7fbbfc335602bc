/*
 * Supplies a fixed tenant and an optional user outside web requests. GetCurrentUser, whatever
 * isMallUser is, and GetOperationUser both return the user given to the constructor, which may be
 * null. GetCurrentElreNorUser always returns null.
 */
using ELROLIN.Common.Base.Models;
using System;

namespace ELROLIN.Common.Base.Services.Implement
{
    /// <summary>
    /// 非 Web 线程(后台任务 / CAP / 定时任务)的当前用户上下文实现。
    /// </summary>
    public class NonWebCurrentUserContext : ICurrentUserContext
    {
        private readonly CurrentUserInfo _user;

        public NonWebCurrentUserContext(Guid tenantId, CurrentUserInfo user = null)
        {
            TenantId = tenantId;
            _user = user;
        }

        public Guid TenantId { get; }

        public CurrentUserInfo GetCurrentUser(bool isMallUser = false) => _user;

        public CurrentElreNorUser GetCurrentElreNorUser() => null;

        public CurrentUserInfo GetOperationUser() => _user;
    }
}
