// Stand-in for the platform that loads these plug-ins: the login context, its basic value types
// and the data objects. The platform's database is replaced by SQLite in memory, one per Context.
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper.GlobalParam;
using Microsoft.Data.Sqlite;
using StandIn;

namespace Kingdee.BOS
{
    /// <summary>
    /// Login context: the user, the login organisation and the database of this login.
    /// </summary>
    public class Context
    {
        public Context(long userId, long organizationId)
        {
            this.UserId = userId;
            this.OrganizationId = organizationId;
            this.UserLocale = new UserLocaleInfo(2052);
            this.Connection = Database.Open();
        }

        public long UserId { get; private set; }

        public long OrganizationId { get; private set; }

        public UserLocaleInfo UserLocale { get; private set; }

        /// <summary>
        /// The in-memory database of this context.
        /// </summary>
        public SqliteConnection Connection { get; private set; }

        /// <summary>
        /// The standard edition, unless a test's own call sets another.
        /// </summary>
        public bool StandardEdition { get; set; } = true;

        /// <summary>
        /// A view-only user, unless a test's own call sets a full user.
        /// </summary>
        public bool ViewOnlyUser { get; set; } = true;

        /// <summary>
        /// The login organisation as ORG_Organizations holds it; FORGFUNCTIONS is a comma list.
        /// </summary>
        public OrganizationInfo CurrentOrganizationInfo
        {
            get
            {
                DynamicObject row = Database.Query(this, "SELECT FNAME, FORGFUNCTIONS FROM ORG_Organizations WHERE FORGID=@Id",
                    new SqlParam("@Id", KDDbType.Int64, this.OrganizationId)).FirstOrDefault();
                string functions = row == null ? string.Empty : Convert.ToString(row["FORGFUNCTIONS"]);
                List<long> functionIds = functions.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(f => Convert.ToInt64(f.Trim())).ToList();
                return new OrganizationInfo(this.OrganizationId, row == null ? string.Empty : Convert.ToString(row["FNAME"]), functionIds);
            }
        }

        public bool IsStandardEdition()
        {
            return this.StandardEdition;
        }
    }

    public enum KDDbType
    {
        AnsiString,
        String,
        Int64,
        udt_inttable
    }

    /// <summary>
    /// A text in the user's language.
    /// </summary>
    public class LocaleValue
    {
        public LocaleValue(string value, int lcid)
        {
            this.Value = value;
        }

        public string Value { get; private set; }

        public override string ToString()
        {
            return this.Value;
        }
    }

    /// <summary>
    /// A named SQL parameter.
    /// </summary>
    public class SqlParam
    {
        public SqlParam(string name, KDDbType dbType, object value)
        {
            this.Name = name;
            this.DbType = dbType;
            this.Value = value;
        }

        public string Name { get; private set; }

        public KDDbType DbType { get; private set; }

        public object Value { get; private set; }
    }
}

namespace Kingdee.BOS.ServiceHelper.GlobalParam
{
    public class UserLocaleInfo
    {
        public UserLocaleInfo(int lcid)
        {
            this.LCID = lcid;
        }

        public int LCID { get; private set; }
    }

    public class OrganizationInfo
    {
        public OrganizationInfo(long id, string name, List<long> functionIds)
        {
            this.ID = id;
            this.Name = name;
            this.FunctionIds = functionIds;
        }

        public long ID { get; private set; }

        public string Name { get; private set; }

        public List<long> FunctionIds { get; private set; }
    }
}

namespace Kingdee.BOS.Orm
{
    /// <summary>
    /// Named values handed to a service.
    /// </summary>
    public class OperateOption
    {
        private readonly Dictionary<string, object> variables = new Dictionary<string, object>();

        public static OperateOption Create()
        {
            return new OperateOption();
        }

        public void SetVariableValue(string key, object value)
        {
            this.variables[key] = value;
        }

        public object GetVariableValue(string key)
        {
            object value;
            return this.variables.TryGetValue(key, out value) ? value : null;
        }
    }
}

namespace Kingdee.BOS.Core.Metadata.EntityElement
{
    public class DynamicObjectType
    {
    }
}

namespace Kingdee.BOS.Orm.DataEntity
{
    /// <summary>
    /// A data row read by property name without regard to case; a missing name reads as null.
    /// </summary>
    public class DynamicObject
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public DynamicObject(Kingdee.BOS.Core.Metadata.EntityElement.DynamicObjectType type)
        {
        }

        public object this[string name]
        {
            get
            {
                object value;
                return this.values.TryGetValue(name, out value) ? value : null;
            }
            set
            {
                this.values[name] = value;
            }
        }
    }

    public class DynamicObjectCollection : List<DynamicObject>
    {
    }
}

namespace StandIn
{
    using Kingdee.BOS;

    /// <summary>
    /// The stand-in's database: SQLite in memory, created from the schema script.
    /// </summary>
    public static class Database
    {
        public static SqliteConnection Open()
        {
            SqliteConnection connection = new SqliteConnection("Data Source=:memory:");
            connection.Open();
            using (System.IO.Stream stream = typeof(Database).Assembly.GetManifestResourceStream("Schema.sql"))
            using (System.IO.StreamReader reader = new System.IO.StreamReader(stream))
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = reader.ReadToEnd();
                command.ExecuteNonQuery();
            }
            return connection;
        }

        public static int Execute(Context ctx, string sql, params SqlParam[] parameters)
        {
            using (SqliteCommand command = CreateCommand(ctx, sql, parameters))
            {
                return command.ExecuteNonQuery();
            }
        }

        public static DynamicObjectCollection Query(Context ctx, string sql, params SqlParam[] parameters)
        {
            DynamicObjectCollection rows = new DynamicObjectCollection();
            using (SqliteCommand command = CreateCommand(ctx, sql, parameters))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    DynamicObject row = new DynamicObject(null);
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    }
                    rows.Add(row);
                }
            }
            return rows;
        }

        /// <summary>
        /// Reads rows into a table whose columns are named as the query names them.
        /// </summary>
        public static System.Data.DataTable Table(Context ctx, string sql)
        {
            System.Data.DataTable table = new System.Data.DataTable();
            using (SqliteCommand command = CreateCommand(ctx, sql))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    table.Columns.Add(reader.GetName(i), typeof(object));
                }
                while (reader.Read())
                {
                    object[] values = new object[reader.FieldCount];
                    reader.GetValues(values);
                    table.Rows.Add(values);
                }
            }
            return table;
        }

        /// <summary>
        /// Binds each parameter; an integer table goes in as a JSON array that json_each reads.
        /// </summary>
        private static SqliteCommand CreateCommand(Context ctx, string sql, params SqlParam[] parameters)
        {
            SqliteCommand command = ctx.Connection.CreateCommand();
            command.CommandText = sql;
            foreach (SqlParam parameter in parameters)
            {
                object value = parameter.Value ?? DBNull.Value;
                if (parameter.DbType == KDDbType.udt_inttable)
                {
                    value = "[" + string.Join(",", ((System.Collections.IEnumerable)parameter.Value).Cast<object>().Select(v => Convert.ToInt64(v))) + "]";
                }
                command.Parameters.AddWithValue(parameter.Name, value);
            }
            return command;
        }
    }
}
