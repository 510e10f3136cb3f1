/*
 * Drives the planning reports' filter forms as a user would and checks what each offers and
 * refuses. Each test seeds its rows with Sql and Grant before OpenFilter. It then acts through
 * SetValue, OpenPicker, TypeNumber and ClickButton on the returned FilterView. Later steps in a
 * test run on the model values left by earlier ones, so the order of calls in a test is part of
 * what it checks. Theories repeat one scenario across the report ids whose filters share a rule,
 * and pass each report's expected text or value in as data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Orm.DataEntity;
using StandIn;
using Xunit;

namespace PlanningReports.Tests
{
    /// <summary>
    /// Each filter opened as its report's child, the user acting on it.
    /// </summary>
    public class FilterTests : Scenario
    {
        [Fact]
        public void InventoryReserveFilterOffersPermittedStockOrganisationsAndDemandTypes()
        {
            // Organisation 102 is granted along with 100 and 101, yet the expected combo lists
            // only 101 and 100, so the view right alone does not put an organisation in the list.
            Grant("PLN_InvReserveAnalyzeRpt", ViewItem, 100);
            Grant("PLN_InvReserveAnalyzeRpt", ViewItem, 101);
            Grant("PLN_InvReserveAnalyzeRpt", ViewItem, 102);
            // PRD_MO gets a type name here but no reserve link below, and the expected demand
            // types leave it out. A type is offered only when a reserve link carries it.
            Sql("INSERT INTO BOS_ObjectType VALUES ('STK_Inventory', '库存'), ('SAL_SaleOrder', '销售订单'), ('PRD_MO', '生产订单')");
            // Each link's third value is its demand type. These two rows give the combo its two
            // entries, STK_Inventory and SAL_SaleOrder.
            Sql("INSERT INTO T_PLN_RESERVELINK VALUES (5, 51, 'STK_Inventory', 'STK_Inventory', 'INV1'), (6, 61, 'SAL_SaleOrder', 'STK_Inventory', 'INV1')");

            FilterView filter = OpenFilter("PLN_InvReserveAnalyzeRpt");

            var orgs = filter.GetControl<ComboFieldEditor>("FStockOrgId").Items;
            // Items come back as 101 then 100, which follows the caption text ("B101…" before
            // "P100…") and not the id.
            Assert.Equal(new[] { "101", "100" }, orgs.Select(i => i.Value));
            Assert.Equal(new[] { "B101 Branch", "P100 Main plant" }, orgs.Select(i => i.Caption.ToString()));
            // The default is 100 even though it is listed second, so the default is not simply the
            // first item.
            Assert.Equal(100L, filter.Model.GetValue("FStockOrgId"));
            var types = filter.GetControl<ComboFieldEditor>("FDemandType").Items.ToDictionary(i => i.Value, i => i.Caption.ToString());
            // The inventory type is expected under a caption different from the name seeded for it
            // in BOS_ObjectType. The sales order keeps its seeded name.
            Assert.Equal(new Dictionary<string, string> { { "STK_Inventory", "手工锁库" }, { "SAL_SaleOrder", "销售订单" } }, types);
            // The default demand type is every offered type joined with commas. The parts are
            // sorted before comparing because their order is not fixed.
            Assert.Equal(new[] { "SAL_SaleOrder", "STK_Inventory" }, ((string)filter.Model.GetValue("FDemandType")).Split(',').OrderBy(t => t));
        }

        [Fact]
        public void NeedTransOnlyRemovesAndRestoresTheAvailableQuantityColumns()
        {
            // The third argument gives initial filter values, so the filter opens with
            // FNeedTransOnly already on and the two available-quantity columns already removed.
            FilterView filter = OpenFilter("PLN_InvReserveAnalyzeRpt", null, new Dictionary<string, object> { { "FNeedTransOnly", true } });
            var columns = ((FilterModel)filter.Model).ColumnObject;
            Assert.DoesNotContain(columns.FieldList, f => f.Key == "FBaseAVBQty" || f.Key == "FSecAVBQty");

            filter.SetValue("FNeedTransOnly", false);
            // Setting false twice checks that the second, unchanged set does not add the column
            // again. Assert.Single below fails on a duplicate.
            filter.SetValue("FNeedTransOnly", false);

            ColumnField added = Assert.Single(columns.FieldList, f => f.Key == "FSecAVBQty");
            // The restored column must come back with its caption, position 32, the FList entity
            // and visibility, not just its key.
            Assert.Equal(("预计可用量（库存）", 32, "FList", true), (added.Caption.ToString(), added.ColIndex, added.EntityKey, added.Visible));
            filter.SetValue("FNeedTransOnly", true);
            Assert.DoesNotContain(columns.FieldList, f => f.Key == "FSecAVBQty");
        }

        [Fact]
        public void MaterialAndLotPickersAreLimitedToTheChosenStockOrganisations()
        {
            FilterView filter = OpenFilter("PLN_InvReserveAnalyzeRpt");
            // A multi-organisation value is set as a comma string. It shows up below as "in
            // (100,101)" in both picker filters.
            filter.SetValue("FStockOrgId", "100,101");
            filter.SetValue("FBeginMaterialId", 5L);
            filter.SetValue("FEndMaterialId", 9L);

            var material = filter.OpenPicker("FMulStockId");
            var lot = filter.OpenPicker("FBeginLotNo");
            var typedLot = filter.TypeNumber("FEndLotNo", "L01");

            Assert.False(((ListShowParameter)material.DynamicFormShowParameter).IsIsolationOrg);
            Assert.Equal("FUseOrgId in (100,101)", material.ListFilterParameter.Filter);
            // This is compared as an exact string, so the double space before AND and the >= 5 /
            // <= 9 bounds taken from the material range must stay as they are.
            string lotFilter = "FBIZTYPE = '1'  AND FUseOrgId in (100,101) AND FMATERIALID >= 5 AND FMATERIALID <= 9";
            Assert.Equal(lotFilter, lot.ListFilterParameter.Filter);
            // Typing a lot number into the end field must use exactly the same filter as opening
            // the begin-lot picker.
            Assert.Equal(lotFilter, typedLot.Filter);
        }

        [Theory]
        [InlineData("PLN_InvReserveAnalyzeRpt", "FStartDate", "FEndDate", "需求日期范围截止日期不能小于起始日期。")]
        [InlineData("PLN_MRPCalSummaryRpt", "FStartDate", "FEndDate", "截止日期必须大于等于起始日期。")]
        [InlineData("PLN_MRPCalDetailRpt", "FStartDate", "FEndDate", "截止日期必须大于等于起始日期。")]
        [InlineData("PLN_WriteOffResultRpt", "FDeliveryStartDate", "FDeliveryEndDate", "要货日期范围截止日期不能小于起始日期。")]
        [InlineData("PLN_WriteOffResultRpt", "FFoBeginStartDate", "FFoBeginEndDate", "预测开始日期范围截止日期不能小于起始日期。")]
        [InlineData("PLN_WriteOffResultRpt", "FFoEndStartDate", "FFoEndEndDate", "预测结束日期范围截止日期不能小于起始日期。")]
        public void OkRefusesAnEndDateBeforeItsStartDate(string reportId, string startKey, string endKey, string error)
        {
            // Each row names a report, the pair of date fields it validates, and the error text
            // expected when the end date comes before the start date.
            FilterView filter = OpenFilter(reportId);
            filter.SetValue(startKey, new DateTime(2026, 12, 10));
            // The end date is one day before the start date.
            filter.SetValue(endKey, new DateTime(2026, 12, 9));

            filter.ClickButton("FBTNOK");
            Assert.Equal(error, filter.Messages.Single(m => m.Kind == "Error").Text);
            // A refused OK must leave the filter open and must not show the report.
            Assert.False(filter.IsClosed || filter.Report.IsShown);

            // An end date equal to the start date is accepted, so the check allows the boundary.
            filter.SetValue(endKey, new DateTime(2026, 12, 10));
            filter.ClickButton("FBTNOK");
            Assert.True(filter.IsClosed && filter.Report.IsShown);
            // The value reaches the report's CustomFilter under the field key without its leading
            // "F", for example "FEndDate" becomes "EndDate".
            Assert.Equal(new DateTime(2026, 12, 10), filter.Report.ReportModel.FilterParameter.CustomFilter[endKey.Substring(1)]);
        }

        [Theory]
        [InlineData("PLN_MtrlSubSuggestionRpt")]
        [InlineData("PLN_MtrlSupplyDemandRpt")]
        [InlineData("PLN_MtrlSupplyDemandDetailRpt")]
        [InlineData("PLN_MtrlSupplyDemandExpRpt")]
        [InlineData("PLN_MRPCalSummaryRpt")]
        public void FilterDefaultsToTheNewestFinishedRunAndKeepsARestoredOne(string reportId)
        {
            FilterView filter = OpenFilter(reportId);
            // The second argument is null and the third carries saved values. The restored run
            // MRP000011 / c-11 must win over the default.
            FilterView restored = OpenFilter(reportId, null, new Dictionary<string, object> { { "FMrpBillNo", "MRP000011" }, { "FComputeId", "c-11" } });

            // With nothing restored, the filter picks MRP000012 / c-12 as the default run.
            Assert.Equal(("MRP000012", "c-12"), (filter.Model.GetValue("FMrpBillNo"), filter.Model.GetValue("FComputeId")));
            Assert.Equal(("MRP000011", "c-11"), (restored.Model.GetValue("FMrpBillNo"), restored.Model.GetValue("FComputeId")));
        }

        [Theory]
        [InlineData("PLN_MtrlSupplyDemandRpt")]
        [InlineData("PLN_MtrlSupplyDemandDetailRpt")]
        [InlineData("PLN_MtrlSupplyDemandExpRpt")]
        public void RunPickerListsFinishedPlannedRunsAndSetsNumberAndIdTogether(string reportId)
        {
            FilterView filter = OpenFilter(reportId);
            filter.OpenPicker("FMrpBillNo");
            ShownForm list = Assert.Single(filter.Shown);
            ListSelectedRowCollection rows = list.ListRows();
            // The picker lists c-11, c-12 and the c-mps run. Keys are sorted before comparing.
            Assert.Equal(new[] { "c-11", "c-12", "c-mps" }, rows.Select(r => r.PrimaryKeyValue).OrderBy(k => k));

            // Returning null from the list, as a cancel does, leaves the current run number in
            // place.
            list.Return(null);
            Assert.Equal("MRP000012", filter.Model.GetValue("FMrpBillNo"));
            // Choosing a row must set both the bill number and its compute id in one step.
            list.Return(new ListSelectedRowCollection { rows.Single(r => r.BillNo == "MRP000011") });
            Assert.Equal(("MRP000011", "c-11"), (filter.Model.GetValue("FMrpBillNo"), filter.Model.GetValue("FComputeId")));
        }

        /// <summary>
        /// Each row gives the report, how the bill number is entered ("value" through SetValue,
        /// "typed" through TypeNumber), and the FPlanStrategy expected after the MPS run is chosen.
        /// Null means the strategy stays empty.
        /// </summary>
        [Theory]
        [InlineData("PLN_MRPCalSummaryRpt", "value", "0")]
        [InlineData("PLN_MtrlSupplyDemandDetailRpt", "value", "0")]
        [InlineData("PLN_MtrlSupplyDemandRpt", "value", "0")]
        [InlineData("PLN_MtrlSubSuggestionRpt", "value", null)]
        [InlineData("PLN_MtrlSupplyDemandExpRpt", "typed", null)]
        public void BillNumberKeepsTheComputeIdInStep(string reportId, string action, string mpsStrategy)
        {
            FilterView filter = OpenFilter(reportId);
            Action<string> enter = billNo =>
            {
                if (action == "typed")
                {
                    filter.TypeNumber("FMrpBillNo", billNo);
                    return;
                }
                filter.SetValue("FMrpBillNo", billNo);
            };

            enter("MPS000001");
            // Entering MPS000001 must switch FComputeId to c-mps. On the three reports with a
            // strategy, FPlanStrategy becomes "0".
            Assert.Equal(("c-mps", mpsStrategy), (filter.Model.GetValue("FComputeId"), filter.Model.GetValue("FPlanStrategy")));
            enter("MRP000011");
            // Switching to MRP000011 sets c-11, and the strategy becomes "0,1" where the report
            // has one. For example, "0" after the MPS run becomes "0,1" after the MRP run. It
            // stays null otherwise.
            Assert.Equal(("c-11", mpsStrategy == null ? null : "0,1"), (filter.Model.GetValue("FComputeId"), filter.Model.GetValue("FPlanStrategy")));
        }

        [Theory]
        [InlineData("PLN_MtrlSupplyDemandRpt")]
        [InlineData("PLN_MtrlSupplyDemandDetailRpt")]
        [InlineData("PLN_MRPCalSummaryRpt")]
        [InlineData("PLN_MRPCalDetailRpt")]
        public void OrganisationPickersAreLimitedToTheUsersOrganisations(string reportId)
        {
            // This turns on the system profile flag IsEnabledForbidOrgQuery before the filter
            // opens. The locked default organisation and the organisation-limited pickers below
            // are checked with the flag set.
            Sql("INSERT INTO T_BAS_SYSPROFILE VALUES (0, 'BOS', 'IsEnabledForbidOrgQuery', '1')");
            FilterView filter = OpenFilter(reportId);
            // The multi-organisation field opens holding only organisation 100 and is listed as
            // locked.
            Assert.Equal(100L, ((DynamicObjectCollection)filter.Model.GetValue("FMulOrgId")).Single()["MulOrgId_Id"]);
            Assert.Contains("FMulOrgId", filter.LockedFields);

            var picker = filter.OpenPicker("FMulOrgId");
            var typed = filter.TypeNumber("FMulOrgId", "S102");
            Assert.Equal(100L, ((DynamicObjectCollection)filter.Model.GetValue("FMulOrgId")).Single()["MulOrgId_Id"]);
            // Typing B101 is accepted and replaces 100 with 101.
            filter.TypeNumber("FMulOrgId", "B101");
            Assert.Equal(101L, ((DynamicObjectCollection)filter.Model.GetValue("FMulOrgId")).Single()["MulOrgId_Id"]);
            filter.SetValue("FMulOrgId", new[] { 100L, 101L });
            var material = filter.OpenPicker("FMaterialBegin");
            var typedMaterial = filter.TypeNumber("FMaterialEnd", "M-001");

            // The picker's filter is run as a real WHERE clause against ORG_Organizations and must
            // return exactly 100 and 101.
            Assert.Equal(new[] { 100L, 101L }, Query("SELECT FORGID FROM ORG_Organizations WHERE " + picker.ListFilterParameter.Filter).Select(r => (long)r["FORGID"]));
            Assert.Equal(picker.ListFilterParameter.Filter, typed.Filter);
            Assert.False(picker.EnableUICache || picker.IsShowUsed);
            // The material pickers must end their filters with the chosen organisations, including
            // the surrounding spaces, and must not isolate by organisation.
            Assert.EndsWith(" FUSEORGID IN (100,101) ", material.ListFilterParameter.Filter);
            Assert.False(((ListShowParameter)material.DynamicFormShowParameter).IsIsolationOrg);
            Assert.EndsWith(" FUSEORGID IN (100,101) ", typedMaterial.QueryBuilderParemeter.FilterClauseWihtKey);
        }

        [Fact]
        public void SubstituteFilterLimitsOrganisationsAndListsApprovedBillsOfThem()
        {
            Grant("PLN_MtrlSubSuggestionRpt", ViewItem, 100);
            Grant("PLN_MtrlSubSuggestionRpt", ViewItem, 101);
            // Of these sales orders only SO001 is expected in the list. SO002 and SO003 differ
            // from it in one of the two letter columns, and SO004 belongs to organisation 101.
            Sql("INSERT INTO SAL_SaleOrder VALUES (1, 11, 'SO001', 100, 'C', 'A'), (2, 21, 'SO002', 100, 'B', 'A'), (3, 31, 'SO003', 100, 'C', 'B'), (4, 41, 'SO004', 101, 'C', 'A')");
            FilterView filter = OpenFilter("PLN_MtrlSubSuggestionRpt");
            Assert.Equal(100L, ((DynamicObjectCollection)filter.Model.GetValue("FSearchOrg")).Single()["SearchOrg_Id"]);
            Assert.Contains("FSearchOrg", filter.LockedFields);

            // The search-organisation picker is limited to the two granted organisations, even
            // though the field's default holds only 100.
            Assert.Equal(" FOrgId IN (100,101) ", filter.OpenPicker("FSearchOrg").ListFilterParameter.Filter);
            filter.OpenPicker("FSaleBillNo");
            ShownForm list = filter.Shown.Single(s => s.Parameter.FormId == "SAL_SaleOrder");
            ListSelectedRowCollection rows = list.ListRows();
            // SO004 is left out although organisation 101 is granted. The bill list follows the
            // chosen search organisation, which here is 100.
            Assert.Equal(new[] { "SO001" }, rows.Select(r => r.BillNo));
            list.Return(rows);
            Assert.Equal("SO001", filter.Model.GetValue("FSaleBillNo"));
        }

        [Fact]
        public void OkOnUncollectedDataCollectsItOnYesAndShowsTheReport()
        {
            FilterView filter = OpenFilter("PLN_MtrlSupplyDemandRpt");
            // On this report, OK does not close the filter at first. It asks a Yes/No question
            // instead.
            filter.ClickButton("FBTNOK");
            Assert.False(filter.IsClosed);

            Message question = Assert.Single(filter.Messages, m => m.Kind == "YesNo");
            question.Answer(Kingdee.BOS.Core.DynamicForm.MessageBoxResult.Yes);

            // Answering Yes writes one T_PLN_MTRLDSDATA row for the default run c-12. The last
            // message is then the success text, and the report opens.
            Assert.Single(Query("SELECT * FROM T_PLN_MTRLDSDATA WHERE FCOMPUTEID = 'c-12'"));
            Assert.Equal("汇总供需明细成功！", filter.Messages.Last().Text);
            Assert.True(filter.IsClosed && filter.Report.IsShown);
            // The parameter stored under "returnData" in the report's session must be the very
            // object the report model uses, not a copy.
            Assert.Same(filter.Report.Session["returnData"], filter.Report.ReportModel.FilterParameter);
            Assert.Equal("c-12", filter.Report.ReportModel.FilterParameter.CustomFilter["ComputeId"]);
        }

        [Theory]
        [InlineData("PLN_MRPCalSummaryRpt")]
        [InlineData("PLN_MRPCalDetailRpt")]
        public void PlannerAndPurchaserPickersAreMultiSelectWithoutIsolation(string reportId)
        {
            Sql("INSERT INTO T_BAS_SYSPROFILE VALUES (0, 'BOS', 'IsEnabledForbidOrgQuery', '1')");
            FilterView filter = OpenFilter(reportId);

            // Both person pickers must allow multiple selection, without organisation isolation or
            // the show-used option.
            foreach (string key in new[] { "FPlannerID", "FPurchaserId" })
            {
                var picker = filter.OpenPicker(key);
                var list = (ListShowParameter)picker.DynamicFormShowParameter;
                Assert.True(list.MultiSelect);
                Assert.False(list.IsIsolationOrg || picker.IsShowUsed);
            }
        }

        [Fact]
        public void SimulationModeListsSimulatedRunsOnlyAndNeedsARunForExceptions()
        {
            // The second argument to OpenFilter carries ISSIMUMRP "1", which puts both filters in
            // simulation mode.
            var simulation = new Dictionary<string, object> { { "ISSIMUMRP", "1" } };
            FilterView detail = OpenFilter("PLN_MtrlSupplyDemandDetailRpt", simulation);
            FilterView exception = OpenFilter("PLN_MtrlSupplyDemandExpRpt", simulation);

            // In simulation mode the detail filter has no default run.
            Assert.Null(detail.Model.GetValue("FMrpBillNo"));
            detail.OpenPicker("FMrpBillNo");
            // Its run picker lists only the simulated run SIM000001.
            Assert.Equal(new[] { "SIM000001" }, detail.Shown.Single(s => s.Parameter.FormId == "PLN_MRPCALCBILL").ListRows().Select(r => r.BillNo));
            exception.SetValue("FMrpBillNo", "");
            // OK with the run number cleared gives a single message and leaves the exception
            // filter open.
            exception.ClickButton("FBTNOK");
            Assert.Equal("模拟运算例外信息查询必须选择运算编号！", exception.Messages.Single().Text);
            Assert.False(exception.IsClosed);
        }

        [Fact]
        public void ExceptionFilterLeavesOutRequirementOrdersAndLocksTheOrganisation()
        {
            FilterView filter = OpenFilter("PLN_MtrlSupplyDemandExpRpt");

            // The query-object picker leaves out PLN_REQUIREMENTORDER.
            Assert.Equal(" FID != 'PLN_REQUIREMENTORDER' ", filter.OpenPicker("FQueryObject").ListFilterParameter.Filter);
            // The organisation defaults to 100 and is locked.
            Assert.Equal(100L, filter.Model.GetValue("FOrgId"));
            Assert.Contains("FOrgId", filter.LockedFields);
        }

        [Fact]
        public void WriteOffFilterListsTheQueryOrganisationsUncancelledBills()
        {
            // Only SO001 is expected in the list. SO002 differs in the fifth column, SO003 in the
            // sixth, and SO004 in organisation.
            Sql("INSERT INTO SAL_SaleOrder VALUES (1, 11, 'SO001', 100, 'C', 'A'), (2, 21, 'SO002', 100, 'Z', 'A'), (3, 31, 'SO003', 100, 'C', 'B'), (4, 41, 'SO004', 101, 'C', 'A')");
            FilterView filter = OpenFilter("PLN_WriteOffResultRpt");
            Assert.Equal(100L, filter.Model.GetValue("FOrgId"));

            filter.OpenPicker("FSoNoBegin");
            ShownForm list = Assert.Single(filter.Shown);
            ListSelectedRowCollection rows = list.ListRows();
            // The bill list is opened with the filter's organisation, 100, as its use
            // organisation.
            Assert.Equal(100L, ((ListSelBillShowParameter)list.Parameter).UseOrgId);
            Assert.Equal(new[] { "SO001" }, rows.Select(r => r.BillNo));
            list.Return(rows);
            Assert.Equal("SO001", filter.Model.GetValue("FSoNoBegin"));
        }
    }
}
