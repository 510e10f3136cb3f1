/*
 * Drives the filter form of a report on stock reservations. On load it initialises the stock
 * organisation and demand type. After binding, and whenever FNeedTransOnly changes, it removes or
 * adds the available-quantity columns of the report. The lookups for material, stock and lot
 * number are narrowed by the comma-separated organisation ids in FStockOrgId, and the lot lookups
 * also by the begin/end material range. Pressing OK is cancelled when the date range check fails.
 */
using Kingdee.BOS;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.K3.Core.MFG.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;

namespace Kingdee.K3.MFG.PLN.Report.PlugIn
{
    /// <summary>
    /// 库存预留分析表过滤界面表单插件
    /// </summary>
    [Description("库存预留分析表过滤界面表单插件"), DisplayName("库存预留分析表过滤界面")]
    public class InvReserveAnalyzeFilter : BaseControlFilter
    {
        public override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            this.InitStkOrgId();  //初始化库存组织
            this.InitDemandType(); //初始化需求类型
        }

        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);
            // 是否标准版
            if (this.Context.IsStandardEdition())
            {
                FormUtils.StdLockField(this.View, "FStockOrgId");
            }
            // Reads the stored flag once binding is done, so the column set matches the saved
            // filter when the form opens; DataChanged keeps it in step afterwards.
            bool needTransOnly = MFGBillUtil.GetValue<bool>(this.View.Model, "FNeedTransOnly");
            this.SetFieldShowHide(needTransOnly);

        }

        public override void DataChanged(DataChangedEventArgs e)
        {
            base.DataChanged(e);

            if (e.Field.Key.EqualsIgnoreCase("FNeedTransOnly"))
            {
                // NewValue arrives as an object; a null value converts to false, which restores
                // the FSecAVBQty column.
                bool needTransOnly = Convert.ToBoolean(e.NewValue);
                this.SetFieldShowHide(needTransOnly);
            }
        }

        public override void AuthPermissionBeforeF7Select(AuthPermissionBeforeF7SelectEventArgs e)
        {
            base.AuthPermissionBeforeF7Select(e);
            // Fields not listed here keep the default organisation isolation.
            switch (e.FieldKey)
            {
                case "FBeginMaterialId":
                case "FEndMaterialId":
                case "FBeginStockId":
                case "FEndStockId":
                case "FMulStockId":
                    // 这些字段绕开组织隔离
                    e.IsIsolationOrg = false;
                    break;
            }
        }
        public override void BeforeF7Select(BeforeF7SelectEventArgs e)
        {
            base.BeforeF7Select(e);

            // FStockOrgId holds a comma-separated id list, e.g. "100001,100002", which the cases
            // below turn into "FUseOrgId in (100001,100002)".
            string value = MFGBillUtil.GetValue<string>(this.Model, "FStockOrgId");
            switch (e.FieldKey)
            {
                case "FBeginMaterialId":
                case "FEndMaterialId":
                case "FBeginStockId":
                case "FEndStockId":
                case "FMulStockId":
                    // With no organisation entered, the lookup is left unfiltered.
                    if (ObjectUtils.IsNullOrEmpty(value))
                    {
                        return;
                    }
                    // 按已录入的库存组织过滤使用组织
                    IEnumerable<long> useOrgIds = value.Split(',').Select(s =>
                    {
                        // A segment that fails to parse leaves orgId at 0, so it enters the IN
                        // list as 0 instead of throwing.
                        long orgId;
                        long.TryParse(s, out orgId);
                        return orgId;
                    });
                    string filter = string.Format("FUseOrgId in ({0})", string.Join(",", useOrgIds));
                    // The condition is joined with AND so that any filter already set by the base
                    // class or platform is kept.
                    e.ListFilterParameter.Filter += string.IsNullOrEmpty(e.ListFilterParameter.Filter) ? filter : " AND " + filter;
                    break;
                case "FBeginLotNo":
                case "FEndLotNo":
                    // Lot lookups always start from a fixed FBIZTYPE condition, whether or not an
                    // organisation or material is entered.
                    StringBuilder filterBuilder = new StringBuilder("FBIZTYPE = '1' ");
                    // 过滤组织
                    if (!ObjectUtils.IsNullOrEmpty(value))
                    {
                        string[] orgStrs = value.Split(',');
                        // Unlike the material and stock case, Convert.ToInt64 throws on a segment
                        // that is not a number.
                        IEnumerable<long> orgIds = orgStrs.Select(s => Convert.ToInt64(s));
                        filterBuilder.AppendFormat(" AND FUseOrgId in ({0})", string.Join(",", orgIds));
                    }
                    // 过滤物料
                    long minMaterialId = MFGBillUtil.GetValue<long>(this.Model, "FBeginMaterialId");
                    // Zero means no material is chosen, so that bound is left out; e.g. begin 5001
                    // and end 0 give only "FMATERIALID >= 5001".
                    if (minMaterialId > 0L)
                    {
                        filterBuilder.Append(" AND FMATERIALID >= ").Append(minMaterialId);
                    }
                    long maxMaterialId = MFGBillUtil.GetValue<long>(this.Model, "FEndMaterialId");
                    if (maxMaterialId > 0L)
                    {
                        filterBuilder.Append(" AND FMATERIALID <= ").Append(maxMaterialId);
                    }
                    e.ListFilterParameter.Filter += string.IsNullOrEmpty(e.ListFilterParameter.Filter) ? filterBuilder.ToString() : " AND " + filterBuilder.ToString();
                    break;
            }
        }

        /// <summary>
        /// Applies the same lot restriction when a lot number is typed in directly rather than
        /// picked through F7, so typed entries meet the same organisation and material limits.
        /// </summary>
        public override void BeforeSetItemValueByNumber(BeforeSetItemValueByNumberArgs e)
        {
            base.BeforeSetItemValueByNumber(e);
            switch (e.BaseDataFieldKey)
            {
                case "FBeginLotNo":
                case "FEndLotNo":
                    StringBuilder filterBuilder = new StringBuilder("FBIZTYPE = '1' ");
                    // 过滤组织
                    string value = MFGBillUtil.GetValue<string>(this.Model, "FStockOrgId");
                    if (!ObjectUtils.IsNullOrEmpty(value))
                    {
                        string[] orgStrs = value.Split(',');
                        IEnumerable<long> orgIds = orgStrs.Select(s => Convert.ToInt64(s));
                        filterBuilder.AppendFormat(" AND FUseOrgId in ({0})", string.Join(",", orgIds));
                    }
                    // 过滤物料
                    long minMaterialId = MFGBillUtil.GetValue<long>(this.Model, "FBeginMaterialId");
                    if (minMaterialId > 0L)
                    {
                        filterBuilder.Append(" AND FMATERIALID >= ").Append(minMaterialId);
                    }
                    long maxMaterialId = MFGBillUtil.GetValue<long>(this.Model, "FEndMaterialId");
                    if (maxMaterialId > 0L)
                    {
                        filterBuilder.Append(" AND FMATERIALID <= ").Append(maxMaterialId);
                    }
                    e.Filter += string.IsNullOrEmpty(e.Filter) ? filterBuilder.ToString() : " AND " + filterBuilder.ToString();
                    break;
            }
        }

        public override void ButtonClick(ButtonClickEventArgs e)
        {
            base.ButtonClick(e);
            // Upper-casing makes the key match regardless of the case used in the form metadata.
            switch (e.Key.ToUpperInvariant())
            {
                case "FBTNOK":
                    // When CompareDate returns true, the error is shown and setting Cancel keeps
                    // the filter from being confirmed.
                    if (CompareDate("FStartDate", "FEndDate"))
                    {
                        this.View.ShowErrMessage(ResManager.LoadKDString("需求日期范围截止日期不能小于起始日期。", "0151515153522000012710", SubSystemType.PLN));
                        e.Cancel = true;
                    }
                    break;
            }
        }

        /// <summary>
        /// 仅去全是最新预计可用量时隐藏辅助单位预计可用量字段，否则显示
        /// </summary>
        /// <param name="needTransOnly"></param>
        private void SetFieldShowHide(bool needTransOnly)
        {
            // The cast with "as" assumes the model implements ICommonFilterModelService; the next
            // line dereferences it without a null check.
            var commFilterModelSrv = this.Model as ICommonFilterModelService;
            var fieldList = commFilterModelSrv.ColumnObject.FieldList;
            // With no column list there is nothing to add or remove, so the session configuration
            // is left untouched.
            if (ListUtils.IsEmpty(fieldList))
            {
                return;
            }

            // The key snapshot is taken before any change and is used only by the else branch to
            // avoid adding a duplicate column.
            List<string> fieldKeys = new List<string>();
            foreach (var field in fieldList)
            {
                fieldKeys.Add(field.Key);
            }

            if (needTransOnly)
            {
                // 移除掉已经增加过的预计可用量字段
                var toBeRemovedFields = new List<ColumnField>();
                foreach (var field in fieldList)
                {
                    // Both FBaseAVBQty and FSecAVBQty are removed here, but the else branch adds
                    // back only FSecAVBQty.
                    if (field.Key.EqualsIgnoreCase("FBaseAVBQty") || field.Key.EqualsIgnoreCase("FSecAVBQty"))
                    {
                        toBeRemovedFields.Add(field);
                    }
                }
                foreach (var removedField in toBeRemovedFields)
                {
                    fieldList.Remove(removedField);
                }

                // 缓存当前会话配置
                commFilterModelSrv.ColumnObject.SetFieldList(fieldList);
            }
            else
            {
                // The presence check keeps repeated toggling from stacking copies of the column.
                if (!fieldKeys.Contains("FSecAVBQty"))
                {
                    ColumnField secAvbQtyfield = new ColumnField();
                    secAvbQtyfield.Key = "FSecAVBQty";
                    secAvbQtyfield.DefaultVisible = true;
                    secAvbQtyfield.Visible = true;
                    // The column is placed at index 32 of the FList entity, visible by default,
                    // and its caption is localised with the user's LCID.
                    secAvbQtyfield.ColIndex = 32;
                    secAvbQtyfield.EntityKey = "FList";
                    secAvbQtyfield.Caption = new LocaleValue(ResManager.LoadKDString("预计可用量（库存）", "0151515153522000012850", SubSystemType.PLN), this.Context.UserLocale.LCID);
                    fieldList.Add(secAvbQtyfield);
                }

                // 缓存当前会话配置
                commFilterModelSrv.ColumnObject.SetFieldList(fieldList);
            }
        }

    }

}
