/*
 * Form plugin for the material supply-demand detail report. When it is opened as a child form with
 * custom parameters, IsHideMenus is read in OnInitialize and applied in AfterBindData to collapse
 * a panel and hide toolbar items. A ComputeId parameter triggers a check for summary data; if none
 * exists, a server task builds it behind a loading form and the report refreshes when the task
 * succeeds. For inventory rows, the report-to-bill operation is handled here and the default
 * operation is cancelled. The two reserve query operations turn the selected rows into
 * de-duplicated bill infos for a reserve link query form.
 */
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.BusinessFlow.ConvertRule;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata.ElementService;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Core.Report.PlugIn.Args;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.K3.Core.MFG;
using Kingdee.K3.Core.MFG.Common.ElementFilter;
using Kingdee.K3.Core.MFG.EnumConst;
using Kingdee.K3.Core.MFG.EntityHelper;
using Kingdee.K3.Core.MFG.ENU;
using Kingdee.K3.Core.MFG.PLN.ParamOption;
using Kingdee.K3.Core.MFG.PLN.Reserved;
using Kingdee.K3.Core.MFG.Utils;
using Kingdee.K3.MFG.ServiceHelper;
using Kingdee.K3.MFG.ServiceHelper.PLN;
using ComputePara = Kingdee.K3.Core.MFG.PLN.MRP.ComputePara;
using TaskProxyItem = Kingdee.K3.Core.MFG.Common.TaskProxyItem;

namespace Kingdee.K3.MFG.PLN.Report.PlugIn.SupplyDemand
{
    /// <summary>
    /// 物料供需明细表_表单插件
    /// </summary>
    [Description("物料供需明细表_表单插件")]
    public class MtrlSupplyDemandDetailRptEdit : BaseSysReportEdit
    {
        /// <summary>
        /// Set only in OnInitialize and read in AfterBindData. It defaults to false, so a
        /// standalone open, or one without the parameter, keeps the full toolbar.
        /// </summary>
        private bool IsHideMenus
        {
            get;
            set;
        }

        /// <summary>
        /// 插件初始化
        /// </summary>
        /// <param name="e"></param>
        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);

            // Both custom parameters are honoured only for a child form that received open
            // parameters; otherwise neither the menu hiding nor the data check happens.
            if ((this.View.ParentFormView != null) && !ObjectUtils.IsNullOrEmpty(e.Paramter))
            {
                Dictionary<string, object> customParameter = e.Paramter.GetCustomParameters();
                if (!ListUtils.IsEmpty(customParameter))
                {
                    if (customParameter.TryGetValue("IsHideMenus", out object isHideMenus))
                    {
                        // Convert.ToBoolean accepts a bool or the strings "True"/"False" in any
                        // case; any other string throws a FormatException.
                        this.IsHideMenus = Convert.ToBoolean(isHideMenus);
                    }

                    if (customParameter.TryGetValue("ComputeId", out object computeId))
                    {
                        // The check runs during initialization, so a missing summary is rebuilt
                        // before the report is first shown.
                        this.CheckRptData(Convert.ToString(computeId));
                    }
                }
            }
        }

        /// <summary>
        /// 服务端绑定数据完成后，事件
        /// </summary>
        /// <remarks>
        /// Remove方法中插件控件在AfterBindData中移除或隐藏，防止报表引擎通过ContainsKey验证控件不存在
        /// 报表中的网格工具条问题(序时表)新建包含控制IsShowQuickFilter=false和IsShowFilter=false 仍能显示，此需求是否增加属性控制工具条中控件显示隐藏
        /// </remarks>
        /// <param name="e"></param>
        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);

            if (this.IsHideMenus)
            {
                // Collapses the first panel of the FSpliteContainer split so only the second panel
                // stays visible.
                var split = this.View.GetControl<SplitContainer>("FSpliteContainer");
                split.HideFirstPanel(true);

                // 隐藏查询相关菜单
                this.View.GetMainBarItem("tbFilter").Visible = false;
                this.View.GetMainBarItem("tbRefresh").Visible = false;
                this.View.GetMainBarItem("tbReserveQuery").Visible = false;
                this.View.GetMainBarItem("tbMrpReserveQuery").Visible = false;
                this.View.GetMainBarItem("tbQing").Visible = false;

                this.View.GetMainBarItem("btnRptConnBill").Visible = false;
                this.View.GetMainBarItem("tbParamList").Visible = false;

                this.View.GetMainBarItem("btnClose").Visible = false;
                this.View.GetMainBarItem("Seperator_1").Visible = false;
                this.View.GetMainBarItem("FPSeperator_9").Visible = false;
            }
        }

        /// <summary>
        /// 根据计算编号判断，当前报表中是否存在数据，若不存在，则重算当前运算编号。
        /// </summary>
        /// <param name="computeId">当前计算结果编号</param>
        private void CheckRptData(string computeId)
        {
            // If summary data already exists for this compute id, nothing is recalculated.
            var isExistSum = MtrlDSDataSumCalcServiceHelper.CheckMtrlDSDataByComputeId(this.Context, computeId);
            if (!isExistSum)
            {
                var proxyItem = new TaskProxyItem();
                var parameters = new List<object>();
                var option = OperateOption.Create();
                option.SetVariableValue("ComputeId", computeId);
                // The option carries the compute id and the proxy item's own TaskId, which is read
                // right after construction.
                option.SetVariableValue("TaskId", proxyItem.TaskId);
                parameters.Add(this.Context);
                parameters.Add(option);
                // Parameters are positional, Context first and then the option, and are matched to
                // the Execute method of the type named in ClassName.
                proxyItem.Parameters = parameters.ToArray();
                proxyItem.ClassName = "Kingdee.K3.MFG.PLN.App.Core.MtrlDSDataSumCalcService,Kingdee.K3.MFG.PLN.App.Core";
                proxyItem.MethodName = "Execute";
                // The callback refreshes only when the task succeeds and the view still exists; on
                // failure the report is left as it was.
                this.View.ShowLoadingForm(proxyItem, null, true,
                                    operationResult =>
                                    {
                                        if (operationResult.IsSuccess && !ObjectUtils.IsNullOrEmpty(this.View))
                                        {
                                            this.View.Refresh();
                                        }
                                    });                
            }
        }

        public override void BeforeDoOperation(BeforeDoOperationEventArgs e)
        {
            base.BeforeDoOperation(e);

            // The operation name is upper-cased so the match ignores case.
            switch (e.Operation.FormOperation.Operation.ToUpperInvariant())
            {
                case "REPORTCONNBILL":
                    {
                        // Only the first selected row is examined. A null row, or a form id other
                        // than STK_Inventory, leaves the operation to run normally.
                        if (!ListUtils.IsEmpty(SysReportView.SelectedDataRows))
                        {
                            var item = SysReportView.SelectedDataRows.FirstOrDefault();
                            if (ObjectUtils.IsNullOrEmpty(item))
                            {
                                break;
                            }

                            var formId = Convert.ToString(item["FDSFORMID"]);
                            if (StringUtils.EqualsIgnoreCase(formId, "STK_Inventory"))
                            {
                                var interId = Convert.ToString(item["FDSBILLID"]);
                                // The inventory list is opened with the single bill id from the
                                // row; setting Cancel stops the default link operation from also
                                // running.
                                this.ReportConnInvList(formId, new List<string> { interId });
                                // 关联盘点单界面改为在服务端处理
                                e.Cancel = true;
                            }
                        }
                    }
                    break;
                default:
                    break;
            }
        }

        public override void AfterDoOperation(AfterDoOperationEventArgs e)
        {
            base.AfterDoOperation(e);

            // Unlike BeforeDoOperation, these operation names are matched with exact case.
            switch (e.Operation.Operation)
            {
                case "ReserveQuery":
                    this.ShowReserveQuery();
                    break;
                case "MrpReserveQuery":
                    this.ShowMrpReserveQuery();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// 服务端格式化单元格后，事件
        /// </summary>
        /// <param name="args"></param>
        public override void FormatCellValue(FormatCellValueArgs args)
        {
            base.FormatCellValue(args);

            // FDSType "S" marks a supply row. The comparison is ordinal and case-sensitive, so "s"
            // keeps its priority text.
            if (args.DataRow != null &&
                string.Equals("FDemandPriority", args.Header.FieldName) &&
                string.Equals("S", args.DataRow.GetValue<string>("FDSType", null)))
            {
                // 供应单据的需求优先级不显示
                args.FormateValue = string.Empty;
            }
        }

        public override void ButtonClick(ButtonClickEventArgs e)
        {
            base.ButtonClick(e);

            switch (e.Key.ToUpperInvariant())
            {
                case "FBTNSEARCH":
                    {
                        // Passes the search field key, the grid key and the material number column
                        // key to LocationRow.
                        this.LocationRow("FMaterialSearch", "FList", "FMATERIALNUMBER");
                    }
                    break;
            }
        }

        /// <summary>
        /// 调用预留综合查询
        /// </summary>
        private void ShowReserveQuery()
        {
            // The caller must pass the function permission check on PLN_RESERVELINKQUERY for the
            // given permission item. A failure shows a warning and returns before the selection is
            // read.
            PermissionAuthResult result = PermissionServiceHelper.FuncPermissionAuth(this.Context,
                    new BusinessObject { Id = "PLN_RESERVELINKQUERY" }, "6e44119a58cb4a8e86f6c385e14a17ad");
            if (!result.Passed)
            {
                this.View.ShowWarnningMessage(ResManager.LoadKDString("当前用户没有预留综合查询的查看权限！", "015098000012604", SubSystemType.MFG));
                return;
            }

            ReserveQueryOption option = new ReserveQueryOption();
            // The opened query form shows no left tree and no menu.
            option.IsShowLeftTree = false;
            option.IsShowMenu = false;

            List<ReserveQueryBillInfo> inputInfos = new List<ReserveQueryBillInfo>();
            var dataRows = SysReportView.SelectedDataRows;
            // An empty or null selection shows a warning and opens nothing.
            if (dataRows == null || dataRows.Count() < 1)
            {
                this.View.ShowWarnningMessage(ResManager.LoadKDString("请选择需要查询的数据！", "015099000012669", SubSystemType.MFG));
                return;
            }

            foreach (var row in dataRows)
            {
                var inputInfo = new ReserveQueryBillInfo();
                inputInfo.BillInfo.FormID = row.GetValue<string>("FDSFORMID", string.Empty);
                inputInfo.BillInfo.InterID = row.GetValue<string>("FDSBILLID", string.Empty);
                inputInfo.BillInfo.EntryID = row.GetValue<string>("FDSBILLENTRYID", string.Empty);
                inputInfo.BillInfo.Entrykey = row.GetValue<string>("FDSBILLENTITYKEY", string.Empty);
                inputInfo.DstControlEntity = inputInfo.BillInfo.Entrykey;
                inputInfo.IsDemand = string.Equals("D", row.GetValue<string>("FDSTYPE", string.Empty),
                                        StringComparison.OrdinalIgnoreCase);
                inputInfos.Add(inputInfo);
            }

            if (!ListUtils.IsEmpty(inputInfos))
            {
                // Rows that ReserveQueryBillInfoCompare treats as equal are collapsed, so the
                // query receives each bill entry once.
                inputInfos = inputInfos.Distinct(new ReserveQueryBillInfoCompare()).ToList();
            }

            option.BillInfos = inputInfos;
            DynamicFormShowParameter showParameter = new DynamicFormShowParameter();
            showParameter.ParentPageId = this.View.PageId;
            showParameter.FormId = "PLN_RESERVELINKQUERY";
            // The option reaches the child form through the session key FormInputParam. The close
            // callback removes the key, so a later form opened from this view does not pick up the
            // old option.
            this.View.Session["FormInputParam"] = option;
            this.View.ShowForm(showParameter, results => { this.View.Session.Remove("FormInputParam"); });
        }

        /// <summary>
        /// 调用预留综合查询[独立运算计算编号]
        /// </summary>
        private void ShowMrpReserveQuery()
        {
            // Builds the same de-duplicated bill infos as ShowReserveQuery, but with no permission
            // check and no option object.
            List<ReserveQueryBillInfo> inputInfos = new List<ReserveQueryBillInfo>();
            var dataRows = SysReportView.SelectedDataRows;
            if (dataRows == null || dataRows.Count() < 1)
            {
                this.View.ShowWarnningMessage(ResManager.LoadKDString("请选择需要查询的数据！", "015099000012669", SubSystemType.MFG));
                return;
            }

            foreach (var row in dataRows)
            {
                var inputInfo = new ReserveQueryBillInfo();
                inputInfo.BillInfo.FormID = row.GetValue<string>("FDSFORMID", string.Empty);
                inputInfo.BillInfo.InterID = row.GetValue<string>("FDSBILLID", string.Empty);
                inputInfo.BillInfo.EntryID = row.GetValue<string>("FDSBILLENTRYID", string.Empty);
                inputInfo.BillInfo.Entrykey = row.GetValue<string>("FDSBILLENTITYKEY", string.Empty);
                inputInfo.DstControlEntity = inputInfo.BillInfo.Entrykey;
                inputInfo.IsDemand = string.Equals("D", row.GetValue<string>("FDSTYPE", string.Empty),
                                        StringComparison.OrdinalIgnoreCase);
                inputInfos.Add(inputInfo);
            }

            if (!ListUtils.IsEmpty(inputInfos))
            {
                inputInfos = inputInfos.Distinct(new ReserveQueryBillInfoCompare()).ToList();
            }

            // The compute number comes from the report title keyed FMrpBillNo, matched ignoring
            // case, and stays empty when that title is absent.
            var billNo = string.Empty;
            if (!ListUtils.IsEmpty(SysReportModel.ReportTitles))
            {
                var billNoTitle = SysReportModel.ReportTitles.FirstOrDefault(p => StringUtils.EqualsIgnoreCase(p.TitleKey, "FMrpBillNo"));
                if (billNoTitle != null)
                {
                    billNo = billNoTitle.TitleValue;
                }
            }

            // The view, the bill infos and the compute number are handed to the shared helper that
            // opens the reserve link query.
            MFGBillUtil.ShowMrpReserveLinkByComNumber(this.View, inputInfos, billNo);
        }
    }
}
