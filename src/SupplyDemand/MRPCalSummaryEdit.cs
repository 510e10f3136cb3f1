/*
 * Shows the MRP calculation result summary report and, when embedded in a plan-order form, can
 * strip its own controls. OnInitialize must run before AfterBindData, because AfterBindData only
 * reads the IsHideMenus flag that OnInitialize sets from the parent's custom parameters. If the
 * flag is set, the filter panel and most toolbar items are hidden, leaving only the report grid.
 * The tbDateDetail button opens PLN_MRPCalDetailRpt as a modal detail report. It does so only when
 * a row is selected in FList and the user passes a view-permission check.
 */
using System;
using System.ComponentModel;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.Core.MFG.Utils;
using Kingdee.K3.MFG.ServiceHelper;


namespace Kingdee.K3.MFG.PLN.Report.PlugIn.SupplyDemand
{
    /// <summary>
    /// MRP运算结果汇总表_表单插件
    /// </summary>
    [Description("MRP运算结果汇总表_表单插件")]
    public class MRPCalSummaryEdit : BaseSysReportEdit
    {
        /// <summary>
        /// 是否隐藏菜单
        /// </summary>
        private Boolean IsHideMenus { get; set; }

        /// <summary>
        /// 初始化事件
        /// </summary>
        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);

            // Without a parent form the flag keeps its default of false, so the full toolbar
            // stays.
            if (this.View.ParentFormView == null)
            {
                return;
            }
            // Only the two plan order parents, matched case-insensitively, can hide the menus; an
            // IsHideMenus parameter from any other parent is ignored.
            if (StringUtils.EqualsIgnoreCase(this.View.ParentFormView.UserParameterKey, "PLN_PLANORDER")
                || StringUtils.EqualsIgnoreCase(this.View.ParentFormView.UserParameterKey, "PLN_PLANORDERBATCH"))
            {
                var customParams = e.Paramter.GetCustomParameters();
                // If the custom parameters are empty or lack IsHideMenus, the flag stays false;
                // otherwise Convert.ToBoolean turns a value such as "true" or "True" into true.
                if (!ListUtils.IsEmpty(customParams) && customParams.TryGetValue("IsHideMenus", out var isHideMenus))
                {
                    this.IsHideMenus = Convert.ToBoolean(isHideMenus);
                }
            }
        }

        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);
            // Collapses the first splitter panel and hides each listed bar item, separators
            // included, so no stray separators remain in the toolbar.
            if (this.IsHideMenus)
            {
                var splitContainer = this.View.GetControl<SplitContainer>("FSpliteContainer");
                splitContainer.HideFirstPanel(true);
                this.View.GetMainBarItem("tbFilter").Visible = false;
                this.View.GetMainBarItem("tbRefresh").Visible = false;
                this.View.GetMainBarItem("tbQing").Visible = false;
                this.View.GetMainBarItem("btnRptConnBill").Visible = false;
                this.View.GetMainBarItem("tbParamList").Visible = false;
                this.View.GetMainBarItem("btnClose").Visible = false;
                this.View.GetMainBarItem("Seperator_1").Visible = false;
                this.View.GetMainBarItem("FPSeperator_9").Visible = false;
            }
        }

        public override void BarItemClick(BarItemClickEventArgs e)
        {
            base.BarItemClick(e);

            if (StringUtils.EqualsIgnoreCase(e.BarItemKey, "tbDateDetail"))
            {
                ShowDetailReport();
            }
        }

        #region 方法
        /// <summary>
        /// 查看MRP运算日需求类型汇总表 
        /// </summary>
        private void ShowDetailReport()
        {
            // A negative index means FList has no current row, so the detail report is not opened.
            if (this.Model.GetEntryCurrentRowIndex("FList") < 0)
            {
                return;
            }
            var reportName = "PLN_MRPCalDetailRpt";
            // Checks the user's function permission on the detail report's business object against
            // the fixed permission item id before anything is shown.
            var permResult = PermissionServiceHelper.FuncPermissionAuth(this.View.Context,
                new BusinessObject() { Id = reportName },
                "6e44119a58cb4a8e86f6c385e14a17ad");
            if (!permResult.Passed)
            {
                // The report metadata is loaded only to put the report's display name into the
                // warning text.
                var formMetadata = MetaDataServiceHelper.Load(this.View.Context, reportName, true) as FormMetadata;
                this.View.ShowWarnningMessage(
                    string.Format(ResManager.LoadKDString("您没有“{0}”的“查看”权限！", "015099000012670", SubSystemType.MFG),
                                  formMetadata.BusinessInfo.GetForm().Name));

                return;
            }
            var listShowParameter = new SysReportShowParameter();
            // Passes QueryDateDetail=TRUE to the detail report as a custom parameter.
            listShowParameter.CustomParams.Add("QueryDateDetail", "TRUE");
            listShowParameter.FormId = reportName;
            listShowParameter.ParentPageId = this.View.PageId;

            // The detail report opens modally over this page, with no filter dialog and marked as
            // a linked detail; ParentPageId ties it to this page.
            listShowParameter.IsShowFilter = false;
            listShowParameter.IsConnDetail = true;
            listShowParameter.OpenStyle.ShowType = ShowType.Modal;
            this.View.ShowForm(listShowParameter);
        }

        #endregion
    }
}
