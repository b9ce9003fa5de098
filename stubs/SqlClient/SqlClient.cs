// Stand-in for System.Data.SqlClient (SQL Server), compiled into the program so that it takes the
// place of the framework's own types (warning CS0436). It hands every command on to PostgreSQL
// through Npgsql, rewriting the T-SQL forms that the program's SQL uses, and calls a stored
// procedure as the PostgreSQL function of the same name with the parameters as named arguments.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Npgsql;

namespace System.Data.SqlClient
{
    public class SqlConnection
    {
        internal readonly NpgsqlConnection npgsql;

        public SqlConnection(string connectionString)
        {
            npgsql = new NpgsqlConnection(connectionString);
        }

        public ConnectionState State { get { return npgsql.State; } }

        public void Open() { npgsql.Open(); }

        public void Close() { npgsql.Close(); }

        public SqlCommand CreateCommand() { return new SqlCommand(null, this); }

        public SqlTransaction BeginTransaction(string transactionName)
        {
            return new SqlTransaction(npgsql.BeginTransaction());
        }
    }

    public class SqlTransaction
    {
        internal readonly NpgsqlTransaction npgsql;

        internal SqlTransaction(NpgsqlTransaction transaction) { npgsql = transaction; }

        public void Commit() { npgsql.Commit(); }

        public void Rollback() { npgsql.Rollback(); }
    }

    public class SqlParameterCollection
    {
        internal readonly List<KeyValuePair<string, object>> items = new List<KeyValuePair<string, object>>();

        public void Clear() { items.Clear(); }

        public void AddWithValue(string parameterName, object value)
        {
            items.Add(new KeyValuePair<string, object>(parameterName, value));
        }
    }

    public class SqlCommand
    {
        public SqlConnection Connection { get; set; }
        public string CommandText { get; set; }
        public CommandType CommandType { get; set; } = CommandType.Text;
        public SqlTransaction Transaction { get; set; }
        public SqlParameterCollection Parameters { get; } = new SqlParameterCollection();

        public SqlCommand() { }

        public SqlCommand(string cmdText, SqlConnection connection)
        {
            CommandText = cmdText;
            Connection = connection;
        }

        public SqlDataReader ExecuteReader() { return new SqlDataReader(toNpgsql().ExecuteReader()); }

        public object ExecuteScalar() { return toNpgsql().ExecuteScalar(); }

        /// <summary>
        /// Rows affected, summed over every statement of a batch.
        /// </summary>
        public int ExecuteNonQuery() { return toNpgsql().ExecuteNonQuery(); }

        private NpgsqlCommand toNpgsql()
        {
            NpgsqlCommand command = new NpgsqlCommand(CommandType == CommandType.StoredProcedure ? procedureCall() : rewrite(CommandText),
                Connection.npgsql, Transaction == null ? null : Transaction.npgsql);
            foreach (KeyValuePair<string, object> parameter in Parameters.items)
            {
                // As SQL Server does, a parameter whose value is null counts as not supplied.
                if (parameter.Value == null)
                {
                    throw new InvalidOperationException("The parameterized query expects the parameter '" + parameter.Key + "', which was not supplied.");
                }
                command.Parameters.AddWithValue(parameter.Key.TrimStart('@'), parameter.Value);
            }
            return command;
        }

        private string procedureCall()
        {
            return "select * from " + CommandText + "(" + string.Join(", ", Parameters.items.Select(p => p.Key.TrimStart('@') + " => " + p.Key)) + ")";
        }

        /// <summary>
        /// T-SQL to PostgreSQL: "top N" becomes a closing "limit N", "output inserted.col" a closing
        /// "returning col", format(getDate(),'yyyyMMddHHmmssfff') the same 17 digits from the
        /// server's clock, and statements run together as one batch are parted with ";".
        /// </summary>
        private static string rewrite(string sql)
        {
            string tail = "";
            Match top = Regex.Match(sql, @"\btop\s+(\d+)\s*\.?", RegexOptions.IgnoreCase);
            if (top.Success)
            {
                sql = sql.Remove(top.Index, top.Length).Insert(top.Index, " ");
                tail += " limit " + top.Groups[1].Value;
            }
            Match output = Regex.Match(sql, @"\boutput\s+inserted\.(\w+)", RegexOptions.IgnoreCase);
            if (output.Success)
            {
                sql = sql.Remove(output.Index, output.Length);
                tail += " returning " + output.Groups[1].Value;
            }
            sql = Regex.Replace(sql, @"format\(\s*getDate\(\)\s*,\s*'yyyyMMddHHmmssfff'\s*\)", "to_char(clock_timestamp(), 'YYYYMMDDHH24MISSMS')", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"(\S)\s+(update)\s", "$1; $2 ", RegexOptions.IgnoreCase);
            return sql.TrimEnd() + tail;
        }
    }

    public class SqlDataReader
    {
        private readonly NpgsqlDataReader npgsql;

        internal SqlDataReader(NpgsqlDataReader reader) { npgsql = reader; }

        public bool HasRows { get { return npgsql.HasRows; } }

        public bool Read() { return npgsql.Read(); }

        public object this[string name] { get { return npgsql[npgsql.GetOrdinal(name)]; } }

        public object this[int ordinal] { get { return npgsql[ordinal]; } }

        public void Close() { npgsql.Close(); }
    }
}
