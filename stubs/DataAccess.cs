// Stand-in for the platform's data access (namespaces Cloud.Public.DataAccess and its system parts), which
// can't be had here: an open MariaDB connection through Dapper, on the setting LANVAVEX_DB.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Cloud.Public.BusinessLogic.system;
using Dapper;
using MySqlConnector;

namespace Cloud.Public.DataAccess
{
    /// <summary>
    /// One row: values by column name, case ignored.
    /// </summary>
    public class DbObject : Dictionary<string, object>
    {
        public DbObject() : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        public DbObject(IDictionary<string, object> row) : base(row, StringComparer.OrdinalIgnoreCase)
        {
        }

        public object GetValue(string name)
        {
            return TryGetValue(name, out object value) && value != DBNull.Value ? value : null;
        }

        public string GetString(string name)
        {
            object value = GetValue(name);
            if (value is DateTime date)
            {
                return date.ToString("yyyy-MM-dd HH:mm:ss");
            }
            return value == null ? "" : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public int GetInt32(string name)
        {
            object value = GetValue(name);
            return value == null ? 0 : Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }

        public bool GetBoolean(string name)
        {
            object value = GetValue(name);
            return value is bool flag ? flag : value != null && Convert.ToInt32(value, CultureInfo.InvariantCulture) != 0;
        }

        public void Set(string name, object value)
        {
            this[name] = value;
        }

        public bool IsEmpty()
        {
            return Count == 0;
        }
    }

    public class DbArray : List<DbObject>
    {
    }

    /// <summary>
    /// One open connection; every command joins the transaction that DbBase opened on it.
    /// </summary>
    public class DbFactory
    {
        public const string DefaultConnection = "Server=127.0.0.1;Port=3318;Database=lanvavex;User ID=lanvavex;Password=lanvavex";
        private static readonly Regex ExecCall = new Regex(@"^\s*exec\s+(\w+)\s*(.*?)\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        protected readonly MySqlConnection connection;
        protected MySqlTransaction transaction;

        public DbFactory()
        {
            string setting = Environment.GetEnvironmentVariable("LANVAVEX_DB");
            connection = new MySqlConnection(string.IsNullOrEmpty(setting) ? DefaultConnection : setting);
            connection.Open();
        }

        /// <summary>
        /// Runs a statement; the platform's T-SQL `exec name @a;` runs as `CALL name(@a)`.
        /// </summary>
        public int Execute(string sql, object param = null)
        {
            Match call = ExecCall.Match(sql);
            if (call.Success)
            {
                sql = "CALL " + call.Groups[1].Value + "(" + call.Groups[2].Value + ")";
            }
            return connection.Execute(sql, param, transaction);
        }

        public DbArray GetDataArray(string sql, object param = null)
        {
            DbArray rows = new DbArray();
            foreach (IDictionary<string, object> row in connection.Query(sql, param, transaction))
            {
                rows.Add(new DbObject(row));
            }
            return rows;
        }

        public DbObject GetDataObject(string sql, object param = null)
        {
            DbArray rows = GetDataArray(sql, param);
            return rows.Count > 0 ? rows[0] : new DbObject();
        }

        public void Dispose()
        {
            EndTransaction(false);
            connection.Dispose();
        }

        protected void EndTransaction(bool commit)
        {
            if (transaction == null)
            {
                return;
            }
            if (commit)
            {
                transaction.Commit();
            }
            else
            {
                transaction.Rollback();
            }
            transaction.Dispose();
            transaction = null;
        }
    }

    /// <summary>
    /// The business connection: Commit and Rollback do nothing when no transaction is open.
    /// </summary>
    public class DbBase : DbFactory, IDisposable
    {
        public void BeginTransaction()
        {
            transaction = connection.BeginTransaction();
        }

        public void Commit()
        {
            EndTransaction(true);
        }

        public void Rollback()
        {
            EndTransaction(false);
        }
    }

    public class DbLog : DbFactory, IDisposable
    {
    }
}

namespace Cloud.Public.DataAccess.system
{
    public class DASystemFormBill
    {
        /// <summary>
        /// The next code of the form's series (prefix, yyMMdd, five digits), recorded with the bill id and user.
        /// </summary>
        public string GetID(DbFactory db, EnumFormType type, string userid, string id)
        {
            db.Execute("UPDATE sys_formbill SET seq = LAST_INSERT_ID(seq + 1) WHERE form_id = @form_id", new { form_id = (int)type });
            DbObject row = db.GetDataObject("SELECT prefix, LAST_INSERT_ID() AS seq FROM sys_formbill WHERE form_id = @form_id", new { form_id = (int)type });
            string code = row.GetString("prefix") + DateTime.Now.ToString("yyMMdd") + row.GetString("seq").PadLeft(5, '0');
            db.Execute("INSERT INTO sys_formbillno (code, form_id, bill_id, user_id, cr_date) VALUES (@code, @form_id, @id, @userid, NOW())",
                new { code, form_id = (int)type, id, userid });
            return code;
        }
    }
}

namespace Cloud.Public.BusinessLogic.system
{
    public enum EnumFormType
    {
        u_quota = 1021001,
        u_sell = 1021002,
        u_moveplan = 1022001,
        u_moveplanM = 1022002,
        u_move = 1022003,
        u_msell = 1022005,
        u_outindentsq = 1023001
    }
}
