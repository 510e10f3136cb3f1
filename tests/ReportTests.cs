/*
 * Opens each planning report through its filter, or from the form that embeds it, on rows inserted
 * into its table. It then checks the grid's formatting, the forms its buttons and cells open, the
 * parameters passed to them and the rows it changes. Some tests open a report through Console.Open
 * or another FormView's Open instead of ShowReport, and some press OK on the report's filter
 * before acting. Rights are granted in each test before the action that needs them. Assertions
 * read the ReportView's Shown list in the order forms were opened.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Report;
using Kingdee.K3.Core.MFG.PLN.ParamOption;
using Kingdee.K3.Core.MFG.PLN.Reserved;
using StandIn;
using Xunit;

namespace PlanningReports.Tests
{
    /// <summary>
    /// Each report opened through its filter, or by the form that embeds
    /// it, on the rows of its table; the user acting on its grid.
    /// </summary>
    public class ReportTests : Scenario
    {
        [Fact]
        public void InventoryReserveReportColoursOnHandRowsBlueAndAllowsMultiSelect()
        {
            ReportView report = ShowReport("PLN_InvReserveAnalyzeRpt");

            FormatCondition condition = Assert.Single(report.BusinessInfo.GetForm().ListFormatConditions);
            // Exactly one format condition colours a whole row blue when FSUPPLYTYPENAME equals
            // the on-hand text.
            Assert.Equal((true, "FSUPPLYTYPENAME", "即时库存", FormatConditionOperator.Equal, "#0000FF"),
                (condition.ApplayRow, condition.Key, condition.Cellvalue1, condition.Condition, condition.ForeColor));
            Assert.Equal(true, report.Grid.CustomProperties["IsListMultiSel"]);
        }

        [Fact]
        public void ReleaseFreesTheReservationsUnderTheSelectedStock()
        {
            SeedReserves();
            Grant("PLN_InvReserveAnalyzeRpt", ReserveItem);
            Ctx.ViewOnlyUser = false;
            ReportView report = ShowReport("PLN_InvReserveAnalyzeRpt");

            report.SelectRows(1);
            report.ClickBarItem("tbReserveRelease");

            // Row 1 is the stock row. Releasing it removes entries 51 and 61, its two
            // reservations, and keeps 52.
            Assert.Equal(new[] { 52L }, Query("SELECT FEntity_FEntryId FROM T_PLN_RESERVELINK").Select(r => (long)r["FEntity_FEntryId"]));
            Assert.Equal(new[] { "销售订单SO001/1，物料编码M-001手工释放预留成功！", "手工锁库，物料编码M-001手工释放预留成功！" },
                report.OperateResults.Single().Select(r => r.Message));
            // One log entry is written per released reservation, two here, and the report
            // refreshes once.
            Assert.Equal(2, Query("SELECT * FROM T_BAS_OPERATELOG WHERE FOBJECTID = 'PLN_InvReserveAnalyzeRpt' AND FOPERATENAME = '手工释放预留'").Count);
            Assert.Equal(1, report.Refreshes);
        }

        [Fact]
        public void TransferPlanOpensWithTheSelectedDetailRows()
        {
            SeedReserves();
            Grant("PLN_InvReserveAnalyzeRpt", ReserveItem);
            // The filter value FNeedTransOnly is passed when the report opens, which the transfer
            // button requires.
            ReportView report = ShowReport("PLN_InvReserveAnalyzeRpt", new Dictionary<string, object> { { "FNeedTransOnly", true } });

            report.SelectRows(1, 2);
            report.ClickBarItem("tbNTransApply");

            DynamicFormShowParameter shown = report.Shown.Single().Parameter;
            Assert.Equal(("PLN_InvTransApply", ShowType.MainNewTabPage), (shown.FormId, shown.OpenStyle.ShowType));
            // Rows 1 and 2 are selected, but only one DataRow, the SO001 demand, is handed to the
            // transfer form.
            DataRow row = Assert.Single((List<DataRow>)shown.CustomComplexParams["TransApplyRow"]);
            Assert.Equal("SO001", row["FDEMANDBILLNO"]);
        }

        [Fact]
        public void BillNumberCellsOpenTheDemandAndTheSourceBill()
        {
            SeedReserves();
            Grant("SAL_SaleOrder");
            Sql("INSERT INTO SAL_SaleOrder VALUES (8, 81, 'SO002', 100, 'C', 'A')");
            ReportView report = ShowReport("PLN_InvReserveAnalyzeRpt");

            report.ClickEntryButtonCell(2, "FDemandBillNo");
            report.ClickEntryButtonCell(2, "FSRCBILLNO");

            // The demand cell opens sales order 7 from the seeded reserves. The source cell opens
            // 8, the only bill numbered SO002.
            Assert.Equal(new[] { ("SAL_SaleOrder", "7"), ("SAL_SaleOrder", "8") }, report.Shown.Select(s => (s.Parameter.FormId, s.Parameter.CustomParams["PKValue"])));
        }

        [Fact]
        public void SubstituteReportColoursSubstituteMaterialsBlue()
        {
            ReportView report = ShowReport("PLN_MtrlSubSuggestionRpt");

            FormatCondition condition = Assert.Single(report.BusinessInfo.GetForm().ListFormatConditions);
            // Substitute materials are marked by the integer value 3 in FMATERIALTYPE.
            Assert.Equal((true, "FMATERIALTYPE", FieldType.FieldAttrInt, "3", FormatConditionOperator.Equal, "#0000FF"),
                (condition.ApplayRow, condition.Key, condition.FieldType, condition.Cellvalue1, condition.Condition, condition.ForeColor));
        }

        [Fact]
        public void MrpDetailLinksStockRowsToInventoryAndQueriesReservations()
        {
            Grant("STK_Inventory");
            // Rows 2 and 3 are identical production-order demands.
            Sql("INSERT INTO PLN_MRPCalDetailRpt VALUES ('M-001', 'STK_Inventory', 'INV1', 0, '供应'), ('M-002', 'PRD_MO', 'MO1', 11, '需求'), ('M-002', 'PRD_MO', 'MO1', 11, '需求')");
            ReportView report = ShowReport("PLN_MRPCalDetailRpt");

            report.SelectRows(1);
            // ReportConnBill returns false for the stock row, which is the row that opens the
            // floating inventory list, and true for the order row.
            Assert.False(report.DoOperation("ReportConnBill"));
            report.SelectRows(2);
            Assert.True(report.DoOperation("ReportConnBill"));
            // Running the reserve query with nothing selected gives the warning checked below.
            report.SelectRows();
            report.DoOperation("MrpReserveQuery");
            report.SelectRows(2, 3);
            report.DoOperation("MrpReserveQuery");

            ListShowParameter inventory = (ListShowParameter)report.Shown[0].Parameter;
            Assert.Equal(("STK_Inventory", ShowType.Floating), (inventory.FormId, inventory.OpenStyle.ShowType));
            Assert.Equal(new[] { "INV1", "0" }, inventory.SqlParams.Single().Value);
            Assert.Equal("请选择需要查询的数据！", report.Messages.Single(m => m.Kind == "Warning").Text);
            DynamicFormShowParameter reserve = report.Shown[1].Parameter;
            Assert.Equal(("PLN_RESERVELINKQUERY", "MRP000012"), (reserve.FormId, reserve.CustomParams["MrpBillNo"]));
            // The two identical selected rows produce a single bill entry, flagged as demand.
            ReserveQueryBillInfo info = Assert.Single((List<ReserveQueryBillInfo>)reserve.CustomComplexParams["BillInfos"]);
            Assert.Equal(("PRD_MO", "MO1", "11", true), (info.BillInfo.FormID, info.BillInfo.InterID, info.BillInfo.EntryID, info.IsDemand));
        }

        [Fact]
        public void MrpSummaryFromAPlanOrderHidesItsMenusAndOpensTheDayDetail()
        {
            Sql("INSERT INTO PLN_MRPCalSummaryRpt VALUES ('M-001', 'Bearing', '6204')");
            FormView planOrder = Console.Open("PLN_PLANORDER");
            ReportView report = (ReportView)planOrder.Open("PLN_MRPCalSummaryRpt", new Dictionary<string, object> { { "IsHideMenus", "True" } }, null, false);
            // Opened from a plan order with IsHideMenus, the first panel and the six bar items
            // listed are hidden.
            Assert.True(((Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel.SplitContainer)report.GetControl("FSpliteContainer")).FirstPanelHidden);
            Assert.All(new[] { "tbFilter", "tbRefresh", "tbQing", "btnRptConnBill", "tbParamList", "btnClose" }, k => Assert.False(report.BarItems[k].Visible));

            report.ClickBarItem("tbDateDetail");
            // The day-detail button is refused until the detail report's view right is granted.
            Assert.Equal("您没有“MRP运算结果明细表”的“查看”权限！", report.Messages.Single().Text);
            Grant("PLN_MRPCalDetailRpt");
            report.ClickBarItem("tbDateDetail");

            SysReportShowParameter shown = (SysReportShowParameter)report.Shown.Single().Parameter;
            // After the grant it opens the detail report modally, without its filter, with
            // QueryDateDetail "TRUE".
            Assert.Equal(("PLN_MRPCalDetailRpt", ShowType.Modal, false, "TRUE"), (shown.FormId, shown.OpenStyle.ShowType, shown.IsShowFilter, shown.CustomParams["QueryDateDetail"]));
        }

        [Fact]
        public void SupplyDemandDetailCollectsItsRunAndQueriesReservations()
        {
            Grant("PLN_RESERVELINKQUERY");
            Grant("STK_Inventory");
            Sql("INSERT INTO PLN_MtrlSupplyDemandDetailRpt VALUES ('M-001', 'Bearing', '6204', 'STK_Inventory', 'INV1', 'E1', 'FEntity', 'S', 3),"
                + " ('M-002', 'Shaft', 'S-10', 'SAL_SaleOrder', 'SO1', 'E2', 'FSaleOrderEntry', 'D', 1)");
            var open = new Dictionary<string, object> { { "QueryConnAll", "TRUE" }, { "ComputeId", "c-11" }, { "IsHideMenus", "True" } };

            // Opened directly with ComputeId c-11, the report collects that run's data once and
            // refreshes once.
            ReportView report = (ReportView)Console.Open("PLN_MtrlSupplyDemandDetailRpt", open, null, false);
            Assert.Single(Query("SELECT * FROM T_PLN_MTRLDSDATA WHERE FCOMPUTEID = 'c-11'"));
            Assert.Equal(1, report.Refreshes);
            Assert.False(report.BarItems["tbReserveQuery"].Visible);
            // The supply row shows a blank demand priority although its row holds 3. The demand
            // row shows its priority 1.
            Assert.Equal(new[] { "", "1" }, report.Render().Select(r => r["FDemandPriority"]));

            report.SelectRows(1);
            // The stock row links to the inventory list, which becomes Shown[0].
            Assert.False(report.DoOperation("ReportConnBill"));
            report.SelectRows(2);
            report.DoOperation("ReserveQuery");
            ShownForm query = report.Shown.Last();
            // ReserveQuery puts its option into the session under "FormInputParam".
            var option = (ReserveQueryOption)report.Session["FormInputParam"];
            Assert.Equal(("STK_Inventory", "PLN_RESERVELINKQUERY"), (report.Shown[0].Parameter.FormId, query.Parameter.FormId));
            Assert.Equal(("SO1", "FSaleOrderEntry", true), (option.BillInfos.Single().BillInfo.InterID, option.BillInfos.Single().DstControlEntity, option.BillInfos.Single().IsDemand));
            query.Return(null);
            // The option is removed from the session once the query form returns.
            Assert.False(report.Session.ContainsKey("FormInputParam"));
            report.DoOperation("MrpReserveQuery");
            // The reserve query uses MRP000011, the bill number paired with c-11.
            Assert.Equal("MRP000011", report.Shown.Last().Parameter.CustomParams["MrpBillNo"]);
        }

        [Fact]
        public void SupplyDemandSummaryOpensItsDetailReportsWithTheRun()
        {
            Grant("PLN_MtrlSupplyDemandDetailRpt");
            Grant("PLN_MtrlSupplyDemandExpRpt");
            Sql("INSERT INTO T_PLN_MTRLDSDATA VALUES ('c-12')");
            Sql("INSERT INTO PLN_MtrlSupplyDemandRpt VALUES ('M-001', 'Bearing', '6204', -2), ('M-002', 'Shaft', 'S-10', 3)");
            ReportView report = (ReportView)Console.Open("PLN_MtrlSupplyDemandRpt", new Dictionary<string, object> { { "ISSIMUMRP", "1" } });
            // The summary is opened with ISSIMUMRP "1", and its filter is accepted before any
            // action.
            report.Filter.ClickButton("FBTNOK");

            report.DoOperation("QueryMtrlDetail");
            report.DoOperation("QueryException");
            report.DoOperation("QuerySubstitute");

            var shown = report.Shown.Select(s => (SysReportShowParameter)s.Parameter).ToList();
            Assert.All(shown, s => Assert.Equal((ShowType.MainNewTabPage, false), (s.OpenStyle.ShowType, s.IsShowFilter)));
            // The detail report receives all three parameters, including the default run c-12 and
            // the simulation flag.
            Assert.Equal(new Dictionary<string, string> { { "QueryConnAll", "TRUE" }, { "ComputeId", "c-12" }, { "ISSIMUMRP", "1" } }, shown[0].CustomParams);
            // The exception report receives only the simulation flag.
            Assert.Equal(("PLN_MtrlSupplyDemandExpRpt", "1"), (shown[1].FormId, shown[1].CustomParams.Single().Value));
            // The substitute report is refused for lack of its view right.
            Assert.Equal("您没有“物料替代建议表”的“查看”权限！", report.Messages.Single().Text);
            // A substituted quantity of -2 renders blank, while 3 renders as "3".
            Assert.Equal(new[] { "", "3" }, report.Render().Select(r => r["FSubstitutedQty"]));
        }
    }
}
