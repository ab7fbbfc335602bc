/*
 * Corp account types; WeComTokenProvider picks the account whose type is WeComApp (1).
 */
namespace ELROLIN.Common.Base.Models
{
    public enum EnumSysCorpAccountType
    {
        WeComApp = 1,
    }
}
