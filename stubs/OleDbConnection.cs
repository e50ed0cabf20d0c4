// Stand-in for the Jet OLE DB provider (Microsoft.Jet.OLEDB.4.0), which cannot be had off Windows
// and which Mono's System.Data.OleDb does not implement. It opens the file named by the
// connection string's Data Source, found beside the program, as a SQLite database through Mono's
// provider Mono.Data.Sqlite, and runs there the Jet SQL that AccessSyntaxHelper emits, rewritten
// into SQLite's form. It holds only what LinqToSql calls.
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Data.OleDb
{
	public class OleDbConnection : DbConnection, ICloneable
	{
		private readonly DbConnection connection = DbProviderFactories.GetFactory("Mono.Data.Sqlite").CreateConnection();
		private string connectionString;

		public OleDbConnection(string connectionString)
		{
			ConnectionString = connectionString;
		}

		public override string ConnectionString
		{
			get { return connectionString; }
			set
			{
				connectionString = value;
				string dataSource = (string)new DbConnectionStringBuilder { ConnectionString = value }["Data Source"];
				connection.ConnectionString = "Data Source=" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dataSource);
			}
		}

		public override string Database { get { return connection.Database; } }

		public override string DataSource { get { return connection.DataSource; } }

		public override string ServerVersion { get { return connection.ServerVersion; } }

		public override ConnectionState State { get { return connection.State; } }

		public object Clone()
		{
			return new OleDbConnection(connectionString);
		}

		public override void Open()
		{
			connection.Open();
		}

		public override void Close()
		{
			connection.Close();
		}

		public override void ChangeDatabase(string databaseName)
		{
			connection.ChangeDatabase(databaseName);
		}

		protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
		{
			return connection.BeginTransaction(isolationLevel);
		}

		protected override DbCommand CreateDbCommand()
		{
			return new OleDbCommand(this, connection.CreateCommand());
		}
	}

	public class OleDbCommand : DbCommand
	{
		private static readonly Dictionary<string, string> functions = new Dictionary<string, string>
		{
			{ "UCase", "UPPER" }, { "LCase", "LOWER" }, { "Mid", "SUBSTR" }, { "Len", "LENGTH" }, { "InStr", "INSTR" }, { "Nz", "IFNULL" }
		};
		private static readonly Dictionary<string, string> dateParts = new Dictionary<string, string>
		{
			{ "Year", "%Y" }, { "Month", "%m" }, { "Day", "%d" }
		};

		private readonly OleDbConnection owner;
		private readonly DbCommand command;
		private string commandText;

		public OleDbCommand(OleDbConnection owner, DbCommand command)
		{
			this.owner = owner;
			this.command = command;
		}

		/// <summary>
		/// The Jet text is kept as given; SQLite runs it with a leading SELECT TOP n turned into a
		/// LIMIT at the end, and Jet's functions into SQLite's.
		/// </summary>
		public override string CommandText
		{
			get { return commandText; }
			set
			{
				commandText = value;
				string sql = Regex.Replace(value, @"\b(UCase|LCase|Mid|Len|InStr|Nz)\(", m => functions[m.Groups[1].Value] + "(");
				sql = Regex.Replace(sql, @"\bRight\(([^,()]+), ", "SUBSTR($1, -");
				sql = Regex.Replace(sql, @"\b(Year|Month|Day)\(([^()]*)\)", m => "CAST(strftime('" + dateParts[m.Groups[1].Value] + "', " + m.Groups[2].Value + ") AS INTEGER)");
				Match top = Regex.Match(sql, @"^(\s*SELECT\s+(?:DISTINCT\s+)?)TOP\s+(\d+)");
				if (top.Success)
				{
					sql = top.Groups[1].Value + sql.Substring(top.Length) + " LIMIT " + top.Groups[2].Value;
				}
				command.CommandText = sql;
			}
		}

		public override int CommandTimeout { get { return command.CommandTimeout; } set { command.CommandTimeout = value; } }

		public override CommandType CommandType { get { return command.CommandType; } set { command.CommandType = value; } }

		public override bool DesignTimeVisible { get { return false; } set { } }

		public override UpdateRowSource UpdatedRowSource { get { return command.UpdatedRowSource; } set { command.UpdatedRowSource = value; } }

		protected override DbConnection DbConnection { get { return owner; } set { throw new NotSupportedException(); } }

		protected override DbParameterCollection DbParameterCollection { get { return command.Parameters; } }

		protected override DbTransaction DbTransaction { get { return command.Transaction; } set { command.Transaction = value; } }

		public override void Cancel()
		{
			command.Cancel();
		}

		public override void Prepare()
		{
			command.Prepare();
		}

		protected override DbParameter CreateDbParameter()
		{
			return command.CreateParameter();
		}

		protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
		{
			return command.ExecuteReader(behavior);
		}

		public override int ExecuteNonQuery()
		{
			return command.ExecuteNonQuery();
		}

		public override object ExecuteScalar()
		{
			return command.ExecuteScalar();
		}
	}
}
