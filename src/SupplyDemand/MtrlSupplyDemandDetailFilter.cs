/*
 * Filter form for the material supply-demand detail report. It follows the MRP summary filter's
 * pattern: a value-changed rule keeps FComputeId and FPlanStrategy in step with FMrpBillNo,
 * material and organization lookups are narrowed, and OK is validated. A parent custom parameter
 * ISSIMUMRP equal to "1" switches the form into simulation mode. In that mode the latest-result
 * default is skipped on load, and the overridden ShowMrpBillList offers only simulated calculation
 * bills. Non-simulation mode offers only non-simulated ones. The multi-material field FMaterialIds
 * is treated like the material range fields in every lookup path.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS.Core.DependencyRules;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.K3.Core.MFG.Utils;
using Kingdee.K3.MFG.ServiceHelper.PLN;
using Kingdee.K3.MFG.ServiceHelper;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.K3.MFG.PLN.Report.PlugIn.SupplyDemand.CommonFunc;

namespace Kingdee.K3.MFG.PLN.Report.PlugIn.SupplyDemand
{
    /// <summary>
    /// 物料供需明细表过滤界面表单插件
    /// </summary>
    [Description("物料供需明细表过滤界面表单插件")]
    [DisplayName("物料供需明细表过滤界面")]
    public class MtrlSupplyDemandDetailFilter : BaseControlFilter
    {
        /// <summary>
        /// 仿真无约束是否需要
        /// </summary>
        protected bool IsSimMrp { get; set; }
        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);
            this.View.RuleContainer.AddPluginRule(
               "FBillHead", RaiseEventType.ValueChanged,
               new Action<BOSActionExecuteContext>(SetComputeId), "FMrpBillNo");
            // The simulation flag is read from the parent's open parameters in OnInitialize, so it
            // is already set when OnLoad and the bill picker use it.
            if (!ObjectUtils.IsNullOrEmpty(this.View.ParentFormView))
            {
                var customParams = this.View.ParentFormView.OpenParameter.GetCustomParameters();
                if (!ListUtils.IsEmpty(customParams) && customParams.TryGetValue("ISSIMUMRP", out var isSimMrp))
                {
                    // Only the exact string "1" turns simulation on; a missing parameter or any
                    // other value leaves it false.
                    this.IsSimMrp = Convert.ToString(isSimMrp).Equals("1");
                }
            }
        }

        public override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            
                var mrpBillNo = MFGBillUtil.GetValue<string>(this.Model, "FMrpBillNo",-1,string.Empty);
                // In simulation mode a blank bill number is left blank, since the latest MRP
                // result would not be a simulated one.
                if (string.IsNullOrWhiteSpace(mrpBillNo) && !IsSimMrp)
                {
                    var computeIdDict = MrpComputeServiceHelper.GetLatestMrpResultId(this.View.Context);
                    if (!ListUtils.IsEmpty(computeIdDict))
                    {
                        // Uses the first entry: its key becomes FComputeId and its value becomes
                        // FMrpBillNo.
                        var firstRec = computeIdDict.FirstOrDefault();
                        this.Model.SetValue("FMrpBillNo", firstRec.Value);
                        this.Model.SetValue("FComputeId", firstRec.Key);
                    }
                }
            
        }

        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);
            //设置默认当前组织
            if (base.Context.IsStandardEdition())
            {
                // In the standard edition an empty organization field defaults to the current
                // organization and is then locked.
                if (MFGBillUtil.GetValue<string>(this.View.Model, "FMulOrgId") == null)
                {
                    this.View.Model.SetValue("FMulOrgId", base.Context.CurrentOrganizationInfo.ID);
                }
                FormUtils.StdLockField(this.View, "FMulOrgId");
            }
        }

        /// <summary>
        /// 界面开启数据隔离
        /// </summary>
        /// <param name="e"></param>
        public override void AuthPermissionBeforeF7Select(AuthPermissionBeforeF7SelectEventArgs e)
        {
            base.AuthPermissionBeforeF7Select(e);
            // Turning off isolation lets all three material fields list data from any
            // organization; the selected-organization condition is still added later.
            switch (e.FieldKey)
            {
                //物料是作为主数据出现，不需要隔离
                case "FMaterialBegin":
                case "FMaterialEnd":
                case "FMaterialIds":
                    e.IsIsolationOrg = false;
                    break;
            }
        }

        public override void BeforeF7Select(BeforeF7SelectEventArgs e)
        {
            base.BeforeF7Select(e);
            switch (e.FieldKey)
            {
                case "FMaterialBegin":
                case "FMaterialEnd":
                case "FMaterialIds":
                    // Adds the selected-organization condition to the lookup list for both range
                    // ends and for the multi-select material field.
                    e.ListFilterParameter.Filter += GetOrgFilterStr();
                    break;
                // 多组织ID
                case "FMulOrgId":
                    e.EnableUICache = false;
                    // Only organizations mapped to the current user in T_SEC_USERORG are listed;
                    // caching is off so the list is queried again.
                    e.ListFilterParameter.Filter = string.Format("FORGID IN (SELECT FORGID  FROM T_SEC_USERORG   WHERE FUSERID ={0})", base.Context.UserId);

                    var forbidOrgResult = MFGServiceHelper.IsEnabledForbidOrgQuery(base.Context);
                    // When the forbid-org query setting is enabled, IsShowUsed is turned off for
                    // the organization lookup.
                    if (forbidOrgResult)
                    {
                        e.IsShowUsed = false;
                    }
                    break;
                // MRP计划号
                case "FMrpBillNo":
                    // Opens the overridden bill picker below, which applies the simulation filter.
                    ShowMrpBillList("FMrpBillNo", "FComputeId");
                    break;
            }
        }

        public override void ButtonClick(ButtonClickEventArgs e)
        {
            base.ButtonClick(e);
            switch (e.Key.ToUpperInvariant())
            {
                case "FBTNOK":
                    // The OK click is cancelled whenever CheckRptData returns true, which keeps
                    // the filter form open.
                    var isError = CheckRptData();
                    e.Cancel = isError;
                    break;
            }
        }
        public override void BeforeSetItemValueByNumber(BeforeSetItemValueByNumberArgs e)
        {
            base.BeforeSetItemValueByNumber(e);
            // 通过编码设置基础资料字段的值之前，加载业务对象的基础资料数据之前触发
            switch (e.BaseDataFieldKey)
            {
                case "FMaterialBegin":
                case "FMaterialEnd":
                case "FMaterialIds":
                    // Materials typed by number are limited to the selected organizations,
                    // matching the F7 lookup.
                    e.QueryBuilderParemeter.FilterClauseWihtKey += GetOrgFilterStr();
                    break;
                case "FMulOrgId":
                    // A typed organization number resolves only among the current user's
                    // organizations.
                    e.Filter = string.Format("FORGID IN (SELECT FORGID  FROM T_SEC_USERORG   WHERE FUSERID ={0})", base.Context.UserId);
                    break;
            }
        }

        /// <summary>
        /// 设置行级规则
        /// </summary>
        /// <param name="bosActionContext"></param>
        public void SetComputeId(BOSActionExecuteContext bosActionContext)
        {
            // With a blank bill number, FComputeId is cleared to an empty string.
            var computeId = string.Empty;
            var mrpBillNo = MFGBillUtil.GetValue<string>(this.Model, "FMrpBillNo",-1,null);
            if (!string.IsNullOrWhiteSpace(mrpBillNo))
            {
                computeId = MrpComputeServiceHelper.GetMrpComputeIdByBillNo(this.View.Context, mrpBillNo);
                // A case-sensitive "MPS" anywhere in the number gives strategy "0"; any other
                // number gives "0,1".
                if (mrpBillNo.IndexOf("MPS") >= 0)
                {
                    this.View.Model.SetValue("FPlanStrategy", "0");
                }
                else
                {
                    this.View.Model.SetValue("FPlanStrategy", "0,1");
                }
            }
            this.Model.SetValue("FComputeId", computeId);
        }

        private string GetOrgFilterStr()
        {
            //多组织加过滤

            string filter = " 1=1 ";
            // With no organization selected the condition stays " 1=1 ".
            var mulOrgIds = (DynamicObjectCollection)this.View.Model.GetValue("FMulOrgId");
            if (!ListUtils.IsEmpty(mulOrgIds))
            {
                // Selected organization ids 100 and 101 give " FUSEORGID IN (100,101) ".
                filter = string.Format(" FUSEORGID IN ({0}) ", string.Join(",", mulOrgIds.Select(e => e["MulOrgId_Id"])));
            }
            return filter;
        }

        /// <summary>
        /// 展示MRP计算单据列表单据
        /// </summary>
        /// <param name="computeNoKey"></param>
        /// <param name="computeIdKey"></param>
        protected override void ShowMrpBillList(String computeNoKey, String computeIdKey)
        {
            // Simulation mode lists bills with FIsSimCal='1', and normal mode lists those with
            // '0'.
            String strSIMCalStr = IsSimMrp ? " AND FIsSimCal='1' " : " AND FIsSimCal='0' ";
            // Restricts the list to bills with FStatus '3' and a positive FPlanSchemaId, plus the
            // simulation condition.
            string strFilter = string.Format(" FStatus='3' AND FPlanSchemaId>0 {0} ", strSIMCalStr);
            ListShowParameter listShowParameter = new ListShowParameter();
            listShowParameter.FormId = "PLN_MRPCALCBILL";
            if (!string.IsNullOrWhiteSpace(strFilter))
            {
                listShowParameter.ListFilterParameter.Filter = strFilter;
            }
            // The list opens as a single-select lookup without organization isolation; quick
            // filter is shown and the full filter dialog is hidden.
            listShowParameter.ListType = (int)ShowListType.Bill;
            listShowParameter.IsShowApproved = false;
            listShowParameter.IsShowUsed = false;
            listShowParameter.MultiSelect = false;
            listShowParameter.IsLookUp = true;
            listShowParameter.IsIsolationOrg = false;
            listShowParameter.IsShowQuickFilter = true;
            listShowParameter.IsShowFilter = false;
            listShowParameter.ParentPageId = this.View.PageId;
            // The callback runs when the list closes and copies the chosen row back into the two
            // fields passed in.
            this.View.ShowForm(listShowParameter, (FormResult formResult) =>
            {
                var returnData = formResult.ReturnData;
                // If the list returns anything other than a selected-row collection, such as when
                // it is closed without a choice, both fields stay unchanged.
                if (returnData is ListSelectedRowCollection)
                {
                    var rows = returnData as ListSelectedRowCollection;
                    var selectedRow = rows.FirstOrDefault();
                    if (selectedRow != null)
                    {
                        // The bill number is set before the id, so the picked row's primary key is
                        // the last value written to the id field.
                        this.Model.SetValue(computeNoKey, selectedRow.BillNo);
                        this.Model.SetValue(computeIdKey, selectedRow.PrimaryKeyValue);
                    }
                }
            });
        }
    }
}
