// Stand-in for the DataMatch engine library's database access (dataladder.Data):
// SQL Server is replaced by SQLite through Mono.Data.Sqlite; the connection string is SQLite's.
using System;
using System.Data;
using System.Threading;
using Mono.Data.Sqlite;

namespace dataladder.Data
{
    public class DbConfiguration
    {
        public string SelectCmd { get; set; }
    }

    public class DbHelper
    {
        // SQL Server's catalog, as EngineWrapper.DetermineSqlFieldTypes reads it
        const string catalogViews =
            "create temp view if not exists sysobjects as select name as id, name from sqlite_master where type = 'table';" +
            "create temp view if not exists syscolumns as select m.name as id, p.name as name, p.type as xtype " +
            "from sqlite_master m join pragma_table_info(m.name) p where m.type = 'table';" +
            "create temp view if not exists systypes as select distinct p.type as xtype, p.type as name, 0 as status " +
            "from sqlite_master m join pragma_table_info(m.name) p where m.type = 'table';";

        readonly string connectionString;
        SqliteConnection connection;
        DbConfiguration configuration = new DbConfiguration();

        public DbHelper(string connectionString)
        {
            this.connectionString = connectionString;
        }

        internal string ConnectionString => connectionString;

        public string LeftIdentifierQuote => "[";

        public string RightIdentifierQuote => "]";

        public string OriginalTableName { get; set; }

        internal DataTable LastReadTable { get; private set; }

        public bool Connect(out string error)
        {
            error = "";
            try
            {
                Disconnect();
                connection = new SqliteConnection(connectionString);
                connection.Open();
                using (var cmd = new SqliteCommand(catalogViews, connection))
                {
                    cmd.ExecuteNonQuery();
                }
                return true;
            }
            catch (Exception e)
            {
                error = e.Message;
                return false;
            }
        }

        public void Disconnect()
        {
            connection?.Dispose();
            connection = null;
        }

        /// <summary>Runs any statement; the rows it gives, read one by one.</summary>
        public DataTable SelectData(string sql)
        {
            bool connected = connection != null;
            string error;
            if (!connected && !Connect(out error))
            {
                throw new Exception(error);
            }
            try
            {
                var table = new DataTable();
                using (var cmd = new SqliteCommand(sql, connection))
                using (var reader = cmd.ExecuteReader())
                {
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        table.Columns.Add(reader.GetName(i), typeof(object));
                    }
                    while (reader.Read())
                    {
                        var values = new object[reader.FieldCount];
                        reader.GetValues(values);
                        table.Rows.Add(values);
                    }
                }
                return table;
            }
            finally
            {
                if (!connected)
                {
                    Disconnect();
                }
            }
        }

        public DbConfiguration GetConfiguration() => configuration;

        public void SetConfiguration(DbConfiguration c)
        {
            configuration = c;
        }

        public DataTable ReadTable(DbConfiguration c, bool p)
        {
            LastReadTable = SelectData(c.SelectCmd);
            return LastReadTable;
        }

        public static string DateTimeToString(DateTime dateTime) => dateTime.ToString("yyyy-MM-dd HH:mm:ss");
    }

    public class SqlDbHelper : DbHelper
    {
        public SqlDbHelper(string connectionString) : base(connectionString)
        {
        }
    }

    public class ReaderToVariableTableConvertor
    {
        public OnDriveTable Copy(DbHelper reader, string path, string name, out string error,
            CancellationToken token, object p1, int maxRecords, object p2)
        {
            error = "";
            var source = reader.LastReadTable;
            var table = new OnDriveTable(path, name, System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read, true, true);
            foreach (DataColumn column in source.Columns)
            {
                table.AddField(column.ColumnName, OnDriveTable.StorageDataType._VARIANT);
            }
            for (int row = 0; row < source.Rows.Count && row < maxRecords; row++)
            {
                for (int col = 0; col < source.Columns.Count; col++)
                {
                    table.SetData(source.Rows[row][col], row, col);
                }
            }
            return table;
        }
    }
}
