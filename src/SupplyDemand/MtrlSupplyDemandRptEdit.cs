/*
 * Runs a material supply-demand summary report tied to one compute run id, and opens drill-down
 * reports from the selected row. When opened by a parent form with a ComputeId custom parameter,
 * it checks whether summary data exists for that id. If none exists, it runs the calculation as a
 * background task behind a loading form and refreshes the view when the task succeeds. It also
 * records whether the caller passed ISSIMUMRP = "1". After data binding, the id comes either from
 * the open parameters, with the filter panel and toolbar hidden, when the parent is
 * PLN_SIMUMRPBILL, or else from the filter's custom filter. Three query operations route through
 * ShowDetailReport, which passes the id and the simulation flag on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Core.Report.PlugIn.Args;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.Core.MFG.Common;
using Kingdee.K3.MFG.ServiceHelper.PLN;
using Kingdee.K3.Core.MFG.Utils;
using Kingdee.K3.Core.MFG.EntityHelper;

namespace Kingdee.K3.MFG.PLN.Report.PlugIn.SupplyDemand
{
    /// <summary>
    /// 物料供需汇总表
    /// </summary>
    [Description("物料供需汇总表_表单插件")]
    public class MtrlSupplyDemandRptEdit : BaseSysReportEdit
    {
        /// <summary>
        /// 运算ID
        /// </summary>
        protected string ComputeId { get; set; }

        /// <summary>
        /// Set true only when the open parameters carry ISSIMUMRP equal to "1"; ShowDetailReport
        /// forwards it to every report it opens.
        /// </summary>
        protected bool IsSimMrp { get; set; }

        /// <summary>
        /// 初始化事件
        /// </summary>
        /// <param name="e"></param>
        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);

            // Only a child form with a non-empty open parameter can supply ComputeId here;
            // otherwise the id stays unset until AfterBindData looks for it.
            if (this.View.ParentFormView != null
                && !ObjectUtils.IsNullOrEmpty(e.Paramter))
            {
                // 从上级窗体页面上获取下列参数
                var customParameters = e.Paramter.GetCustomParameters();
                // 获取运算Id
                object computeId;
                if (!ListUtils.IsEmpty(customParameters)
                    && customParameters.TryGetValue("ComputeId", out computeId))
                {
                    ComputeId = Convert.ToString(computeId);
                    // The check runs as soon as the id is known, so a missing summary can be
                    // calculated before the report shows data.
                    CheckRptData(ComputeId);
                }
            }

            // These parameters are read apart from the block above, so the simulation flag is
            // picked up even without a parent form; any value other than "1", such as "0" or
            // "true", leaves IsSimMrp false.
            Dictionary<string, object> openParameters = this.View.OpenParameter.GetCustomParameters();
            if (!ListUtils.IsEmpty(openParameters))
            {
                // 是否为来源于模拟MRP 1：是 0：否
                object isSimMrp;
                if (openParameters.TryGetValue("ISSIMUMRP", out isSimMrp))
                {
                    IsSimMrp = Convert.ToString(isSimMrp).Equals("1");
                }
            }
        }

        /// <summary>
        /// 判断是否需要后台重算物料供需数据
        /// </summary>
        /// <param name="computeId"></param>
        void CheckRptData(string computeId)
        {
            // If summary rows already exist for this compute id, the method does nothing more.
            var isExistSum = MtrlDSDataSumCalcServiceHelper.CheckMtrlDSDataByComputeId(this.Context, computeId);
            if(!isExistSum)
            {
                TaskProxyItem taskProxyItem = new TaskProxyItem();
                List<object> objList = new List<object>();
                OperateOption parameter = OperateOption.Create();
                parameter.SetVariableValue("ComputeId", computeId);
                // The task's own id is read from the item just created and passed in the option
                // alongside the compute id.
                parameter.SetVariableValue("TaskId", taskProxyItem.TaskId);
                // The parameter array is built in this order: the context first, then the option.
                objList.Add(this.Context);
                objList.Add(parameter);
                taskProxyItem.Parameters = objList.ToArray();
                // The task is named by assembly-qualified type name and method name rather than by
                // a direct type reference.
                taskProxyItem.ClassName = "Kingdee.K3.MFG.PLN.App.Core.MtrlDSDataSumCalcService,Kingdee.K3.MFG.PLN.App.Core";
                taskProxyItem.MethodName = "Execute";

                // 带加载界面调用异步任务
                FormUtils.ShowLoadingForm(this.View, taskProxyItem, null, false, (operationResult) =>
                {
                    // A failed result triggers no refresh, so the report keeps whatever data it
                    // had.
                    if (operationResult.IsSuccess)
                    {
                        // 操作成功，刷新窗体数据
                        if (!ObjectUtils.IsNullOrEmpty(this.View))
                        {
                            // Refreshing reloads the report so it reads the newly calculated
                            // summary rows.
                            this.View.Refresh();
                        }
                    }
                });
            }
        }

        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);

            // When embedded in the simulation bill form, the id comes from the open parameters,
            // and the filter panel and toolbar buttons are hidden; the return skips the filter
            // lookup below.
            if (this.View.ParentFormView != null 
                && StringUtils.EqualsIgnoreCase(
                    this.View.ParentFormView.UserParameterKey, "PLN_SIMUMRPBILL"))
            {
                ComputeId = Convert.ToString(this.View.OpenParameter.GetCustomParameter("ComputeId"));

                // 获取主控面板
                SplitContainer outerControl =
                    (this.View.GetControl("FSpliteContainer") as SplitContainer);
                if (!ObjectUtils.IsNullOrEmpty(outerControl))
                {
                    // 设置主控面板的第一面板折叠
                    outerControl.HideFirstPanel(true);
                }

                this.View.GetMainBarItem("tbFilter").Visible = false;
                this.View.GetMainBarItem("tbRefresh").Visible = false;
                this.View.GetMainBarItem("tbSubstitute").Visible = false;
                this.View.GetMainBarItem("btnClose").Visible = false;
                this.View.GetMainBarItem("Seperator_1").Visible = false;
                this.View.GetMainBarItem("FPSeperator_9").Visible = false;
                return;
            }

            // Otherwise the id is taken from the filter's custom filter; with no filter, ComputeId
            // keeps the value set in OnInitialize.
            if (!ObjectUtils.IsNullOrEmpty(SysReportModel.FilterParameter)
                && !ObjectUtils.IsNullOrEmpty(SysReportModel.FilterParameter.CustomFilter))
            {
                ComputeId = SysReportModel.FilterParameter.CustomFilter.GetDynamicValue<string>("ComputeId", null);
            }
        }

        public override void AfterDoOperation(AfterDoOperationEventArgs e)
        {
            base.AfterDoOperation(e);
            string key = e.Operation.Operation;
            // Each query operation maps to one report form id, and any other operation key is
            // ignored here.
            if (key == "QueryMtrlDetail")
            {
                this.ShowDetailReport("PLN_MtrlSupplyDemandDetailRpt");
            }
            else if (key == "QueryException")
            {
                this.ShowDetailReport("PLN_MtrlSupplyDemandExpRpt");
            }
            else if (key == "QuerySubstitute")
            {
                this.ShowDetailReport("PLN_MtrlSubSuggestionRpt");
            }
        }

        public override void FormatCellValue(FormatCellValueArgs args)
        {
            base.FormatCellValue(args);
            var dataRow = args.DataRow;
            // Only the substituted-quantity column is touched: a negative value such as -1 shows
            // as blank, while 0 or positive values keep their normal format.
            if (dataRow == null || !string.Equals("FSubstitutedQty", args.Header.FieldName))
                return;
            decimal substitutedQty = dataRow.GetValue<decimal>("FSubstitutedQty", 0m);
            if (substitutedQty < 0m)
                args.FormateValue = string.Empty;
        }

        public override void ButtonClick(ButtonClickEventArgs e)
        {
            base.ButtonClick(e);
            // Upper-casing makes the key match regardless of case, so "fBtnSearch" also triggers
            // the search.
            string upperInvariant = e.Key.ToUpperInvariant();
            if (upperInvariant == null || !(upperInvariant == "FBTNSEARCH"))
                return;
            // Moves the FList current row to the entry whose FMATERIALNUMBER matches the text in
            // FMaterialSearch.
            this.LocationRow("FMaterialSearch", "FList", "FMATERIALNUMBER");
        }

        private void ShowDetailReport(string strReportFormId)
        {
            // A negative index means no FList row is current, so no report opens.
            if (this.Model.GetEntryCurrentRowIndex("FList") < 0)
                return;
            // The view permission on the target report is checked first; if it is denied, the
            // warning names the form, using its metadata.
            if (
                !PermissionServiceHelper.FuncPermissionAuth(this.View.Context,
                    new BusinessObject() { Id = strReportFormId }, "6e44119a58cb4a8e86f6c385e14a17ad").Passed)
            {
                FormMetadata metaData =
                    MetaDataServiceHelper.Load(this.View.Context, strReportFormId, true) as FormMetadata;
                this.View.ShowWarnningMessage(string.Format(
                    ResManager.LoadKDString("您没有“{0}”的“查看”权限！", "015099000012670", SubSystemType.MFG),
                    metaData.BusinessInfo.GetForm().Name));
            }
            else
            {
                SysReportShowParameter parameter = new SysReportShowParameter();
                // Only the detail report gets ComputeId and QueryConnAll, and only when an id is
                // known; the exception and substitute reports receive neither.
                if (StringUtils.EqualsIgnoreCase(strReportFormId, "PLN_MtrlSupplyDemandDetailRpt")
                    && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(ComputeId))
                {
                    parameter.CustomParams.Add("QueryConnAll", "TRUE");
                    parameter.CustomParams.Add("ComputeId", ComputeId);
                }

                parameter.FormId = strReportFormId;
                parameter.ParentPageId = this.View.PageId;
                // The filter dialog is skipped, and the report opens as linked detail in a new
                // main tab.
                parameter.IsShowFilter = false;
                parameter.IsConnDetail = true;
                parameter.OpenStyle.ShowType = ShowType.MainNewTabPage;

                if (this.IsSimMrp)
                {
                    parameter.CustomParams.Add("ISSIMUMRP", "1");
                }

                this.View.ShowForm(parameter);
            }
        }
    }
}
