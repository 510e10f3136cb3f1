/*
 * Filter panel of the material supply and demand summary report, also used as the base of the
 * detail report filter. FMrpBillNo drives SetComputeId, which refreshes FComputeId and sets the
 * plan strategy from the bill number. OnLoad fills both fields from the latest MRP result when no
 * bill number is set. FMulOrgId is limited to the user's organizations, both in the lookup list
 * and when a number is typed, and the chosen organizations narrow material lookups through
 * GetOrgFilterStr. Confirming runs CheckRptData only for the form PLN_MtrlSupplyDemandFilter.
 */
using System;
using System.Data;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Report.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.ControlElement;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.BOS.Orm;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Core.Filter;
using Kingdee.BOS.Core.Report.PlugIn.Args;
using System.ComponentModel;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.DependencyRules;
using Kingdee.BOS.Core.DynamicForm.Operation;
using Kingdee.BOS.ServiceHelper.GlobalParam;
using Kingdee.K3.Core.MFG.Utils;
using Kingdee.K3.Core.MFG.EntityHelper;
using Kingdee.BOS.Core.Metadata.ElementService;
using Kingdee.K3.MFG.ServiceHelper;
using Kingdee.K3.MFG.ServiceHelper.PLN;

namespace Kingdee.K3.MFG.PLN.Report.PlugIn.SupplyDemand
{
    /// <summary>
    /// 物料供需汇总表过滤界面表单插件
    /// </summary>
    [Description("物料供需汇总表过滤界面表单插件"), DisplayName("物料供需汇总表过滤界面")]
    public class MtrlSupplyDemandFilter : BaseControlFilter
    {
        #region 初始化事件
        /// <summary>
        /// 初始化事件
        /// </summary>
        /// <param name="e"></param>
        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);
            // Every change of FMrpBillNo refreshes FComputeId and the plan strategy through
            // SetComputeId.
            this.View.RuleContainer.AddPluginRule("FBillHead", RaiseEventType.ValueChanged, SetComputeId, new string[]
            {
                "FMrpBillNo"
            });
        }
        #endregion

        #region 界面加载事件
        /// <summary>
        /// 加载事件
        /// </summary>
        /// <param name="e"></param>
        public override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            string mrpBillNo = MFGBillUtil.GetValue<string>(this.Model, "FMrpBillNo", -1, string.Empty, null);
            // Only an empty or whitespace bill number is replaced. The dictionary pairs compute id
            // (key) with bill number (value), and only its first entry is used.
            if (string.IsNullOrWhiteSpace(mrpBillNo))
            {
                var computeInfo = MrpComputeServiceHelper.GetLatestMrpResultId(this.View.Context);
                if (!ListUtils.IsEmpty(computeInfo))
                {
                    var info = computeInfo.FirstOrDefault();
                    this.Model.SetValue("FMrpBillNo", info.Value);
                    // FComputeId is written after FMrpBillNo, so the key stays even if the bill
                    // number change also runs SetComputeId.
                    this.Model.SetValue("FComputeId", info.Key);
                }
            }
        }
        #endregion
        #region 数据加载后事件
        /// <summary>
        /// 绑定数据后事件
        /// </summary>
        /// <param name="e"></param>
        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);
            if (this.Context.IsStandardEdition())   //标准版
            {
                // In standard edition the organization defaults to the current one only when
                // empty, and is locked either way.
                if (MFGBillUtil.GetValue<string>(this.View.Model, "FMulOrgId", -1, null, null) == null)
                {
                    this.View.Model.SetValue("FMulOrgId", this.Context.CurrentOrganizationInfo.ID);
                }
                FormUtils.StdLockField(this.View, "FMulOrgId");
            }
        }
        #endregion

        #region 取消F7FROM表单数据权限过滤
        /// <summary>
        /// 取消F7FROM表单数据权限过滤
        /// </summary>
        /// <param name="e"></param>
        public override void AuthPermissionBeforeF7Select(AuthPermissionBeforeF7SelectEventArgs e)
        {
            base.AuthPermissionBeforeF7Select(e);

            switch (e.FieldKey)
            {
                case "FMaterialBegin":
                case "FMaterialEnd":
                case "FMaterialIds":
                    {
                        // Material range and multi-material lookups are not limited by
                        // organization isolation. GetOrgFilterStr adds its own use-organization
                        // condition in BeforeF7Select and BeforeSetItemValueByNumber.
                        e.IsIsolationOrg = false;
                        break;
                    }
            }
        }
        #endregion

        #region F7-启用禁用控制
        /// <summary>
        /// 回调
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeF7Select(BeforeF7SelectEventArgs e)
        {
            base.BeforeF7Select(e);

            switch (e.FieldKey)
            {
                case "FMulOrgId":
                    {
                        // The list filter is built from the current user id and lists only
                        // organizations linked to that user in T_SEC_USERORG. The UI cache is
                        // turned off for this lookup.
                        e.EnableUICache = false;
                        e.ListFilterParameter.Filter = string.Format("FORGID IN (SELECT FORGID  FROM T_SEC_USERORG   WHERE FUSERID ={0})", this.Context.UserId);
                        // When MFGServiceHelper.IsEnabledForbidOrgQuery reports true, IsShowUsed
                        // is turned off.
                        var isHasOrg = MFGServiceHelper.IsEnabledForbidOrgQuery(this.Context);
                        if (isHasOrg)
                        {
                            e.IsShowUsed = false;
                        }
                    }
                    break;
                case "FMrpBillNo":
                    {
                        this.ShowMrpBillList("FMrpBillNo", "FComputeId");
                    }
                    break;
                case "FMaterialBegin":
                case "FMaterialEnd":
                case "FMaterialIds":
                    {
                        // The returned text is appended as it stands to the existing list filter.
                        e.ListFilterParameter.Filter += GetOrgFilterStr();
                        break;
                    }
            }




        }
        #endregion

        #region 点击过滤界面按钮
        /// <summary>
        /// 过滤面板按钮点击事件
        /// </summary>
        /// <param name="e"></param>
        public override void ButtonClick(ButtonClickEventArgs e)
        {
            base.ButtonClick(e);

            switch (e.Key.ToUpperInvariant())
            {
                case "FBTNOK": //确定
                    {
                        Form form = View.BusinessInfo.GetForm();
                        // Derived panels such as the detail report filter use another form id, so
                        // CheckRptData runs only for this summary filter. A true result cancels
                        // confirmation and keeps the panel open.
                        if (form != null && Convert.ToString(form.Id).EqualsIgnoreCase("PLN_MtrlSupplyDemandFilter"))
                        {
                            var isError = CheckRptData();
                            e.Cancel = isError;
                        }
                        break;
                    }
            }

        }
        #endregion

        #region 选择组织设置过滤条件
        /// <summary>
        /// 选择组织设置过滤条件
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeSetItemValueByNumber(BeforeSetItemValueByNumberArgs e)
        {
            base.BeforeSetItemValueByNumber(e);

            switch (e.BaseDataFieldKey)
            {
                case "FMulOrgId":
                    // Typing a number applies the same organization and material conditions as the
                    // lookup list, so typed and picked values follow the same rules.
                    e.Filter = string.Format("FORGID IN (SELECT FORGID  FROM T_SEC_USERORG   WHERE FUSERID ={0})", this.Context.UserId);
                    break;
                case "FMaterialBegin":
                case "FMaterialEnd":
                case "FMaterialIds":
                    e.QueryBuilderParemeter.FilterClauseWihtKey += GetOrgFilterStr();
                    break;
            }
        }
        #endregion

        #region 设置匹配MRP结果
        /// <summary>
        /// 设置FConputeID值
        /// </summary>
        /// <param name="bosActionContext"></param>
        public void SetComputeId(Kingdee.BOS.Core.DependencyRules.BOSActionExecuteContext bosActionContext)
        {
            string computeID = string.Empty;
            string mrpbillNo = MFGBillUtil.GetValue<string>(this.Model, "FMrpBillNo", -1, null, null);
            if (!string.IsNullOrWhiteSpace(mrpbillNo))
            {
                computeID = MrpComputeServiceHelper.GetMrpComputeIdByBillNo(this.View.Context, mrpbillNo);
                // For example, a bill number containing "MPS", such as MPS0001, sets FPlanStrategy
                // to "0"; any other, such as MRP0001, sets "0,1". The match is case-sensitive.
                if (mrpbillNo.IndexOf("MPS") >= 0)
                {
                    this.View.Model.SetValue("FPlanStrategy", "0");
                }
                else
                {
                    this.View.Model.SetValue("FPlanStrategy", "0,1");
                }

            }
            // An empty bill number clears FComputeId and leaves FPlanStrategy as it was.
            this.Model.SetValue("FComputeId", computeID);
        }
        #endregion

        #region 得到物料过滤条件
        String GetOrgFilterStr()
        {
            // With no organization chosen, the condition matches every row, so material lookups
            // are not narrowed.
            string strOrg = " 1=1 ";   //没有过滤信息 为  1=1
            DynamicObjectCollection dyOrg = (DynamicObjectCollection)this.View.Model.GetValue("FMulOrgId");
            if (!ListUtils.IsEmpty(dyOrg))
            {
                // For example, organizations 100001 and 100002 give " FUSEORGID IN (100001,100002)
                // ".
                strOrg = string.Format(" FUSEORGID IN ({0}) ", string.Join(",", dyOrg.Select(e => e["MulOrgId_Id"])));
            }
            return strOrg;
        }
        #endregion
    }
}
