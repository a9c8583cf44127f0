/*
 * Tests the provider against the server that PRIRERIA_CONNECTION names, over one connection that
 * the constructor opens and Dispose closes. Before each test the constructor recreates the item
 * table with three rows, where row 2 has a NULL price. Commands bind their values by position,
 * Bound maps parameters to DataRow columns for adapter updates, and Names reads names back in id
 * order, often over a second connection that sees only committed work. Tracing is controlled
 * through process environment variables.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using System.Reflection;
using IBM.Data.Prireria;
using Xunit;

namespace Prireria.Tests
{
	/// <summary>
	/// The provider against the stand-in server that PRIRERIA_CONNECTION names. One class, so that
	/// its tests, which share the table and the process's environment, run one after another.
	/// </summary>
	public sealed class ProviderTests : IDisposable
	{
		private static readonly string ConnectionString = Environment.GetEnvironmentVariable("PRIRERIA_CONNECTION");
		private const string Select = "SELECT id, name, price FROM item ORDER BY id";
		/// <summary>
		/// A field initializer, so each test instance gets its own connection; it is opened in the
		/// constructor.
		/// </summary>
		private readonly IfxConnection connection = new IfxConnection(ConnectionString);

		public ProviderTests()
		{
			connection.Open();
			Execute("DROP TABLE IF EXISTS item");
			Execute("CREATE TABLE item (id INT PRIMARY KEY, name VARCHAR(40), price NUMERIC(10,2))");
			// Nine markers are bound in order: 1.50m goes as decimal text and DBNull as NULL,
			// which leaves row 2 without a price.
			Execute("INSERT INTO item VALUES (?, ?, ?), (?, ?, ?), (?, ?, ?)", 1, "one", 1.50m, 2, "two", DBNull.Value, 3, "three", 3.00m);
		}

		public void Dispose()
		{
			connection.Close();
		}

		private IfxCommand Command(string sql, params object[] values)
		{
			IfxCommand command = new IfxCommand(sql, connection);
			foreach (object value in values)
				command.Parameters.Add(new IfxParameter { Value = value });
			return command;
		}

		private int Execute(string sql, params object[] values)
		{
			return Command(sql, values).ExecuteNonQuery();
		}

		private static string Names(IfxConnection on)
		{
			DataTable table = new DataTable();
			// Reads through the given connection, so with a second connection it shows only
			// committed changes.
			new IfxDataAdapter("SELECT name FROM item ORDER BY id", on).Fill(table);
			return string.Join(",", table.Rows.Cast<DataRow>().Select(row => row[0]));
		}

		private IfxCommand Bound(string sql, params string[] sourceColumns)
		{
			IfxCommand command = new IfxCommand(sql, connection);
			foreach (string column in sourceColumns)
				command.Parameters.Add(new IfxParameter { SourceColumn = column.TrimEnd('^'), SourceVersion = column.EndsWith("^") ? DataRowVersion.Original : DataRowVersion.Current });
			return command;
		}

		[Fact]
		public void ConnectionOpensClosesAndRaisesTheClientsErrors()
		{
			Assert.Equal(ConnectionState.Open, connection.State);
			// The server's syntax-error state arrives in SQLState and its text in Message.
			IfxException error = Assert.Throws<IfxException>(() => Execute("SELEC 1"));
			Assert.Equal("42601", error.SQLState);
			Assert.Contains("syntax error", error.Message);

			connection.Close();
			Assert.Equal(ConnectionState.Closed, connection.State);
			// With a wrong password, Open fails with 08001 and the connection stays Closed.
			IfxConnection refused = new IfxConnection(ConnectionString.Replace("Pwd=prireria", "Pwd=wrong"));
			Assert.Equal("08001", Assert.Throws<IfxException>(() => refused.Open()).SQLState);
			Assert.Equal(ConnectionState.Closed, refused.State);
		}

		[Fact]
		public void FillThroughEachConstructorGivesTheServersTypesAndNulls()
		{
			// All four constructors must give the same result, including the one that is given
			// only a connection string.
			IfxDataAdapter[] adapters =
			{
				new IfxDataAdapter { SelectCommand = new IfxCommand(Select, connection) },
				new IfxDataAdapter(new IfxCommand(Select, connection)),
				new IfxDataAdapter(Select, connection),
				new IfxDataAdapter(Select, ConnectionString),
			};
			foreach (IfxDataAdapter adapter in adapters)
			{
				DataSet data = new DataSet();
				Assert.Equal(3, adapter.Fill(data));
				DataTable table = data.Tables[0];
				// The column types follow the server's: INT becomes int, VARCHAR string, and
				// NUMERIC decimal.
				Assert.Equal(new[] { typeof(int), typeof(string), typeof(decimal) }, table.Columns.Cast<DataColumn>().Select(column => column.DataType));
				Assert.Equal(new object[] { 1, "one", 1.50m }, table.Rows[0].ItemArray);
				Assert.Equal(DBNull.Value, table.Rows[1]["price"]);
			}
		}

		[Fact]
		public void UpdateWritesEachRowThroughItsCommandAndEvents()
		{
			IfxDataAdapter adapter = new IfxDataAdapter(Select, connection);
			adapter.InsertCommand = Bound("INSERT INTO item (id, name) VALUES (?, ?)", "id", "name");
			adapter.UpdateCommand = Bound("UPDATE item SET id = ?, name = ? WHERE id = ?", "id", "name", "id^");
			adapter.DeleteCommand = Bound("DELETE FROM item WHERE id = ?", "id^");
			List<string> updated = new List<string>();
			// Skips the update of row 3, so Update counts 3 rows: the update of row 1, the delete
			// of row 2 and the insert of 4.
			adapter.RowUpdating += (sender, e) => e.Status = (e.StatementType == StatementType.Update) && "skipped".Equals(e.Row["name"]) ? UpdateStatus.SkipCurrentRow : e.Status;
			// Parameters[0] holds the new id for update and insert but the original id for delete,
			// giving 10, 2 and 4.
			adapter.RowUpdated += (sender, e) => updated.Add(e.StatementType + " " + e.RecordsAffected + " " + e.Command.Parameters[0].Value);
			DataTable table = new DataTable();
			adapter.Fill(table);

			table.Rows[0].ItemArray = new object[] { 10, "ten", 1.50m };
			table.Rows[1].Delete();
			table.Rows[2]["name"] = "skipped";
			table.Rows.Add(4, "four");

			Assert.Equal(3, adapter.Update(table));
			Assert.Equal(new[] { "Update 1 10", "Delete 1 2", "Insert 1 4" }, updated);
			// In id order: 3 "three", 4 "four", 10 "ten"; row 2 is gone and "skipped" never
			// reached the server.
			Assert.Equal("three,four,ten", Names(connection));

			// a row gone from the server is not written, and the adapter says so
			Execute("DELETE FROM item WHERE id = ?", 4);
			table.Select("id = 4")[0]["name"] = "gone";
			// The UPDATE matches no row, and the adapter turns zero affected rows into
			// DBConcurrencyException.
			Assert.Throws<DBConcurrencyException>(() => adapter.Update(table));
		}

		[Fact]
		public void InterfaceCommandsTakeOnlyIfxCommands()
		{
			IDbDataAdapter adapter = new IfxDataAdapter();
			IfxCommand command = new IfxCommand(Select, connection);
			foreach (PropertyInfo property in typeof(IDbDataAdapter).GetProperties())
			{
				// Reflection wraps the setter's InvalidCastException in TargetInvocationException,
				// hence the inner exception is checked.
				Exception error = Assert.Throws<TargetInvocationException>(() => property.SetValue(adapter, new OdbcCommand()));
				Assert.IsType<InvalidCastException>(error.InnerException);
				property.SetValue(adapter, command);
				Assert.Same(command, property.GetValue(adapter));
				property.SetValue(adapter, null);
				Assert.Null(property.GetValue(adapter));
			}
		}

		[Fact]
		public void CommandBuilderWritesRowsForAnAdapterWithOnlyASelect()
		{
			IfxDataAdapter adapter = new IfxDataAdapter(Select, connection);
			// The builder attaches itself to the adapter and supplies insert, update and delete
			// commands drawn from the SELECT and the table's key.
			new IfxCommandBuilder(adapter);
			DataTable table = new DataTable();
			adapter.Fill(table);

			table.Rows[0]["name"] = "uno";
			table.Rows[1].Delete();
			table.Rows.Add(4, "four", 4.25m);

			Assert.Equal(3, adapter.Update(table));
			// Id 1 is now "uno", id 2 is deleted, id 3 is unchanged and id 4 is new.
			Assert.Equal("uno,three,four", Names(connection));
		}

		[Fact]
		public void SecondCommandBuilderTakesTheFirstOnesPlace()
		{
			IfxDataAdapter adapter = new IfxDataAdapter(Select, connection);
			new IfxCommandBuilder(adapter);
			// The adapter keeps only this second builder, whose OverwriteChanges puts just the key
			// in each WHERE clause.
			new IfxCommandBuilder(adapter) { ConflictOption = ConflictOption.OverwriteChanges };
			List<string> commands = new List<string>();
			adapter.RowUpdated += (sender, e) => commands.Add(e.Command.CommandText);
			DataTable table = new DataTable();
			adapter.Fill(table);

			table.Rows[0]["name"] = "uno";
			table.Rows[2]["name"] = "tres";

			Assert.Equal(2, adapter.Update(table));
			// the first builder's would compare every column
			string command = "UPDATE item SET name = ? WHERE ((id = ?))";
			Assert.Equal(new[] { command, command }, commands);
			Assert.Equal("uno,two,tres", Names(connection));
		}

		[Fact]
		public void TransactionsCommitRollBackAndEnd()
		{
			using (IfxConnection other = new IfxConnection(ConnectionString))
			{
				other.Open();
				IfxTransaction transaction = connection.BeginTransaction();
				Execute("UPDATE item SET name = ? WHERE id = ?", "uno", 1);
				// The second connection still sees "one" until the commit, proving the update
				// stayed inside the transaction.
				Assert.Equal("one,two,three", Names(other));
				transaction.Commit();
				Assert.Equal("uno,two,three", Names(other));
				// A finished transaction refuses Commit, Rollback and IsolationLevel alike.
				Assert.Contains("completed", Assert.Throws<InvalidOperationException>(() => transaction.Commit()).Message);
				Assert.Contains("completed", Assert.Throws<InvalidOperationException>(() => transaction.Rollback()).Message);
				Assert.Contains("completed", Assert.Throws<InvalidOperationException>(() => transaction.IsolationLevel).Message);

				connection.BeginTransaction();
				// A connection holds only one transaction at a time.
				Assert.Throws<InvalidOperationException>(() => connection.BeginTransaction());
				Execute("DELETE FROM item WHERE id = ?", 1);
				// Closing with a transaction open undoes it, so id 1 remains.
				connection.Close();
				connection.Open();
				transaction = connection.BeginTransaction();
				Execute("DELETE FROM item WHERE id = ?", 2);
				transaction.Rollback();
				// Disposing without Commit rolls back, so id 3 also remains.
				using (connection.BeginTransaction())
					Execute("DELETE FROM item WHERE id = ?", 3);
				Assert.Equal("uno,two,three", Names(other));
			}
		}

		[Fact]
		public void IsolationLevelIsSetOnTheServerOrAskedOfIt()
		{
			using (IfxTransaction transaction = connection.BeginTransaction())
				Assert.Equal(IsolationLevel.ReadCommitted, transaction.IsolationLevel);
			using (IfxTransaction transaction = connection.BeginTransaction(IsolationLevel.Serializable))
			{
				Assert.Equal(IsolationLevel.Serializable, transaction.IsolationLevel);
				// The server itself confirms the level, so it was set on the connection and not
				// only recorded.
				Assert.Equal("serializable", Command("SHOW transaction_isolation").ExecuteScalar());
			}
			// Chaos has no ODBC counterpart and is refused.
			Assert.Throws<ArgumentException>(() => connection.BeginTransaction(IsolationLevel.Chaos));
		}

		[Fact]
		public void LostLinkEndsTheTransaction()
		{
			IfxTransaction transaction = connection.BeginTransaction();
			object pid = Command("SELECT pg_backend_pid()").ExecuteScalar();
			using (IfxConnection other = new IfxConnection(ConnectionString))
			{
				other.Open();
				// The pid is bound as a 64-bit integer, so the CAST gives pg_terminate_backend the
				// INT it takes.
				IfxCommand terminate = new IfxCommand("SELECT pg_terminate_backend(CAST(? AS INT))", other);
				terminate.Parameters.Add(new IfxParameter { Value = pid });
				terminate.ExecuteNonQuery();
			}
			Assert.Throws<IfxException>(() => Execute("SELECT 1"));
			// Every statement after the link is lost must fail, here with a connection-class state
			// starting 08, and the transaction counts as completed.
			Assert.StartsWith("08", Assert.Throws<IfxException>(() => Execute("SELECT 1")).SQLState);
			Assert.Contains("completed", Assert.Throws<InvalidOperationException>(() => transaction.Commit()).Message);
		}

		[Fact]
		public void ValuesKeepTheirTypeAndLengthThroughParametersAndReader()
		{
			Execute("DROP TABLE IF EXISTS sample");
			Execute("CREATE TABLE sample (big BIGINT, real FLOAT8, at TIMESTAMP, data BYTEA, text TEXT, empty INT)");
			// One value for each binding path: a 64-bit integer, a double, a timestamp with
			// fractional seconds, 9000 bytes, 9001 characters including one outside ASCII, and
			// NULL.
			object[] values = { long.MaxValue, 0.25, new DateTime(2026, 12, 13, 11, 51, 20, 125), Enumerable.Range(0, 9000).Select(i => (byte)i).ToArray(), new string('x', 9000) + "é", DBNull.Value };

			Assert.Equal(1, Execute("INSERT INTO sample VALUES (?, ?, ?, ?, ?, ?)", values));

			using (IfxDataReader reader = Command("SELECT * FROM sample").ExecuteReader())
			{
				Assert.True(reader.Read());
				object[] read = new object[reader.FieldCount];
				reader.GetValues(read);
				Assert.Equal(values, read);
				Assert.False(reader.Read());
				// -1 after a SELECT, since no rows were changed.
				Assert.Equal(-1, reader.RecordsAffected);
			}
		}

		[Fact]
		public void TraceWritesEntriesExitsArgumentsAndVariablesByLevel()
		{
			string file = Path.GetTempFileName();
			IfxCommand command = Command(Select);
			try
			{
				Environment.SetEnvironmentVariable("PRIRERIA_TRACEFILE", file);
				using (IfxTransaction transaction = connection.BeginTransaction())
				{
					// Each pass sets the level and then calls the Transaction setter once; the
					// tracer reads the environment again on every call.
					foreach (string level in new[] { null, "1", "2", "3" })
					{
						Environment.SetEnvironmentVariable("PRIRERIA_TRACE", level);
						command.Transaction = transaction;
					}
					Environment.SetEnvironmentVariable("PRIRERIA_TRACE", null);
				}
				string entry = "Entry: IfxCommand.set_Transaction", exit = "Exit: IfxCommand.set_Transaction", argument = "        IBM.Data.Prireria.IfxTransaction";
				// Nothing for the unset level, then entry and exit at level 1, the argument as
				// well at level 2, and the transaction's dump of its variables at level 3.
				Assert.Equal(new[] { entry, exit, entry, argument, exit, entry, argument, "IfxTransaction Class Variables", "        IsolationLevel: Unspecified", "        Autocommit: False", "        Connection: IBM.Data.Prireria.IfxConnection", "End : IfxTransaction Class Variables", exit }, File.ReadAllLines(file));
			}
			finally
			{
				Environment.SetEnvironmentVariable("PRIRERIA_TRACE", null);
				File.Delete(file);
			}
		}

		[Fact]
		public void FactoryThatIfxNmpCfgRegistersMakesTheProvidersClasses()
		{
			string windows = Path.Combine(Path.GetTempPath(), "prireria-" + Guid.NewGuid().ToString("N"));
			IfxNmpCfgTests.LayOut(windows);
			string output;
			// The tool's exit code is not checked; Single fails below if no factory was
			// registered.
			IfxNmpCfgTests.IfxNmpCfg(windows, "-register -ifxpath " + windows, null, out output);
			string type = IfxNmpCfgTests.Values(IfxNmpCfgTests.ConfigFile(windows, "v4.0.30319"), "//add[@invariant='IBM.Data.Prireria']/@type").Single();
			Directory.Delete(windows, true);

			// Loads the type named in machine.config and reads its static Instance field, as
			// DbProviderFactories does.
			DbProviderFactory factory = (DbProviderFactory)Type.GetType(type, true).GetField("Instance").GetValue(null);

			Assert.Same(IfxFactory.Instance, factory);
			Assert.IsType<IfxConnection>(factory.CreateConnection());
			Assert.IsType<IfxCommand>(factory.CreateCommand());
			Assert.IsType<IfxDataAdapter>(factory.CreateDataAdapter());
			Assert.IsType<IfxParameter>(factory.CreateParameter());
			Assert.IsType<IfxCommandBuilder>(factory.CreateCommandBuilder());
		}

		[Fact]
		public void AdapterCommandsCarryTheirCategoryAndDescription()
		{
			PropertyDescriptorCollection properties = TypeDescriptor.GetProperties(typeof(IfxDataAdapter));
			Assert.Equal("Fill", properties["SelectCommand"].Category);
			Assert.Equal("Update", properties["DeleteCommand"].Category);
			// The descriptions come through IfxDescriptionAttribute, which replaces a resource key
			// with its text the first time it is read.
			Assert.Equal("The command that Fill runs to read rows from the database.", properties["SelectCommand"].Description);
			Assert.Equal("The command that Update runs to write an added row into the database.", properties["InsertCommand"].Description);
		}
	}
}
