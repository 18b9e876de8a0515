// Stand-in for the Advantage Database Server .NET provider, which no registry serves: the
// Advantage server can't be had here, so every statement runs on the MariaDB server on this
// machine. The data source is a path to a data dictionary or folder; its file name without the
// extension names the MariaDB database on localhost.
using System.Data.Common;
using System.IO;
using System.Linq;
using MariaDbHandOn;
using MySql.Data.MySqlClient;

namespace Advantage.Data.Provider
{
    public class AdsConnection : HandOnConnection
    {
        public AdsConnection(string connection_string) { ConnectionString = connection_string; }

        protected override string to_mariadb(DbConnectionStringBuilder given)
        {
            string path = value_of(given, "data source").Replace('\\', '/').TrimEnd('/');
            return new MySqlConnectionStringBuilder
            {
                Server = "localhost",
                Database = Path.GetFileNameWithoutExtension(path),
                UserID = value_of(given, "user id"),
                Password = value_of(given, "password"),
                Pooling = false
            }.ConnectionString;
        }

        /// <summary>The names of the database's tables.</summary>
        public object[] GetTableNames()
        {
            using (MySqlCommand cmd = new MySqlCommand("SHOW TABLES", inner))
            using (MySqlDataReader reader = cmd.ExecuteReader())
            {
                return Enumerable.Range(0, int.MaxValue).TakeWhile(i => reader.Read()).Select(i => reader.GetValue(0)).ToArray();
            }
        }

        public static void FlushConnectionPool() { MySqlConnection.ClearAllPools(); }
    }

    public class AdsCommand : HandOnCommand
    {
        public AdsCommand(string sql, AdsConnection connection) { CommandText = sql; Connection = connection; }
        public new AdsParameterCollection Parameters { get { return new AdsParameterCollection(inner.Parameters); } }
        public new AdsDataReader ExecuteReader() { return new AdsDataReader(ExecuteDbDataReader(System.Data.CommandBehavior.Default)); }
    }

    /// <summary>Advantage's collection adds a named value with Add(name, value).</summary>
    public class AdsParameterCollection
    {
        private readonly MySqlParameterCollection inner;
        internal AdsParameterCollection(MySqlParameterCollection inner) { this.inner = inner; }
        public MySqlParameter Add(string name, object value) { return inner.AddWithValue(name, value); }
    }

    public class AdsDataReader : HandOnDataReader
    {
        internal AdsDataReader(DbDataReader inner) : base(inner) { }
    }

    public class AdsDataAdapter : HandOnDataAdapter
    {
        public AdsDataAdapter(AdsCommand command) : base(command) { }
    }
}
