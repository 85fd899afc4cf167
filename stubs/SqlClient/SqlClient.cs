// Stand-in for SQL Server, for the tests on this machine, where SQL Server can't be had: the
// namespace System.Data.SqlClient with only the members that cmDB_app calls, running the program's
// SQL on a SQLite file through Microsoft.Data.Sqlite (connection string "Data Source=<file>").
// What SQLite lacks of the SQL that the program sends, it supplies: "[alias] = expression" select
// items become "expression AS [alias]"; sys.objects, sys.columns and sys.extended_properties are
// built at each open from the database's own tables (SQLite keeps no column descriptions, so
// sys.extended_properties stays empty); OBJECT_NAME and OBJECTPROPERTY answer from that catalog.
// The program itself keeps the framework's SqlClient.
using System.Collections.Generic;
using System.Data.Common;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    public class SqlConnection : SqliteConnection
    {
        private static readonly Dictionary<string, int> TypeIds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["int"] = 56, ["bigint"] = 127, ["char"] = 175, ["varchar"] = 167, ["nvarchar"] = 231,
            ["numeric"] = 108, ["decimal"] = 106, ["datetime"] = 61
        };
        private readonly Dictionary<long, string> objects = new Dictionary<long, string>();

        // Pooling is off, so that every Open gets a new SQLite connection and builds the catalog again.
        public SqlConnection(string connectionString)
            : base(new SqliteConnectionStringBuilder(connectionString) { Pooling = false }.ToString())
        {
        }

        public override void Open()
        {
            base.Open();
            CreateFunction("OBJECT_NAME", (long id) => objects.TryGetValue(id, out string name) ? name : null);
            CreateFunction("OBJECTPROPERTY", (long id, string property) => objects.ContainsKey(id) && property == "IsMsShipped" ? 0 : (int?)null);
            CreateFunction("TYPE_ID", (string declared) => TypeIds.TryGetValue(declared.Split('(')[0].Trim(), out int id) ? id : (int?)null);
            new SqliteCommand("ATTACH DATABASE ':memory:' AS sys;"
                + "CREATE TABLE sys.objects AS SELECT rowid AS object_id, name FROM main.sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%';"
                + "CREATE TABLE sys.columns (object_id INTEGER, name TEXT, column_id INTEGER, system_type_id INTEGER);"
                + "CREATE TABLE sys.extended_properties (major_id INTEGER, minor_id INTEGER, name TEXT, value TEXT);"
                + "INSERT INTO sys.columns SELECT o.object_id, p.name, p.cid + 1, TYPE_ID(p.type) FROM sys.objects o JOIN pragma_table_info(o.name, 'main') p", this).ExecuteNonQuery();
            using (SqliteCommand tables = new SqliteCommand("SELECT object_id, name FROM sys.objects", this))
            using (SqliteDataReader reader = tables.ExecuteReader())
            {
                while (reader.Read())
                {
                    objects[reader.GetInt64(0)] = reader.GetString(1);
                }
            }
        }

        // Rewrites the "[alias] = expression" items of a SELECT list as "expression AS [alias]".
        internal static string Translate(string sql)
        {
            Match select = Regex.Match(sql, @"^\s*SELECT\s+(.*?)\s+FROM\s", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!select.Success)
            {
                return sql;
            }
            string list = select.Groups[1].Value;
            List<string> items = new List<string>();
            int depth = 0, start = 0;
            for (int i = 0; i <= list.Length; i++)
            {
                if (i == list.Length || (list[i] == ',' && depth == 0))
                {
                    items.Add(Regex.Replace(list.Substring(start, i - start), @"^\s*(\[[^\]]+\])\s*=\s*(.+)$", "$2 AS $1", RegexOptions.Singleline));
                    start = i + 1;
                }
                else if (list[i] == '(')
                {
                    depth++;
                }
                else if (list[i] == ')')
                {
                    depth--;
                }
            }
            return sql.Substring(0, select.Groups[1].Index) + string.Join(", ", items) + sql.Substring(select.Groups[1].Index + list.Length);
        }
    }

    public class SqlCommand : SqliteCommand
    {
        public SqlCommand(string cmdText, SqlConnection connection)
            : base(SqlConnection.Translate(cmdText), connection)
        {
        }
    }

    public class SqlParameter : SqliteParameter
    {
        public SqlParameter(string parameterName, object value)
            : base(parameterName, value)
        {
        }
    }

    public class SqlDataAdapter : DbDataAdapter
    {
        public SqlDataAdapter(SqlCommand selectCommand)
        {
            SelectCommand = selectCommand;
        }
    }
}
