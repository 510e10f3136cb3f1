using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.List;
using StandIn;
using Xunit;

namespace PlanningReports.Tests
{
    /// <summary>
    /// The rules, branches and error paths that the filters rest on.
    /// </summary>
    public class FilterRuleTests : Scenario
    {
        [Fact]
        public void NoPermittedOrganisationGivesEmptyCombosAndAFilterMatchingNothing()
        {
            // OpenPicker returns the BeforeF7Select arguments after the plug-in has run, so the
            // asserted filter is the one the plug-in wrote; the text is compared exactly, so the
            // spaces around 1=0 matter.
            Assert.Empty(OpenFilter("PLN_InvReserveAnalyzeRpt").GetControl<ComboFieldEditor>("FStockOrgId").Items);
            Assert.Equal(" 1=0 ", OpenFilter("PLN_MtrlSubSuggestionRpt").OpenPicker("FSearchOrg").ListFilterParameter.Filter);
        }

        [Fact]
        public void LoginOrganisationWithoutFunction103IsNotPreselected()
        {
            // The new function list holds 1031, which contains 103 only as a substring; the test
            // expects organisation 100 to stay listed in the combo but not be set as its value, so
            // a substring match would fail it.
            Sql("UPDATE ORG_Organizations SET FORGFUNCTIONS = '101,1031' WHERE FORGID = 100");
            Grant("PLN_InvReserveAnalyzeRpt");

            FilterView filter = OpenFilter("PLN_InvReserveAnalyzeRpt");

            Assert.Equal("100", filter.GetControl<ComboFieldEditor>("FStockOrgId").Items.Single().Value);
            Assert.Null(filter.Model.GetValue("FStockOrgId"));
        }

        [Fact]
        public void CompareDateLetsAMissingOrEqualDatePass()
        {
            FilterView missing = OpenFilter("PLN_MRPCalSummaryRpt");
            missing.SetValue("FEndDate", new DateTime(2026, 1, 1));
            FilterView equal = OpenFilter("PLN_InvReserveAnalyzeRpt");
            equal.SetValue("FStartDate", new DateTime(2026, 1, 1));
            equal.SetValue("FEndDate", new DateTime(2026, 1, 1));

            // ClickButton closes a filter on FBTNOK only when the plug-in's ButtonClick leaves
            // Cancel false, so IsClosed on both shows the date check passed a filter with no start
            // date and one whose start equals its end.
            missing.ClickButton("FBTNOK");
            equal.ClickButton("FBTNOK");

            Assert.True(missing.IsClosed && equal.IsClosed);
        }

        [Theory]
        [InlineData("PLN_MRPCalSummaryRpt")]
        [InlineData("PLN_MtrlSupplyDemandExpRpt")]
        public void SetComputeIdWithABlankBillNumberClearsTheComputeId(string reportId)
        {
            FilterView filter = OpenFilter(reportId);

            // The two reports react on different events: TypeNumber raises
            // BeforeSetItemValueByNumber and then the AfterSetItemValueByNumber rules, while
            // SetValue raises DataChanged and then the ValueChanged rules.
            if (reportId == "PLN_MtrlSupplyDemandExpRpt")
            {
                filter.TypeNumber("FMrpBillNo", " ");
            }
            else
            {
                filter.SetValue("FMrpBillNo", " ");
            }

            // The compute id is expected to be cleared to an empty string, not null, while the
            // plan strategy is left unset.
            Assert.Equal("", filter.Model.GetValue("FComputeId"));
            Assert.Null(filter.Model.GetValue("FPlanStrategy"));
        }

        [Fact]
        public void MaterialPickersWithoutChosenOrganisationsAreNotLimited()
        {
            FilterView supplyDemand = OpenFilter("PLN_MtrlSupplyDemandRpt");
            FilterView inventory = OpenFilter("PLN_InvReserveAnalyzeRpt");
            // If FMulOrgId is listed as multi-select, FormModel.SetValue turns this empty array
            // into an empty row collection rather than null, so the picker below sees a cleared
            // choice, not a missing one.
            supplyDemand.SetValue("FMulOrgId", new long[0]);

            // Each picker filter is compared exactly: no organisation condition for the materials,
            // none at all for the begin stock, and only the business-type condition for the end
            // lot number.
            Assert.Equal(" 1=1 ", supplyDemand.OpenPicker("FMaterialIds").ListFilterParameter.Filter);
            Assert.Equal("", inventory.OpenPicker("FBeginStockId").ListFilterParameter.Filter);
            Assert.Equal("FBIZTYPE = '1' ", inventory.OpenPicker("FEndLotNo").ListFilterParameter.Filter);
        }

        [Fact]
        public void OutsideTheStandardEditionOrganisationsAreNeitherDefaultedNorLocked()
        {
            // Set before any filter opens, since the plug-ins read it while the FilterView
            // constructor runs.
            Ctx.StandardEdition = false;
            FilterView supplyDemand = OpenFilter("PLN_MtrlSupplyDemandDetailRpt");
            FilterView substitute = OpenFilter("PLN_MtrlSubSuggestionRpt");
            FilterView exception = OpenFilter("PLN_MtrlSupplyDemandExpRpt");

            Assert.Null(supplyDemand.Model.GetValue("FMulOrgId"));
            Assert.Null(substitute.Model.GetValue("FSearchOrg"));
            Assert.Null(exception.Model.GetValue("FOrgId"));
            // An empty union shows that none of the three plug-ins locked any field.
            Assert.Empty(supplyDemand.LockedFields.Concat(substitute.LockedFields).Concat(exception.LockedFields));
            Assert.Equal("", exception.OpenPicker("FQueryObject").ListFilterParameter.Filter);
        }

        [Fact]
        public void WithForbiddenOrganisationQueryOffPickersShowUsedRecords()
        {
            // IsShowUsed is read from the returned arguments, which hold what the plug-in set;
            // OpenPicker copies it onto the list only when it shows one.
            Assert.True(OpenFilter("PLN_MRPCalDetailRpt").OpenPicker("FPurchaserId").IsShowUsed);
            Assert.True(OpenFilter("PLN_MtrlSupplyDemandDetailRpt").OpenPicker("FMulOrgId").IsShowUsed);
        }

        [Fact]
        public void SubstituteBillPickerWithoutSearchOrganisationListsEveryOrganisationsBills()
        {
            Ctx.StandardEdition = false;
            Sql("INSERT INTO PLN_FORECAST VALUES (1, 11, 'FO001', 100, 'C', 'A'), (2, 21, 'FO002', 102, 'C', 'A')");
            FilterView filter = OpenFilter("PLN_MtrlSubSuggestionRpt");

            filter.OpenPicker("FEndForeBill");
            ShownForm list = filter.Shown.Single(s => s.Parameter.FormId == "PLN_FORECAST");
            // ListRows adds an organisation condition only for a bill list with a positive
            // UseOrgId, so getting both inserted bills shows that no organisation limit was set.
            Assert.Equal(new[] { "FO001", "FO002" }, list.ListRows().Select(r => r.BillNo));
            // Returning an empty selection runs the plug-in's callback, which is expected to leave
            // the field unset.
            list.Return(new ListSelectedRowCollection());
            Assert.Null(filter.Model.GetValue("FEndForeBill"));
        }

        [Theory]
        [InlineData("", "运算编号为空或运算编号已删除！")]
        [InlineData("c-gone", "运算编号为空或运算编号已删除！")]
        public void OkWithAnEmptyOrDeletedComputeIdShowsAnErrorAndStaysOpen(string computeId, string error)
        {
            FilterView filter = OpenFilter("PLN_MtrlSupplyDemandDetailRpt");
            filter.SetValue("FComputeId", computeId);

            filter.ClickButton("FBTNOK");

            // Kind holds the MessageBoxType name, so Error comes from ShowErrMessage or an
            // Error-typed ShowMessage; Single also shows that no yes/no question was added.
            Assert.Equal(("Error", error), (filter.Messages.Single().Kind, filter.Messages.Single().Text));
            Assert.False(filter.IsClosed);
        }

        [Fact]
        public void OkWithCollectedDataGoesOnWithoutAsking()
        {
            Sql("INSERT INTO T_PLN_MTRLDSDATA VALUES ('c-12')");
            FilterView filter = OpenFilter("PLN_MtrlSupplyDemandDetailRpt");

            // Report.IsShown turns true only in ReportView.Bind, which FBTNOK reaches through
            // ClickButton unless the plug-in cancels or closes the filter first.
            filter.ClickButton("FBTNOK");

            Assert.Empty(filter.Messages);
            Assert.True(filter.IsClosed && filter.Report.IsShown);
        }

        [Fact]
        public void AnsweringNoLeavesTheFilterOpenAndCollectsNothing()
        {
            FilterView filter = OpenFilter("PLN_MtrlSupplyDemandDetailRpt");
            filter.ClickButton("FBTNOK");

            // Answer hands No to the callback the plug-in attached to its question; the empty
            // table and the unbound report show that this branch collects nothing and binds
            // nothing.
            filter.Messages.Single().Answer(MessageBoxResult.No);

            Assert.Empty(Query("SELECT * FROM T_PLN_MTRLDSDATA"));
            Assert.False(filter.IsClosed || filter.Report.IsShown);
        }

        [Fact]
        public void MrpDetailFilterOnItsOwnFormIdSkipsTheDataCheck()
        {
            FilterView filter = OpenFilter("PLN_MRPCalDetailRpt");

            filter.ClickButton("FBTNOK");

            Assert.Empty(filter.Messages);
            Assert.True(filter.IsClosed);
        }

        [Fact]
        public void ExceptionFilterOutsideSimulationNeedsNoRun()
        {
            FilterView filter = OpenFilter("PLN_MtrlSupplyDemandExpRpt");
            filter.SetValue("FMrpBillNo", "");

            filter.ClickButton("FBTNOK");

            Assert.True(filter.IsClosed);
        }

        [Fact]
        public void MultiOrganisationWriteOffClosesReportAndFilterWithTheErrorOnTheOpener()
        {
            Sql("INSERT INTO T_BAS_SYSPROFILE VALUES (0, 'MFG_PLNParam', 'IsEnableMultiOrgWriteOff', '1')");

            FilterView filter = OpenFilter("PLN_WriteOffResultRpt");

            // The error is read from the console's messages, not from the filter's or the
            // report's.
            Assert.Equal("已经启用多组织冲销，请使用多组织预测冲销功能！", Console.Messages.Single(m => m.Kind == "Error").Text);
            // A filter closed during OnInitialize or OnLoad skips AfterBindData in the FilterView
            // constructor, and the query organisation is expected to stay unset.
            Assert.True(filter.IsClosed && filter.Report.IsClosed);
            Assert.Null(filter.Model.GetValue("FOrgId"));
        }

        [Theory]
        [InlineData("FSoNoEnd")]
        [InlineData("FFoNoBegin")]
        [InlineData("FMaterialBegin")]
        public void WriteOffPickersNeedAQueryOrganisation(string key)
        {
            FilterView filter = OpenFilter("PLN_WriteOffResultRpt");
            filter.SetValue("FOrgId", null);

            // OpenPicker shows a list only when Cancel is false and the plug-in showed none, so an
            // empty Shown confirms that the cancel stopped the picker.
            Assert.True(filter.OpenPicker(key).Cancel);
            Assert.Equal("请先录入查询组织！", filter.Messages.Single().Text);
            Assert.Empty(filter.Shown);
        }

        [Fact]
        public void WriteOffTypedMaterialWithoutQueryOrganisationOnlyWarns()
        {
            FilterView filter = OpenFilter("PLN_WriteOffResultRpt");
            filter.SetValue("FOrgId", null);

            // TypeNumber has no cancel path, so for a field that is not multi-select it stores the
            // typed text whatever the plug-in did, and the warning is the only effect.
            filter.TypeNumber("FMaterialEnd", "M-001");

            Assert.Equal("请先录入查询组织！", filter.Messages.Single().Text);
            Assert.Equal("M-001", filter.Model.GetValue("FMaterialEnd"));
        }

        [Fact]
        public void WriteOffForecastPickWithoutAPositiveEntryKeyWritesNothing()
        {
            Sql("INSERT INTO PLN_FORECAST VALUES (1, 0, 'FO001', 100, 'C', 'A'), (2, 21, 'FO002', 100, 'C', 'B')");
            FilterView filter = OpenFilter("PLN_WriteOffResultRpt");

            filter.OpenPicker("FFoNoEnd");
            ShownForm list = filter.Shown.Single(s => s.Parameter.FormId == "PLN_FORECAST");
            // ListRows takes each row's entry key from FENTRYID; only FO001 passes the list's
            // filter, and handing it back is expected to write nothing.
            ListSelectedRowCollection rows = list.ListRows();
            list.Return(new ListSelectedRowCollection { rows.Single(r => r.BillNo == "FO001") });

            Assert.Single(rows);
            Assert.Null(filter.Model.GetValue("FFoNoEnd"));
        }
    }
}
