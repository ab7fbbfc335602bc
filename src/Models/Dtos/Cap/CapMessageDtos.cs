/*
 * Wraps a payload together with its tenant org id; the non-generic base exposes org_id without the
 * payload type, and Create infers T.
 */
using System;

namespace ELROLIN.Common.Base.Models.Dtos.Cap
{
    public class TenantCapMsgDto
    {
        public Guid org_id { get; set; }
    }

    public class TenantCapMsgDto<T>:TenantCapMsgDto
    {

       
        public T data { get; set; }
    }


    public static  class TenantCapMsgFactory
    {
        public static TenantCapMsgDto<T> Create<T>(Guid org_id,T data) {

            return new TenantCapMsgDto<T> { org_id = org_id, data = data };
        }
    }
}
