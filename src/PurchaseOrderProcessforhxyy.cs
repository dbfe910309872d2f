/*
 * Generates a new purchase order code and id before an order is saved. It runs two SQL templates
 * from SysConfigRequest on the caller's open command and stores the results in jOrder as
 * JHOrderCode and JHOrderId. Any failure is logged and rethrown with a fixed prefix, so the save
 * that follows only goes on when at least one value came back.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Data;

namespace StoreManager.PurchaseOrderProcess
{
    //================================
    //     采购处理类相关代码
    //================================
    /// <summary>
    /// 采购处理类,继承采购处理基类的代码
    /// </summary>
    class PurchaseOrderProcessforhxyy : PurchaseOrderProcessBase
    {


        /// <summary>
        /// 保存订单数据到数据库(插入采购临时表 采购订单表)之前的相关处理，主要是生成单号和id 根据数据库返回新单号
        /// </summary>
        /// <param name="sqlConn">数据库连接对象</param>
        /// <param name="sqlCmd">数据库操作命令对象</param>
        /// <param name="jOrder">采购单数据对象</param>
        /// <param name="debugLog">日志对象</param>
        /// <returns></returns>
        public override void proOrderBeforeInsert(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, ref JToken tempData, Log debugLog)
        {
            string sheetCode = "";
            string sheetId = "";
            try
            {
                // Either template being set is enough to run both. The code comes from the
                // insert-named template and the id from the update-named one, each filled from
                // jOrder first.
                if (!string.IsNullOrWhiteSpace(SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem) || !string.IsNullOrWhiteSpace(SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem))
                {
                    string tempSqlstr = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
                    tempSqlstr = JsonProcess.replaceStr(tempSqlstr, jOrder, null, "生成单号");
                    sheetCode = GetResultStrinFormSQL(tempSqlstr, sqlCmd);
                    debugLog.displayLog("取到的采购计划新单号：" + sheetCode, "");
                    string tempSqlstr2 = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;
                    tempSqlstr2 = JsonProcess.replaceStr(tempSqlstr2, jOrder, null, "生成id");
                    sheetId = GetResultStrinFormSQL(tempSqlstr2, sqlCmd);
                    debugLog.displayLog("取到的采购新ID：" + sheetId, "");
                }
                // The call fails only when both values are empty; one empty value is accepted. The
                // throw lands in the catch below, so its message reaches the caller with the outer
                // prefix added.
                if (sheetCode.Equals("") && sheetId.Equals(""))
                {
                    debugLog.displayLog("采购的新单号为空。。。code:" + sheetCode + "，id:" + sheetId, "");
                    throw new Exception("采购生成的新单号为空。。。");
                }
            }
            catch (Exception exc)
            {
                debugLog.displayLog("取采购新单号出现异常：" + exc.Message, "");
                throw new Exception("取采购新单号出现异常:" + exc.Message);
            }
            // Written only after the try succeeds, so on any exception jOrder keeps its previous
            // values.
            jOrder["JHOrderCode"] = sheetCode;
            jOrder["JHOrderId"] = sheetId;
        }
    }
}
