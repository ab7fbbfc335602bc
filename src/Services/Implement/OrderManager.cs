/*
 * Builds flow serial numbers from F2, a 12-digit timestamp to the second, and a Redis counter kept
 * per second and zero-padded to five digits, so the third call within one second ends in 00003.
 */
using ELROLIN.Common.Base.Services.Interface;
using ELROLIN.Core.Dependency;
using System;

namespace ELROLIN.Common.Base.Services.Implement
{
    public class OrderManager : IOrderManager, IDependency
    {
        public string GetFlowSerialNo()
        {
            var nowStr = DateTime.Now.ToString("yyMMddHHmmss");
            var serial_no_key = "sto_order_flow_serial_no_v2:" + nowStr;


            var serial_no = RedisHelper.IncrBy(serial_no_key, 1);
            // Each call resets the per-second key to a one-minute lifetime, so old counters drop
            // out of Redis.
            RedisHelper.Expire(serial_no_key, TimeSpan.FromMinutes(1));
            return "F2" + nowStr + serial_no.ToString().PadLeft(5, '0');
        }
    }
}
