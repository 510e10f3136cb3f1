/*
 * Test base class that builds a shared login context and main console, seeds organisation,
 * user-organisation and MRP-run rows in its constructor, and gives derived tests helpers for raw
 * SQL, permission grants and report opening. Tests add permissions with Grant and optional
 * reservation data with SeedReserves, then call ShowReport, which goes through OpenFilter, sets
 * the filter values and confirms. All SQL helpers run against the same Ctx that the console uses.
 */
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Orm.DataEntity;
using StandIn;

namespace PlanningReports.Tests
{
    /// <summary>
    /// A login of user 1001 in organisation 100, with organisations, MRP runs and the main
    /// console; each test gets a database of its own.
    /// </summary>
    public abstract class Scenario
    {
        protected const string ViewItem = "6e44119a58cb4a8e86f6c385e14a17ad";
        protected const string ReserveItem = "c69b26423c8a4ceeb256d3bffe6e0344";
        protected readonly Context Ctx = new Context(1001, 100);
        protected readonly FormView Console;

        protected Scenario()
        {
            // The console is built from Ctx, so every form it opens runs as user 1001 in
            // organisation 100.
            this.Console = FormView.Console(this.Ctx);
            Sql("INSERT INTO ORG_Organizations VALUES (100, 'P100', 'Main plant', '101,103'), (101, 'B101', 'Branch', '103'), (102, 'S102', 'Sales office', '101')");
            // User 1001 is linked to organisations 100 and 101 but not 102, which only user 2002
            // gets.
            Sql("INSERT INTO T_SEC_USERORG VALUES (1001, 100), (1001, 101), (2002, 102)");
            Sql("INSERT INTO PLN_MRPCALCBILL VALUES ('c-11', 'MRP000011', '3', 1, '0', '2026-11-30'), ('c-12', 'MRP000012', '3', 1, '0', '2026-12-10'),"
                + " ('c-mps', 'MPS000001', '3', 1, '0', '2026-10-01'), ('c-sim', 'SIM000001', '3', 1, '1', '2026-09-01'),"
                + " ('c-open', 'MRP000013', '1', 1, '0', '2026-12-12'), ('c-noplan', 'MRP000009', '3', 0, '0', '2026-08-01')");
            // Only four of the six runs get a log row; c-open and c-noplan have none.
            Sql("INSERT INTO PLN_MRPLOG (FCOMPUTEID) VALUES ('c-11'), ('c-12'), ('c-mps'), ('c-sim')");
        }

        protected void Sql(string sql, params object[] values)
        {
            // Values bind by position as @p0, @p1 and so on, all typed String; for example,
            // Grant's org 100 becomes @p2. With no values the statement runs unparameterised.
            Database.Execute(this.Ctx, sql, values.Select((v, i) => new SqlParam("@p" + i, KDDbType.String, v)).ToArray());
        }

        protected DynamicObjectCollection Query(string sql)
        {
            return Database.Query(this.Ctx, sql);
        }

        protected void Grant(string formId, string item = ViewItem, long org = 100)
        {
            // The user is fixed at 1001, the logged-in user, so a grant always applies to the
            // test's own login.
            Sql("INSERT INTO T_SEC_PERMISSION VALUES (1001, @p0, @p1, @p2)", formId, item, org);
        }

        protected FilterView OpenFilter(string reportId, Dictionary<string, object> customParams = null, Dictionary<string, object> values = null)
        {
            // The cast throws InvalidCastException if the opened form is not a ReportView.
            return ((ReportView)this.Console.Open(reportId, customParams, values)).Filter;
        }

        /// <summary>
        /// Two on-hand stock rows, INV1 with two reservations under it and INV2 with one; link 5
        /// reserves both stocks.
        /// </summary>
        protected void SeedReserves()
        {
            Sql("INSERT INTO PLN_InvReserveAnalyzeRpt VALUES ('即时库存', 'INV1', NULL, 'M-001', NULL, NULL, NULL, NULL, NULL, NULL, NULL),"
                + " ('', 'INV1', 5, 'M-001', '销售订单', 'SO001', 1, 'SAL_SaleOrder', 7, 'SAL_SaleOrder', 'SO002'),"
                + " ('', 'INV1', 6, 'M-001', '手工锁库', NULL, NULL, 'STK_Inventory', NULL, NULL, NULL),"
                + " ('即时库存', 'INV2', NULL, 'M-002', NULL, NULL, NULL, NULL, NULL, NULL, NULL),"
                + " ('', 'INV2', 5, 'M-002', '销售订单', 'SO001', 2, 'SAL_SaleOrder', 7, NULL, NULL)");
            // Link 6 covers only INV1, matching the single INV1 reservation row that carries 6.
            Sql("INSERT INTO T_PLN_RESERVELINK VALUES (5, 51, 'SAL_SaleOrder', 'STK_Inventory', 'INV1'), (5, 52, 'SAL_SaleOrder', 'STK_Inventory', 'INV2'),"
                + " (6, 61, 'STK_Inventory', 'STK_Inventory', 'INV1')");
        }

        /// <summary>
        /// Opens the report through its filter, sets the values and clicks OK.
        /// </summary>
        protected ReportView ShowReport(string reportId, Dictionary<string, object> values = null)
        {
            FilterView filter = OpenFilter(reportId);
            // A null dictionary sets nothing and leaves the filter's defaults.
            foreach (KeyValuePair<string, object> value in values ?? new Dictionary<string, object>())
            {
                filter.SetValue(value.Key, value.Value);
            }
            filter.ClickButton("FBTNOK");
            // The Report is read only after OK, once the filter has produced it.
            return filter.Report;
        }
    }
}
