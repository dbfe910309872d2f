/*
 * Supplies default database connection parameters and names pos_daysum with oper_date as the sales
 * table and time column, both returned to the base class as JObjects.
 */
using Newtonsoft.Json.Linq;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessfortg : PurchaseOrderProcessBase
    {
        public override JObject getDefaultDBParam()
        {
            return new JObject{ 
                    { "host", @"." },
                    { "user", "sa" },
                    { "pw", "" }
                };
        }

        protected override JObject getUsingTable()
        {
            return new JObject { { "UsingTableName", "pos_daysum" }, { "TimeColumnName", "oper_date" } };
        }
    }
}
