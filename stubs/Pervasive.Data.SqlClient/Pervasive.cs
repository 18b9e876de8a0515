// Stand-in for the Pervasive PSQL ADO.NET provider, which no registry serves: the Pervasive
// server can't be had here, so every statement runs on the MariaDB server on this machine.
// Server, Port, User ID, Password and Database Name map onto MariaDB's.
using System.Data.Common;
using MariaDbHandOn;
using MySql.Data.MySqlClient;

namespace Pervasive.Data.SqlClient
{
    public class PsqlConnection : HandOnConnection
    {
        public PsqlConnection(string connection_string) { ConnectionString = connection_string; }

        protected override string to_mariadb(DbConnectionStringBuilder given)
        {
            MySqlConnectionStringBuilder b = new MySqlConnectionStringBuilder
            {
                Server = value_of(given, "server"),
                Database = value_of(given, "database name"),
                UserID = value_of(given, "user id"),
                Password = value_of(given, "password"),
                Pooling = false
            };
            uint port;
            if (uint.TryParse(value_of(given, "port"), out port)) { b.Port = port; }
            return b.ConnectionString;
        }

        public new PsqlCommand CreateCommand() { return new PsqlCommand { Connection = this }; }
    }

    public class PsqlCommand : HandOnCommand
    {
        public new PsqlDataReader ExecuteReader() { return new PsqlDataReader(ExecuteDbDataReader(System.Data.CommandBehavior.Default)); }
    }

    public class PsqlDataReader : HandOnDataReader
    {
        internal PsqlDataReader(DbDataReader inner) : base(inner) { }
    }

    public class PsqlDataAdapter : HandOnDataAdapter
    {
        public PsqlDataAdapter(PsqlCommand command) : base(command) { }
        public PsqlDataAdapter(string sql, PsqlConnection connection) : base(sql, connection) { }
    }
}
