using ELROLIN.Core.Dependency;

namespace ELROLIN.Common.Base.Services.Interface
{
    /// <summary>
    /// Reads configuration values by key; a missing key yields null.
    /// </summary>
    public interface IConfigManager : IDependency
    {
        /// <summary>
        /// 获取指定键的配置项
        /// </summary>
        /// <param name="key">配置项的键名</param>
        /// <returns>配置项的值，如果不存在则返回null</returns>
        string GetConfigValue(string key);
        /// <summary>
        /// 解析配置值为指定类型的对象
        /// </summary>
        /// <typeparam name="T">目标类型</typeparam>
        /// <param name="key">配置项的键名</param>
        /// <param name="anonymousObj">T类型对象</param>
        /// <returns>解析后的对象或集合，如果解析失败则返回null</returns>
        T GetConfigValue<T>(string key, T anonymousObj);
        /// <summary>
        /// 解析配置值为指定类型的列表
        /// </summary>
        /// <typeparam name="T">列表元素的类型</typeparam>
        /// <param name="key">配置项的键名</param>
        /// <param name="anonymousObj">T类型对象</param>
        /// <returns>包含值中所有解析出来的元素的列表</returns>
        List<T> GetConfigListValue<T>(string key, T anonymousObj);
    }
}
