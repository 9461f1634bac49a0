// Stand-in for SQL Server's client System.Data.SqlClient: hands commands on to SQLite (Microsoft.Data.Sqlite)
namespace System.Data.SqlClient
{
    using Microsoft.Data.Sqlite;
    using System.Collections.Generic;

    /// <summary>
    /// Runs each command on SQLite with the same connection string, binding parameters by name.
    /// </summary>
    public class SqlConnection : IDisposable
    {
        internal readonly SqliteConnection _sqliteConnection;

        public SqlConnection(string strConnection)
        {
            _sqliteConnection = new SqliteConnection(strConnection);
        }

        public void Open()
        {
            _sqliteConnection.Open();
        }

        public void Dispose()
        {
            _sqliteConnection.Dispose();
        }
    }

    public class SqlParameter
    {
        public object Value { get; set; }
    }

    public class SqlParameterCollection : Dictionary<string, SqlParameter>
    {
        /// <summary>
        /// Type and size are ignored, unlike SqlClient, which sets them on the parameter.
        /// </summary>
        public SqlParameter Add(string strName, SqlDbType sqlDbType, int nSize = 0)
        {
            return this[strName] = new SqlParameter();
        }
    }

    public class SqlCommand
    {
        private readonly string _strCommandText;

        public SqlCommand(string strCommandText)
        {
            _strCommandText = strCommandText;
        }

        public SqlParameterCollection Parameters { get; } = new SqlParameterCollection();
        public SqlConnection Connection { get; set; }

        public int ExecuteNonQuery()
        {
            using (var sqliteCommand = new SqliteCommand(_strCommandText, Connection._sqliteConnection))
            {
                foreach (var parameter in Parameters)
                {
                    sqliteCommand.Parameters.AddWithValue(parameter.Key, parameter.Value.Value);
                }
                return sqliteCommand.ExecuteNonQuery();
            }
        }
    }
}
