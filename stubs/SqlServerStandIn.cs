// Stand-in for SQL Server, which can't be had here: a small ADO.NET provider (factory, connection,
// command, transaction) that hands on to SQLite through Mono.Data.Sqlite. It rewrites the T-SQL that
// LINQ to SQL and DatabaseManager send into SQL that SQLite runs. A config registers it under the
// invariant name SqlServerStandIn in system.data/DbProviderFactories.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    public sealed class StandInFactory : DbProviderFactory
    {
        public static readonly StandInFactory Instance = new StandInFactory();

        static StandInFactory()
        {
            SqliteFunction.RegisterFunction(typeof(DateAddFunction));
            SqliteFunction.RegisterFunction(typeof(ConvertFunction));
        }

        public override DbConnection CreateConnection()
        {
            return new StandInConnection();
        }

        // The one text format in which DateTime values are written, so that SQL compares them as text.
        internal const string DateFormat = "yyyy-MM-dd HH:mm:ss.fffffff";

        internal static string FormatDate(DateTime value)
        {
            return value.ToString(DateFormat, CultureInfo.InvariantCulture);
        }

        internal static DateTime ParseDate(object value)
        {
            return DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }
    }

    public sealed class StandInConnection : DbConnection
    {
        internal readonly SqliteConnection Inner = new SqliteConnection();
        // SQL Server ends the readers and commands still open on a connection when it closes, while SQLite
        // closes only when all of them are ended: so the connection keeps those used on it and ends them.
        private readonly HashSet<SqliteCommand> commands = new HashSet<SqliteCommand>();
        private readonly List<SqliteDataReader> readers = new List<SqliteDataReader>();

        public override string ConnectionString
        {
            get { return Inner.ConnectionString; }
            set { Inner.ConnectionString = value; }
        }
        public override string Database { get { return Inner.Database; } }
        public override string DataSource { get { return Inner.DataSource; } }
        public override string ServerVersion { get { return Inner.ServerVersion; } }
        public override ConnectionState State { get { return Inner.State; } }

        public override void Open()
        {
            Inner.Open();
        }

        public override void Close()
        {
            foreach (SqliteDataReader reader in readers)
                reader.Close();
            foreach (SqliteCommand command in commands)
                command.Dispose();
            readers.Clear();
            commands.Clear();
            Inner.Close();
        }

        internal void Used(SqliteCommand command)
        {
            commands.Add(command);
        }

        internal void Ended(SqliteCommand command)
        {
            commands.Remove(command);
        }

        internal SqliteDataReader Opened(SqliteDataReader reader)
        {
            readers.RemoveAll(open => open.IsClosed);
            readers.Add(reader);
            return reader;
        }

        public override void ChangeDatabase(string databaseName)
        {
            Inner.ChangeDatabase(databaseName);
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            // The isolation level is ignored and SQLite's default transaction begins, whereas
            // SqlConnection begins the transaction at the level asked for.
            return new StandInTransaction(this, Inner.BeginTransaction());
        }

        protected override DbCommand CreateDbCommand()
        {
            return new StandInCommand { Connection = this };
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Close();
                Inner.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    public sealed class StandInTransaction : DbTransaction
    {
        private readonly StandInConnection connection;
        internal readonly SqliteTransaction Inner;

        internal StandInTransaction(StandInConnection connection, SqliteTransaction inner)
        {
            this.connection = connection;
            Inner = inner;
        }

        protected override DbConnection DbConnection { get { return connection; } }
        public override IsolationLevel IsolationLevel { get { return Inner.IsolationLevel; } }

        public override void Commit()
        {
            Inner.Commit();
        }

        public override void Rollback()
        {
            Inner.Rollback();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Inner.Dispose();
            base.Dispose(disposing);
        }
    }

    public sealed class StandInCommand : DbCommand
    {
        private readonly SqliteCommand inner = new SqliteCommand();
        private StandInConnection connection;
        private StandInTransaction transaction;

        public override string CommandText { get; set; }
        public override int CommandTimeout
        {
            get { return inner.CommandTimeout; }
            set { inner.CommandTimeout = value; }
        }
        public override CommandType CommandType
        {
            get { return inner.CommandType; }
            set { inner.CommandType = value; }
        }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }

        protected override DbConnection DbConnection
        {
            get { return connection; }
            set
            {
                connection = (StandInConnection)value;
                inner.Connection = connection == null ? null : connection.Inner;
            }
        }

        protected override DbTransaction DbTransaction
        {
            get { return transaction; }
            set
            {
                transaction = (StandInTransaction)value;
                inner.Transaction = transaction == null ? null : transaction.Inner;
            }
        }

        protected override DbParameterCollection DbParameterCollection { get { return inner.Parameters; } }

        protected override DbParameter CreateDbParameter()
        {
            return inner.CreateParameter();
        }

        public override void Cancel()
        {
            inner.Cancel();
        }

        /// <summary>
        /// Does nothing, whereas SqlCommand.Prepare prepares the command on the server.
        /// </summary>
        public override void Prepare()
        {
        }

        public override int ExecuteNonQuery()
        {
            return PrepareInner().ExecuteNonQuery();
        }

        public override object ExecuteScalar()
        {
            return PrepareInner().ExecuteScalar();
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return connection.Opened(PrepareInner().ExecuteReader(behavior));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (connection != null)
                    connection.Ended(inner);
                inner.Dispose();
            }
            base.Dispose(disposing);
        }

        private SqliteCommand PrepareInner()
        {
            connection.Used(inner);
            inner.CommandText = Translate(CommandText);
            foreach (DbParameter parameter in inner.Parameters)
            {
                // DateTime parameters go to SQLite as text in DateFormat, whereas SqlClient sends
                // them as datetime values.
                if (parameter.Value is DateTime)
                {
                    parameter.DbType = DbType.String;
                    parameter.Value = StandInFactory.FormatDate((DateTime)parameter.Value);
                }
            }
            return inner;
        }

        private static readonly Regex Top = new Regex(@"^SELECT TOP \(([^)]+)\) ");
        private static readonly Regex TypeArgument = new Regex(@"\b(CONVERT|DATEADD)\((\w+),");

        /// <summary>
        /// Rewrites the T-SQL that LINQ to SQL and DatabaseManager send into SQLite's dialect.
        /// </summary>
        internal static string Translate(string sql)
        {
            sql = sql.Replace("[dbo].", "")
                .Replace("SELECT CONVERT(Int,SCOPE_IDENTITY())", ";SELECT last_insert_rowid()")
                .Replace("ISNULL(", "IFNULL(");
            sql = TypeArgument.Replace(sql, "$1('$2',");
            Match top = Top.Match(sql);
            if (top.Success)
                sql = "SELECT " + sql.Substring(top.Length) + " LIMIT " + top.Groups[1].Value;
            return sql;
        }
    }

    /// <summary>T-SQL's DATEADD(part, number, date), with the part passed as text.</summary>
    [SqliteFunction(Name = "DATEADD", Arguments = 3, FuncType = FunctionType.Scalar)]
    public sealed class DateAddFunction : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            DateTime date = StandInFactory.ParseDate(args[2]);
            long number = Convert.ToInt64(args[1]);
            // Only the day and ms parts are handled. Other parts that T-SQL DATEADD accepts, such
            // as month or hour, throw NotSupportedException here.
            switch (((string)args[0]).ToLowerInvariant())
            {
                case "day":
                    return StandInFactory.FormatDate(date.AddDays(number));
                case "ms":
                    return StandInFactory.FormatDate(date.AddMilliseconds(number));
                default:
                    throw new NotSupportedException("DATEADD " + args[0]);
            }
        }
    }

    /// <summary>T-SQL's CONVERT(type, value), with the type passed as text.</summary>
    [SqliteFunction(Name = "CONVERT", Arguments = 2, FuncType = FunctionType.Scalar)]
    public sealed class ConvertFunction : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            if (args[1] == null || args[1] is DBNull)
                return null;
            // Only int, bigint and nvarchar are handled, and int gives a 64-bit value. SQL
            // Server's CONVERT takes many more types and fails when an int overflows 32 bits.
            switch (((string)args[0]).ToLowerInvariant())
            {
                case "bigint":
                case "int":
                    return Convert.ToInt64(args[1], CultureInfo.InvariantCulture);
                case "nvarchar":
                    return Convert.ToString(args[1], CultureInfo.InvariantCulture);
                default:
                    throw new NotSupportedException("CONVERT " + args[0]);
            }
        }
    }
}
