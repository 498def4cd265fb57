/*
 * Converts between objects and JSON text with DataContractJsonSerializer, so T must follow that
 * serializer's data-contract rules. Parsing encodes the string as UTF-8 into a memory stream; a
 * null string throws from GetBytes before any parsing.
 */
using System.IO;
using System.Text;
using System.Runtime.Serialization.Json;

namespace BrateRa.Utils
{
    /// <summary>
    /// JSON解析工具类
    /// </summary>
    static class JsonParser
    {
        /// <summary>
        /// 解析JSON字符串到对象
        /// </summary>
        /// <typeparam name="T">目标对象类型</typeparam>
        /// <param name="jsonString">JSON字符串</param>
        /// <returns>解析后的对象</returns>
        public static T ParseJson<T>(string jsonString)
        {
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(jsonString)))
            {
                var serializer = new DataContractJsonSerializer(typeof(T));
                return (T)serializer.ReadObject(ms);
            }
        }
        
        /// <summary>
        /// 将对象序列化为JSON字符串
        /// </summary>
        /// <typeparam name="T">源对象类型</typeparam>
        /// <param name="obj">源对象</param>
        /// <returns>序列化后的JSON字符串</returns>
        public static string ToJson<T>(T obj)
        {
            using (var ms = new MemoryStream())
            {
                var serializer = new DataContractJsonSerializer(typeof(T));
                serializer.WriteObject(ms, obj);
                // Writing leaves the position at the end; without rewinding, ReadToEnd would
                // return an empty string.
                ms.Position = 0;
                using (var sr = new StreamReader(ms))
                {
                    return sr.ReadToEnd();
                }
            }
        }
    }
}
