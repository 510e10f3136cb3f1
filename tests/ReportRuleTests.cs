/*
 * Checks the refusals, branch cases and error paths behind the reports' toolbar buttons, cell
 * links, material search and embedding. Each test seeds rows, opens a report through ShowReport or
 * from another form, and acts on it. It then checks the table rows, messages, shown forms, focused
 * rows or refresh count. Ctx.ViewOnlyUser and any granted rights stay in effect for every report
 * opened later in the same test, so the order of setup and ShowReport calls matters.
 */
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Report;
using StandIn;
using Xunit;

namespace PlanningReports.Tests
{
    /// <summary>
    /// The rules, branches and error paths that the reports rest on.
    /// </summary>
    public class ReportRuleTests : Scenario
    {
        /// <summary>
        /// Seeds the reserve rows and grants the reserve right unless right is false. It then sets
        /// the view-only flag to the opposite of fullUser before showing the report. The defaults
        /// give a full user with the right.
        /// </summary>
        private ReportView ReserveReport(bool fullUser = true, bool right = true)
        {
            SeedReserves();
            if (right)
            {
                Grant("PLN_InvReserveAnalyzeRpt", ReserveItem);
            }
            Ctx.ViewOnlyUser = !fullUser;
            return ShowReport("PLN_InvReserveAnalyzeRpt");
        }

        [Fact]
        public void ReleaseStopsViewOnlyUsersMissingSelectionsAndMissingRights()
        {
            // A view-only user selects a row and clicks release.
            ReportView viewOnly = ReserveReport(false);
            viewOnly.SelectRows(1);
            viewOnly.ClickBarItem("tbReserveRelease");
            // The flag is reset so the next two reports are opened by a full user.
            Ctx.ViewOnlyUser = false;
            ReportView noSelection = ShowReport("PLN_InvReserveAnalyzeRpt");
            noSelection.ClickBarItem("tbReserveRelease");
            // Clearing the permission table removes the reserve right that ReserveReport granted.
            Sql("DELETE FROM T_SEC_PERMISSION");
            ReportView noRight = ShowReport("PLN_InvReserveAnalyzeRpt");
            noRight.SelectRows(1);
            noRight.ClickBarItem("tbReserveRelease");

            // None of the three attempts releases anything, so all three seeded links remain.
            Assert.Equal(3, Query("SELECT * FROM T_PLN_RESERVELINK").Count);
            // The view-only attempt is refused without any message. The other two each show one
            // message.
            Assert.Empty(viewOnly.Messages);
            Assert.Equal("请选择需要释放预留的数据！", noSelection.Messages.Single().Text);
            Assert.Equal("您没有“库存预留关系查询”的“预留释放”权限！", noRight.Messages.Single().Text);
        }

        [Fact]
        public void ASelectedDetailRowIsReleasedOnItsOwn()
        {
            ReportView report = ReserveReport();

            // Row 5 is a single detail row. Releasing it removes only entry 52 and keeps 51 and
            // 61. Releasing row 1 in ReportTests removes 51 and 61 instead.
            report.SelectRows(5);
            report.ClickBarItem("tbReserveRelease");

            Assert.Equal(new[] { 51L, 61L }, Query("SELECT FEntity_FEntryId FROM T_PLN_RESERVELINK ORDER BY 1").Select(r => (long)r["FEntity_FEntryId"]));
            Assert.Equal("销售订单SO001/2，物料编码M-002手工释放预留成功！", report.OperateResults.Single().Single().Message);
        }

        [Fact]
        public void StockWithoutReservationNeedsNoRelease()
        {
            ReportView report = ReserveReport();
            // Entry 52's supply id is moved to INV9, so the stock row no longer has a reservation
            // to release.
            Sql("UPDATE T_PLN_RESERVELINK SET FSUPPLYINTERID = 'INV9' WHERE FEntity_FEntryId = 52");

            report.SelectRows(5);
            report.ClickBarItem("tbReserveRelease");

            Assert.Equal("所选库存没有预留关系，不需释放!", report.Messages.Single().Text);
            Assert.Equal(3, Query("SELECT * FROM T_PLN_RESERVELINK").Count);
            // The refusal changes no rows and does not refresh the report.
            Assert.Equal(0, report.Refreshes);
        }

        [Fact]
        public void TransferPlanIsRefusedWithoutNeedTransOnlyARightOrASelection()
        {
            ReportView all = ReserveReport();
            all.SelectRows(2);
            // The first click is refused because the report was not filtered with "need transfer
            // only".
            all.ClickBarItem("tbNTransApply");
            FilterView filter = OpenFilter("PLN_InvReserveAnalyzeRpt");
            filter.SetValue("FNeedTransOnly", true);
            filter.ClickButton("FBTNOK");
            // The second report has that filter on but no selected rows, so it is refused with the
            // selection message.
            filter.Report.ClickBarItem("tbNTransApply");

            Assert.Equal("请在过滤条件中勾选“仅显示需调拨的库存”！", all.Messages.Single().Text);
            Assert.Equal("请选择需要生成直接调拨单的数据！", filter.Report.Messages.Single().Text);
            // Neither refusal opens a form.
            Assert.Empty(all.Shown.Concat(filter.Report.Shown));
        }

        [Fact]
        public void SourceBillFoundTwiceOpensWithIdZeroAndTheViewRightIsChecked()
        {
            SeedReserves();
            // Two sales orders share the number SO002, one in organisation 100 and one in 101.
            Sql("INSERT INTO SAL_SaleOrder VALUES (8, 81, 'SO002', 100, 'C', 'A'), (9, 91, 'SO002', 101, 'C', 'A')");
            ReportView report = ShowReport("PLN_InvReserveAnalyzeRpt");

            report.ClickEntryButtonCell(2, "FSRCBILLNO");
            Grant("SAL_SaleOrder");
            // The source bill cell is clicked once before the sales order right is granted and
            // once after. The demand cell is clicked last.
            report.ClickEntryButtonCell(2, "FSRCBILLNO");
            report.ClickEntryButtonCell(1, "FDemandBillNo");

            // The three clicks together give exactly one warning and open exactly one form. That
            // form's key is "0" because the number matched two bills, whereas a single match opens
            // with its id.
            Assert.Equal("Warning", report.Messages.Single().Kind);
            Assert.Equal("0", report.Shown.Single().Parameter.CustomParams["PKValue"]);
        }

        [Theory]
        [InlineData("PLN_MtrlSupplyDemandRpt")]
        [InlineData("PLN_MtrlSupplyDemandDetailRpt")]
        public void MaterialSearchMovesOnToTheNextMatchAndWrapsToTheTop(string reportId)
        {
            Sql("INSERT INTO T_PLN_MTRLDSDATA VALUES ('c-12')");
            // "shaft" matches M-001 ("Shaft") and M-003 ("Long SHAFT") regardless of case, but not
            // M-002.
            Sql("INSERT INTO " + reportId + " (FMATERIALNUMBER, FMATERIALNAME, FMATERIALMODEL) VALUES ('M-001', 'Shaft', 'S-1'), ('M-002', 'Bearing', '6204'), ('M-003', 'Long SHAFT', 'S-2')");
            ReportView report = ShowReport(reportId);
            report.SetValue("FMaterialSearch", "shaft");

            var focused = new List<int>();
            for (int i = 0; i < 3; i++)
            {
                report.ClickButton("FBTNSEARCH");
                focused.Add(report.FocusRows["FList"]);
            }

            // Each search click moves to the next match: row 1, then row 3, then back to row 1
            // after passing the last match.
            Assert.Equal(new[] { 1, 3, 1 }, focused);
        }

        [Fact]
        public void MaterialSearchSkipsAReportOfOneRow()
        {
            Sql("INSERT INTO T_PLN_MTRLDSDATA VALUES ('c-12')");
            Sql("INSERT INTO PLN_MtrlSupplyDemandRpt VALUES ('M-001', 'Shaft', 'S-1', 0)");
            ReportView report = ShowReport("PLN_MtrlSupplyDemandRpt");
            report.SetValue("FMaterialSearch", "shaft");

            report.ClickButton("FBTNSEARCH");

            // With only one row in the report, search sets no focus at all.
            Assert.Empty(report.FocusRows);
        }

        [Fact]
        public void MrpSummaryFromAnotherFormKeepsItsMenusAndNeedsACurrentRow()
        {
            Grant("PLN_MRPCalDetailRpt");
            FormView other = Console.Open("PLN_SALEORDER");
            // The report is opened from the PLN_SALEORDER form with IsHideMenus "True".
            ReportView report = (ReportView)other.Open("PLN_MRPCalSummaryRpt", new Dictionary<string, object> { { "IsHideMenus", "True" } }, null, false);

            report.ClickBarItem("tbDateDetail");

            // Opened this way, the bar items are empty and the first panel stays visible. The
            // plan-order case in ReportTests hides the panel and its menus instead.
            Assert.Empty(report.BarItems);
            Assert.False(((SplitContainer)report.GetControl("FSpliteContainer")).FirstPanelHidden);
            // With no current row, the day-detail button opens nothing.
            Assert.Empty(report.Shown);
        }

        [Fact]
        public void SummaryEmbeddedInASimulatedMrpBillCollectsItsRunAndHidesItsMenus()
        {
            Grant("PLN_MtrlSupplyDemandDetailRpt");
            Sql("INSERT INTO PLN_MtrlSupplyDemandRpt VALUES ('M-001', 'Shaft', 'S-1', 0)");
            FormView bill = Console.Open("PLN_SIMUMRPBILL");

            // The report is embedded in the simulated MRP bill and given ComputeId c-sim.
            ReportView report = (ReportView)bill.Open("PLN_MtrlSupplyDemandRpt", new Dictionary<string, object> { { "ComputeId", "c-sim" } }, null, false);
            report.DoOperation("QueryMtrlDetail");

            // QueryMtrlDetail collects data for c-sim once and refreshes the report once.
            Assert.Single(Query("SELECT * FROM T_PLN_MTRLDSDATA WHERE FCOMPUTEID = 'c-sim'"));
            Assert.Equal(1, report.Refreshes);
            Assert.True(((SplitContainer)report.GetControl("FSpliteContainer")).FirstPanelHidden);
            Assert.All(new[] { "tbFilter", "tbRefresh", "tbSubstitute", "btnClose" }, k => Assert.False(report.BarItems[k].Visible));
            // The detail report it opens receives the same compute id.
            Assert.Equal("c-sim", report.Shown.Single().Parameter.CustomParams["ComputeId"]);
        }

        [Fact]
        public void DetailReserveQueriesNeedTheRightAndTakeTheRunFromTheTitle()
        {
            Sql("INSERT INTO T_PLN_MTRLDSDATA VALUES ('c-12')");
            Sql("INSERT INTO PLN_MtrlSupplyDemandDetailRpt VALUES ('M-002', 'Shaft', 'S-10', 'SAL_SaleOrder', 'SO1', 'E2', 'FSaleOrderEntry', 'D', 1)");
            ReportView report = ShowReport("PLN_MtrlSupplyDemandDetailRpt");
            report.SelectRows(1);

            // ReserveQuery is refused for lack of its right, and the refusal leaves nothing under
            // "FormInputParam" in the session. MrpReserveQuery still opens.
            report.DoOperation("ReserveQuery");
            report.DoOperation("MrpReserveQuery");

            Assert.Equal("当前用户没有预留综合查询的查看权限！", report.Messages.Single().Text);
            Assert.False(report.Session.ContainsKey("FormInputParam"));
            // The run number passed on is MRP000012, the bill number paired with c-12, the run
            // seeded in T_PLN_MTRLDSDATA.
            Assert.Equal("MRP000012", report.Shown.Single().Parameter.CustomParams["MrpBillNo"]);
        }
    }
}
