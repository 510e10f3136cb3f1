/*
 * Client plug-in of the material substitution suggestion report. After each data bind it replaces
 * the form's list format conditions with a single rule that colors whole rows by material type.
 */
using Kingdee.BOS.Core.Report.PlugIn;
using Kingdee.BOS.Core.Report.PlugIn.Args;
using System;
using System.Collections.Generic;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Core.Metadata;
using System.ComponentModel;

namespace Kingdee.K3.MFG.PLN.Report.PlugIn
{
    [Description("物料替代建议报表客户端插件")]
    public class MtrlSubSuggestionRpt : Kingdee.BOS.Core.Report.PlugIn.AbstractSysReportPlugIn
    {
        private const string subBackColor = "#0000FF";
        private const string blackColor = "#000000";
        /// <summary>
        /// 绑定数据后的事件
        /// </summary>
        /// <param name="e">事件参数</param>
        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);
            //填充背景色
            List<FormatCondition> backColorSet = GetBackColorSet();
            // Assigning a new list replaces any format conditions already on the form, so this
            // rule is the only one in effect after binding.
            SysReportView.BillBusinessInfo.GetForm().ListFormatConditions = backColorSet;
        }
        /// <summary>
        /// 得到背景色的条件设置项目列表
        /// </summary>
        private List<FormatCondition> GetBackColorSet()
        {
            List<FormatCondition> formatConditionSet = new List<FormatCondition>();
            FormatCondition condition1 = new FormatCondition();
            // ApplayRow spreads the color over the whole row. Rows whose integer FMATERIALTYPE
            // equals 3 get subBackColor as foreground color, and other rows keep the default.
            condition1.ApplayRow = true;
            condition1.Key = "FMATERIALTYPE";//物料类型
            condition1.FieldType = FieldType.FieldAttrInt;
            condition1.Cellvalue1 = "3";
            condition1.Condition = FormatConditionOperator.Equal;
            condition1.ForeColor = subBackColor;
            formatConditionSet.Add(condition1);
            return formatConditionSet;
        }
    }
}
