/*
 * Extension returning true only for the 物流 and 部门 store types; every other value gives false.
 */
using ELROLIN.Common.Base.Models;

namespace ELROLIN.Common.Base.Models;

public static class EnumStoreTypeExtensions
{

    public static bool IsDepartment(this EnumStoreType storeType)
    {
        return storeType == EnumStoreType.物流 || storeType == EnumStoreType.部门;
    }
}
