/*
 * App types 1 to 8; the example passes 管理后台 (7) as trade_source.
 */
namespace ELROLIN.Common.Base.Models
{
    public enum EnumAppType
    {
        线下POS = 1,
        咖啡POS = 2,
        微信小程序 = 3,
        App = 4,
        H5 = 5,
        商米机 = 6,
        管理后台 = 7,
        商城后台 = 8,
    }
}
