/*
 * Supplies only the table name and time column for getUsingTable; all other behaviour comes
 * unchanged from PurchaseOrderProcessBase.
 */
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Newtonsoft.Json;
using System.Management;
using System.Data.SqlClient;
using Newtonsoft.Json.Linq;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforxbys : PurchaseOrderProcessBase
    {
        protected override JObject getUsingTable()
        {
            JObject jRst = new JObject(
               new JProperty("UsingTableName", "AAAAABG"),
               new JProperty("TimeColumnName", "datetimes")
               );
            return jRst;
        }
    }
}
