/*
 * Filter panel of the material substitution suggestion report. It keeps FMrpBillNo and FComputeId
 * paired: OnLoad fills both from the latest MRP result when no bill number is set, and later edits
 * go through SetComputeId. In standard edition AfterBindData defaults FSearchOrg to the current
 * organization and locks it. BeforeF7Select routes lookups. Forecast and sale order fields open a
 * single-select bill list narrowed by the FSearchOrg organizations, FSearchOrg is narrowed to
 * permitted organizations, and FMrpBillNo uses the inherited MRP bill list.
 */
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata.ControlElement;
using Kingdee.BOS.Core.Metadata.ElementService;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.ServiceHelper.GlobalParam;
using Kingdee.BOS.Util;
using Kingdee.K3.Core.MFG.EntityHelper;
using Kingdee.K3.Core.MFG.Utils;
using Kingdee.K3.MFG.ServiceHelper;
using Kingdee.K3.MFG.ServiceHelper.PLN;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS.Core;

namespace Kingdee.K3.MFG.PLN.Report.PlugIn
{
    [Description("物料替代建议表过滤界面插件")]
    public class MtrlSubSuggestionFilter : BaseControlFilter
    {
        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);
            // Every change of FMrpBillNo runs SetComputeId, so the stored compute id follows the
            // chosen bill number.
            this.View.RuleContainer.AddPluginRule("FBillHead", Kingdee.BOS.Core.DependencyRules.RaiseEventType.ValueChanged, new Action<Kingdee.BOS.Core.DependencyRules.BOSActionExecuteContext>(this.SetComputeId), new string[]
            {
                "FMrpBillNo"
            });
        }

        public override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // An empty or whitespace bill number is the only case that triggers the default below;
            // a bill number already present is kept.
            string mrpBillNo = MFGBillUtil.GetValue<string>(this.Model, "FMrpBillNo", -1, string.Empty, null);
            if (string.IsNullOrWhiteSpace(mrpBillNo))
            {
                Dictionary<string, string> latestMrpResultId = MrpComputeServiceHelper.GetLatestMrpResultId(this.View.Context);
                if (!ListUtils.IsEmpty(latestMrpResultId))
                {
                    // Each dictionary entry pairs a compute id (key) with its MRP bill number
                    // (value), and only the first entry is used. FComputeId is written after
                    // FMrpBillNo, so the key is the value left even if the bill number change also
                    // runs SetComputeId.
                    KeyValuePair<string, string> keyValuePair = latestMrpResultId.FirstOrDefault();
                    this.Model.SetValue("FMrpBillNo", keyValuePair.Value);
                    this.Model.SetValue("FComputeId", keyValuePair.Key);
                }
            }
        }

        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);
            // In standard edition the search organization defaults to the current organization
            // only when empty, and is locked either way, so an existing value is kept but cannot
            // be edited.
            if (base.Context.IsStandardEdition())
            {
                if (MFGBillUtil.GetValue<string>(this.View.Model, "FSearchOrg", -1, null, null) == null)
                {
                    this.View.Model.SetValue("FSearchOrg", base.Context.CurrentOrganizationInfo.ID);
                }
                FormUtils.StdLockField(this.View, "FSearchOrg");
            }
        }

        public override void BeforeF7Select(BeforeF7SelectEventArgs e)
        {
            base.BeforeF7Select(e);
            // Start and end fields of a range share one branch; the clicked field key is passed on
            // so the chosen bill number lands in that field.
            switch (e.FieldKey)
            {
                case "FForeBill":
                case "FEndForeBill":
                    ShowBills(e.FieldKey, "FFOREORGID", "PLN_FORECAST");
                    break;
                case "FSaleBillNo":
                case "FEndSaleBillNo":
                    ShowBills(e.FieldKey, "FSALEORGID", "SAL_SaleOrder");
                    break;
                case "FSearchOrg":
                    e.ListFilterParameter.Filter = GetSearchOrgFilter();
                    break;
                case "FMrpBillNo":
                    this.ShowMrpBillList("FMrpBillNo", "FComputeId");
                    break;
            }
        }

        /// <summary>
        /// Clearing the bill number also sets FComputeId to an empty string, so no compute id is
        /// left behind for a bill number that is no longer set.
        /// </summary>
        private void SetComputeId(Kingdee.BOS.Core.DependencyRules.BOSActionExecuteContext obj)
        {
            string computeId = string.Empty;
            string mrpBillNo = MFGBillUtil.GetValue<string>(this.Model, "FMrpBillNo", -1, null, null);
            if (!string.IsNullOrWhiteSpace(mrpBillNo))
            {
                computeId = MrpComputeServiceHelper.GetMrpComputeIdByBillNo(this.View.Context, mrpBillNo);
            }
            this.Model.SetValue("FComputeId", computeId);
        }

        private string GetSearchOrgFilter()
        {
            BusinessObject businessObject = new BusinessObject();
            
            businessObject.Id = "PLN_MtrlSubSuggestionRpt";
            // Organizations in which the user holds the given permission item on this report's
            // business object.
            List<long> permissionOrg =PermissionServiceHelper.GetPermissionOrg(base.Context, businessObject, "6e44119a58cb4a8e86f6c385e14a17ad");
            if (ListUtils.IsEmpty(permissionOrg))
            {
                // With no permitted organization the condition matches no row, so the lookup lists
                // nothing instead of every organization.
                return " 1=0 ";
            }
            // For example, organizations 100 and 200 give " FOrgId IN (100,200) ".
            return string.Format(" FOrgId IN ({0}) ", string.Join<long>(",", permissionOrg));
        }

        private void ShowBills(string fieldKey, string mainOrgKey, string formId)
        {
            DynamicObjectCollection searchOrgs = MFGBillUtil.GetValue<DynamicObjectCollection>(this.View.Model, "FSearchOrg", -1, null, null);
            ListSelBillShowParameter listSelBillShowParameter = new ListSelBillShowParameter();
            listSelBillShowParameter.FormId = formId;
            listSelBillShowParameter.PermissionItemId = "6e44119a58cb4a8e86f6c385e14a17ad";
            listSelBillShowParameter.IsShowApproved = true;
            listSelBillShowParameter.IsShowFilter = false;
            listSelBillShowParameter.MultiSelect = false;
            listSelBillShowParameter.ParentPageId = this.View.PageId;
            listSelBillShowParameter.IsLookUp = true;
            // Only bills in the given document and cancel status are listed. With FSearchOrg
            // holding organizations 1 and 2 and formId PLN_FORECAST, the filter gains " AND
            // FFOREORGID IN (1,2)"; with no search organization, no organization condition is
            // added.
            string filter = " FDocumentStatus = 'C' AND FCancelStatus = 'A' ";
            if (!ListUtils.IsEmpty(searchOrgs))
            {
                IEnumerable<long> orgIds = from o in searchOrgs
                                           select Convert.ToInt64(o["SearchOrg_Id"]);
                filter += string.Format(" AND {0} IN ({1})", mainOrgKey, string.Join<long>(",", orgIds));
            }
            if (this.View.ParentFormView != null)
            {
                listSelBillShowParameter.CustomParams.Add("ListBillFormId", ViewUtils.GetFormId(this.View.ParentFormView));
            }
            listSelBillShowParameter.ListFilterParameter.Filter = filter;
            // The callback runs when the list closes. Any result other than a non-empty row
            // collection, such as a closed dialog, leaves the field unchanged; since multi-select
            // is off, the first row's bill number is written.
            this.View.ShowForm(listSelBillShowParameter, delegate (FormResult result)
            {
                object returnData = result.ReturnData;
                if (returnData is ListSelectedRowCollection)
                {
                    ListSelectedRowCollection listSelectedRowCollection = returnData as ListSelectedRowCollection;
                    if (listSelectedRowCollection.Count > 0)
                    {
                        this.View.Model.SetValue(fieldKey, listSelectedRowCollection.FirstOrDefault().BillNo);
                    }
                }
            });
        }
    }
}
