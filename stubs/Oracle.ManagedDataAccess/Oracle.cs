// Stand-in for Oracle's managed data provider, whose served package is for .NET Core only: the
// Oracle server can't be had here, so every statement runs on the MariaDB server on this
// machine. The descriptor's HOST, PORT and SERVICE_NAME, and User Id and Password, map onto
// MariaDB's server, port, database and user.
using System;
using System.Data.Common;
using System.Text.RegularExpressions;
using MariaDbHandOn;
using MySql.Data.MySqlClient;

namespace Oracle.ManagedDataAccess.Client
{
    public class OracleConnection : HandOnConnection
    {
        protected override string to_mariadb(DbConnectionStringBuilder given)
        {
            string descriptor = value_of(given, "data source");
            Func<string, string> part = name => Regex.Match(descriptor, @"\(" + name + @"=([^)]*)\)", RegexOptions.IgnoreCase).Groups[1].Value.Trim();
            MySqlConnectionStringBuilder b = new MySqlConnectionStringBuilder
            {
                Server = part("HOST"),
                Database = part("SERVICE_NAME"),
                UserID = value_of(given, "user id"),
                Password = value_of(given, "password"),
                Pooling = false
            };
            uint port;
            if (uint.TryParse(part("PORT"), out port)) { b.Port = port; }
            return b.ConnectionString;
        }

        public new OracleCommand CreateCommand() { return new OracleCommand { Connection = this }; }
    }

    public class OracleCommand : HandOnCommand
    {
        public OracleCommand() { }
        public OracleCommand(string sql, OracleConnection connection) { CommandText = sql; Connection = connection; }
        public new OracleDataReader ExecuteReader() { return new OracleDataReader(ExecuteDbDataReader(System.Data.CommandBehavior.Default)); }
    }

    /// <summary>A named value, bound as MariaDB's parameter of the same name.</summary>
    public class OracleParameter
    {
        private readonly string name;
        private readonly object value;
        public OracleParameter(string name, object value) { this.name = name; this.value = value; }
        public static implicit operator MySqlParameter(OracleParameter p) { return new MySqlParameter(p.name, p.value); }
    }

    public class OracleDataReader : HandOnDataReader
    {
        internal OracleDataReader(DbDataReader inner) : base(inner) { }
    }

    public class OracleDataAdapter : HandOnDataAdapter
    {
        public OracleDataAdapter(OracleCommand command) : base(command) { }
    }

    public class OracleException : DbException
    {
        public OracleException(string message, Exception inner) : base(message, inner) { }
    }
}
