using System;
using System.Linq;
using System.Data;
using System.Windows.Forms;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforcy1 : PurchaseOrderProcessBase
    {
        public override void proOrderBeforeInsert(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, ref JToken tempData, Log debugLog)
        {
            string providerCode = "";
            int lnum = int.Parse(GetResultStrinFormSQL("Select count(*) from YP_CGYS where danweiBM_Id<>'" + jOrder["providerCode"].ToString().Replace("'", "''") + "'"));
            if (lnum > 0)
            {
                MessageBox.Show("系统存在还没审核的入库单，请先审核！", "系统提示", MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
                throw new Exception("系统存在还没审核的入库单，请先审核！");
            }    
            foreach (JObject tmpdetail in tempData)
            {
                if (providerCode == "")
                {
                    providerCode = tmpdetail["providerCode"].ToString();
                }
                

                if (tmpdetail["providerCode"].ToString() != providerCode)
                {
                    MessageBox.Show("请选择同一个供应商,多选的供应商编号为："+tmpdetail["providerCode"], "系统提示", MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
                    throw new Exception("一次入库不能选择不同供应商");
                }
            }
        }

        public override void BeforeOrdTmp(System.Data.IDbConnection sqlConn, System.Data.IDbCommand sqlCmd, ref Newtonsoft.Json.Linq.JObject jOrder, Log debugLog)
        {
            try
            {
                String tmpStr = JsonProcess.replaceStr(
                                    SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail,
                                    jOrder, null, "获取采购计划NO");
                String result = GetResultStrinFormSQL(tmpStr, sqlCmd);
                if (!string.IsNullOrEmpty(result))
                {
                    debugLog.displayLog("取到的采购计划新单号:" + result, "");
                    jOrder["jOrder"] = result;
                }
                else
                {
                    throw new Exception("取到采购订单No为空");
                }
            }
            catch (Exception _ex)
            {
                throw new Exception("取采购计划新单号出现异常,错误为: " + _ex.Message.ToString());
            }
        }

        public override int proOrderInsertForPchOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            String SQLforOrdTmpOrder = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpOrder;
            String SQLforOrdTmpDetail = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpDetail;
            String SQLforOrdTmpOrderToUpdate = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpOrder;
            String SQLforOrdTmpDetailToUpdate = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpDetail;

            string tmpSQLforOrdTmpOrder = SQLforOrdTmpOrder;
            string tmpSQLforOrdTmpDetail = SQLforOrdTmpDetail;
            string tmpSQLforOrdTmpOrderToUpdate = SQLforOrdTmpOrderToUpdate;
            string tmpSQLforOrdTmpDetailToUpdate = SQLforOrdTmpDetailToUpdate;

            int orderId = (int)jOrder["orderId"];
            int result = 0;

            if (!String.IsNullOrEmpty(SQLforOrdTmpOrder))
            {
                tmpSQLforOrdTmpOrder = JsonProcess.replaceStr(tmpSQLforOrdTmpOrder, jOrder, null, "采购记录 汇总插入");
                try
                {
                    result = SqlProcessor.ExecuteCommd(tmpSQLforOrdTmpOrder, sqlCmd);
                }
                catch (Exception _ex)
                {
                    debugLog.displayLog("插入采购记录汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId, "[异常]");
                    throw new Exception("插入采购记录汇总表时出现异常 具体是：" + _ex.Message + "当前执行的sql是：" + tmpSQLforOrdTmpOrder);
                }
                tmpSQLforOrdTmpOrder = SQLforOrdTmpOrder;
            }

            JArray details = (JArray)jOrder["details"];
            foreach (JObject detail in details)
            {
                string drugCode = detail["drugCode"].ToString();
                if (!String.IsNullOrEmpty(SQLforOrdTmpDetail))
                {
                    tmpSQLforOrdTmpDetail = JsonProcess.replaceStr(tmpSQLforOrdTmpDetail, jOrder, detail, "采购记录 明细插入");
                    try
                    {
                        result = SqlProcessor.ExecuteCommd(tmpSQLforOrdTmpDetail, sqlCmd);
                    }
                    catch (Exception _ex)
                    {
                        debugLog.displayLog("插入采购记录明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("插入采购记录明细表时出现异常 具体是：" + _ex.Message + "当前执行的sql是：" + tmpSQLforOrdTmpDetail);
                    }
                    tmpSQLforOrdTmpDetail = SQLforOrdTmpDetail;
                }


                if (!String.IsNullOrEmpty(SQLforOrdTmpDetailToUpdate))
                {
                    tmpSQLforOrdTmpDetailToUpdate = JsonProcess.replaceStr(tmpSQLforOrdTmpDetailToUpdate, jOrder, detail, "采购记录 明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(tmpSQLforOrdTmpDetailToUpdate, sqlCmd);
                    }
                    catch (Exception _ex)
                    {
                        debugLog.displayLog("更新采购记录明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("更新采购记录明细表时出现异常 具体是：" + _ex.Message + "当前执行的sql是：" + tmpSQLforOrdTmpDetailToUpdate);
                    }
                    tmpSQLforOrdTmpDetailToUpdate = SQLforOrdTmpDetailToUpdate;
                }
                
                
            }
            
            if (!String.IsNullOrEmpty(SQLforOrdTmpOrderToUpdate))
            {
                tmpSQLforOrdTmpOrderToUpdate = JsonProcess.replaceStr(tmpSQLforOrdTmpOrderToUpdate, jOrder, null, "采购记录 汇总更新");
                try
                {
                    SqlProcessor.ExecuteCommd(tmpSQLforOrdTmpOrderToUpdate, sqlCmd);
                }
                catch (Exception _ex)
                {
                    debugLog.displayLog("更新采购记录汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId, "[异常]");
                    throw new Exception("更新采购记录汇总表时出现异常 具体是：" + _ex.Message + "当前执行的sql是：" + tmpSQLforOrdTmpOrderToUpdate);
                }
                tmpSQLforOrdTmpOrderToUpdate = SQLforOrdTmpOrderToUpdate;
            }

            
            return result;
        }

        protected override JObject getUsingTable()
        {
            return new JObject()
            {
                ["UsingTableName"] = "yp_pos_bill",
                ["TimeColumnName"] = "sys_CreateDate"
            };
        }

        protected override string GetSqlforNewDrugCode()
        {
            string sqlForNewDrugCode = SysConfigRequest.Instance.SqlStrForNewDrugCode;
            if(string.IsNullOrWhiteSpace(sqlForNewDrugCode))
            {
                sqlForNewDrugCode = @"select 'YPML'+CONVERT(varchar(20),GETDATE(),112)+  (select case when (select top 1 convert(varchar(10),编号日期,121)  from maxbh where 类型='YPML' order by recordid desc)= CONVERT(varchar(10),GETDATE(),121) then  right ('0000'+cast((select  top 1 最大编号  from maxbh where 类型='YPML' order by recordid desc)+1 as varchar),4)else '0001' end)";
            }
            return sqlForNewDrugCode;
        }
    }

}
