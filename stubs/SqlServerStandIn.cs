// A stand-in for a SQL Server database, for the example and the tests: SQL Server can't run here.
// It hands the SQL on to an in-memory SQLite database, and adds the little of SQL Server that the
// project's SQL asks for: SqlParameter, INFORMATION_SCHEMA.COLUMNS and the GetNextSequence procedure.
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Linq;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;

namespace Stubs
{
    /// <summary>
    /// A connection to a stand-in SQL Server database; open it before handing it to EF Core's UseSqlite.
    /// </summary>
    public class SqlServerStandIn : DbConnection
    {
        private const string GetNextSequence = "exec GetNextSequence";

        private readonly SqliteConnection _sqlite = new SqliteConnection("Data Source=:memory:");

        public override string ConnectionString
        {
            get { return _sqlite.ConnectionString; }
            set { _sqlite.ConnectionString = value; }
        }

        public override string Database => _sqlite.Database;

        public override string DataSource => _sqlite.DataSource;

        /// <summary>
        /// Gives the SQLite version, where SqlConnection gives the SQL Server version.
        /// </summary>
        public override string ServerVersion => _sqlite.ServerVersion;

        public override ConnectionState State => _sqlite.State;

        public override void ChangeDatabase(string databaseName)
        {
            _sqlite.ChangeDatabase(databaseName);
        }

        public override void Close()
        {
            _sqlite.Close();
        }

        public override void Open()
        {
            _sqlite.Open();
            Run(@"attach ':memory:' as INFORMATION_SCHEMA;
                create view INFORMATION_SCHEMA.COLUMNS as
                select t.name as TABLE_NAME, c.name as COLUMN_NAME
                from pragma_table_list as t join pragma_table_info(t.name, t.schema) as c
                where t.schema = 'main' and t.type = 'table' and t.name not like 'sqlite_%';
                create temp table Sequences (Code text, Prefix text, Middlefix text, Value integer, primary key (Code, Prefix, Middlefix));",
                null, Array.Empty<DbParameter>()).ExecuteNonQuery();
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            return new Transaction(this, _sqlite.BeginTransaction(isolationLevel));
        }

        protected override DbCommand CreateDbCommand()
        {
            return new Command { Connection = this };
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _sqlite.Dispose();
            }
            base.Dispose(disposing);
        }

        private SqliteCommand Run(string sql, DbTransaction transaction, IEnumerable parameters)
        {
            var command = _sqlite.CreateCommand();
            command.CommandText = sql;
            command.Transaction = (transaction as Transaction)?.Sqlite;
            foreach (DbParameter parameter in parameters)
            {
                command.Parameters.AddWithValue(parameter.ParameterName.StartsWith("@") ? parameter.ParameterName : "@" + parameter.ParameterName, parameter.Value ?? DBNull.Value);
            }
            return command;
        }

        private class Transaction : DbTransaction
        {
            private readonly SqlServerStandIn _connection;

            public Transaction(SqlServerStandIn connection, SqliteTransaction sqlite)
            {
                _connection = connection;
                Sqlite = sqlite;
            }

            public SqliteTransaction Sqlite { get; }

            public override IsolationLevel IsolationLevel => Sqlite.IsolationLevel;

            protected override DbConnection DbConnection => _connection;

            public override void Commit()
            {
                Sqlite.Commit();
            }

            public override void Rollback()
            {
                Sqlite.Rollback();
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    Sqlite.Dispose();
                }
                base.Dispose(disposing);
            }
        }

        private class Command : DbCommand
        {
            // its parameters are SqlParameters, in SqlClient's own collection
            private readonly SqlCommand _parameters = new SqlCommand();

            public override string CommandText { get; set; }

            /// <summary>
            /// Stored but never applied, where SqlCommand defaults to 30 seconds and stops a
            /// command that runs longer.
            /// </summary>
            public override int CommandTimeout { get; set; }

            /// <summary>
            /// Stored but never read, so a StoredProcedure command still runs CommandText as plain
            /// SQL, unlike SqlCommand.
            /// </summary>
            public override CommandType CommandType { get; set; }

            public override bool DesignTimeVisible { get; set; }

            public override UpdateRowSource UpdatedRowSource { get; set; }

            protected override DbConnection DbConnection { get; set; }

            protected override DbParameterCollection DbParameterCollection => _parameters.Parameters;

            protected override DbTransaction DbTransaction { get; set; }

            /// <summary>
            /// Does nothing, where SqlCommand.Cancel tries to stop a running command.
            /// </summary>
            public override void Cancel()
            {
            }

            /// <summary>
            /// Does nothing, where SqlCommand.Prepare prepares the command on the server.
            /// </summary>
            public override void Prepare()
            {
            }

            public override int ExecuteNonQuery()
            {
                if (CommandText.TrimStart().StartsWith(GetNextSequence, StringComparison.OrdinalIgnoreCase))
                {
                    return RunGetNextSequence();
                }
                using (var command = ToSqlite(CommandText))
                {
                    return command.ExecuteNonQuery();
                }
            }

            /// <summary>
            /// Only ExecuteNonQuery recognises exec GetNextSequence. Here the text goes to SQLite
            /// as written, where SQL Server would run the procedure through any execute method.
            /// </summary>
            public override object ExecuteScalar()
            {
                using (var command = ToSqlite(CommandText))
                {
                    return command.ExecuteScalar();
                }
            }

            protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
            {
                return ToSqlite(CommandText).ExecuteReader(behavior);
            }

            protected override DbParameter CreateDbParameter()
            {
                return new SqlParameter();
            }

            // exec GetNextSequence @code,@prefix,@middlefix,@code output: the next number of (code, prefix, middlefix),
            // from 1, written as prefix + middlefix + the number in four digits
            private int RunGetNextSequence()
            {
                var arguments = CommandText.TrimStart().Substring(GetNextSequence.Length).Split(',')
                    .Select(a => a.Replace("output", "", StringComparison.OrdinalIgnoreCase).Trim()).ToArray();
                var sql = $@"insert into temp.Sequences values ({arguments[0]}, {arguments[1]}, {arguments[2]}, 1)
                    on conflict do update set Value = Value + 1
                    returning {arguments[1]} || {arguments[2]} || printf('%04d', Value)";
                using (var command = ToSqlite(sql))
                {
                    Parameters[arguments[3]].Value = command.ExecuteScalar();
                }
                return 1;
            }

            private SqliteCommand ToSqlite(string sql)
            {
                return ((SqlServerStandIn)Connection).Run(sql, Transaction, Parameters);
            }
        }
    }
}
