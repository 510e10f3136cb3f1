// Stand-in for the platform that loads these plug-ins: it reads the forms metadata shipped with
// the plug-ins, opens forms, creates each form's plug-in by its class name, raises the plug-in's
// events and plays the user's actions. What a form shows is kept for the caller to read.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.Json;
using Kingdee.BOS;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.BusinessFlow.ConvertRule;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.CommonFilter.PlugIn;
using Kingdee.BOS.Core.DependencyRules;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.Operation;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Filter;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Core.Metadata.ControlElement;
using Kingdee.BOS.Core.Metadata.ElementService;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Core.Report.PlugIn;
using Kingdee.BOS.Core.Report.PlugIn.Args;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.Core.MFG.Common.ElementFilter;
using Kingdee.K3.Core.MFG.ENU;
using Kingdee.K3.Core.MFG.EnumConst;

namespace StandIn
{
    /// <summary>
    /// A form of the forms metadata (Forms.json): its plug-in class, the report a filter belongs
    /// to, its multi-select base-data fields and a report's column list.
    /// </summary>
    public class FormEntry
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string PlugIn { get; set; }
        public string Report { get; set; }
        public List<string> MultiSelectFields { get; set; } = new List<string>();
        public List<string> Columns { get; set; } = new List<string>();

        public Form ToForm()
        {
            return new Form { Id = this.Id, Name = this.Name, SubsysId = "PLN", SupportPermissionControl = 1 };
        }

        public object CreatePlugIn()
        {
            return string.IsNullOrEmpty(this.PlugIn) ? null : Activator.CreateInstance(Type.GetType(this.PlugIn, true));
        }
    }

    public static class FormsMetadata
    {
        private static readonly Lazy<List<FormEntry>> forms = new Lazy<List<FormEntry>>(() => JsonSerializer.Deserialize<List<FormEntry>>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Forms.json")), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }));

        public static FormEntry Find(string formId)
        {
            return forms.Value.FirstOrDefault(f => string.Equals(f.Id, formId, StringComparison.OrdinalIgnoreCase));
        }

        public static FormEntry FilterOf(string reportId)
        {
            return forms.Value.FirstOrDefault(f => string.Equals(f.Report, reportId, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// A message a form showed; a yes/no question waits for the caller's answer.
    /// </summary>
    public class Message
    {
        public string Kind { get; set; }
        public string Text { get; set; }
        public Action<MessageBoxResult> Callback { get; set; }

        public void Answer(MessageBoxResult result)
        {
            this.Callback(result);
        }
    }

    /// <summary>
    /// A form another form showed; the caller hands its result to the callback.
    /// </summary>
    public class ShownForm
    {
        public FormView Owner { get; set; }
        public DynamicFormShowParameter Parameter { get; set; }
        public Action<FormResult> Callback { get; set; }

        public void Return(object returnData)
        {
            this.Callback?.Invoke(new FormResult(returnData));
        }

        /// <summary>
        /// The bill's main organisation column of each bill form.
        /// </summary>
        private static readonly Dictionary<string, string> MainOrgColumns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "SAL_SaleOrder", "FSALEORGID" }, { "PLN_FORECAST", "FFOREORGID" }
        };

        /// <summary>
        /// The rows the list shows: its form's table under its filter; a bill list shown with a
        /// UseOrgId lists only that organisation's bills.
        /// </summary>
        public ListSelectedRowCollection ListRows()
        {
            ListShowParameter list = (ListShowParameter)this.Parameter;
            string filter = string.IsNullOrWhiteSpace(list.ListFilterParameter.Filter) ? "1=1" : list.ListFilterParameter.Filter;
            List<SqlParam> parameters = new List<SqlParam>(list.SqlParams);
            ListSelBillShowParameter bills = list as ListSelBillShowParameter;
            if (bills != null && bills.UseOrgId > 0)
            {
                filter = "(" + filter + ") AND " + MainOrgColumns[list.FormId] + " = @UseOrgId";
                parameters.Add(new SqlParam("@UseOrgId", KDDbType.Int64, bills.UseOrgId));
            }
            ListSelectedRowCollection rows = new ListSelectedRowCollection();
            foreach (DynamicObject row in Database.Query(this.Owner.Context, "SELECT * FROM " + list.FormId + " WHERE " + filter, parameters.ToArray()))
            {
                rows.Add(new ListSelectedRow { PrimaryKeyValue = Convert.ToString(row["FID"]), EntryPrimaryKeyValue = Convert.ToString(row["FENTRYID"]), BillNo = Convert.ToString(row["FBILLNO"]) });
            }
            return rows;
        }
    }

    /// <summary>
    /// Field values; a multi-select base-data field holds rows with "&lt;name&gt;_Id".
    /// </summary>
    public class FormModel : IDynamicFormModel
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> multiSelectFields;

        public FormModel(List<string> multiSelectFields)
        {
            this.multiSelectFields = multiSelectFields;
        }

        public Dictionary<string, int> CurrentRows { get; private set; } = new Dictionary<string, int>();

        public string SubSytemId { get { return "PLN"; } }

        public bool IsMultiSelect(string key)
        {
            return this.multiSelectFields.Contains(key, StringComparer.OrdinalIgnoreCase);
        }

        public void SetValue(string key, object value)
        {
            if (this.IsMultiSelect(key) && value != null && !(value is DynamicObjectCollection))
            {
                DynamicObjectCollection rows = new DynamicObjectCollection();
                IEnumerable<object> ids = value is System.Collections.IEnumerable && !(value is string) ? ((System.Collections.IEnumerable)value).Cast<object>() : new[] { value };
                foreach (object id in ids)
                {
                    DynamicObject row = new DynamicObject(null);
                    row[key.Substring(1) + "_Id"] = Convert.ToInt64(id);
                    rows.Add(row);
                }
                value = rows;
            }
            this.values[key] = value;
        }

        public object GetValue(string key)
        {
            object value;
            return this.values.TryGetValue(key, out value) ? value : null;
        }

        public int GetEntryCurrentRowIndex(string entryKey)
        {
            int row;
            return this.CurrentRows.TryGetValue(entryKey, out row) ? row : -1;
        }

        public IEnumerable<KeyValuePair<string, object>> Values { get { return this.values; } }
    }

    public class FilterModel : FormModel, ICommonFilterModelService
    {
        public FilterModel(List<string> multiSelectFields, List<string> columns) : base(multiSelectFields)
        {
            this.ColumnObject.SetFieldList(columns.Select(c => new ColumnField { Key = c, Visible = true, DefaultVisible = true }).ToList());
        }

        public SchemeEntity SchemeEntity { get; private set; } = new SchemeEntity { Name = "Default Scheme" };

        public ColumnObject ColumnObject { get; private set; } = new ColumnObject();

        /// <summary>
        /// The custom filter holds each field under its key without the leading F.
        /// </summary>
        public FilterParameter GetFilterParameter()
        {
            DynamicObject customFilter = new DynamicObject(null);
            foreach (KeyValuePair<string, object> value in this.Values)
            {
                customFilter[value.Key.StartsWith("F") ? value.Key.Substring(1) : value.Key] = value.Value;
            }
            return new FilterParameter(customFilter);
        }
    }

    public class ReportModel : FormModel, ISysReportModel
    {
        public ReportModel() : base(new List<string>())
        {
        }

        public FilterParameter FilterParameter { get; set; }
        public DataTable DataSource { get; set; }
        public int StartRow { get { return 0; } }
        public List<ReportTitle> ReportTitles { get; set; } = new List<ReportTitle>();
    }

    /// <summary>
    /// A form: a plain one (the main console, or a form that opens a report), and the base of
    /// filters and reports.
    /// </summary>
    public class FormView : IDynamicFormView
    {
        public FormView(Context ctx, FormEntry entry, FormView parent, Dictionary<string, object> customParams, FormModel model)
        {
            this.Context = ctx;
            this.Entry = entry;
            this.Parent = parent;
            this.Model = model;
            this.BusinessInfo = new BusinessInfo(entry.ToForm());
            this.OpenParameter = new FormOpenParameter(customParams ?? new Dictionary<string, object>());
        }

        /// <summary>
        /// The main console, at the top of every form.
        /// </summary>
        public static FormView Console(Context ctx)
        {
            return new FormView(ctx, new FormEntry { Id = "MainConsole", Name = "MainConsole" }, null, null, new FormModel(new List<string>()));
        }

        public Context Context { get; private set; }
        public FormEntry Entry { get; private set; }
        public FormView Parent { get; private set; }
        public FormModel Model { get; private set; }
        public string PageId { get; private set; } = Guid.NewGuid().ToString();
        public BusinessInfo BusinessInfo { get; private set; }
        public BusinessInfo BillBusinessInfo { get { return this.BusinessInfo; } }
        public Dictionary<string, object> Session { get; private set; } = new Dictionary<string, object>();
        public FormOpenParameter OpenParameter { get; private set; }
        public string UserParameterKey { get { return this.Entry.Id; } }
        public RuleContainer RuleContainer { get; private set; } = new RuleContainer();
        public List<Message> Messages { get; private set; } = new List<Message>();
        public List<ShownForm> Shown { get; private set; } = new List<ShownForm>();
        public List<OperateResultCollection> OperateResults { get; private set; } = new List<OperateResultCollection>();
        public HashSet<string> LockedFields { get; private set; } = new HashSet<string>();
        public Dictionary<string, Control> Controls { get; private set; } = new Dictionary<string, Control>();
        public Dictionary<string, BarItem> BarItems { get; private set; } = new Dictionary<string, BarItem>();
        public Dictionary<string, int> FocusRows { get; private set; } = new Dictionary<string, int>();
        public bool IsClosed { get; protected set; }

        IDynamicFormModel IDynamicFormView.Model { get { return this.Model; } }
        IDynamicFormView IDynamicFormView.ParentFormView { get { return this.Parent; } }

        /// <summary>
        /// Opens a form as this form's child: a report raises its initialisation, then opens its
        /// filter, or binds at once when it has none or is opened without it; any other form opens
        /// plain.
        /// </summary>
        public FormView Open(string formId, Dictionary<string, object> customParams = null, Dictionary<string, object> filterValues = null, bool showFilter = true)
        {
            FormEntry entry = FormsMetadata.Find(formId);
            if (entry == null)
            {
                return new FormView(this.Context, new FormEntry { Id = formId, Name = formId }, this, customParams, new FormModel(new List<string>()));
            }
            ReportView report = new ReportView(this.Context, entry, this, customParams);
            report.PlugIn?.OnInitialize(new InitializeEventArgs(report.OpenParameter));
            FormEntry filter = FormsMetadata.FilterOf(formId);
            if (showFilter && filter != null)
            {
                report.Filter = new FilterView(report, filter, filterValues ?? new Dictionary<string, object>());
            }
            else
            {
                report.Bind(null);
            }
            return report;
        }

        public void ShowForm(DynamicFormShowParameter parameter)
        {
            this.ShowForm(parameter, null);
        }

        public void ShowForm(DynamicFormShowParameter parameter, Action<FormResult> callback)
        {
            this.Shown.Add(new ShownForm { Owner = this, Parameter = parameter, Callback = callback });
        }

        public void ShowMessage(string message)
        {
            this.Messages.Add(new Message { Kind = "Message", Text = message });
        }

        public void ShowMessage(string message, MessageBoxType type)
        {
            this.Messages.Add(new Message { Kind = type.ToString(), Text = message });
        }

        public void ShowMessage(string message, MessageBoxOptions options, Action<MessageBoxResult> callback)
        {
            this.Messages.Add(new Message { Kind = options.ToString(), Text = message, Callback = callback });
        }

        public void ShowErrMessage(string message)
        {
            this.ShowMessage(message, MessageBoxType.Error);
        }

        public void ShowWarnningMessage(string message)
        {
            this.ShowMessage(message, MessageBoxType.Warning);
        }

        public void ShowOperateResult(OperateResultCollection results, string formId)
        {
            this.OperateResults.Add(results);
        }

        public virtual void Close()
        {
            this.IsClosed = true;
        }

        /// <summary>
        /// The body is empty here, so a plain form or a filter records nothing on Refresh, whereas
        /// the platform's Refresh redraws the form; only ReportView overrides it.
        /// </summary>
        public virtual void Refresh()
        {
        }

        public T GetControl<T>(string key) where T : Control, new()
        {
            Control control;
            if (!this.Controls.TryGetValue(key, out control) || !(control is T))
            {
                control = new T();
                this.Controls[key] = control;
            }
            return (T)control;
        }

        public Control GetControl(string key)
        {
            Control control;
            return this.Controls.TryGetValue(key, out control) ? control : null;
        }

        /// <summary>
        /// The row is ignored: one editor is kept per key, whereas the platform returns the field's
        /// editor on the given entry row.
        /// </summary>
        public T GetFieldEditor<T>(string key, int row) where T : Control, new()
        {
            return this.GetControl<T>(key);
        }

        public BarItem GetMainBarItem(string key)
        {
            BarItem item;
            if (!this.BarItems.TryGetValue(key, out item))
            {
                item = new BarItem();
                this.BarItems[key] = item;
            }
            return item;
        }

        public void SetEntityFocusRow(string entryKey, int row)
        {
            this.FocusRows[entryKey] = row;
            this.Model.CurrentRows[entryKey] = row;
        }
    }

    /// <summary>
    /// A filter, the child of its report. OK that is not cancelled closes it and shows the report
    /// with its filter parameter.
    /// </summary>
    public class FilterView : FormView
    {
        public FilterView(ReportView report, FormEntry entry, Dictionary<string, object> values)
            : base(report.Context, entry, report, null, new FilterModel(entry.MultiSelectFields, report.Entry.Columns))
        {
            this.Report = report;
            foreach (KeyValuePair<string, object> value in values)
            {
                this.Model.SetValue(value.Key, value.Value);
            }
            this.PlugIn = (AbstractCommonFilterPlugIn)entry.CreatePlugIn();
            this.PlugIn.View = this;
            this.PlugIn.OnInitialize(new InitializeEventArgs(this.OpenParameter));
            this.PlugIn.OnLoad(EventArgs.Empty);
            if (!this.IsClosed)
            {
                this.PlugIn.AfterBindData(EventArgs.Empty);
            }
        }

        public ReportView Report { get; private set; }
        public AbstractCommonFilterPlugIn PlugIn { get; private set; }

        /// <summary>
        /// The user sets a value: DataChanged, then the field's ValueChanged rules.
        /// </summary>
        public void SetValue(string key, object value)
        {
            this.Model.SetValue(key, value);
            this.PlugIn.DataChanged(new DataChangedEventArgs { Field = new FieldInfo { Key = key }, NewValue = value });
            this.RuleContainer.Raise(RaiseEventType.ValueChanged, key);
        }

        /// <summary>
        /// The user types a number into a base-data field; the lookup's filters are returned. A
        /// multi-select organisation field takes the organisation of that FNUMBER under the
        /// plug-in's filter, or stays as it was; other fields keep the typed text.
        /// </summary>
        public BeforeSetItemValueByNumberArgs TypeNumber(string key, string number)
        {
            BeforeSetItemValueByNumberArgs e = new BeforeSetItemValueByNumberArgs { BaseDataFieldKey = key };
            this.PlugIn.BeforeSetItemValueByNumber(e);
            object value = number;
            if (this.Model.IsMultiSelect(key))
            {
                string filter = string.IsNullOrWhiteSpace(e.Filter) ? "1=1" : e.Filter;
                value = Database.Query(this.Context, "SELECT FORGID FROM ORG_Organizations WHERE FNUMBER = @Number AND (" + filter + ")",
                    new SqlParam("@Number", KDDbType.String, number)).FirstOrDefault()?["FORGID"];
                if (value == null)
                {
                    return e;
                }
            }
            this.Model.SetValue(key, value);
            this.RuleContainer.Raise(RaiseEventType.AfterSetItemValueByNumber, key);
            return e;
        }

        public void ClickField(string key)
        {
            this.RuleContainer.Raise(RaiseEventType.Click, key);
        }

        /// <summary>
        /// The user opens a field's picker; its list is shown unless the plug-in cancels it or
        /// showed a list of its own.
        /// </summary>
        public BeforeF7SelectEventArgs OpenPicker(string key)
        {
            AuthPermissionBeforeF7SelectEventArgs auth = new AuthPermissionBeforeF7SelectEventArgs { FieldKey = key };
            this.PlugIn.AuthPermissionBeforeF7Select(auth);
            ListShowParameter list = new ListShowParameter { IsIsolationOrg = auth.IsIsolationOrg, MultiSelect = this.Model.IsMultiSelect(key), IsLookUp = true, ParentPageId = this.PageId };
            BeforeF7SelectEventArgs e = new BeforeF7SelectEventArgs(key, list);
            int shown = this.Shown.Count;
            this.PlugIn.BeforeF7Select(e);
            if (!e.Cancel && this.Shown.Count == shown)
            {
                list.IsShowUsed = e.IsShowUsed;
                this.ShowForm(list);
            }
            return e;
        }

        public void ClickButton(string key)
        {
            ButtonClickEventArgs e = new ButtonClickEventArgs { Key = key };
            this.PlugIn.ButtonClick(e);
            if (!e.Cancel && !this.IsClosed && key.ToUpperInvariant() == "FBTNOK")
            {
                this.IsClosed = true;
                this.Report.Bind(((ICommonFilterModelService)this.Model).GetFilterParameter());
            }
        }

        /// <summary>
        /// Closed by its plug-in: filter values handed to the report's session show the report.
        /// </summary>
        public override void Close()
        {
            base.Close();
            object data;
            if (this.Report.Session.TryGetValue("returnData", out data) && data is FilterParameter)
            {
                this.Report.Bind((FilterParameter)data);
            }
        }
    }

    /// <summary>
    /// A report: binds the rows of the table named after its form id into its FList grid.
    /// </summary>
    public class ReportView : FormView, ISysReportView
    {
        public ReportView(Context ctx, FormEntry entry, FormView parent, Dictionary<string, object> customParams)
            : base(ctx, entry, parent, customParams, new ReportModel())
        {
            this.Controls["FList"] = new EntryGrid();
            this.Controls["FSpliteContainer"] = new SplitContainer();
            this.PlugIn = (AbstractSysReportPlugIn)entry.CreatePlugIn();
            if (this.PlugIn != null)
            {
                this.PlugIn.View = this;
            }
        }

        public AbstractSysReportPlugIn PlugIn { get; private set; }
        public FilterView Filter { get; set; }
        public ReportModel ReportModel { get { return (ReportModel)this.Model; } }
        public int Refreshes { get; private set; }
        public bool IsShown { get; private set; }
        public EntryGrid Grid { get { return (EntryGrid)this.Controls["FList"]; } }

        ISysReportModel ISysReportView.Model { get { return this.ReportModel; } }

        public DataRow[] SelectedDataRows
        {
            get { return this.Grid.SelectedRows.Select(r => this.ReportModel.DataSource.Rows[r - 1]).ToArray(); }
        }

        /// <summary>
        /// Shows the report's rows with the filter's values; the filter's MRP bill number is the
        /// FMrpBillNo title, or, opened with a ComputeId and no filter, that run's bill number.
        /// </summary>
        public void Bind(FilterParameter filter)
        {
            this.IsShown = true;
            this.ReportModel.FilterParameter = filter;
            this.ReportModel.DataSource = Database.Table(this.Context, "SELECT * FROM " + this.Entry.Id);
            this.ReportModel.ReportTitles = new List<ReportTitle>();
            object billNo = filter?.CustomFilter["MrpBillNo"];
            object computeId = this.OpenParameter.GetCustomParameter("ComputeId");
            if (filter == null && computeId != null)
            {
                billNo = Database.Query(this.Context, "SELECT FBILLNO FROM PLN_MRPCALCBILL WHERE FID = @ComputeId",
                    new SqlParam("@ComputeId", KDDbType.String, Convert.ToString(computeId))).FirstOrDefault()?["FBILLNO"];
            }
            if (billNo != null)
            {
                this.ReportModel.ReportTitles.Add(new ReportTitle("FMrpBillNo", Convert.ToString(billNo)));
            }
            this.Model.CurrentRows["FList"] = this.ReportModel.DataSource.Rows.Count > 0 ? 0 : -1;
            this.PlugIn?.AfterBindData(EventArgs.Empty);
        }

        public override void Refresh()
        {
            this.Refreshes++;
            this.Bind(this.ReportModel.FilterParameter);
        }

        public void SelectRows(params int[] rows)
        {
            this.Grid.SelectedRows = rows;
        }

        public void SetValue(string key, object value)
        {
            this.Model.SetValue(key, value);
        }

        public void ClickBarItem(string key)
        {
            this.PlugIn.BarItemClick(new BarItemClickEventArgs { BarItemKey = key });
        }

        public void ClickEntryButtonCell(int row, string fieldKey)
        {
            this.PlugIn.EntryButtonCellClick(new EntryButtonCellClickEventArgs { Row = row, FieldKey = fieldKey });
        }

        public void ClickButton(string key)
        {
            this.PlugIn.ButtonClick(new ButtonClickEventArgs { Key = key });
        }

        /// <summary>
        /// Runs an operation: BeforeDoOperation, then AfterDoOperation unless cancelled.
        /// </summary>
        public bool DoOperation(string operation)
        {
            BeforeDoOperationEventArgs before = new BeforeDoOperationEventArgs { Operation = new OperationInfo { FormOperation = new FormOperation { Operation = operation } } };
            this.PlugIn.BeforeDoOperation(before);
            if (before.Cancel)
            {
                return false;
            }
            this.PlugIn.AfterDoOperation(new AfterDoOperationEventArgs { Operation = before.Operation.FormOperation });
            return true;
        }

        /// <summary>
        /// Renders every cell through FormatCellValue; the text shown by row and column.
        /// </summary>
        public List<Dictionary<string, string>> Render()
        {
            List<Dictionary<string, string>> shown = new List<Dictionary<string, string>>();
            foreach (DataRow row in this.ReportModel.DataSource.Rows)
            {
                Dictionary<string, string> cells = new Dictionary<string, string>();
                foreach (DataColumn column in this.ReportModel.DataSource.Columns)
                {
                    FormatCellValueArgs args = new FormatCellValueArgs { DataRow = row, Header = new ColumnHeader { FieldName = column.ColumnName }, FormateValue = Convert.ToString(row[column]) };
                    this.PlugIn.FormatCellValue(args);
                    cells[column.ColumnName] = args.FormateValue;
                }
                shown.Add(cells);
            }
            return shown;
        }
    }
}
