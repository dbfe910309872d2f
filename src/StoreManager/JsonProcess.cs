/*
 * Fills configured SQL templates with values from order JSON, and builds the one-line JSON reply
 * sent back to the backend. replaceStr swaps each placeholder for a value taken from the detail
 * object first, then from the order object, and throws when neither has the field.
 * readRemoteOrderInfoToJson wraps a type, serial number, message, code and optional data into one
 * compact object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StoreManager
{
    static class JsonProcess
    {
        /// <summary>
        /// 把sql中的$字段名$或VAL_字段名替换为明细或订单中该字段的值 明细优先
        /// </summary>
        /// <param name="sql">配置的sql</param>
        /// <param name="jOrder">订单数据</param>
        /// <param name="jDetail">明细数据 可为空</param>
        /// <param name="what">当前处理的业务 用于异常信息</param>
        /// <returns>替换后的sql</returns>
        public static string replaceStr(string sql, JObject jOrder, JObject jDetail, string what)
        {
            // Two placeholder forms are matched: $name$ fills group 1 and VAL_name fills group 2.
            // Because \w+ stops at the first non-word character, "VAL_qty," yields the field qty.
            return Regex.Replace(sql, @"\$(\w+)\$|VAL_(\w+)", match =>
            {
                string name = match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value;
                // The detail wins only when it actually contains the key. For example, detail
                // {qty:3} with order {qty:5} gives 3. A key holding JSON null is a JValue rather
                // than C# null, so it is used and not reported as missing.
                JToken value = (jDetail != null && jDetail[name] != null) ? jDetail[name] : (jOrder != null ? jOrder[name] : null);
                if (value == null)
                {
                    throw new Exception(what + " 替换sql参数失败 数据中不存在字段：" + name);
                }
                // Scalars are formatted with the invariant culture, so a decimal 1.5 prints "1.5"
                // whatever the machine locale. Objects and arrays become compact JSON text.
                string text = value is JValue ? Convert.ToString(((JValue)value).Value, CultureInfo.InvariantCulture) : value.ToString(Formatting.None);
                // Single quotes are doubled, so O'Neil becomes O''Neil inside a quoted SQL
                // literal.
                return text.Replace("'", "''");
            });
        }

        /// <summary>
        /// 生成回复后台的消息
        /// </summary>
        /// <returns>消息的json文本</returns>
        public static string readRemoteOrderInfoToJson(int msgType, string msgId, string msg, Dictionary<string, object> data, int code)
        {
            JObject result = new JObject();
            result["msgType"] = msgType;
            result["msgId"] = msgId;
            result["code"] = code;
            result["msg"] = msg;
            // A null dictionary still writes the "data" key, with a JSON null value.
            result["data"] = data == null ? null : JObject.FromObject(data);
            // Formatting.None keeps the reply on a single line, which SocketProcessor relies on
            // because it frames one message per line.
            return result.ToString(Formatting.None);
        }
    }
}
