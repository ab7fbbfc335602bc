/*
 * Gives the tenant id plus three user lookups; only GetCurrentUser takes an option, isMallUser,
 * which defaults to false.
 */
using ELROLIN.Core;
using ELROLIN.Core.Domain;
using System;

namespace ELROLIN.Common.Base.Models
{
    public interface ICurrentUserContext 
    {
        Guid TenantId { get; }
        CurrentUserInfo GetCurrentUser(bool isMallUser = false);
        CurrentElreNorUser GetCurrentElreNorUser();
        CurrentUserInfo GetOperationUser();
    }
}
