/*
 * Reads configuration strings by key, trying Redis first and the erp_sys_config_param table
 * second. On top of that lookup it offers JSON-deserializing wrappers that return a single object
 * or a list.
 */
using ELROLIN.Common.Base.Services.Interface;
using ELROLIN.Core.Dependency;
using ELROLIN.EntityFrameworkCore.Repositories;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace ELROLIN.Common.Base.Services.Implement
{
    public class ConfigManager : IConfigManager, IDependency
    {
        private readonly IOtherRepository _otherRepository;

        public ConfigManager(IOtherRepository otherRepository)
        {
            _otherRepository = otherRepository;
        }

        /// <summary>
        /// 获取配置值 优先读缓存 再读库表
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public string GetConfigValue(string key)
        {
            // The cache key is the config key prefixed with sys_config_param:. A null or empty
            // cached value triggers the database query, and the database value is returned without
            // being written back to Redis.
            var redisConfig = RedisHelper.Get("sys_config_param:" + key);

            if (string.IsNullOrEmpty(redisConfig))
            {
                redisConfig = _otherRepository.ExecuteSqlScalar<string>(@"SELECT config_value FROM erp_sys_config_param WHERE config_key=@config_key", new
                {
                    config_key = key
                });
            }

            return redisConfig;
        }

        public T GetConfigValue<T>(string key, T anonymousObj)
        {
            var config = GetConfigValue(key);

            // An empty config returns the caller's sample object itself. Otherwise the sample only
            // supplies the type used for deserialization.
            if (string.IsNullOrEmpty(config))
                return anonymousObj;

            return JsonConvert.DeserializeAnonymousType(config, anonymousObj);
        }

        /// <summary>
        /// 获取列表配置值
        /// </summary>
        /// <typeparam name="T">元素类型</typeparam>
        /// <param name="key">配置键</param>
        /// <param name="anonymousObj">元素类型示例对象</param>
        /// <returns></returns>
        public List<T> GetConfigListValue<T>(string key, T anonymousObj)
        {
            var config = GetConfigValue(key);

            // An empty config yields a new empty list rather than null. anonymousObj only lets the
            // compiler infer T.
            if (string.IsNullOrEmpty(config))
                return new List<T>();

            return JsonConvert.DeserializeObject<List<T>>(config);
        }
    }
}
