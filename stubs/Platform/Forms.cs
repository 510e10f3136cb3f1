// Stand-in for the platform that loads these plug-ins: the form, list, metadata and report
// types that the plug-ins call, and the two plug-in base classes whose events the stand-in raises.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.BusinessFlow.ConvertRule;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.DependencyRules;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.Operation;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.Filter;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ControlElement;
using Kingdee.BOS.Core.Metadata.ElementService;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Core.Report.PlugIn.Args;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.Core.MFG.Common.ElementFilter;
using Kingdee.K3.Core.MFG.ENU;
using Kingdee.K3.Core.MFG.EnumConst;

namespace Kingdee.BOS.Core.DynamicForm.PlugIn
{
    /// <summary>
    /// A form as a plug-in sees it.
    /// </summary>
    public interface IDynamicFormView
    {
        Context Context { get; }
        IDynamicFormModel Model { get; }
        string PageId { get; }
        IDynamicFormView ParentFormView { get; }
        BusinessInfo BusinessInfo { get; }
        BusinessInfo BillBusinessInfo { get; }
        Dictionary<string, object> Session { get; }
        FormOpenParameter OpenParameter { get; }
        string UserParameterKey { get; }
        RuleContainer RuleContainer { get; }
        void ShowForm(DynamicFormShowParameter parameter);
        void ShowForm(DynamicFormShowParameter parameter, Action<FormResult> callback);
        void ShowMessage(string message);
        void ShowMessage(string message, MessageBoxType type);
        void ShowMessage(string message, MessageBoxOptions options, Action<MessageBoxResult> callback);
        void ShowErrMessage(string message);
        void ShowWarnningMessage(string message);
        void ShowOperateResult(OperateResultCollection results, string formId);
        void Close();
        void Refresh();
        T GetControl<T>(string key) where T : Control, new();
        Control GetControl(string key);
        T GetFieldEditor<T>(string key, int row) where T : Control, new();
        BarItem GetMainBarItem(string key);
        void SetEntityFocusRow(string entryKey, int row);
    }

    /// <summary>
    /// The field values of a form.
    /// </summary>
    public interface IDynamicFormModel
    {
        string SubSytemId { get; }
        void SetValue(string key, object value);
        object GetValue(string key);
        int GetEntryCurrentRowIndex(string entryKey);
    }
}

namespace Kingdee.K3.Core.MFG.ENU
{
    public interface ISysReportModel
    {
        FilterParameter FilterParameter { get; }
        DataTable DataSource { get; }
        int StartRow { get; }
        List<ReportTitle> ReportTitles { get; }
    }
}

namespace Kingdee.K3.Core.MFG.EnumConst
{
    public interface ISysReportView : IDynamicFormView
    {
        new ISysReportModel Model { get; }
        DataRow[] SelectedDataRows { get; }
    }
}

namespace Kingdee.BOS.Core.CommonFilter
{
    public class ColumnField
    {
        public string Key { get; set; }
        public bool DefaultVisible { get; set; }
        public bool Visible { get; set; }
        public int ColIndex { get; set; }
        public string EntityKey { get; set; }
        public LocaleValue Caption { get; set; }
    }

    /// <summary>
    /// What a filter hands to its report: the filter's fields, each under its key without the
    /// leading F.
    /// </summary>
    public class FilterParameter
    {
        public FilterParameter(DynamicObject customFilter)
        {
            this.CustomFilter = customFilter;
        }

        public DynamicObject CustomFilter { get; private set; }
    }

    public interface ICommonFilterModelService
    {
        FilterParameter GetFilterParameter();
        SchemeEntity SchemeEntity { get; }
        ColumnObject ColumnObject { get; }
    }
}

namespace Kingdee.BOS.Core.Filter
{
    public class SchemeEntity
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// The report's column list as the filter keeps it.
    /// </summary>
    public class ColumnObject
    {
        public List<ColumnField> FieldList { get; private set; } = new List<ColumnField>();

        public void SetFieldList(List<ColumnField> fieldList)
        {
            this.FieldList = fieldList;
        }
    }
}

namespace Kingdee.BOS.Core.CommonFilter.PlugIn
{
    /// <summary>
    /// Base of the filter plug-ins; every event does nothing until a plug-in overrides it.
    /// </summary>
    public abstract class AbstractCommonFilterPlugIn
    {
        public IDynamicFormView View { get; internal set; }
        public IDynamicFormModel Model { get { return this.View.Model; } }
        public Context Context { get { return this.View.Context; } }
        public virtual void OnInitialize(InitializeEventArgs e) { }
        public virtual void OnLoad(EventArgs e) { }
        public virtual void AfterBindData(EventArgs e) { }
        public virtual void DataChanged(DataChangedEventArgs e) { }
        public virtual void BeforeF7Select(BeforeF7SelectEventArgs e) { }
        public virtual void AuthPermissionBeforeF7Select(AuthPermissionBeforeF7SelectEventArgs e) { }
        public virtual void BeforeSetItemValueByNumber(BeforeSetItemValueByNumberArgs e) { }
        public virtual void ButtonClick(ButtonClickEventArgs e) { }
    }
}

namespace Kingdee.BOS.Core.Report.PlugIn
{
    /// <summary>
    /// Base of the report plug-ins; every event does nothing until a plug-in overrides it.
    /// </summary>
    public abstract class AbstractSysReportPlugIn
    {
        public IDynamicFormView View { get; internal set; }
        public IDynamicFormModel Model { get { return this.View.Model; } }
        public Context Context { get { return this.View.Context; } }
        public ISysReportView SysReportView { get { return (ISysReportView)this.View; } }
        public ISysReportModel SysReportModel { get { return this.SysReportView.Model; } }
        public virtual void OnInitialize(InitializeEventArgs e) { }
        public virtual void AfterBindData(EventArgs e) { }
        public virtual void ButtonClick(ButtonClickEventArgs e) { }
        public virtual void BarItemClick(BarItemClickEventArgs e) { }
        public virtual void EntryButtonCellClick(EntryButtonCellClickEventArgs e) { }
        public virtual void BeforeDoOperation(BeforeDoOperationEventArgs e) { }
        public virtual void AfterDoOperation(AfterDoOperationEventArgs e) { }
        public virtual void FormatCellValue(FormatCellValueArgs e) { }
    }
}

namespace Kingdee.BOS.Core.DependencyRules
{
    public class BOSActionExecuteContext
    {
    }

    public enum RaiseEventType
    {
        Click,
        ValueChanged,
        AfterSetItemValueByNumber
    }
}

namespace Kingdee.BOS.Core.List.PlugIn
{
    /// <summary>
    /// The plug-in rules of a form: each runs its action when its event is raised on one of its
    /// fields.
    /// </summary>
    public class RuleContainer
    {
        private readonly List<Tuple<RaiseEventType, Action<BOSActionExecuteContext>, string[]>> rules =
            new List<Tuple<RaiseEventType, Action<BOSActionExecuteContext>, string[]>>();

        /// <summary>
        /// This stub keeps no entity key, so Raise matches a rule on event type and field key
        /// alone; in the platform, the key names the entity whose fields the rule watches.
        /// </summary>
        public void AddPluginRule(string entityKey, RaiseEventType eventType, Action<BOSActionExecuteContext> action, params string[] fieldKeys)
        {
            this.rules.Add(Tuple.Create(eventType, action, fieldKeys));
        }

        public void Raise(RaiseEventType eventType, string fieldKey)
        {
            foreach (var rule in this.rules.ToArray())
            {
                if (rule.Item1 == eventType && Array.Exists(rule.Item3, k => string.Equals(k, fieldKey, StringComparison.OrdinalIgnoreCase)))
                {
                    rule.Item2(new BOSActionExecuteContext());
                }
            }
        }
    }
}

namespace Kingdee.BOS.Core.Enums
{
    public class OpenStyle
    {
        public ShowType ShowType { get; set; }
    }
}

namespace Kingdee.BOS.Core.Bill.PlugIn
{
    /// <summary>
    /// The parameters a form was opened with.
    /// </summary>
    public class FormOpenParameter
    {
        private readonly Dictionary<string, object> customParameters;

        public FormOpenParameter(Dictionary<string, object> customParameters)
        {
            this.customParameters = customParameters;
        }

        public Dictionary<string, object> GetCustomParameters()
        {
            return this.customParameters;
        }

        public object GetCustomParameter(string key)
        {
            object value;
            return this.customParameters.TryGetValue(key, out value) ? value : null;
        }
    }
}

namespace Kingdee.BOS.Core.DynamicForm
{
    public class DynamicFormShowParameter
    {
        public string FormId { get; set; }
        public string ParentPageId { get; set; }
        public string PageId { get; set; }
        public OpenStyle OpenStyle { get; private set; } = new OpenStyle();
        public Dictionary<string, string> CustomParams { get; private set; } = new Dictionary<string, string>();
        public Dictionary<string, object> CustomComplexParams { get; private set; } = new Dictionary<string, object>();
        public bool MultiSelect { get; set; }
    }

    public class FormResult
    {
        public FormResult(object returnData)
        {
            this.ReturnData = returnData;
        }

        public object ReturnData { get; private set; }
    }

    public class InitializeEventArgs : EventArgs
    {
        public InitializeEventArgs(FormOpenParameter paramter)
        {
            this.Paramter = paramter;
        }

        public FormOpenParameter Paramter { get; private set; }
    }

    public interface IOperationResult
    {
        bool IsSuccess { get; }
    }

    public class OperationResult : IOperationResult
    {
        public bool IsSuccess { get; set; }
    }

    public enum MessageBoxOptions
    {
        OK,
        YesNo
    }

    public enum MessageBoxResult
    {
        None,
        Yes,
        No
    }

    public enum MessageBoxType
    {
        Notice,
        Error,
        Warning
    }

    public enum ShowType
    {
        Default,
        Floating,
        MainNewTabPage,
        Modal
    }

    public class OperateResult
    {
        public string Message { get; set; }
    }

    public class OperateResultCollection : List<OperateResult>
    {
    }
}

namespace Kingdee.BOS.Core.DynamicForm.Operation
{
    public class FormOperation
    {
        public string Operation { get; set; }
    }
}

namespace Kingdee.BOS.Core.BusinessFlow.ConvertRule
{
    public class OperationInfo
    {
        public FormOperation FormOperation { get; set; }
    }
}

namespace Kingdee.BOS.Core.DynamicForm.PlugIn.Args
{
    public class AfterDoOperationEventArgs : EventArgs
    {
        public FormOperation Operation { get; set; }
    }

    public class BarItemClickEventArgs : EventArgs
    {
        public string BarItemKey { get; set; }
    }

    public class BeforeDoOperationEventArgs : EventArgs
    {
        public OperationInfo Operation { get; set; }
        public bool Cancel { get; set; }
    }

    public class DataChangedEventArgs : EventArgs
    {
        public FieldInfo Field { get; set; }
        public object NewValue { get; set; }
    }

    public class EntryButtonCellClickEventArgs : EventArgs
    {
        public int Row { get; set; }
        public string FieldKey { get; set; }
    }

    public class AuthPermissionBeforeF7SelectEventArgs : EventArgs
    {
        public string FieldKey { get; set; }
        public bool IsIsolationOrg { get; set; } = true;
    }

    /// <summary>
    /// Raised before a picker opens; its list parameter is the list that opens unless cancelled.
    /// </summary>
    public class BeforeF7SelectEventArgs : EventArgs
    {
        public BeforeF7SelectEventArgs(string fieldKey, ListShowParameter listParameter)
        {
            this.FieldKey = fieldKey;
            this.DynamicFormShowParameter = listParameter;
        }

        public string FieldKey { get; private set; }
        public bool IsShowApproved { get; set; }
        public DynamicFormShowParameter DynamicFormShowParameter { get; private set; }
        public ListRegularFilterParameter ListFilterParameter { get { return ((ListShowParameter)this.DynamicFormShowParameter).ListFilterParameter; } }
        public bool IsShowUsed { get; set; } = true;
        public bool EnableUICache { get; set; } = true;
        public bool Cancel { get; set; }
    }

    public class BeforeSetItemValueByNumberArgs : EventArgs
    {
        public string BaseDataFieldKey { get; set; }
        public string Filter { get; set; } = string.Empty;
        public QueryBuilderParemeter QueryBuilderParemeter { get; private set; } = new QueryBuilderParemeter { FilterClauseWihtKey = string.Empty };
    }

    public class ButtonClickEventArgs : EventArgs
    {
        public string Key { get; set; }
        public bool Cancel { get; set; }
    }
}

namespace Kingdee.BOS.Core.Metadata.ControlElement
{
    public class Control
    {
    }

    public class BarItem
    {
        public bool Visible { get; set; } = true;
    }
}

namespace Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel
{
    public class ComboFieldEditor : Control
    {
        public List<EnumItem> Items { get; private set; } = new List<EnumItem>();

        public void SetComboItems(List<EnumItem> items)
        {
            this.Items = items;
        }
    }

    /// <summary>
    /// A grid; its selected rows are 1-based.
    /// </summary>
    public class EntryGrid : Control
    {
        public Dictionary<string, object> CustomProperties { get; private set; } = new Dictionary<string, object>();
        public int[] SelectedRows { get; set; } = new int[0];

        public void SetCustomPropertyValue(string key, object value)
        {
            this.CustomProperties[key] = value;
        }

        public int[] GetSelectedRows()
        {
            return this.SelectedRows;
        }
    }

    public class SplitContainer : Control
    {
        public bool FirstPanelHidden { get; private set; }

        public void HideFirstPanel(bool hide)
        {
            this.FirstPanelHidden = hide;
        }
    }
}

namespace Kingdee.BOS.Core.List
{
    public class ListRegularFilterParameter
    {
        public string Filter { get; set; } = string.Empty;
        public string OrderBy { get; set; }
    }

    public class ListShowParameter : DynamicFormShowParameter
    {
        public ListRegularFilterParameter ListFilterParameter { get; set; } = new ListRegularFilterParameter();
        public int ListType { get; set; }
        public bool IsShowApproved { get; set; }
        public bool IsShowUsed { get; set; }
        public bool IsLookUp { get; set; }
        public bool IsIsolationOrg { get; set; }
        public bool IsShowQuickFilter { get; set; }
        public bool IsShowFilter { get; set; }
        public string PermissionItemId { get; set; }
        public List<SqlParam> SqlParams { get; private set; } = new List<SqlParam>();
    }

    public class ListSelBillShowParameter : ListShowParameter
    {
        public long UseOrgId { get; set; }
    }

    public class ListSelectedRow
    {
        public string PrimaryKeyValue { get; set; }
        public string EntryPrimaryKeyValue { get; set; }
        public string BillNo { get; set; }
    }

    public class ListSelectedRowCollection : List<ListSelectedRow>
    {
    }
}

namespace Kingdee.BOS.Core.Metadata
{
    /// <summary>
    /// An item of a combo field.
    /// </summary>
    public class EnumItem
    {
        public EnumItem(DynamicObject dataEntity)
        {
        }

        public static Kingdee.BOS.Core.Metadata.EntityElement.DynamicObjectType EnumItemType { get; } = new Kingdee.BOS.Core.Metadata.EntityElement.DynamicObjectType();
        public string EnumId { get; set; }
        public string Value { get; set; }
        public LocaleValue Caption { get; set; }
    }

    public static class FieldType
    {
        public const int FieldAttrInt = 4;
    }

    public class FormatCondition
    {
        public bool ApplayRow { get; set; }
        public string Key { get; set; }
        public int FieldType { get; set; }
        public string Cellvalue1 { get; set; }
        public FormatConditionOperator Condition { get; set; }
        public string ForeColor { get; set; }
    }

    public enum FormatConditionOperator
    {
        Equal = 0
    }

    public class FormMetadata : AbstractMetadata
    {
        public FormMetadata(BusinessInfo businessInfo)
        {
            this.BusinessInfo = businessInfo;
        }

        public BusinessInfo BusinessInfo { get; private set; }
    }
}

namespace Kingdee.BOS.Core.Metadata.ElementService
{
    public abstract class AbstractMetadata
    {
    }

    public class BusinessInfo
    {
        private readonly Form form;

        public BusinessInfo(Form form)
        {
            this.form = form;
        }

        public Form GetForm()
        {
            return this.form;
        }
    }
}

namespace Kingdee.BOS.Core.Metadata.FieldElement
{
    public class FieldInfo
    {
        public string Key { get; set; }
    }
}

namespace Kingdee.BOS.Core.Metadata.FormElement
{
    public class Form
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string SubsysId { get; set; }
        public int SupportPermissionControl { get; set; }
        public List<FormatCondition> ListFormatConditions { get; set; } = new List<FormatCondition>();
    }
}

namespace Kingdee.BOS.Core.Permission
{
    public class BusinessObject
    {
        public string Id { get; set; }
        public int PermissionControl { get; set; }
        public string SubSystemId { get; set; }
    }

    public class PermissionAuthResult
    {
        public bool Passed { get; set; }
    }
}

namespace Kingdee.BOS.Core.Report
{
    public class ReportTitle
    {
        public ReportTitle(string titleKey, string titleValue)
        {
            this.TitleKey = titleKey;
            this.TitleValue = titleValue;
        }

        public string TitleKey { get; private set; }
        public string TitleValue { get; private set; }
    }

    public class SysReportShowParameter : DynamicFormShowParameter
    {
        public bool IsShowFilter { get; set; } = true;
        public bool IsConnDetail { get; set; }
    }
}

namespace Kingdee.K3.Core.MFG.Common.ElementFilter
{
    public class ColumnHeader
    {
        public string FieldName { get; set; }
    }
}

namespace Kingdee.BOS.Core.Report.PlugIn.Args
{
    public class FormatCellValueArgs : EventArgs
    {
        public DataRow DataRow { get; set; }
        public ColumnHeader Header { get; set; }
        public string FormateValue { get; set; }
    }
}

namespace Kingdee.BOS.Core.SqlBuilder
{
    public struct ExtJoinTableDescription
    {
        public string TableName { get; set; }
        public string TableNameAs { get; set; }
        public string FieldName { get; set; }
        public string ScourceKey { get; set; }
    }

    public class QueryBuilderParemeter
    {
        public string FormId { get; set; }
        public List<SelectorItemInfo> SelectItems { get; set; } = new List<SelectorItemInfo>();
        public string FilterClauseWihtKey { get; set; }
        public string OrderByClauseWihtKey { get; set; }
        public bool IsShowUsed { get; set; } = true;
        public List<ExtJoinTableDescription> ExtJoinTables { get; private set; } = new List<ExtJoinTableDescription>();
    }

    public class SelectorItemInfo
    {
        public SelectorItemInfo(string key)
        {
            this.Key = key;
        }

        public string Key { get; private set; }

        /// <summary>
        /// One item for each name of a comma list.
        /// </summary>
        public static List<SelectorItemInfo> CreateItems(string keys)
        {
            return keys.Split(',').Select(k => new SelectorItemInfo(k.Trim())).ToList();
        }
    }
}
