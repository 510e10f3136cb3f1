/*
 * Base for system report plugins with two helpers. LocationRow searches the loaded report rows for
 * text typed in a search field and focuses the next match, wrapping back to the top. Rows are
 * matched through GetMatchText, which joins a row's material number, name and model.
 * ReportConnInvList checks view permission, then opens a floating list of a given form limited to
 * a set of ids.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Core.DynamicForm.Operation;
using Kingdee.BOS.Core.Report.PlugIn;
using Kingdee.K3.Core.MFG.Utils;
using Kingdee.K3.MFG.ServiceHelper;
using Kingdee.K3.MFG.ServiceHelper.PLN;

namespace Kingdee.K3.MFG.PLN.Report.PlugIn
{
    /// <summary>
    /// 报表-基类
    /// </summary>
    [Description("报表_基类")]
    public class BaseSysReportEdit : AbstractSysReportPlugIn
    {
        #region 定位中间表
        /// <summary>
        /// 定位数据到需求单据界面的指定行
        /// </summary>
        /// <param name="materialSearchKey">搜索框控件键</param>
        /// <param name="EntryKey">分录键</param>
        /// <param name="materialNumberKey">分录中物料编码字段键</param>
        /// <returns></returns>
        protected virtual bool LocationRow(string materialSearchKey, string EntryKey, string materialNumberKey)
        {
            bool retVal = false;
            string searchText = MFGBillUtil.GetValue<string>(this.View.Model, materialSearchKey);
            // Blank search text, or a data source with at most one row, returns false without
            // searching.
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(searchText) || SysReportView.Model.DataSource.Rows.Count <= 1)
            {
                return retVal;
            }
            // The current entry row is the start point. Capping it to the row count means the
            // first loop simply does not run when it points past the end.
            int currRow = this.View.Model.GetEntryCurrentRowIndex(EntryKey);
            // 根据单据体目前所处的行来决定从那一行开始，防止快速定位，目前无法跳出停留在本行的问题
            currRow = currRow > SysReportView.Model.DataSource.Rows.Count ? SysReportView.Model.DataSource.Rows.Count : currRow;
            // 先按当前行往下找
            for (int i = currRow; i < SysReportView.Model.DataSource.Rows.Count; i++)
            {
                string matchText = GetMatchText(i);                
                // A case-insensitive substring test, so "m-01" matches material number "M-0100".
                if (matchText.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // The focus row is the data-source index shifted by the model's StartRow plus
                    // one.
                    this.View.SetEntityFocusRow(EntryKey, SysReportView.Model.StartRow + i + 1);
                    retVal = true;
                    break;
                }
            }
            // 再从头找到当前行, 向下找没找到的情况下
            if (!retVal && currRow > 0)
            {
                // The second pass covers rows before currRow, so each row is checked at most once.
                // With 5 rows and currRow 3, the order is 3, 4, 0, 1, 2.
                for (int i = 0; i < currRow; i++)
                {
                    string matchText = GetMatchText(i);
                    if (matchText.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        this.View.SetEntityFocusRow(EntryKey, SysReportView.Model.StartRow + i + 1);
                        retVal = true;
                        break;
                    }
                }
            }
            return retVal;
        }
        /// <summary>
        /// 返回每行用于匹配的字符串
        /// </summary>
        /// <returns></returns>
        private string GetMatchText(int i)
        {
            // The "||" separators stop a search from matching across the end of one column and the
            // start of the next, unless the search text itself contains "||".
            string matchText = string.Format(
                "{0}||{1}||{2}",
                Convert.ToString(SysReportView.Model.DataSource.Rows[i]["FMaterialNumber"]),
                Convert.ToString(SysReportView.Model.DataSource.Rows[i]["FMaterialName"]),
                Convert.ToString(SysReportView.Model.DataSource.Rows[i]["FMaterialModel"]));
            return matchText;
        }
        #endregion

        #region 报表联查_界面
        /// <summary>
        /// 报表联查界面
        /// </summary>
        /// <param name="formId">表单Id</param>
        /// <param name="pkIds">内码</param>
        protected void ReportConnInvList(string formId, List<string> pkIds)
        {
            // "0" is appended to the caller's own list, which changes it, and makes sure the id
            // table parameter is never empty.
            pkIds.Add("0");
            string strFilter = string.Empty;
            // Ids are matched against FID through EXISTS on a table function over one int-table
            // parameter. Duplicates are removed before binding, so the filter text is the same for
            // any number of ids.
            strFilter += " exists (select 1 from TABLE(fn_StrSplit(@PkIds,',',2)) tmp where tmp.FID = FID ) ";
            List<SqlParam> paramList = new List<SqlParam>();
            paramList.Add(new SqlParam("@PkIds", KDDbType.udt_inttable, pkIds.Distinct().ToArray()));
            ShowFormList(formId, strFilter, paramList);
        }
        /// <summary>
        /// 以列表形式显示
        /// </summary>
        private void ShowFormList(string formId, string filter, List<SqlParam> paramList, bool isPermission = true)
        {
            // A user who fails the function permission check gets a warning and no list opens; the
            // only caller here uses the default true.
            if (isPermission)
            {
                PermissionAuthResult permission = PermissionServiceHelper.FuncPermissionAuth(
                    this.Context, new BusinessObject { Id = formId }, "6e44119a58cb4a8e86f6c385e14a17ad");
                if (!permission.Passed)
                {
                    this.View.ShowWarnningMessage(ResManager.LoadKDString("当前用户没有此单据的查看权限！", "015098000002859", SubSystemType.MFG));
                    return;
                }
            }
            // The list opens floating with organization isolation off, and the id filter and its
            // parameters attached.
            ListShowParameter showParam = new ListShowParameter();
            showParam.FormId = formId;
            showParam.OpenStyle.ShowType = ShowType.Floating;
            showParam.PermissionItemId = "6e44119a58cb4a8e86f6c385e14a17ad";
            showParam.ListFilterParameter.Filter = filter;
            showParam.SqlParams.AddRange(paramList);
            showParam.ListType = 1;
            showParam.IsShowApproved = false;
            showParam.IsShowUsed = false;
            showParam.IsIsolationOrg = false;
            this.View.ShowForm(showParam);
        }
        #endregion 
    }
}
