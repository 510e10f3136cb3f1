// Stand-in for the platform that loads these plug-ins: its service helpers and utilities. Each
// service reads and writes rows of the stand-in's SQLite database (Schema.sql).
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ElementService;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.Core.MFG.Common;
using Kingdee.K3.Core.MFG.EntityHelper;
using Kingdee.K3.Core.MFG.PLN.ParamModel;
using Kingdee.K3.Core.MFG.PLN.Reserved;
using Kingdee.K3.Core.MFG.PLN.Reserved.ReserveArgs;
using StandIn;

namespace Kingdee.BOS.Resource
{
    /// <summary>
    /// Each helper here answers a platform call by running SQL through Database on the calling
    /// Context's own SQLite connection, so a test sets up rights, system profiles, MRP runs and
    /// collected data by inserting rows, and sees writes such as operation logs and released
    /// reserve links as rows. The loading form runs its task at once on the calling thread, by
    /// reflection, and then calls the callback. Values read back go through OtherExtend.ConvertTo,
    /// which gives the default for null, DBNull or a value that fails to convert.
    /// </summary>
    public enum SubSystemType
    {
        MFG,
        PLN
    }

    public static class ResManager
    {
        /// <summary>
        /// The text in the user's language; the stand-in holds the default text only.
        /// </summary>
        public static string LoadKDString(string defaultText, string resourceId, SubSystemType subSystem, params object[] args)
        {
            return defaultText;
        }
    }
}

namespace Kingdee.BOS.ServiceHelper
{
    public static class MetaDataServiceHelper
    {
        public static AbstractMetadata Load(Context ctx, string formId, bool loadReference)
        {
            FormEntry entry = FormsMetadata.Find(formId);
            return entry == null ? null : new FormMetadata(new BusinessInfo(entry.ToForm()));
        }
    }

    /// <summary>
    /// Rights are T_SEC_PERMISSION rows: a user holds a permission item on a business object in
    /// an organisation.
    /// </summary>
    public static class PermissionServiceHelper
    {
        private const string Select = "SELECT DISTINCT FORGID FROM T_SEC_PERMISSION WHERE FUSERID=@UserId AND FOBJECTID=@ObjectId AND FPERMISSIONITEMID=@ItemId ORDER BY FORGID";

        public static PermissionAuthResult FuncPermissionAuth(Context ctx, BusinessObject businessObject, string permissionItemId)
        {
            return new PermissionAuthResult { Passed = GetPermissionOrg(ctx, businessObject, permissionItemId).Count > 0 };
        }

        public static List<long> GetPermissionOrg(Context ctx, BusinessObject businessObject, string permissionItemId)
        {
            return Database.Query(ctx, Select, new SqlParam("@UserId", KDDbType.Int64, ctx.UserId),
                    new SqlParam("@ObjectId", KDDbType.String, businessObject.Id),
                    new SqlParam("@ItemId", KDDbType.String, permissionItemId))
                .Select(r => Convert.ToInt64(r["FORGID"])).ToList();
        }
    }

    public static class QueryServiceHelper
    {
        /// <summary>
        /// SELECT the items FROM the table of the form id, with its extra joins, WHERE the filter,
        /// ORDER BY the order.
        /// </summary>
        public static DynamicObjectCollection GetDynamicObjectCollection(Context ctx, QueryBuilderParemeter parameter, List<SqlParam> paramList = null)
        {
            string sql = string.Format("SELECT {0} FROM {1} t0", string.Join(", ", parameter.SelectItems.Select(i => string.Format("t0.{0} AS \"{0}\"", i.Key))), parameter.FormId);
            foreach (ExtJoinTableDescription join in parameter.ExtJoinTables)
            {
                sql += string.Format(" INNER JOIN {0} {1} ON {1}.{2} = t0.{3}", join.TableName, join.TableNameAs, join.FieldName, join.ScourceKey);
            }
            if (!string.IsNullOrWhiteSpace(parameter.FilterClauseWihtKey))
            {
                sql += " WHERE " + parameter.FilterClauseWihtKey;
            }
            if (!string.IsNullOrWhiteSpace(parameter.OrderByClauseWihtKey))
            {
                sql += " ORDER BY " + parameter.OrderByClauseWihtKey;
            }
            return Database.Query(ctx, sql, (paramList ?? new List<SqlParam>()).ToArray());
        }
    }
}

namespace Kingdee.BOS.Util
{
    public static class FormUtils
    {
        public static void StdLockField(IDynamicFormView view, string fieldKey)
        {
            ((FormView)view).LockedFields.Add(fieldKey);
        }

        /// <summary>
        /// The loading form: runs the task's method on a new instance of its class, found by its
        /// assembly-qualified name, then hands the result to the callback.
        /// </summary>
        public static void ShowLoadingForm(this IDynamicFormView view, TaskProxyItem task, object options, bool showProgress, Action<IOperationResult> callback)
        {
            Type type = Type.GetType(task.ClassName, true);
            object result = type.GetMethod(task.MethodName).Invoke(Activator.CreateInstance(type), task.Parameters);
            callback((IOperationResult)result);
        }
    }

    public static class ListUtils
    {
        public static bool IsEmpty<T>(IEnumerable<T> list)
        {
            return list == null || !list.Any();
        }
    }

    public static class ObjectUtils
    {
        public static bool IsNullOrEmpty(object value)
        {
            return value == null || value is DBNull || (value is string && ((string)value).Length == 0);
        }

        public static bool IsNullOrEmptyOrWhiteSpace(object value)
        {
            return IsNullOrEmpty(value) || (value is string && string.IsNullOrWhiteSpace((string)value));
        }
    }

    public static class SequentialGuid
    {
        public static Guid NewGuid()
        {
            return Guid.NewGuid();
        }
    }

    public static class StringUtils
    {
        public static bool EqualsIgnoreCase(this string value, string other)
        {
            return string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The integer table parameter as a table with one column FId.
        /// </summary>
        public static string GetSqlWithCardinality(int count, string parameterName, int type, bool distinct)
        {
            return string.Format("(SELECT value AS FId FROM json_each({0}))", parameterName);
        }
    }

    public static class ViewUtils
    {
        public static string GetFormId(IDynamicFormView view)
        {
            return view.BillBusinessInfo.GetForm().Id;
        }
    }
}

namespace Kingdee.K3.Core.MFG.Common
{
    /// <summary>
    /// A task for the loading form: the class and method to run and their parameters.
    /// </summary>
    public class TaskProxyItem
    {
        public string TaskId { get; private set; } = Guid.NewGuid().ToString();
        public object[] Parameters { get; set; }
        public string ClassName { get; set; }
        public string MethodName { get; set; }
    }
}

namespace Kingdee.K3.Core.MFG.EntityHelper
{
    public static class OtherExtend
    {
        /// <summary>
        /// The value as T; null, DBNull or a value that does not convert gives the default.
        /// </summary>
        public static T ConvertTo<T>(object value, T defValue)
        {
            if (value == null || value is DBNull)
            {
                return defValue;
            }
            if (value is T)
            {
                return (T)value;
            }
            if (typeof(T) == typeof(string))
            {
                return (T)(object)Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            try
            {
                return (T)Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                return defValue;
            }
        }

        public static T GetValue<T>(this DataRow row, string columnName, T defValue)
        {
            return row.Table.Columns.Contains(columnName) ? ConvertTo(row[columnName], defValue) : defValue;
        }

        public static T GetDynamicValue<T>(this DynamicObject dataObject, string name, T defValue)
        {
            return ConvertTo(dataObject[name], defValue);
        }
    }
}

namespace Kingdee.K3.Core.MFG.PLN.MRP
{
    public class ComputePara
    {
    }
}

namespace Kingdee.K3.Core.MFG.PLN.ParamModel
{
    public class BillRowInfo
    {
        public string FormID { get; set; }
        public string InterID { get; set; }
        public string EntryID { get; set; }
        public string Entrykey { get; set; }
    }
}

namespace Kingdee.K3.Core.MFG.PLN.ParamOption
{
    public class ReserveQueryOption
    {
        public bool IsShowLeftTree { get; set; }
        public bool IsShowMenu { get; set; }
        public List<ReserveQueryBillInfo> BillInfos { get; set; }
    }
}

namespace Kingdee.K3.Core.MFG.PLN.Reserved
{
    public class ReserveOperationResult
    {
        public bool IsSuccess { get; set; }
    }

    public class ReserveQueryBillInfo
    {
        public BillRowInfo BillInfo { get; private set; } = new BillRowInfo();
        public string DstControlEntity { get; set; }
        public bool IsDemand { get; set; }
    }

    /// <summary>
    /// Two bill infos are equal when their form, bill and entry ids are equal.
    /// </summary>
    public class ReserveQueryBillInfoCompare : IEqualityComparer<ReserveQueryBillInfo>
    {
        public bool Equals(ReserveQueryBillInfo x, ReserveQueryBillInfo y)
        {
            return x.BillInfo.FormID == y.BillInfo.FormID && x.BillInfo.InterID == y.BillInfo.InterID && x.BillInfo.EntryID == y.BillInfo.EntryID;
        }

        public int GetHashCode(ReserveQueryBillInfo obj)
        {
            return HashCode.Combine(obj.BillInfo.FormID, obj.BillInfo.InterID, obj.BillInfo.EntryID);
        }
    }
}

namespace Kingdee.K3.Core.MFG.PLN.Reserved.ReserveArgs
{
    /// <summary>
    /// A reserve-link entry to release; equal when form, bill and entry ids are equal.
    /// </summary>
    public class ReleaseRowInfo
    {
        public string FormID { get; set; }
        public string InterID { get; set; }
        public string EntryID { get; set; }

        public override bool Equals(object obj)
        {
            ReleaseRowInfo other = obj as ReleaseRowInfo;
            return other != null && other.FormID == this.FormID && other.InterID == this.InterID && other.EntryID == this.EntryID;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(this.FormID, this.InterID, this.EntryID);
        }
    }

    public class ReserveArgs<T>
    {
        public List<T> SelectRows { get; set; }
    }
}

namespace Kingdee.K3.Core.MFG.Utils
{
    using Kingdee.K3.Core.MFG.PLN.Reserved;

    public static class MFGBillUtil
    {
        private const string ViewItemId = "6e44119a58cb4a8e86f6c385e14a17ad";

        public static T GetValue<T>(IDynamicFormModel model, string key, int row = -1, T defValue = default(T), string entityKey = null)
        {
            return OtherExtend.ConvertTo(model.GetValue(key), defValue);
        }

        public static bool IsViewOnlyUser(IDynamicFormView view, BarItemClickEventArgs e)
        {
            return view.Context.ViewOnlyUser;
        }

        /// <summary>
        /// Opens the bill of the form with the id, when the user holds the view right on the form.
        /// </summary>
        public static void ShowBillFormByPermission(IDynamicFormView view, string formId, long pkValue)
        {
            if (!Kingdee.BOS.ServiceHelper.PermissionServiceHelper.FuncPermissionAuth(view.Context, new BusinessObject { Id = formId }, ViewItemId).Passed)
            {
                view.ShowWarnningMessage("No view right on " + formId);
                return;
            }
            DynamicFormShowParameter parameter = new DynamicFormShowParameter { FormId = formId, ParentPageId = view.PageId };
            parameter.CustomParams.Add("PKValue", pkValue.ToString());
            view.ShowForm(parameter);
        }

        /// <summary>
        /// Opens the reservation view of the bills for the MRP run of the bill number.
        /// </summary>
        public static void ShowMrpReserveLinkByComNumber(IDynamicFormView view, List<ReserveQueryBillInfo> billInfos, string mrpBillNo)
        {
            DynamicFormShowParameter parameter = new DynamicFormShowParameter { FormId = "PLN_RESERVELINKQUERY", ParentPageId = view.PageId };
            parameter.CustomParams.Add("MrpBillNo", mrpBillNo);
            parameter.CustomComplexParams.Add("BillInfos", billInfos);
            view.ShowForm(parameter);
        }
    }

    public static class MFGCommonUtil
    {
        /// <summary>
        /// Writes one T_BAS_OPERATELOG row for each result.
        /// </summary>
        public static void WriteSystemOperateLog(Context ctx, string subSystemId, string formId, string operateName, OperateResultCollection results)
        {
            foreach (OperateResult result in results)
            {
                Database.Execute(ctx, "INSERT INTO T_BAS_OPERATELOG VALUES (@SubSystemId, @FormId, @OperateName, @Message)",
                    new SqlParam("@SubSystemId", KDDbType.String, subSystemId), new SqlParam("@FormId", KDDbType.String, formId),
                    new SqlParam("@OperateName", KDDbType.String, operateName), new SqlParam("@Message", KDDbType.String, result.Message));
            }
        }
    }
}

namespace Kingdee.K3.MFG.ServiceHelper
{
    /// <summary>
    /// System profiles are T_BAS_SYSPROFILE rows by organisation, category and key.
    /// </summary>
    public static class MFGServiceHelper
    {
        public static bool IsEnabledForbidOrgQuery(Context ctx)
        {
            return GetSystemProfile<int>(ctx, 0L, "BOS", "IsEnabledForbidOrgQuery", 0) != 0;
        }

        public static T GetSystemProfile<T>(Context ctx, long orgId, string category, string key, T defValue)
        {
            DynamicObject row = Database.Query(ctx, "SELECT FVALUE FROM T_BAS_SYSPROFILE WHERE FORGID=@OrgId AND FCATEGORY=@Category AND FKEY=@Key",
                new SqlParam("@OrgId", KDDbType.Int64, orgId), new SqlParam("@Category", KDDbType.String, category),
                new SqlParam("@Key", KDDbType.String, key)).FirstOrDefault();
            return row == null ? defValue : OtherExtend.ConvertTo(row["FVALUE"], defValue);
        }
    }
}

namespace Kingdee.K3.MFG.ServiceHelper.PLN
{
    /// <summary>
    /// MRP runs are PLN_MRPCALCBILL rows; a run's compute id is its FID.
    /// </summary>
    public static class MrpComputeServiceHelper
    {
        /// <summary>
        /// The newest finished run: its compute id and its bill number.
        /// </summary>
        public static Dictionary<string, string> GetLatestMrpResultId(Context ctx)
        {
            return Database.Query(ctx, "SELECT FID, FBILLNO FROM PLN_MRPCALCBILL WHERE FStatus='3' ORDER BY FCREATEDATE DESC LIMIT 1")
                .ToDictionary(r => Convert.ToString(r["FID"]), r => Convert.ToString(r["FBILLNO"]));
        }

        public static string GetMrpComputeIdByBillNo(Context ctx, string billNo)
        {
            DynamicObject row = Database.Query(ctx, "SELECT FID FROM PLN_MRPCALCBILL WHERE FBILLNO=@BillNo",
                new SqlParam("@BillNo", KDDbType.String, billNo)).FirstOrDefault();
            return row == null ? string.Empty : Convert.ToString(row["FID"]);
        }
    }

    /// <summary>
    /// A run's supply-demand data counts as collected when T_PLN_MTRLDSDATA holds its compute id.
    /// </summary>
    public static class MtrlDSDataSumCalcServiceHelper
    {
        public static bool CheckMtrlDSDataByComputeId(Context ctx, string computeId)
        {
            return Database.Query(ctx, "SELECT FCOMPUTEID FROM T_PLN_MTRLDSDATA WHERE FCOMPUTEID=@ComputeId",
                new SqlParam("@ComputeId", KDDbType.String, computeId)).Count > 0;
        }
    }

    public static class ReserveLinkServiceHelper
    {
        /// <summary>
        /// Deletes the reserve-link entries of the rows.
        /// </summary>
        public static ReserveOperationResult ReleaseReserveLinkAndCleanLinkLog(Context ctx, ReserveArgs<ReleaseRowInfo> args, OperateOption option)
        {
            foreach (ReleaseRowInfo row in args.SelectRows)
            {
                Database.Execute(ctx, "DELETE FROM T_PLN_RESERVELINK WHERE FID=@InterId AND FEntity_FEntryId=@EntryId",
                    new SqlParam("@InterId", KDDbType.String, row.InterID), new SqlParam("@EntryId", KDDbType.String, row.EntryID));
            }
            return new ReserveOperationResult { IsSuccess = true };
        }
    }
}
