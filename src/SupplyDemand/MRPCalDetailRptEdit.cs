/*
 * Report form plug-in of the MRP calculation result detail report that handles two toolbar
 * operations. For a linked-bill lookup on an inventory row, it opens the inventory list itself and
 * cancels the default operation. For the reserve query, it turns each selected row into a reserve
 * query entry and removes duplicates. It then opens the global reserve view for the MRP bill
 * number shown in the report title.
 */
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using Kingdee.K3.Core.MFG.PLN.Reserved;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using Kingdee.BOS.Resource;
using Kingdee.K3.Core.MFG.Utils;
using Kingdee.K3.Core.MFG.EntityHelper;
using Kingdee.K3.Core.MFG.PLN.ParamOption;

namespace Kingdee.K3.MFG.PLN.Report.PlugIn.SupplyDemand
{
    /// <summary>
    /// MRP运算结果明细表_表单插件
    /// </summary>
    [Description("MRP运算结果明细表_表单插件")]
    public class MRPCalDetailRptEdit : BaseSysReportEdit
    {
        /// <summary>
        /// 需求
        /// </summary>
        private string demandName = ResManager.LoadKDString("需求", "0151515153522030041081", SubSystemType.MFG);
        #region 处理工具栏事件
        /// <summary>
        /// 操作执行前触发该事件
        /// </summary>
        public override void BeforeDoOperation(BeforeDoOperationEventArgs e)
        {
            base.BeforeDoOperation(e);
            switch (e.Operation.FormOperation.Operation.ToUpperInvariant())
            {
                case "REPORTCONNBILL":
                    {
                        // Only the first selected row decides. With no selection, or a supply form
                        // other than STK_Inventory, control falls through to break and the default
                        // operation runs.
                        DataRow dr = this.SysReportView.SelectedDataRows.FirstOrDefault();
                        if (dr != null)
                        {
                            string formID = Convert.ToString(dr["FSUPPLYFORMID_Id"]);
                            if (formID.EqualsIgnoreCase("STK_Inventory"))
                            {
                                // For inventory rows FDSBILLID is passed as the single id to list.
                                // Cancelling keeps the platform's own linked-bill handling from
                                // also running.
                                string entryId = Convert.ToString(dr["FDSBILLID"]);
                                this.ReportConnInvList(formID, new List<string>() { entryId });
                                e.Cancel = true;
                                return;
                            }
                        }
                    }
                    break;
                case "MRPRESERVEQUERY":
                    this.ShowMrpReserveQuery();
                    break;
            }

        }
        #endregion

        #region 查看全局预留界面
        /// <summary>
        /// 查看全局预留界面
        /// </summary>
        private void ShowMrpReserveQuery()
        {
             
            List<ReserveQueryBillInfo> billInfos = new List<ReserveQueryBillInfo>();
            var reportRows = this.SysReportView.SelectedDataRows;
            // With no selection a warning is shown and nothing opens.
            if (reportRows == null || reportRows.Count() < 1)
            {
                this.View.ShowWarnningMessage(ResManager.LoadKDString("请选择需要查询的数据！", "015099000012669", SubSystemType.MFG));//请选择需要查询的数据！
                return;
            }
            ReserveQueryBillInfo qBillInfo;
            long entryID;
            foreach (var row in reportRows)
            {
                qBillInfo = new ReserveQueryBillInfo();
                qBillInfo.BillInfo.FormID = row.GetValue<string>("FSUPPLYFORMID_Id", string.Empty);
                qBillInfo.BillInfo.InterID = row.GetValue<string>("FDSBILLID", string.Empty);
                entryID = row.GetValue<long>("FSUPPLYBILLENTRYID", 0L);
                // An entry id of 0, which is also the default when the value is missing, or a
                // negative one becomes an empty string instead of "0".
                qBillInfo.BillInfo.EntryID = entryID > 0 ? entryID.ToString() : string.Empty;
                qBillInfo.DstControlEntity = qBillInfo.BillInfo.Entrykey;
                // IsDemand holds only when the row's FSupplyOrDemand text equals the localized
                // label in demandName, ignoring case.
                qBillInfo.IsDemand = string.Equals(this.demandName, row.GetValue<string>("FSupplyOrDemand", string.Empty), StringComparison.OrdinalIgnoreCase);
                billInfos.Add(qBillInfo);
            }
            if (!ListUtils.IsEmpty(billInfos))
            {
                // Several selected rows can refer to the same bill. ReserveQueryBillInfoCompare
                // decides which entries count as equal, and one entry of each equal group is kept.
                billInfos = billInfos.Distinct(new ReserveQueryBillInfoCompare()).ToList();
            }
            string mrpBillNo = string.Empty;
            if (!ListUtils.IsEmpty(this.SysReportModel.ReportTitles))
            {
                // The MRP bill number comes from the report title keyed FMrpBillNo; without titles
                // or without that key it stays empty.
                ReportTitle reportTitle = this.SysReportModel.ReportTitles.FirstOrDefault(p => p.TitleKey.EqualsIgnoreCase("FMrpBillNo"));
                if (reportTitle != null)
                {
                    mrpBillNo = reportTitle.TitleValue;
                }
            }
            MFGBillUtil.ShowMrpReserveLinkByComNumber(this.View, billInfos, mrpBillNo);
        }
        #endregion
    }
}
