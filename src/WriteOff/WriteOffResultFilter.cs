/*
 * Drives the filter form of a write-off result report: it refuses to run when multi-organization
 * write-off is enabled, and otherwise guards inputs that depend on the query organization. On load
 * it reads the IsEnableMultiOrgWriteOff system profile. If that is set, it shows an error on the
 * grandparent view, closes the parent and this form, and returns; if not, it defaults FOrgId to
 * the current organization when empty. Sales order, forecast and material selectors refuse to open
 * until FOrgId is non-zero. The OK button is cancelled when any of three date ranges fails
 * CompareDate.
 */
using System;
using System.ComponentModel;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Resource;
using Kingdee.K3.Core.MFG.Utils;
using Kingdee.K3.MFG.ServiceHelper;

namespace Kingdee.K3.MFG.PLN.Report.PlugIn.WriteOff
{
    /// <summary>
    /// 冲销结果表过滤界面
    /// </summary>
    [Description("冲销结果表过滤界面表单插件"), DisplayName("冲销结果表过滤界面")]
    public class WriteOffResultFilter : BaseControlFilter
    {
        /// <summary>
        /// 窗体加载事件
        /// </summary>
        /// <param name="e"></param>
        public override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The profile is an int that defaults to 0 when absent; any non-zero value converts to
            // true.
            bool isMultiWriteOff = Convert.ToBoolean(
                MFGServiceHelper.GetSystemProfile<int>(this.Context, 0L, "MFG_PLNParam", "IsEnableMultiOrgWriteOff", 0));
            if (isMultiWriteOff)
            {
                // 关闭当前表单和父表单
                this.View.ParentFormView.ParentFormView.ShowErrMessage(ResManager.LoadKDString("已经启用多组织冲销，请使用多组织预测冲销功能！", "015099000019691", SubSystemType.MFG));
                // 关当前表单
                this.View.ParentFormView.Close();
                // The return keeps the organization default below from running on a form that is
                // closing.
                this.View.Close();
                return;
            }

            // 初始化 【查询组织】
            if (MFGBillUtil.GetValue<long>(this.View.Model, "FOrgId", -1, 0L, null) == 0L)
            {
                this.View.Model.SetValue("FOrgId", this.Context.CurrentOrganizationInfo.ID);
            }
        }

        /// <summary>
        /// 基础资料F7选单选择之前事件
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeF7Select(BeforeF7SelectEventArgs e)
        {
            base.BeforeF7Select(e);
            // The begin and end fields of each range share one helper, each passing its own key so
            // the lookup serves the field that opened it.
            switch (e.FieldKey)
            {
                case "FSoNoBegin":
                    // 需求运算-全查 还有源单编号
                    SelectSoBillNo(e, "FSoNoBegin");
                    break;
                case "FSoNoEnd":
                    // 需求运算-全查 还有源单编号
                    SelectSoBillNo(e, "FSoNoEnd");
                    break;
                case "FFoNoBegin":
                    // 预测单编号
                    SelectFoBillNo(e, "FFoNoBegin");
                    break;
                case "FFoNoEnd":
                    // 预测单编号
                    SelectFoBillNo(e, "FFoNoEnd");
                    break;
                case "FMaterialBegin":
                case "FMaterialEnd":
                    // Material lookup needs an organization first; cancelling stops the selector
                    // from opening.
                    if (MFGBillUtil.GetValue<long>(this.View.Model, "FOrgId", -1, 0L, null) == 0L)
                    {
                        this.View.ShowMessage(ResManager.LoadKDString("请先录入查询组织！", "015099000002809", SubSystemType.MFG));
                        e.Cancel = true;
                        return;
                    }
                    break;
            }
        }

        public override void BeforeSetItemValueByNumber(BeforeSetItemValueByNumberArgs e)
        {
            base.BeforeSetItemValueByNumber(e);
            switch (e.BaseDataFieldKey)
            {
                case "FMaterialBegin":
                case "FMaterialEnd":
                    // Typing a material number without an organization only shows the message;
                    // unlike the F7 path, nothing is cancelled.
                    if (MFGBillUtil.GetValue<long>(this.View.Model, "FOrgId", -1, 0L, null) == 0L)
                    {
                        this.View.ShowMessage(ResManager.LoadKDString("请先录入查询组织！", "015099000002809", SubSystemType.MFG));
                    }
                    break;
            }
        }

        public override void ButtonClick(ButtonClickEventArgs e)
        {
            base.ButtonClick(e);
            switch (e.Key.ToUpperInvariant())
            {
                case "FBTNOK":
                    // 判定要货日期的起讫范围是否正确（结束日期必须大于等于开始日期）
                    if (this.CompareDate("FDeliveryStartDate",
                        "FDeliveryEndDate"))
                    {
                        // 要求用户重新输入日期
                        this.View.ShowErrMessage(ResManager.LoadKDString("要货日期范围截止日期不能小于起始日期。", "015099000002812", SubSystemType.MFG));
                        e.Cancel = true;
                        return;
                    }
                    // 判定预测的开始日期的起讫范围是否正确（结束日期必须大于等于开始日期）
                    if (this.CompareDate("FFoBeginStartDate",
                        "FFoBeginEndDate"))
                    {
                        // 要求用户重新输入日期
                        this.View.ShowErrMessage(ResManager.LoadKDString("预测开始日期范围截止日期不能小于起始日期。", "015099000002813", SubSystemType.MFG));
                        e.Cancel = true;
                        return;
                    }
                    // 判定预测的结束日期的起讫范围是否正确（结束日期必须大于等于开始日期）
                    if (this.CompareDate("FFoEndStartDate",
                        "FFoEndEndDate"))
                    {
                        // 要求用户重新输入日期
                        this.View.ShowErrMessage(ResManager.LoadKDString("预测结束日期范围截止日期不能小于起始日期。", "015099000002814", SubSystemType.MFG));
                        e.Cancel = true;
                        return;
                    }
                    // When no range is flagged, no cancel is set and OK completes.
                    break;
            }
        }

        /// <summary>
        /// 需求运算-全查 还有源单编号
        /// </summary>
        /// <param name="e"></param>
        /// <param name="curField"></param>
        void SelectSoBillNo(BeforeF7SelectEventArgs e, string curField)
        {
            // Same organization guard as for materials; the id is then passed to GetBillNoByF7
            // together with the bill form id.
            var orgId = MFGBillUtil.GetValue<long>(this.View.Model, "FOrgId", -1, 0L, null);
            if (orgId == 0L)
            {
                this.View.ShowMessage(ResManager.LoadKDString("请先录入查询组织！", "015099000002809", SubSystemType.MFG));
                e.Cancel = true;
                return;
            }
            // Sales orders are looked up with a condition excluding document status 'Z'.
            this.GetBillNoByF7(e, "SAL_SaleOrder", curField, orgId, " fdocumentstatus != 'Z' ");
        }

        /// <summary>
        /// 预测单编号单据
        /// </summary>
        /// <param name="e"></param>
        /// <param name="curField"></param>
        void SelectFoBillNo(BeforeF7SelectEventArgs e, string curField)
        {
            var orgId = MFGBillUtil.GetValue<long>(this.View.Model, "FOrgId", -1, 0L, null);
            if (orgId == 0L)
            {
                this.View.ShowMessage(ResManager.LoadKDString("请先录入查询组织！", "015099000002809", SubSystemType.MFG));
                e.Cancel = true;
                return;
            }
            // Forecast bills get an always-true condition, so no status condition is added, unlike
            // sales orders.
            this.GetBillNoByF7(e, "PLN_FORECAST", curField, orgId, " 1=1 ");
        }
    }
}
