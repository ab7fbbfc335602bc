/*
 * A single parameterless method; the serial number comes back as a string, not a number.
 */
using ELROLIN.Core.Dependency;

namespace ELROLIN.Common.Base.Services.Interface
{
    public interface IOrderManager : IDependency
    {
        /// <summary>
        /// 生成流水号
        /// </summary>
        /// <returns></returns>
        string GetFlowSerialNo();
    }
}
