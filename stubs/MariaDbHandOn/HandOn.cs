// Stand-in support, not a vendor library: ADO.NET connection, command, reader and adapter
// classes that hand every statement to the MariaDB server on this machine through MySql.Data.
// The Advantage, Pervasive and Oracle stand-ins derive from them and only say how their own
// connection string maps onto MariaDB's.
using System;
using System.Data;
using System.Data.Common;
using MySql.Data.MySqlClient;

namespace MariaDbHandOn
{
    public abstract class HandOnConnection : DbConnection
    {
        public readonly MySqlConnection inner = new MySqlConnection();
        private string given = "";

        /// <summary>Turns the engine's own connection string into MariaDB's.</summary>
        protected abstract string to_mariadb(DbConnectionStringBuilder given);

        public override string ConnectionString
        {
            get { return given; }
            set
            {
                given = value ?? "";
                inner.ConnectionString = to_mariadb(new DbConnectionStringBuilder { ConnectionString = given });
            }
        }

        protected static string value_of(DbConnectionStringBuilder b, string key, string default_value = "")
        {
            object v;
            return b.TryGetValue(key, out v) ? v.ToString().Trim() : default_value;
        }

        public override string Database { get { return inner.Database; } }
        public override string DataSource { get { return inner.DataSource; } }
        public override string ServerVersion { get { return inner.ServerVersion; } }
        public override ConnectionState State { get { return inner.State; } }
        public override void ChangeDatabase(string databaseName) { inner.ChangeDatabase(databaseName); }
        public override void Open() { inner.Open(); }
        public override void Close() { inner.Close(); }
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) { return inner.BeginTransaction(isolationLevel); }
        protected override DbCommand CreateDbCommand() { return inner.CreateCommand(); }
        protected override void Dispose(bool disposing) { if (disposing) { inner.Dispose(); } base.Dispose(disposing); }
    }

    public abstract class HandOnCommand : DbCommand
    {
        public readonly MySqlCommand inner = new MySqlCommand();
        private HandOnConnection connection;

        public override string CommandText { get { return inner.CommandText; } set { inner.CommandText = value; } }
        public override int CommandTimeout { get { return inner.CommandTimeout; } set { inner.CommandTimeout = value; } }
        public override CommandType CommandType { get { return inner.CommandType; } set { inner.CommandType = value; } }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get { return inner.UpdatedRowSource; } set { inner.UpdatedRowSource = value; } }
        public new MySqlParameterCollection Parameters { get { return inner.Parameters; } }
        protected override DbParameterCollection DbParameterCollection { get { return inner.Parameters; } }
        protected override DbTransaction DbTransaction { get { return inner.Transaction; } set { inner.Transaction = (MySqlTransaction)value; } }
        protected override DbConnection DbConnection
        {
            get { return connection; }
            set { connection = (HandOnConnection)value; inner.Connection = connection == null ? null : connection.inner; }
        }
        public override void Cancel() { inner.Cancel(); }
        public override int ExecuteNonQuery() { return inner.ExecuteNonQuery(); }
        public override object ExecuteScalar() { return inner.ExecuteScalar(); }
        public override void Prepare() { inner.Prepare(); }
        protected override DbParameter CreateDbParameter() { return inner.CreateParameter(); }
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) { return inner.ExecuteReader(behavior); }
    }

    /// <summary>A reader that passes every call to the MariaDB reader it holds.</summary>
    public abstract class HandOnDataReader : DbDataReader
    {
        private readonly DbDataReader inner;
        protected HandOnDataReader(DbDataReader inner) { this.inner = inner; }

        public override object this[int ordinal] { get { return inner[ordinal]; } }
        public override object this[string name] { get { return inner[name]; } }
        public override int Depth { get { return inner.Depth; } }
        public override int FieldCount { get { return inner.FieldCount; } }
        public override bool HasRows { get { return inner.HasRows; } }
        public override bool IsClosed { get { return inner.IsClosed; } }
        public override int RecordsAffected { get { return inner.RecordsAffected; } }
        public override bool GetBoolean(int ordinal) { return inner.GetBoolean(ordinal); }
        public override byte GetByte(int ordinal) { return inner.GetByte(ordinal); }
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) { return inner.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length); }
        public override char GetChar(int ordinal) { return inner.GetChar(ordinal); }
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) { return inner.GetChars(ordinal, dataOffset, buffer, bufferOffset, length); }
        public override string GetDataTypeName(int ordinal) { return inner.GetDataTypeName(ordinal); }
        public override DateTime GetDateTime(int ordinal) { return inner.GetDateTime(ordinal); }
        public override decimal GetDecimal(int ordinal) { return inner.GetDecimal(ordinal); }
        public override double GetDouble(int ordinal) { return inner.GetDouble(ordinal); }
        public override System.Collections.IEnumerator GetEnumerator() { return inner.GetEnumerator(); }
        public override Type GetFieldType(int ordinal) { return inner.GetFieldType(ordinal); }
        public override float GetFloat(int ordinal) { return inner.GetFloat(ordinal); }
        public override Guid GetGuid(int ordinal) { return inner.GetGuid(ordinal); }
        public override short GetInt16(int ordinal) { return inner.GetInt16(ordinal); }
        public override int GetInt32(int ordinal) { return inner.GetInt32(ordinal); }
        public override long GetInt64(int ordinal) { return inner.GetInt64(ordinal); }
        public override string GetName(int ordinal) { return inner.GetName(ordinal); }
        public override int GetOrdinal(string name) { return inner.GetOrdinal(name); }
        public override DataTable GetSchemaTable() { return inner.GetSchemaTable(); }
        public override string GetString(int ordinal) { return inner.GetString(ordinal); }
        public override object GetValue(int ordinal) { return inner.GetValue(ordinal); }
        public override int GetValues(object[] values) { return inner.GetValues(values); }
        public override bool IsDBNull(int ordinal) { return inner.IsDBNull(ordinal); }
        public override bool NextResult() { return inner.NextResult(); }
        public override bool Read() { return inner.Read(); }
        public override void Close() { inner.Close(); }
        protected override void Dispose(bool disposing) { if (disposing) { inner.Dispose(); } base.Dispose(disposing); }
    }

    /// <summary>An adapter whose select command runs on MariaDB.</summary>
    public abstract class HandOnDataAdapter : DbDataAdapter
    {
        protected HandOnDataAdapter(HandOnCommand command) { SelectCommand = command.inner; }
        protected HandOnDataAdapter(string sql, HandOnConnection connection) { SelectCommand = new MySqlCommand(sql, connection.inner); }
    }
}
