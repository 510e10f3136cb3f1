/*
 * Provides shared behavior for supply-demand report filter forms. Lookup popups write a chosen
 * bill number, or an MRP run number and id, back into filter fields. It also checks start and end
 * dates, and checks that the chosen MRP run still exists and has collected summary data. It fills
 * the supply organization and demand type combos. Organization setup shares state in a fixed
 * order: InitStkOrgId fills lstStkOrg, then calls GetOrganization, which also fills dctAllOrg. It
 * then sets strOrgId and rebuilds dctSelOrg from dctAllOrg through SetDctSelOrgId. GetOrgFilter
 * later turns strOrgId into a FUSEORGID clause through GetInFilter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.CommonFilter.PlugIn;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Core.DynamicForm.Operation;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.K3.Core.MFG.Common;
using Kingdee.K3.Core.MFG.Utils;
using Kingdee.K3.MFG.ServiceHelper;
using Kingdee.K3.MFG.ServiceHelper.PLN;
using Kingdee.K3.MFG.PLN.Report.PlugIn.SupplyDemand.CommonFunc;

namespace Kingdee.K3.MFG.PLN.Report.PlugIn
{
    /// <summary>
    /// 供需公共param-基类
    /// </summary>
    public class BaseControlFilter : AbstractCommonFilterPlugIn
    {
        #region 供应组织权限判断
        /// <summary>
        /// 用户权限内组织Id
        /// </summary>
        protected List<long> lstStkOrg = new List<long>();
        /// <summary>
        /// 用户权限内组织Id
        /// </summary>
        protected string strOrgId = string.Empty;
        /// <summary>
        /// 用户选择的组织IdName的映射关系
        /// </summary>
        protected Dictionary<long, string> dctSelOrg = new Dictionary<long, string>();
        /// <summary>
        /// 供应组织Id-名称的映射关系
        /// </summary>
        protected Dictionary<long, string> dctAllOrg = new Dictionary<long, string>();
        #endregion

        #region 分配界面业务逻辑
        /// <summary>
        /// 通过Filter条件筛选需求库存反馈单, 各报表销售订单、采购申请、计划订单、生产订单选择单据
        /// </summary>
        /// <param name="e"></param>
        /// <param name="formId">筛选表单</param>
        /// <param name="selectColumn">源单内码文本框</param>
        /// <param name="orgId">使用组织</param>
        /// <param name="filter">附加条件</param>
        protected void GetBillNoByF7(BeforeF7SelectEventArgs e, string formId, string selectColumn, long orgId, string filter = "")
        {
            // With no form to list, the method returns without opening a popup or touching the
            // target field.
            if (formId.Length == 0)
            {
                return;
            }
            // The list shows only rows whose FCancelStatus is not 'B'. A caller's filter that is
            // not blank is appended after AND.
            ListSelBillShowParameter parameter = new ListSelBillShowParameter()
            {
                FormId = formId,
                PermissionItemId = "6e44119a58cb4a8e86f6c385e14a17ad",
                ParentPageId = this.View.PageId,
                IsShowApproved = e.IsShowApproved,
                IsLookUp = true,
                UseOrgId = orgId,
                ListFilterParameter = new ListRegularFilterParameter()
                {  
                    Filter = string.Format(" FCancelStatus != '{0}' {1} ", 'B', string.IsNullOrWhiteSpace(filter) ? string.Empty : "AND " + filter),
                    OrderBy = " FBILLNO ASC "
                }
            };
            // When the filter form has a parent view, the parent's form id is passed to the list
            // as the custom parameter ListBillFormId.
            if (this.View.ParentFormView != null)
            {
                parameter.CustomParams.Add("ListBillFormId", ViewUtils.GetFormId(this.View.ParentFormView));
            }
            // ShowForm returns at once; the field is only set later in this callback, after the
            // user confirms a selection in the list.
            this.View.ShowForm(parameter, delegate(FormResult result)
            {
                if (result != null
                    && result.ReturnData != null
                    && (result.ReturnData as ListSelectedRowCollection).Count > 0)
                {
                    ListSelectedRowCollection row = result.ReturnData as ListSelectedRowCollection;
                    long numberId = 0;
                    // Only the first selected row is used, and its entry key must parse as a
                    // positive long: "1005" passes, while "0" or a non-numeric key leaves the
                    // field unchanged. The value written is the bill number, not the key.
                    if (long.TryParse(row[0].EntryPrimaryKeyValue, out numberId) && numberId > 0)
                    {
                        this.View.Model.SetValue(selectColumn, row[0].BillNo);
                    }
                }
            });
        }
        /// <summary>
        /// 运算编号 弹出MRP单据列表
        /// </summary>
        /// <param name="computeNoKey"></param>
        /// <param name="computeIdKey"></param>
        /// <returns></returns>
        protected virtual void ShowMrpBillList(string computeNoKey, string computeIdKey)
        {
            string strBillStatus = " FStatus='3' AND FPlanSchemaId>0 AND FIsSimCal='0' ";   // 已审核 + 已完成 + 非模拟运算
            // Opens the MRP run list as a single-select lookup with organization isolation off, so
            // runs from every organization are listed.
            ListShowParameter showParam = new ListShowParameter();
            showParam.FormId = "PLN_MRPCALCBILL";
            if (!string.IsNullOrWhiteSpace(strBillStatus))
            {
                showParam.ListFilterParameter.Filter = strBillStatus;
            }
            showParam.ListType = (int)ShowListType.Bill;
            showParam.IsShowApproved = false;
            showParam.IsShowUsed = false;
            showParam.MultiSelect = false;
            showParam.IsLookUp = true;
            showParam.IsIsolationOrg = false;
            showParam.IsShowQuickFilter = true;
            showParam.IsShowFilter = false;
            showParam.ParentPageId = this.View.PageId;
            this.View.ShowForm(showParam, delegate(FormResult formResult)
            {
                // If the popup closes without a choice, ReturnData is not a row collection or has
                // no rows, and neither field changes.
                object retNo = formResult.ReturnData;
                if ((retNo is ListSelectedRowCollection))
                {
                    ListSelectedRowCollection lsNo = retNo as ListSelectedRowCollection;
                    ListSelectedRow rowNo = lsNo.FirstOrDefault();
                    if (rowNo != null)
                    {
                        // The run number and its primary key go to the two caller-given fields in
                        // this order.
                        this.Model.SetValue(computeNoKey, rowNo.BillNo);
                        this.Model.SetValue(computeIdKey, rowNo.PrimaryKeyValue);
                    }
                }
            });
            
        }
        #endregion

        #region 日期控制相关
        /// <summary>
        /// 判断开始日期是否大于截止日期
        /// </summary>
        /// <param name="firstDateField">开始字段</param>
        /// <param name="secondDateField">结束字段</param>
        /// <returns>开始日期>结束日期为true</returns>
        protected bool CompareDate(string firstDateField, string secondDateField)
        {
            // Unset fields read as DateTime.MinValue, which makes the result false, so a missing
            // date never counts as out of order. End on the 5th and start on the 10th gives true;
            // equal dates give false because the test is strict.
            DateTime firstDataDate = MFGBillUtil.GetValue<DateTime>(this.View.Model, firstDateField, -1, DateTime.MinValue);
            DateTime secondDataDate = MFGBillUtil.GetValue<DateTime>(this.View.Model, secondDateField, -1, DateTime.MinValue);
            return (firstDataDate != DateTime.MinValue
                && secondDataDate != DateTime.MinValue
                && secondDataDate < firstDataDate);
        }
        #endregion

        #region 检查报表数据
        /// <summary>
        /// 检查报表数据
        /// </summary>
        /// <returns></returns>
        protected bool CheckRptData()
        {
            // 取运算编号
            string strComputeId = MFGBillUtil.GetValue<string>(this.View.Model, "FComputeId");
            // isIdDeleted is true only when an id is set but no PLN_MRPLOG row carries it.
            bool isIdDeleted = false;
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(strComputeId))
            {
                var selectItems = new List<SelectorItemInfo>();
                selectItems.Add(new SelectorItemInfo("FID"));
                string filterCondition = "FCOMPUTEID=@ComputeId";
                var queryParams = new QueryBuilderParemeter()
                {
                    FormId = "PLN_MRPLOG",
                    SelectItems = selectItems,
                    FilterClauseWihtKey = filterCondition
                };
                var sqlParam = new List<SqlParam>();
                // The run id is bound as a parameter rather than placed in the filter text.
                sqlParam.Add(new SqlParam("@ComputeId", KDDbType.AnsiString, strComputeId));
                DynamicObjectCollection dyCol = QueryServiceHelper.GetDynamicObjectCollection(this.Context, queryParams, sqlParam);
                isIdDeleted = ListUtils.IsEmpty(dyCol);
            }
            // 检查运算编号是否为空
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(strComputeId) || isIdDeleted)
            {
                // Returning true tells the caller the check failed; no summary-data query is made.
                this.View.ShowErrMessage(ResManager.LoadKDString("运算编号为空或运算编号已删除！", "015098000012770", SubSystemType.MFG));
                return true;
            }

            // 检查当前运算编号是否生成汇总供需明细的报表数据
            bool isRes = MtrlDSDataSumCalcServiceHelper.CheckMtrlDSDataByComputeId(this.Context, strComputeId);
            // The prompt is asynchronous, so this method returns true before the user answers, and
            // the collection outcome is handled entirely inside the callbacks below.
            if (!isRes) // 未生成报表数据
            {
                // 是否收集数据
                this.View.ShowMessage(ResManager.LoadKDString("本次运算对应的物料供需数据未收集，是否立即收集？", "015099000038124", SubSystemType.MFG),
                    MessageBoxOptions.YesNo, delegate(MessageBoxResult action)
                    {
                        if (action == MessageBoxResult.Yes)
                        {
                            TaskProxyItem taskProxyItem = new TaskProxyItem();

                            // 拼装参数集合
                            List<object> parameters = new List<object>();
                            // The server task gets the context and an option holding the run id,
                            // read again from the model when the user answers, plus this proxy
                            // item's task id.
                            OperateOption varOption = OperateOption.Create();
                            varOption.SetVariableValue("ComputeId", MFGBillUtil.GetValue<string>(this.Model, "FComputeId"));
                            varOption.SetVariableValue("TaskId", taskProxyItem.TaskId);
                            parameters.Add(this.Context);
                            parameters.Add(varOption);

                            // 任务上下文
                            taskProxyItem.Parameters = parameters.ToArray();


                            // The summary service is called by class and method name through a
                            // loading form that shows while Execute runs.
                            taskProxyItem.ClassName = "Kingdee.K3.MFG.PLN.App.Core.MtrlDSDataSumCalcService,Kingdee.K3.MFG.PLN.App.Core";
                            taskProxyItem.MethodName = "Execute";
                            FormUtils.ShowLoadingForm(this.View, taskProxyItem, null, false,
                                delegate(IOperationResult result)
                                {
                                    if (result.IsSuccess)
                                    {
                                        this.View.ShowMessage(ResManager.LoadKDString("汇总供需明细成功！", "015098000012526", SubSystemType.MFG), MessageBoxType.Notice);

                                        // On success the current filter parameter is stored in the
                                        // parent's session under returnData before the form
                                        // closes. On failure the form stays open with a notice.
                                        FilterParameter param = ((ICommonFilterModelService)this.Model).GetFilterParameter();

                                        // 把查询参数返回给父窗口，由父窗口刷新报表内容
                                        if (this.View.ParentFormView != null)
                                        {
                                            this.View.ParentFormView.Session["returnData"] = param; 
                                        }
                        
                                        this.View.Close();
                                    }
                                    else
                                    {
                                        this.View.ShowMessage(ResManager.LoadKDString("汇总供需明细失败！", "015098000012527", SubSystemType.MFG), MessageBoxType.Notice);
                                    }
                                });
                        }
                    });

            }

            // True means the report cannot be shown yet because no summary data exists; false
            // means the run exists and its data is collected.
            return !isRes; // 查询错误则返回TRUE      
        }
        #endregion

        #region 供应组织设置
        /// <summary>
        /// 供应组织设置
        /// </summary>
        protected void InitStkOrgId()
        {
            // Without a parent view, lstStkOrg keeps its current contents, initially empty.
            // GetOrganization then filters on FORGID = -1 and the combo gets no items.
            if (this.View.ParentFormView != null)
            {
                // 用户可分配供需联查的供应组织
                lstStkOrg = GetPermissionOrg(this.View.ParentFormView.BillBusinessInfo.GetForm().Id);
            }
            // 呈显带入并可分配的供应组织
            List<EnumItem> lstOrg = GetOrganization(this.View.Context);

            #region 供/库存射组织设置
            // Combo items come from GetOrganization, each captioned "number name".
            ComboFieldEditor stockOrgEditor = this.View.GetFieldEditor<ComboFieldEditor>("FStockOrgId", 0);
            stockOrgEditor.SetComboItems(lstOrg);

            // 当前登录组织默认选中
            lstStkOrg = new List<long>();
            // lstStkOrg is replaced by the ids actually shown in the combo, dropping permitted ids
            // the organization query filtered out.
            foreach (var item in lstOrg)
            {
                lstStkOrg.Add(Convert.ToInt64(item.Value));
            }
            object orgIdValue = this.Model.GetValue("FStockOrgId");
            // The login organization is preselected only when the field is empty, that
            // organization is in the combo list, and its function ids contain 103.
            if (ObjectUtils.IsNullOrEmpty(orgIdValue)
                    && lstOrg.Count(p => (Convert.ToInt64(p.Value) == this.Context.CurrentOrganizationInfo.ID)) > 0
                    && this.Context.CurrentOrganizationInfo.FunctionIds.Contains(103L))
            {
                // orgIdValue was read before this SetValue and stays empty here, so the block
                // below does not run. strOrgId and dctSelOrg are set directly instead.
                this.View.Model.SetValue("FStockOrgId", this.Context.CurrentOrganizationInfo.ID);
                strOrgId = this.Context.CurrentOrganizationInfo.ID.ToString();
                if (!dctSelOrg.ContainsKey(this.Context.CurrentOrganizationInfo.ID))
                {
                    dctSelOrg.Add(this.Context.CurrentOrganizationInfo.ID, this.Context.CurrentOrganizationInfo.Name);
                }
            }

            // A value already in the field, for example from a saved scheme, replaces strOrgId if
            // it differs. The id-name map is then rebuilt from dctAllOrg, which GetOrganization
            // has just filled.
            if (!ObjectUtils.IsNullOrEmpty(orgIdValue)
                && !string.Equals(strOrgId, orgIdValue.ToString()))
            {
                strOrgId = orgIdValue.ToString();
                SetDctSelOrgId();
            }

            #endregion
        }
        /// <summary>
        /// 取权限用户对相关控制点有权限的供应组织
        /// </summary>
        /// <param name="formId">需求类型</param>
        /// <returns>供应组织ID</returns>
        protected List<long> GetPermissionOrg(string formId)
        {
            // 1.取分配功能供权限过滤使用组织
            BusinessObject button = new BusinessObject();
            // Reads ParentFormView directly, so it must be set; InitStkOrgId only calls this in
            // that case.
            button.Id = formId;
            button.PermissionControl = this.View.ParentFormView.BillBusinessInfo.GetForm().SupportPermissionControl;
            button.SubSystemId = this.View.ParentFormView.Model.SubSytemId;

            //2.返回权限用户对<查询>控制点有权限的使用组织
            List<long> permissionOrgLst = PermissionServiceHelper.GetPermissionOrg(this.Context, button, "6e44119a58cb4a8e86f6c385e14a17ad");

            return permissionOrgLst;
        }
        /// <summary>
        /// 根据权限组织取可用的使用组织
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        protected List<EnumItem> GetOrganization(Context ctx)
        {
            List<EnumItem> lstAvailableOrg = new List<EnumItem>();
            List<SelectorItemInfo> fieldKeys = new List<SelectorItemInfo>();
            fieldKeys.Add(new SelectorItemInfo("FORGID"));
            fieldKeys.Add(new SelectorItemInfo("FNUMBER"));
            fieldKeys.Add(new SelectorItemInfo("FNAME"));

            // Restricts the query to ids in lstStkOrg, where an empty list yields FORGID = -1. It
            // also requires the function list text to contain 103.
            string strFilter = GetInFilter("FORGID", lstStkOrg);
            strFilter += string.Format(" AND FORGFUNCTIONS LIKE '%{0}%' ", 103L.ToString());

            QueryBuilderParemeter upperParam = new QueryBuilderParemeter
            {
                FormId = "ORG_Organizations",
                SelectItems = fieldKeys,
                FilterClauseWihtKey = strFilter,
                OrderByClauseWihtKey = " FNUMBER ASC",
            };
            // 是否禁用组织域
            if (MFGServiceHelper.IsEnabledForbidOrgQuery(ctx))
            {
                upperParam.IsShowUsed = false;
            }

            DynamicObjectCollection lstOrg = QueryServiceHelper.GetDynamicObjectCollection(this.Context, upperParam);

            foreach (DynamicObject drowOrg in lstOrg)
            {
                // Each row becomes a combo item with the org id as text in both EnumId and Value.
                // The caption joins number and name with a space, so number 101 and name Plant
                // give "101 Plant".
                EnumItem itemOrg = new EnumItem(new DynamicObject(EnumItem.EnumItemType));
                itemOrg.EnumId = Convert.ToString(drowOrg["FORGID"]);
                itemOrg.Value = Convert.ToString(drowOrg["FORGID"]);
                long internalOrgId = (long)drowOrg["FORGID"];
                string strOrgValue = Convert.ToString(drowOrg["FNUMBER"]) + " " + Convert.ToString(drowOrg["FName"]);
                itemOrg.Caption = new LocaleValue(strOrgValue, this.Context.UserLocale.LCID); 
                lstAvailableOrg.Add(itemOrg);
                // 添加到对应的字典表
                if (!dctAllOrg.ContainsKey(internalOrgId))
                {
                    dctAllOrg.Add(internalOrgId, strOrgValue);
                }
            }

            return lstAvailableOrg;
        }
        /// <summary>
        /// 返回In过滤串
        /// </summary>
        /// <param name="key"></param>
        /// <param name="valList"></param>
        /// <returns></returns>
        protected string GetInFilter(string key, List<long> valList)
        {
            // With key FORGID, ids [1,2] give "FORGID IN (1,2)". A null or empty list gives
            // "FORGID = -1 ", which matches no row unless some id is -1.
            if (valList == null || valList.Count() == 0)
            {
                return string.Format("{0} = -1 ", key);
            }
            return string.Format("{0} IN ({1})", key, string.Join<long>(",", valList));
        }
        /// <summary>
        /// 取使用组织Filter
        /// </summary>
        /// <returns></returns>
        protected string GetOrgFilter()
        {
            string strFilter = string.Empty;
            List<long> orgIds = new List<long>();
            // Parts that are not numbers are skipped. If none are valid, GetInFilter gives a
            // filter that matches nothing.
            foreach (string stkOrgId in strOrgId.Split(new char[] { ',' }))
            {
                long orgId;
                if (long.TryParse(stkOrgId.Trim(), out orgId))
                {
                    orgIds.Add(orgId);
                }
            }
            // strOrgId "100, abc,200" yields " FUSEORGID IN (100,200) ", because parts are trimmed
            // before parsing.
            strFilter = string.Format(" {0} ", GetInFilter("FUSEORGID", orgIds));
            return strFilter;
        }
        /// <summary>
        /// 更新供应组织 - Id-Name 的映射关系
        /// </summary>
        protected void SetDctSelOrgId()
        {
            // The map is rebuilt from scratch on each call, and an empty strOrgId leaves it empty.
            dctSelOrg.Clear();
            if (strOrgId.Length == 0)
            {
                return;
            }
            List<string> lstOrgId = strOrgId.Split(new char[] { ',' }).ToList<string>();
            foreach (string stkOrgId in lstOrgId)
            {
                // Ids missing from dctAllOrg, meaning not offered in the combo, are skipped, and a
                // repeated id is added once. Each part goes through Convert.ToInt64, so every part
                // must be numeric.
                if (!dctSelOrg.ContainsKey(Convert.ToInt64(stkOrgId))
                    && dctAllOrg.ContainsKey(Convert.ToInt64(stkOrgId)))
                {
                    dctSelOrg.Add(Convert.ToInt64(stkOrgId), dctAllOrg[Convert.ToInt64(stkOrgId)]);
                }
            }
        }
        #endregion

        /// <summary>
        /// 初始化需求类型下拉选项
        /// </summary>
        protected void InitDemandType()
        {
            // Only object types that appear as a demand form id in T_PLN_RESERVELINK are offered.
            string filter = string.Format(" FID IN (SELECT DISTINCT FDEMANDFORMID FROM T_PLN_RESERVELINK)");

            List<EnumItem> demandTypeLst = new List<EnumItem>();
            List<SelectorItemInfo> fieldKeys = new List<SelectorItemInfo>();
            fieldKeys.Add(new SelectorItemInfo("FID"));
            fieldKeys.Add(new SelectorItemInfo("FNAME"));

            QueryBuilderParemeter upperParam = new QueryBuilderParemeter
            { FormId = "BOS_ObjectType", SelectItems = fieldKeys, FilterClauseWihtKey = filter };
            DynamicObjectCollection lstObjectType = QueryServiceHelper.GetDynamicObjectCollection(this.Context, upperParam);
            List<string> valList = new List<string>();
            foreach (DynamicObject drowObjectType in lstObjectType)
            {
                EnumItem itemDemandType = new EnumItem(new DynamicObject(EnumItem.EnumItemType));
                itemDemandType.EnumId = Convert.ToString(drowObjectType["FID"]);
                itemDemandType.Value = Convert.ToString(drowObjectType["FID"]);
                // STK_Inventory gets a fixed localized caption loaded by resource id instead of
                // its object-type name.
                if (itemDemandType.EnumId.EqualsIgnoreCase("STK_Inventory"))
                {
                    itemDemandType.Caption = new LocaleValue(ResManager.LoadKDString("手工锁库", "015099000019760", SubSystemType.MFG), this.Context.UserLocale.LCID);
                }
                else
                {
                    itemDemandType.Caption = new LocaleValue(Convert.ToString(drowObjectType["FNAME"]), this.Context.UserLocale.LCID);
                }
                demandTypeLst.Add(itemDemandType);
                valList.Add(itemDemandType.Value);
            }
            // Under the scheme named DEFAULT SCHEME (compared case-insensitively), all offered
            // types are then selected, with their ids joined by commas into one value such as
            // "A,B".
            this.View.GetControl<ComboFieldEditor>("FDemandType").SetComboItems(demandTypeLst);

            // 为兼容30版本逻辑记录，增加初始化默认值逻辑
            if (((ICommonFilterModelService)this.View.Model).SchemeEntity.Name.ToUpperInvariant() == "DEFAULT SCHEME")
            {
                // 设置下拉多选框的值
                this.View.Model.SetValue("FDemandType", string.Join(",", valList));
            }
        }
    }
}
