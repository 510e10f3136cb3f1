/*
 * Filter form plugin for the material supply-demand exception report. It reads simulation mode
 * from the parent form, which decides which MRP calculation bills can be picked and whether a
 * compute number is mandatory. FComputeId is kept in step with FMrpBillNo in three ways:
 * defaulting to the latest result on load, a rule when a number is typed, and the F7 lookup. In
 * the standard edition it defaults the organization and locks that field, and it hides requirement
 * orders from the query object list.
 */
using Kingdee.BOS.Core.DependencyRules;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using Kingdee.K3.Core.MFG.Common.ElementFilter;
using System;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Resource;
using Kingdee.K3.Core.MFG;
using Kingdee.K3.Core.MFG.PLN.ParamModel;
using Kingdee.K3.Core.MFG.PLN.ParamOption;
using Kingdee.K3.Core.MFG.Utils;
using Kingdee.K3.MFG.PLN.Report.PlugIn.SupplyDemand.CommonFunc;
using Kingdee.K3.MFG.ServiceHelper.PLN;

namespace Kingdee.K3.MFG.PLN.Report.PlugIn.SupplyDemand
{
    /// <summary>
    /// 物料供需例外表过滤界面表单插件
    /// </summary>
    [Description("物料供需例外表过滤界面表单插件"), DisplayName("物料供需例外表过滤界面")]
    public class MtrlSupplyDemandExpFilter : BaseControlFilter
    {
        /// <summary>
        /// 是否模拟运算例外信息查询
        /// </summary>
        protected bool IsSimMrp { get; set; }

        /// <summary>
        /// Simulation mode is read from the parent form's open parameters, not this form's own.
        /// </summary>
        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);

            // 是否运算助手打开
            if (!ObjectUtils.IsNullOrEmpty(this.View.ParentFormView))
            {
                var customParams = this.View.ParentFormView.OpenParameter.GetCustomParameters();
                // Only the exact string "1" turns simulation mode on; any other value, or no
                // parameter, leaves it false.
                if (!ListUtils.IsEmpty(customParams) && customParams.TryGetValue("ISSIMUMRP", out object jsonObj))
                {
                    this.IsSimMrp = Convert.ToString(jsonObj).Equals("1");
                }
            }

            // The rule runs SetComputeId each time FMrpBillNo is set by number, so the id follows
            // a typed compute number.
            this.View.RuleContainer.AddPluginRule("FBillHead", RaiseEventType.AfterSetItemValueByNumber,
                                                    this.SetComputeId, "FMrpBillNo");
        }

        public override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            var mrpBillNo = MFGBillUtil.GetValue<string>(this.Model, "FMrpBillNo");
            // Only a blank compute number is defaulted. The first entry returned is used, its
            // Value as the number and its Key as the compute id.
            if (string.IsNullOrWhiteSpace(mrpBillNo))
            {
                var computeInfo = MrpComputeServiceHelper.GetLatestMrpResultId(this.View.Context);
                if (!ListUtils.IsEmpty(computeInfo))
                {
                    var model = computeInfo.FirstOrDefault();
                    this.Model.SetValue("FMrpBillNo", model.Value);
                    this.Model.SetValue("FComputeId", model.Key);
                }
            }
        }

        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);

            if (this.Context.IsStandardEdition())
            {
                // 标准版及更高版本
                var orgValue = MFGBillUtil.GetValue<string>(this.View.Model, "FOrgId");
                // The current organization is filled in only when the field is empty; the field is
                // then locked whatever its value.
                if (orgValue == null)
                {
                    this.View.Model.SetValue("FOrgId", this.Context.CurrentOrganizationInfo.ID);
                }

                // 设置为不可编辑
              
               FormUtils.StdLockField(this.View, "FOrgId");
            }
        }

        public override void BeforeF7Select(BeforeF7SelectEventArgs e)
        {
            base.BeforeF7Select(e);

            switch (e.FieldKey)
            {
                case "FQueryObject":
                    {
                        if (this.Context.IsStandardEdition())
                        {
                            // In the standard edition this condition is appended to the lookup
                            // filter so PLN_REQUIREMENTORDER cannot be chosen as the query object.
                            e.ListFilterParameter.Filter += " FID != 'PLN_REQUIREMENTORDER' ";
                        }
                    }
                    break;
                case "FMrpBillNo":
                    {
                        // Opens the restricted calculation bill list, which sets both the number
                        // and the id fields on selection.
                        this.ShowMrpBillList("FMrpBillNo", "FComputeId");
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
                {
                    var hasError = this.CheckMrpBillNo();
                    // Setting Cancel when the check fails keeps the filter form open.
                    e.Cancel = hasError;
                }
                break;
            }
        }

        private bool CheckMrpBillNo()
        {
            bool isCancel = false;
            string mrpBillNo = MFGBillUtil.GetValue<string>(this.Model, "FMrpBillNo");
            // A compute number is required only in simulation mode; a normal query may leave it
            // blank.
            if (this.IsSimMrp && ObjectUtils.IsNullOrEmptyOrWhiteSpace(mrpBillNo))
            {
                this.View.ShowErrMessage(ResManager.LoadKDString("模拟运算例外信息查询必须选择运算编号！", "015099000013518",
                                                                    SubSystemType.MFG));
                isCancel = true;
            }

            return isCancel;
        }

        /// <summary>
        /// 获取运算编号
        /// </summary>
        /// <param name="obj"></param>
        private void SetComputeId(BOSActionExecuteContext obj)
        {
            // A blank number sets FComputeId to an empty string, so an old id is not kept after
            // the number is cleared.
            var computeId = string.Empty;
            var mrpBillNo = MFGBillUtil.GetValue<string>(this.Model, "FMrpBillNo");
            if (!string.IsNullOrWhiteSpace(mrpBillNo))
            {
                computeId = MrpComputeServiceHelper.GetMrpComputeIdByBillNo(this.View.Context, mrpBillNo);
            }

            this.Model.SetValue("FComputeId", computeId);
        }

        protected override void ShowMrpBillList(string computeNoKey, string computeIdKey)
        {
            // The sim flag must match the mode. In simulation mode the filter becomes "
            // FStatus='3' AND FPlanSchemaId>0  AND FIsSimCal='1' ", and outside it FIsSimCal='0'.
            var isSimMrpFilter = this.IsSimMrp ? " AND FIsSimCal='1' " : " AND FIsSimCal='0' ";
            string filter = string.Format(" FStatus='3' AND FPlanSchemaId>0 {0} ", isSimMrpFilter);
            ListShowParameter showParameter = new ListShowParameter();
            showParameter.FormId = "PLN_MRPCALCBILL";
            if (!string.IsNullOrWhiteSpace(filter))
            {
                showParameter.ListFilterParameter.Filter = filter;
            }

            showParameter.ListType = (int)ShowListType.Bill;
            showParameter.IsShowApproved = false;
            showParameter.IsShowUsed = false;
            // This is a single-select lookup; the callback uses only the first selected row.
            showParameter.MultiSelect = false;
            showParameter.IsLookUp = true;
            showParameter.IsIsolationOrg = false;
            showParameter.IsShowQuickFilter = true;
            showParameter.IsShowFilter = false;
            showParameter.ParentPageId = this.View.PageId;
            this.View.ShowForm(showParameter, formResult =>
            {
                var resultValue = formResult.ReturnData;
                // When the list closes with no row collection, for example after a cancel, both
                // fields keep their values.
                if (resultValue is ListSelectedRowCollection)
                {
                    var listSelRowColl = resultValue as ListSelectedRowCollection;
                    var item = listSelRowColl.FirstOrDefault();
                    if (item != null)
                    {
                        this.Model.SetValue(computeNoKey, item.BillNo);
                        this.Model.SetValue(computeIdKey, item.PrimaryKeyValue);
                    }
                }
            });
        }
    }
}
