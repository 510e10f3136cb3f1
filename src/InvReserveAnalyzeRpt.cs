/*
 * Client plug-in for the inventory reserve analysis report. After the grid is bound it colours
 * on-hand inventory rows and turns on multi-select. Toolbar clicks run either a manual reserve
 * release or open a transfer-apply form. Clicking a demand or source bill cell opens that bill.
 * Report rows come in runs: a row with a supply type name is a header, and the rows after it with
 * an empty supply type name are its details. Both toolbar actions work on those detail rows, and
 * release maps them back to reserve link entries through a query before calling the release
 * service.
 */
using Kingdee.BOS;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Core.Report.PlugIn;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.Core.MFG.PLN.Reserved;
using Kingdee.K3.Core.MFG.PLN.Reserved.ReserveArgs;
using Kingdee.K3.Core.MFG.Utils;
using Kingdee.K3.MFG.ServiceHelper.PLN;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using Kingdee.K3.Core.MFG.EntityHelper;
using Kingdee.BOS.Resource;

namespace Kingdee.K3.MFG.PLN.Report.PlugIn
{
    /// <summary>
    /// 库存预留分析表
    /// </summary>
    [Description("库存预留分析表客户端插件")]
    public class InvReserveAnalyzeRpt : AbstractSysReportPlugIn
    {
        /// <summary>
        /// 蓝色
        /// </summary>
        private const string subBackColor = "#0000FF";
        /// <summary>
        /// 黑色
        /// </summary>
        private const string blackColor = "#000000";

        /// <summary>
        /// 表格数据绑定后，设置即时库存行为蓝色，并允许多选
        /// </summary>
        /// <param name="e"></param>
        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);
            // The format list is rebuilt on each bind and replaces any conditions already set on
            // the form, so only the on-hand inventory rule stays active.
            List<FormatCondition> backColorSet = GetBackColorSet();
            base.SysReportView.BillBusinessInfo.GetForm().ListFormatConditions = backColorSet;
            // Multi-select lets the user pick several header or detail rows at once;
            // ReserveRelease reads all selected row numbers from this same grid.
            this.View.GetControl<EntryGrid>("FList").SetCustomPropertyValue("IsListMultiSel", true);
        }

        /// <summary>
        /// 单据上点击工具条菜单之后
        /// </summary>
        /// <param name="e"></param>
        public override void BarItemClick(BarItemClickEventArgs e)
        {
            base.BarItemClick(e);
            // Keys are compared in upper case, so the case cases below must stay upper case
            // whatever casing the toolbar metadata uses.
            string barItemKey = e.BarItemKey.ToUpper();
            if (barItemKey != null)
            {
                switch (barItemKey)
                {
                    case "TBRESERVERELEASE":
                        // When MFGBillUtil.IsViewOnlyUser returns true, the handler returns and no
                        // release is attempted.
                        if (MFGBillUtil.IsViewOnlyUser(View, e))
                        {
                            return;
                        }
                        ReserveRelease();
                        return;
                    case "TBNTRANSAPPLY":
                        {
                            // TransApply expects a report filtered with NeedTransOnly; without
                            // that filter flag the user only gets a hint to tick it, and no form
                            // opens.
                            bool needTransOnly = base.SysReportModel.FilterParameter.CustomFilter.GetDynamicValue("NeedTransOnly", false);
                            if (needTransOnly)
                            {
                                TransApply();
                            }
                            else
                            {
                                View.ShowMessage(ResManager.LoadKDString("请在过滤条件中勾选“仅显示需调拨的库存”！", "0151515153522000012674", SubSystemType.MFG));

                            }
                            return;
                        }
                }
            }
        }
        /// <summary>
        /// 需求/供应列下钻事件
        /// </summary>
        /// <param name="e"></param>
        public override void EntryButtonCellClick(EntryButtonCellClickEventArgs e)
        {
            base.EntryButtonCellClick(e);
            DataRow[] rows = base.SysReportModel.DataSource.Select();
            // Converts the clicked grid row into an index in the data source by taking off one and
            // the report's StartRow offset. For example, with StartRow 0, clicking grid row 3
            // reads rows[2].
            int index = e.Row - 1 - SysReportModel.StartRow;
            DataRow dataRow = rows[index];
            string demandFormId;
            switch (e.FieldKey)
            {
                case "FDemandBillNo":
                    {
                        demandFormId = Convert.ToString(dataRow["FDEMANDFORMID"]);
                        if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(demandFormId))
                        {
                            break;
                        }
                        // An empty demand id becomes 0 instead of making Convert.ToInt64 throw,
                        // and 0 is still passed to the bill opener.
                        long pkValue = ObjectUtils.IsNullOrEmptyOrWhiteSpace(Convert.ToString(dataRow["FINTDEMANDID"])) ? 0 : Convert.ToInt64(dataRow["FINTDEMANDID"]);
                        MFGBillUtil.ShowBillFormByPermission(View, demandFormId, pkValue);
                        break;
                    }
                case "FSRCBILLNO":
                    {
                        string srcFormId = Convert.ToString(dataRow["FSRCFORMID"]);
                        if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(srcFormId))
                        {
                            break;
                        }
                        string srcBillNo = Convert.ToString(dataRow["FSRCBILLNO"]);
                        // The report row holds only the source bill number, so the primary key is
                        // looked up by number before the bill can be opened by id.
                        string srcBillIdByNo = GetSrcBillIdByNo(srcFormId, srcBillNo);
                        MFGBillUtil.ShowBillFormByPermission(View, srcFormId, Convert.ToInt64(srcBillIdByNo));
                        break;
                    }
            }
        }

        /// <summary>
        /// 通过上游单据的FormId和单号, 查上游单据的实体主键
        /// </summary>
        /// <param name="srcFormId"></param>
        /// <param name="srcBillNo"></param>
        /// <returns></returns>
        private string GetSrcBillIdByNo(string srcFormId, string srcBillNo)
        {
            QueryBuilderParemeter queryBuilderParemeter = new QueryBuilderParemeter();
            queryBuilderParemeter.FormId = srcFormId;
            // The bill number is bound as the @srcBillNo parameter instead of being formatted into
            // the filter text.
            queryBuilderParemeter.FilterClauseWihtKey = "FBILLNO=@srcBillNo";
            queryBuilderParemeter.SelectItems = SelectorItemInfo.CreateItems("FID, FBILLNO");
            List<SqlParam> paramList = new List<SqlParam>();
            paramList.Add(new SqlParam("@srcBillNo", KDDbType.String, srcBillNo));
            DynamicObjectCollection dynamicObjectCollection = QueryServiceHelper.GetDynamicObjectCollection(base.Context, queryBuilderParemeter, paramList);
            // An id is returned only when exactly one bill has this number; no match or several
            // matches both give "0", which the caller opens as id 0.
            if (!ListUtils.IsEmpty(dynamicObjectCollection) && dynamicObjectCollection.Count() == 1)
            {
                return dynamicObjectCollection.FirstOrDefault().GetDynamicValue<string>("FID", null);
            }
            return "0";
        }

        /// <summary>
        /// 打开库存分析表后，设置下表格数据背景颜色
        /// </summary>
        /// <returns></returns>
        private List<FormatCondition> GetBackColorSet()
        {
            // Builds a single row-level rule: when FSUPPLYTYPENAME equals the localised on-hand
            // inventory text, the whole row's foreground colour is set to the blue constant.
            List<FormatCondition> formatConditions = new List<FormatCondition>();
            FormatCondition formatCondition = new FormatCondition();
            formatCondition.ApplayRow = true;
            formatCondition.Key = "FSUPPLYTYPENAME";
            formatCondition.FieldType = 35;
            formatCondition.Cellvalue1 = ResManager.LoadKDString("即时库存", "015099000012519", SubSystemType.MFG);
            formatCondition.Condition = FormatConditionOperator.Equal;
            formatCondition.ForeColor = subBackColor;
            formatConditions.Add(formatCondition);
            return formatConditions;
        }

        /// <summary>
        /// 手工释放预留
        /// </summary>
        private void ReserveRelease()
        {
            EntryGrid control = this.View.GetControl<EntryGrid>("FList");
            int[] selectedRows = control.GetSelectedRows();
            // Nothing is done without a selection; the error appears before the permission check
            // runs.
            if (ListUtils.IsEmpty(selectedRows))
            {
                this.View.ShowErrMessage(ResManager.LoadKDString("请选择需要释放预留的数据！", "0151515153522000019654", SubSystemType.MFG));
                return;
            }
            BusinessObject businessObject = new BusinessObject();
            businessObject.Id = base.View.BusinessInfo.GetForm().Id;
            // The permission is checked against this report's own form id, so rights granted on
            // the reserve link form alone do not pass here.
            PermissionAuthResult permissionAuthResult = PermissionServiceHelper.FuncPermissionAuth(base.Context, businessObject, "c69b26423c8a4ceeb256d3bffe6e0344");
            if (!permissionAuthResult.Passed)
            {
                this.View.ShowMessage(ResManager.LoadKDString("您没有“库存预留关系查询”的“预留释放”权限！", "0151515153522000019690", SubSystemType.MFG));
                return;
            }
            List<ReleaseRowInfo> releaseRows = new List<ReleaseRowInfo>();
            // The selected row numbers are treated as one-based positions in this full data source
            // array, hence the minus one below.
            DataRow[] reportRows = SysReportModel.DataSource.Select("1=1");
            List<DataRow> detailRows = new List<DataRow>();
            OperateResultCollection operateResultCollection = new OperateResultCollection();
            for (int i = 0; i < selectedRows.Count(); i++)
            {
                DataRow dataRow = reportRows[selectedRows[i] - 1];
                // A selected header row is not released itself; instead every following row with
                // an empty supply type is collected until the next header or the end. For example,
                // with rows 1 header, 2 and 3 details, 4 header, selecting row 1 adds rows 2 and
                // 3.
                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(Convert.ToString(dataRow["FSUPPLYTYPENAME"])))
                {
                    int nextRow = selectedRows[i];
                    while (nextRow < reportRows.Count() && ObjectUtils.IsNullOrEmptyOrWhiteSpace(Convert.ToString(reportRows[nextRow]["FSUPPLYTYPENAME"])))
                    {
                        DataRow detailRow = reportRows[nextRow];
                        nextRow++;
                        detailRows.Add(detailRow);
                    }
                }
                else
                {
                    // A detail row that is selected directly is taken as it is.
                    detailRows.Add(dataRow);
                }
            }
            // Selecting only a header with no details under it leaves the list empty, and the
            // method returns without any message.
            if (ListUtils.IsEmpty(detailRows))
            {
                return;
            }
            // Detail rows are grouped by "inventoryId_reserveLinkId", for example "A1_1001". The
            // same format is rebuilt later from each link entry's FSUPPLYINTERID and FID to find
            // the rows to report on.
            Dictionary<string, IGrouping<string, DataRow>> rowGroups = (from x in detailRows
                                                                         group x by string.Format("{0}_{1}", x["FINVENTORYID"], x["FRESERVELINKID"]) into x
                                                                         select x).ToDictionary(x => x.Key, x => x);
            List<SelectorItemInfo> selectItems = new List<SelectorItemInfo>();
            selectItems.Add(new SelectorItemInfo("FID"));
            selectItems.Add(new SelectorItemInfo("FEntity_FEntryId"));
            selectItems.Add(new SelectorItemInfo("FSUPPLYINTERID"));
            List<SqlParam> sqlParams = new List<SqlParam>();
            List<long> linkIds = new List<long>();
            Dictionary<string, HashSet<string>> linkInventoryIds = new Dictionary<string, HashSet<string>>();
            for (int keyIndex = 0; keyIndex < rowGroups.Keys.Count(); keyIndex++)
            {
                // Splitting the key on '_' gives the inventory id in part 0 and the link id in
                // part 1. This holds only while those ids contain no underscore themselves.
                string[] keyParts = rowGroups.Keys.ToArray()[keyIndex].Split('_');
                long linkId = OtherExtend.ConvertTo(keyParts[1], 0L);
                string inventoryId = OtherExtend.ConvertTo<string>(keyParts[0], null);
                if (!linkIds.Contains(linkId))
                {
                    linkIds.Add(linkId);
                }
                // linkInventoryIds maps the link id text to every inventory id seen with it, so
                // the query result can later be narrowed to the exact inventory and link pairs the
                // user picked.
                if (!linkInventoryIds.Keys.Contains(keyParts[1]))
                {
                    linkInventoryIds.Add(keyParts[1], new HashSet<string>
                    {
                        inventoryId
                    });
                }
                else
                {
                    linkInventoryIds[keyParts[1]].Add(inventoryId);
                }
            }
            // linkIds already holds no duplicates, so Distinct only guards the array passed as a
            // table parameter.
            long[] rptIds = linkIds.Distinct().ToArray();
            QueryBuilderParemeter queryBuilderParemeter = new QueryBuilderParemeter();
            queryBuilderParemeter.FormId = "PLN_RESERVELINK";
            // Only reserve link entries whose supply is on-hand inventory are read.
            queryBuilderParemeter.FilterClauseWihtKey = string.Format("FSUPPLYFORMID ='{0}'", "STK_Inventory");
            queryBuilderParemeter.SelectItems = selectItems;
            ExtJoinTableDescription extJoinTableDescription = default(ExtJoinTableDescription);
            // The link ids are joined in as a table-valued parameter sized to their count, matched
            // on the link's FID, instead of being spelled out in an IN list.
            extJoinTableDescription.TableName = StringUtils.GetSqlWithCardinality(rptIds.Length, "@spPKValue", 1, true);
            extJoinTableDescription.TableNameAs = "sp";
            extJoinTableDescription.FieldName = "FId";
            extJoinTableDescription.ScourceKey = "FID";
            queryBuilderParemeter.ExtJoinTables.Add(extJoinTableDescription);
            sqlParams.Add(new SqlParam("@spPKValue", KDDbType.udt_inttable, rptIds));
            DynamicObjectCollection dynamicObjectCollection = QueryServiceHelper.GetDynamicObjectCollection(base.Context, queryBuilderParemeter, sqlParams);
            // If none of the link ids returns an inventory-supplied entry, the method ends
            // silently.
            if (ListUtils.IsEmpty(dynamicObjectCollection))
            {
                return;
            }
            List<DynamicObject> releaseEntries = new List<DynamicObject>();
            foreach (DynamicObject linkEntry in dynamicObjectCollection)
            {
                string linkIdText = Convert.ToString(linkEntry["FID"]);
                // A link can hold entries for several inventory records, so an entry is kept only
                // when its FSUPPLYINTERID is one of the inventory ids selected for that link.
                if (linkInventoryIds.TryGetValue(linkIdText, out HashSet<string> inventoryIds) && inventoryIds.Contains(Convert.ToString(linkEntry["FSUPPLYINTERID"])))
                {
                    releaseEntries.Add(linkEntry);
                }
            }
            HashSet<string> messagedKeys = new HashSet<string>();
            foreach (DynamicObject entry in releaseEntries)
            {
                ReleaseRowInfo releaseRowInfo = new ReleaseRowInfo();
                releaseRowInfo.FormID = "PLN_RESERVELINK";
                releaseRowInfo.InterID = Convert.ToString(entry["FID"]);
                releaseRowInfo.EntryID = Convert.ToString(entry["FEntity_FEntryId"]);
                // Entries whose header or entry id is empty or "0" are skipped, as are entries
                // already in releaseRows by its Contains check.
                if (!releaseRowInfo.InterID.Equals("0") && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(releaseRowInfo.InterID) && !releaseRowInfo.EntryID.Equals("0") && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(releaseRowInfo.EntryID) && !releaseRows.Contains(releaseRowInfo))
                {
                    releaseRows.Add(releaseRowInfo);
                    string groupKey = $"{entry["FSUPPLYINTERID"]}_{entry["FID"]}";
                    // messagedKeys makes each inventory and link group give its messages once,
                    // even when several link entries map to the same group.
                    rowGroups.TryGetValue(groupKey, out IGrouping<string, DataRow> grouping);
                    if (grouping != null && !messagedKeys.Contains(groupKey))
                    {
                        messagedKeys.Add(groupKey);
                        foreach (DataRow reportRow in grouping)
                        {
                            string demandText = string.Empty;
                            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(Convert.ToString(reportRow["FDEMANDBILLNO"])))
                            {
                                // The demand text is the demand type name plus "billNo/entrySeq"
                                // when a demand bill number exists; otherwise it is the type name
                                // alone. The material number is then appended to it.
                                demandText = Convert.ToString(reportRow["FDEMANDTYPENAME"]) + Convert.ToString(reportRow["FDEMANDBILLNO"]) + "/" + Convert.ToString(reportRow["FDEMANDBILLNOENTRYSEQ"]);
                            }
                            else
                            {
                                demandText = Convert.ToString(reportRow["FDEMANDTYPENAME"]);
                            }
                            string materialText = ResManager.LoadKDString("物料编码", "0151515153522000012675", SubSystemType.MFG) + Convert.ToString(reportRow["FMATERIALNUMBER"]);
                            demandText = demandText + "，" + materialText;
                            OperateResult operateResult = new OperateResult();
                            // Messages are prepared before the release call, and they are shown
                            // only if that call succeeds.
                            operateResult.Message = string.Format(ResManager.LoadKDString("{0}手工释放预留成功！", "0151515153522000019656", SubSystemType.MFG), demandText);
                            operateResultCollection.Add(operateResult);
                        }
                    }
                }
            }
            // Matching rows that all failed the id checks give the "no reserve relationship"
            // notice.
            if (ListUtils.IsEmpty(releaseRows))
            {
                base.SysReportView.ShowMessage(ResManager.LoadKDString("所选库存没有预留关系，不需释放!", "0151515153522000020933", SubSystemType.MFG));
                return;
            }
            ReserveArgs<ReleaseRowInfo> reserveArgs = new ReserveArgs<ReleaseRowInfo>();
            reserveArgs.SelectRows = releaseRows;
            ReserveOperationResult reserveOperationResult = ReserveLinkServiceHelper.ReleaseReserveLinkAndCleanLinkLog(base.Context, reserveArgs, OperateOption.Create());
            // Showing results, writing the operation log and refreshing the report all happen only
            // on success. The refresh reloads the report, so released links drop out of the data
            // the selections were taken from.
            if (reserveOperationResult.IsSuccess && !ListUtils.IsEmpty(operateResultCollection))
            {
                this.View.ShowOperateResult(operateResultCollection, "BOS_BatchTips");

                MFGCommonUtil.WriteSystemOperateLog(View.Context, View.BillBusinessInfo.GetForm().SubsysId, View.BillBusinessInfo.GetForm().Id, ResManager.LoadKDString("手工释放预留", "0151515153522000019657", SubSystemType.MFG), operateResultCollection);
                base.SysReportView.Refresh();
            }
        }

        /// <summary>
        /// 生成调拨计划
        /// </summary>
        private void TransApply()
        {
            BusinessObject businessObject = new BusinessObject();
            businessObject.Id = base.View.BusinessInfo.GetForm().Id;
            // This uses the same permission item as the reserve release, so one grant covers both
            // actions.
            PermissionAuthResult permissionAuthResult = PermissionServiceHelper.FuncPermissionAuth(base.Context, businessObject, "c69b26423c8a4ceeb256d3bffe6e0344");
            if (!permissionAuthResult.Passed)
            {
                this.View.ShowMessage(ResManager.LoadKDString("您没有“库存预留关系查询”的“调拨计划”权限！", "0151515153522000012673", SubSystemType.MFG));
                return;
            }
            // Unlike ReserveRelease, this reads the view's SelectedDataRows directly, and header
            // rows do not pull in their detail rows.
            DataRow[] selectedDataRows = base.SysReportView.SelectedDataRows;
            if (ListUtils.IsEmpty(selectedDataRows))
            {
                this.View.ShowErrMessage(ResManager.LoadKDString("请选择需要生成直接调拨单的数据！", "0151515153522000012672", SubSystemType.MFG));
                return;
            }
            List<DataRow> detailRows = new List<DataRow>();
            for (int i = 0; i < selectedDataRows.Count(); i++)
            {
                DataRow dataRow = selectedDataRows[i];
                // Only detail rows (empty supply type name) are passed on; any selected header
                // rows are dropped, so selecting headers alone opens the form with an empty list.
                if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(Convert.ToString(dataRow["FSUPPLYTYPENAME"])))
                {
                    detailRows.Add(dataRow);
                }
            }
            DynamicFormShowParameter dynamicFormShowParameter = new DynamicFormShowParameter();
            dynamicFormShowParameter.FormId = "PLN_InvTransApply";
            dynamicFormShowParameter.ParentPageId = this.View.PageId;
            dynamicFormShowParameter.PageId = SequentialGuid.NewGuid().ToString();
            dynamicFormShowParameter.OpenStyle.ShowType = ShowType.MainNewTabPage;
            // The selected DataRow objects are handed to the transfer-apply form under the key
            // "TransApplyRow", which that form must read with the same name.
            dynamicFormShowParameter.CustomComplexParams.Add("TransApplyRow", detailRows);
            this.View.ShowForm(dynamicFormShowParameter);
        }
    }
}
