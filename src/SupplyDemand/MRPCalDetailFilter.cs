/*
 * Filter panel of the MRP calculation result detail report, built on the material supply and
 * demand filter. Each handler calls the base first and then adds detail-report rules. Confirming
 * is cancelled when the date range check fails, and standard edition fixes the organization field.
 * The planner and purchaser lookups become multi-select and skip organization isolation.
 */
using System;
using System.Data;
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

namespace Kingdee.K3.MFG.PLN.Report.PlugIn.SupplyDemand
{
    /// <summary>
    /// 过滤面板-表单插件
    /// </summary>
    [DisplayName("MRP运算结果明细表过滤界面"),Description("MRP运算结果明细表过滤界面表单插件")]
    public class MRPCalDetailFilter : MtrlSupplyDemandFilter
    {
        #region 数据加载后事件
        /// <summary>
        /// 绑定数据后事件
        /// </summary>
        /// <param name="e"></param>
        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);
            // The base class runs the same defaulting first. If it has already set a value, this
            // null check finds it and only the lock is applied again.
            if (this.Context.IsStandardEdition())   //标准版
            {
                if (MFGBillUtil.GetValue<string>(this.View.Model, "FMulOrgId", -1, null, null) == null)
                {
                    this.View.Model.SetValue("FMulOrgId", this.Context.CurrentOrganizationInfo.ID);
                }
                FormUtils.StdLockField(this.View, "FMulOrgId");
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
                        // CompareDate returning true means the pair failed the check; the error is
                        // shown and e.Cancel keeps the panel open. When the check passes, e.Cancel
                        // is left as the base handler set it.
                        if (this.CompareDate("FStartDate", "FEndDate"))
                        {
                            this.View.ShowErrMessage(ResManager.LoadKDString("截止日期必须大于等于起始日期。", "015099000002810", SubSystemType.MFG));//截止日期必须大于等于起始日期。
                            e.Cancel = true;
                        }

                    }
                    break;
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
                // The base handler clears isolation for the material range and FMaterialIds. These
                // cases repeat the range and add planner and purchaser, so those lookups are not
                // limited by organization isolation either.
                case "FMaterialBegin":
                case "FMaterialEnd":
                case "FPlannerID":
                case "FPurchaserId":
                    {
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
                case "FPlannerID":
                case "FPurchaserId":
                    {
                        (e.DynamicFormShowParameter as ListShowParameter).MultiSelect = true;
                        // When MFGServiceHelper.IsEnabledForbidOrgQuery reports true for this
                        // context, IsShowUsed is turned off for these lookups.
                        var isHasOrg = MFGServiceHelper.IsEnabledForbidOrgQuery(this.Context);
                        if (isHasOrg)
                        {
                            e.IsShowUsed = false;
                        }
                    }
                    break;
            }
        }
        #endregion
    }
}
