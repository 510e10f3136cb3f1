/*
 * Filter form for the MRP calculation summary report that keeps the MRP bill number and its
 * compute id in step. On load an empty bill number is filled with the latest MRP result. After
 * that, a value-changed rule on FMrpBillNo resolves FComputeId and sets FPlanStrategy each time
 * the number changes. Material lookups and by-number entry are narrowed to the organizations
 * chosen in FMulOrgId. The organization field itself only offers organizations assigned to the
 * current user. On OK the date range is checked before the filter closes.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS.Core.DependencyRules;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.K3.Core.MFG.Utils;
using Kingdee.K3.MFG.ServiceHelper;
using Kingdee.K3.MFG.ServiceHelper.PLN;
using Kingdee.BOS.Core.CommonFilter;

namespace Kingdee.K3.MFG.PLN.Report.PlugIn.SupplyDemand
{
    /// <summary>
    /// MRP运算结果汇总表过滤界面表单插件
    /// </summary>
    [Description("MRP运算结果汇总表过滤界面表单插件")]
    [DisplayName("MRP运算结果汇总表过滤界面")]
    public class MRPCalSummaryFilter : BaseControlFilter
    {
        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);
            // Registers SetComputeId as a value-changed rule on FMrpBillNo, so picking or typing a
            // bill number also refreshes FComputeId and FPlanStrategy.
            this.View.RuleContainer.AddPluginRule(
                "FBillHead", RaiseEventType.ValueChanged,
                new Action<BOSActionExecuteContext>(SetComputeId), "FMrpBillNo");
        }

        public override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            
                // Defaults are applied only when the bill number is blank, so a value already in
                // the model is kept.
                var mrpBillNo = MFGBillUtil.GetValue<string>(this.Model, "FMrpBillNo",-1,string.Empty);
                if (string.IsNullOrWhiteSpace(mrpBillNo))
                {
                    var computeIdDict = MrpComputeServiceHelper.GetLatestMrpResultId(this.View.Context);
                    if (!ListUtils.IsEmpty(computeIdDict))
                    {
                        // Only the first dictionary entry is used: its key becomes FComputeId and
                        // its value becomes FMrpBillNo.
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
            // Turning off organization isolation lets these lookups list data from any
            // organization; material lookups are still narrowed by GetOrgFilterStr in
            // BeforeF7Select.
            switch (e.FieldKey)
            {
                //物料是作为主数据出现，不需要隔离
                case "FMaterialBegin":
                case "FMaterialEnd":
                case "FPlannerID":
                case "FPurchaserId":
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
                    // Appends the selected-organization condition built by GetOrgFilterStr to the
                    // material list filter.
                    e.ListFilterParameter.Filter += GetOrgFilterStr();
                    break;
                // 多组织ID
                case "FMulOrgId":
                    e.EnableUICache = false;
                    // Replaces the filter with the organizations mapped to the current user in
                    // T_SEC_USERORG; UI caching is turned off so the list is queried again each
                    // time.
                    e.ListFilterParameter.Filter = string.Format("FORGID IN (SELECT FORGID  FROM T_SEC_USERORG   WHERE FUSERID ={0})", base.Context.UserId);

                    var forbidOrgResult = MFGServiceHelper.IsEnabledForbidOrgQuery(base.Context);
                    // When the forbid-org query setting is enabled, IsShowUsed is turned off for
                    // this lookup.
                    if (forbidOrgResult)
                    {
                        e.IsShowUsed = false;
                    }
                    break;
                // MRP计划号
                case "FMrpBillNo":
                    // The bill number lookup goes through ShowMrpBillList, which is given the two
                    // field keys to fill.
                    ShowMrpBillList("FMrpBillNo", "FComputeId");
                    break;
                case "FPlannerID":
                case "FPurchaserId":
                    // The lookup parameter is cast to a list parameter so that several planners or
                    // purchasers can be chosen.
                    DynamicFormShowParameter multiParameter = e.DynamicFormShowParameter as ListShowParameter;
                    multiParameter.MultiSelect = true;
                    var forbidOrg = MFGServiceHelper.IsEnabledForbidOrgQuery(base.Context);
                    if (forbidOrg)
                    {
                        e.IsShowUsed = false;
                    }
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
                    // Applies the same organization condition when a material is entered by its
                    // number rather than through F7.
                    e.QueryBuilderParemeter.FilterClauseWihtKey += GetOrgFilterStr();
                    break;
                case "FMulOrgId":
                    // An organization number typed by hand resolves only among the user's
                    // organizations, using the same condition as the F7 lookup.
                    e.Filter = string.Format("FORGID IN (SELECT FORGID  FROM T_SEC_USERORG   WHERE FUSERID ={0})", base.Context.UserId);
                    break;
            }
        }

        public override void ButtonClick(ButtonClickEventArgs e)
        {
            base.ButtonClick(e);
            // The key is upper-cased, so FBtnOk in any casing matches FBTNOK.
            switch (e.Key.ToUpperInvariant())
            {
                case "FBTNOK":
                    //获取起始日期和截止日期，如果小于截止日期，提示“截止日期必须大于等于起始日期”。
                    if (CompareDate("FStartDate", "FEndDate"))
                    {
                        // A true result from CompareDate shows the error, and e.Cancel keeps the
                        // filter form open.
                        View.ShowErrMessage(ResManager.LoadKDString("截止日期必须大于等于起始日期。", "015099000002810", SubSystemType.MFG));
                        e.Cancel = true;
                    }
                    break;
            }
        }
        /// <summary>
        /// 设置行级规则
        /// </summary>
        /// <param name="bosActionContext"></param>
        public void SetComputeId(BOSActionExecuteContext bosActionContext)
        {
            // When the bill number is blank, computeId stays empty, so clearing the number also
            // clears FComputeId.
            var computeId = string.Empty;
            var mrpBillNo = MFGBillUtil.GetValue<string>(this.Model, "FMrpBillNo",-1,null);
            if (!string.IsNullOrWhiteSpace(mrpBillNo))
            {
                computeId = MrpComputeServiceHelper.GetMrpComputeIdByBillNo(this.View.Context, mrpBillNo);
                // A case-sensitive "MPS" anywhere in the number selects strategy "0" and any other
                // number selects "0,1"; for example, MPS0001 gives "0" and MRP0001 gives "0,1".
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
                // Organization ids 100 and 101 give " FUSEORGID IN (100,101) ".
                filter = string.Format(" FUSEORGID IN ({0}) ", string.Join(",", mulOrgIds.Select(e => e["MulOrgId_Id"])));
            }
            return filter;
        }
    }
}
