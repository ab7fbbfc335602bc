using ELROLIN.Core.Dependency;
using Microsoft.Extensions.Configuration;

namespace ELROLIN.Common.Base
{
    /// <summary>
    /// Per-tenant connection strings (null when not configured) and per-store table names.
    /// </summary>
    public static class AppConst
    {
        public static string? SQLServerConnectionString(Guid tenantId)
        {
            return IocManager.Resolve<IConfiguration>().GetConnectionString($"DataBase_{tenantId}");
        }

        public static string? ERPMySQLConnectionString(Guid tenantId)
        {
            return IocManager.Resolve<IConfiguration>().GetConnectionString($"ERP_MySql_{tenantId}");
        }

        /// <summary>
        /// 门店仓库SKU库存表
        /// </summary>
        public static string StoreWhseSKUStockTb(long storeId)
        {
            return $"tb_whse_sku_stock_{storeId}";
        }
    }
}
