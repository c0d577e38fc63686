/*
 * Integration tests that call each data operation of the running service through ServiceFixture.
 * They run once for the connection name "mariadb" and once for "postgresql". The operations are
 * open, non-query, scalar, reader, multi-query transaction, adapter fill, schema and update, and
 * command builder. The tests share the cdbc_item table and rely on Items to reset it. The fixture
 * disables parallel runs, so no two tests touch it at once.
 */
using System;
using System.Collections;
using System.Data;
using System.Linq;
using Cdbc.Common.Data.Client;
using Xunit;

namespace CdbcService.Tests
{
	/// <summary>
	/// IClassFixture gives every test of this class one shared service process.
	/// </summary>
	public class JobTests : IClassFixture<ServiceFixture>
	{
		private readonly ServiceFixture f;

		public JobTests(ServiceFixture fixture)
		{
			f = fixture;
		}

		/// <summary>
		/// Indexed by the dialect argument of the theories: 0 is MariaDB syntax and 1 is PostgreSQL
		/// plpgsql. Both define b = a * 2.
		/// </summary>
		private static readonly string[] procedure = {
			"CREATE OR REPLACE PROCEDURE cdbc_double(IN a INT, OUT b INT) BEGIN SET b = a * 2; END",
			"CREATE OR REPLACE PROCEDURE cdbc_double(a integer, OUT b integer) LANGUAGE plpgsql AS $$ BEGIN b := a * 2; END $$" };

		/// <summary>
		/// Table cdbc_item (id primary key, name) holding rows 1 'one' and 2 'two'
		/// </summary>
		private void Items(string db)
		{
			// IF NOT EXISTS lets every test call Items again. The DELETE then clears what earlier
			// tests left behind.
			f.Execute(db, "CREATE TABLE IF NOT EXISTS cdbc_item (id INT PRIMARY KEY, name VARCHAR(20))");
			f.Execute(db, "DELETE FROM cdbc_item");
			// A single multi-row INSERT must report 2 affected rows.
			Assert.Equal(2, f.Execute(db, "INSERT INTO cdbc_item VALUES (1, 'one'), (2, 'two')").numReturn);
		}

		private static DataAdapterCommunicator Adapter(string db, string sql)
		{
			// An empty DataSet gives the service a target to fill.
			return new DataAdapterCommunicator { SelectCommand = ServiceFixture.Command(db, sql), dataSetPara = new DataSet() };
		}

		[Theory, InlineData("mariadb"), InlineData("postgresql")]
		public void Connection_Open_ReturnsServerInfo(string db)
		{
			// ConnectionString is the same connection name as db, which Send also puts into the
			// header's ConnectionToken.
			ConnectionCommunicator conn = f.Call<ConnectionCommunicator>(f.Service.Connection_Open, db, new ConnectionCommunicator { ConnectionString = db });
			Assert.NotEmpty(conn.ServerVersion);
			// These values hold only if the service config points both names at a local database
			// named cdbc.
			Assert.Contains("localhost", conn.DataSource);
			Assert.Equal("cdbc", conn.Database);
		}

		[Theory, InlineData("mariadb", 0), InlineData("postgresql", 1)]
		public void Command_ExecuteNonQuery_ReturnsRowsAndOutputParameters(string db, int dialect)
		{
			Items(db);
			f.Execute(db, procedure[dialect]);
			// b carries Output direction and a DbType so the provider can bind it. The reply's
			// Parameters return its value: 21 * 2 = 42.
			CommandCommunicator cmd = ServiceFixture.Command(db, "cdbc_double",
				new ParameterCommunicator { ParameterName = "a", Value = 21 },
				new ParameterCommunicator { ParameterName = "b", Direction = ParameterDirection.Output, DbType = DbType.Int32 });
			cmd.CommandType = CommandType.StoredProcedure;
			cmd = f.Call<CommandCommunicator>(f.Service.Command_ExecuteNonQuery, db, cmd);
			// Convert.ToInt32 accepts whatever boxed numeric type the provider returns.
			Assert.Equal(42, Convert.ToInt32(cmd.Parameters[1].Value));
		}

		[Theory, InlineData("mariadb"), InlineData("postgresql")]
		public void Command_ExecuteScalar_ReturnsFirstValue(string db)
		{
			// The scalar's boxed integer type depends on the provider, so it is converted before
			// comparing.
			Assert.Equal(42, Convert.ToInt32(f.Scalar(db, "SELECT 41 + 1")));
		}

		[Theory, InlineData("mariadb"), InlineData("postgresql")]
		public void Command_ExecuteDbDataReader_ReturnsRows(string db)
		{
			Items(db);
			CommandCommunicator cmd = f.Call<CommandCommunicator>(f.Service.Command_ExecuteDbDataReader, db, ServiceFixture.Command(db, "SELECT id, name FROM cdbc_item ORDER BY id"));
			DataTable table = cmd.datasetResult.Tables[0];
			Assert.Equal(new object[] { "one", "two" }, table.Rows.Cast<DataRow>().Select(r => r["name"]));
		}

		[Theory, InlineData("mariadb"), InlineData("postgresql")]
		public void CommandCollection_ExecuteMultiQuery_CommitsAllOrNone(string db)
		{
			Items(db);
			ArrayList commands = new ArrayList {
				ServiceFixture.Command(db, "INSERT INTO cdbc_item VALUES (3, 'three')"),
				ServiceFixture.Command(db, "UPDATE cdbc_item SET name = 'uno' WHERE id = 1") };
			// Replies arrive in command order. The UPDATE at index 1 touches exactly the row with
			// id 1.
			ArrayList replies = f.Call<ArrayList>(f.Service.CommandCollection_ExecuteMultiQuery, db, commands);
			Assert.Equal(1, ((CommandCommunicator)replies[1]).numReturn);
			// 2 rows from Items plus the 1 inserted gives 3.
			Assert.Equal(3, Convert.ToInt32(f.Scalar(db, "SELECT COUNT(*) FROM cdbc_item")));

			commands = new ArrayList {
				ServiceFixture.Command(db, "INSERT INTO cdbc_item VALUES (4, 'four')"),
				ServiceFixture.Command(db, "INSERT INTO cdbc_item VALUES (1, 'duplicate key')") };
			// The row 4 insert succeeds, then id 1 collides with the primary key. Send returns
			// false rather than throwing.
			Assert.False(f.Send(f.Service.CommandCollection_ExecuteMultiQuery, db, commands, out _));
			// The count is still 3, so the already executed insert of 4 was rolled back with the
			// failing one.
			Assert.Equal(3, Convert.ToInt32(f.Scalar(db, "SELECT COUNT(*) FROM cdbc_item")));
		}

		[Theory, InlineData("mariadb"), InlineData("postgresql")]
		public void DataAdapter_Fill_DefaultAndNamedTable(string db)
		{
			Items(db);
			DataAdapterCommunicator adapter = f.Call<DataAdapterCommunicator>(f.Service.DataAdapter_Fill, db, Adapter(db, "SELECT * FROM cdbc_item"));
			Assert.Equal(2, adapter.numReturn);
			// Without srcTable, the fill lands in the adapter's default table name "Table".
			Assert.Equal(2, adapter.dataSetPara.Tables["Table"].Rows.Count);

			adapter = Adapter(db, "SELECT * FROM cdbc_item WHERE id = 2");
			// srcTable names the table that the filled rows go into.
			adapter.srcTable = "items";
			adapter = f.Call<DataAdapterCommunicator>(f.Service.DataAdapter_Fill, db, adapter);
			Assert.Equal("two", adapter.dataSetPara.Tables["items"].Rows[0]["name"]);
		}

		[Theory, InlineData("mariadb"), InlineData("postgresql")]
		public void DataAdapter_MultiFill_FillsEachNamedTable(string db)
		{
			Items(db);
			// The three arrays pair by index: command i fills table srcTableCollection[i] and
			// reports into numReturnCollection[i], which is sized to the command count.
			DataAdapterCommunicator adapter = new DataAdapterCommunicator {
				dataSetPara = new DataSet(),
				SelectCommandCollection = new[] { ServiceFixture.Command(db, "SELECT * FROM cdbc_item"), ServiceFixture.Command(db, "SELECT 'x' AS y") },
				srcTableCollection = new[] { "items", "other" },
				numReturnCollection = new int[2] };
			adapter = f.Call<DataAdapterCommunicator>(f.Service.DataAdapter_MultiFill, db, adapter);
			// 2 rows from cdbc_item, then 1 row from the constant SELECT.
			Assert.Equal(new[] { 2, 1 }, adapter.numReturnCollection);
			Assert.Equal("x", adapter.dataSetPara.Tables["other"].Rows[0]["y"]);
		}

		[Theory, InlineData("mariadb"), InlineData("postgresql")]
		public void DataAdapter_FillSchema_ReturnsColumnsAndKey(string db)
		{
			Items(db);
			DataAdapterCommunicator adapter = Adapter(db, "SELECT * FROM cdbc_item");
			adapter.dataTablePara = new DataTable();
			// SchemaType.Source keeps the column names as the database reports them. The result
			// comes back in dataTableReturn with columns, the key from the table definition, and
			// no rows.
			adapter.SchemaType = SchemaType.Source;
			DataTable table = f.Call<DataAdapterCommunicator>(f.Service.DataAdapter_FillSchema, db, adapter).dataTableReturn;
			Assert.Equal(new[] { "id", "name" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
			Assert.Equal("id", table.PrimaryKey.Single().ColumnName);
			Assert.Equal(0, table.Rows.Count);
		}

		[Theory, InlineData("mariadb"), InlineData("postgresql")]
		public void DataAdapter_Update_WritesDataSetAndDataTableChanges(string db)
		{
			Items(db);
			// Rows returned by Fill are Unchanged, so only the edits below count as changes.
			DataSet data = f.Call<DataAdapterCommunicator>(f.Service.DataAdapter_Fill, db, Adapter(db, "SELECT * FROM cdbc_item")).dataSetPara;
			data.Tables[0].Rows[0]["name"] = "uno";
			data.Tables[0].Rows.Add(3, "three");
			DataAdapterCommunicator adapter = Adapter(db, "SELECT * FROM cdbc_item");
			adapter.dataSetPara = data;
			// With haveCommandBuilder the service derives the update and insert statements from
			// SelectCommand. One modified row plus one added row gives 2.
			adapter.haveCommandBuilder = true;
			Assert.Equal(2, f.Call<DataAdapterCommunicator>(f.Service.DataAdapter_Update, db, adapter).numReturn);
			Assert.Equal("uno", f.Scalar(db, "SELECT name FROM cdbc_item WHERE id = 1"));

			// AcceptChanges makes all three rows Unchanged. The next update therefore sends only
			// the delete of row index 2 (id 3), leaving 3 - 1 = 2 rows.
			data.AcceptChanges();
			data.Tables[0].Rows[2].Delete();
			adapter.dataTablePara = data.Tables[0];
			// DataTableUpdate makes the service update dataTablePara instead of dataSetPara.
			adapter.updateType = DataAdapterCommunicator.UpdateType.DataTableUpdate;
			Assert.Equal(1, f.Call<DataAdapterCommunicator>(f.Service.DataAdapter_Update, db, adapter).numReturn);
			Assert.Equal(2, Convert.ToInt32(f.Scalar(db, "SELECT COUNT(*) FROM cdbc_item")));

			// an adapter with only its own insert command
			adapter = new DataAdapterCommunicator { InsertCommand = ServiceFixture.Command(db, "INSERT INTO cdbc_item VALUES (4, 'four')"),
				dataTablePara = data.Tables[0].Clone(), updateType = DataAdapterCommunicator.UpdateType.DataTableUpdate };
			// Clone copies the schema without rows, so this Added row is the only change. The
			// fixed INSERT runs once, giving 1.
			adapter.dataTablePara.Rows.Add(4, "four");
			Assert.Equal(1, f.Call<DataAdapterCommunicator>(f.Service.DataAdapter_Update, db, adapter).numReturn);
		}

		[Theory, InlineData("mariadb"), InlineData("postgresql")]
		public void CommandBuilder_GetCommand_GeneratesInsertUpdateDelete(string db)
		{
			Items(db);
			// The test runs once per member of the enum. A member named, for example,
			// UpdateCommand must yield text starting with UPDATE.
			foreach (CommandBuilderCommunicator.CommandType type in Enum.GetValues<CommandBuilderCommunicator.CommandType>()) {
				CommandBuilderCommunicator builder = new CommandBuilderCommunicator { DataAdapter = Adapter(db, "SELECT * FROM cdbc_item"), CommandTypeToGet = type };
				CommandCommunicator cmd = f.Call<CommandBuilderCommunicator>(f.Service.CommandBuilder_GetCommand, db, builder).cmdReturn;
				Assert.StartsWith(type.ToString().Replace("Command", "").ToUpper(), cmd.CommandText);
				Assert.Contains("cdbc_item", cmd.CommandText);
				// Generated statements take their row values through parameters, so the list
				// cannot be empty.
				Assert.NotEmpty(cmd.Parameters);
			}
		}

		[Theory, InlineData("mariadb", 0), InlineData("postgresql", 1)]
		public void CommandBuilder_DeriveParameters_ReturnsProcedureParameters(string db, int dialect)
		{
			f.Execute(db, procedure[dialect]);
			CommandCommunicator cmd = ServiceFixture.Command(db, "cdbc_double");
			cmd.CommandType = CommandType.StoredProcedure;
			// A procedure that does not exist makes each derive call on it fail.
			CommandCommunicator unknown = ServiceFixture.Command(db, "cdbc_nosuch");
			unknown.CommandType = CommandType.StoredProcedure;
			CommandCommunicator derived = null;
			// past the pool size (100): each call, failed or not, must give its connection back
			for (int i = 0; i < 101; i++) {
				// The failure comes back as false rather than an exception, so the loop goes on
				// for 101 rounds of two calls each.
				Assert.False(f.Send(f.Service.CommandBuilder_DeriveParameters, db, unknown, out _));
				derived = f.Call<CommandCommunicator>(f.Service.CommandBuilder_DeriveParameters, db, cmd);
			}
			// Parameters come back in declaration order: a as input, b as output.
			Assert.Equal(new ParameterDirection?[] { ParameterDirection.Input, ParameterDirection.Output }, derived.Parameters.Select(p => p.Direction));
			// EndsWith accepts a prefix the provider may put before the name.
			Assert.EndsWith("b", derived.Parameters[1].ParameterName);
		}

		[Fact]
		public void IsSupportedClientVersion_ComparesMajorMinor()
		{
			string serviceVersion = null;
			Assert.True(f.Service.IsSupportedClientVersion("1.0.9", ref serviceVersion));
			Assert.Equal("1.0.0.0", serviceVersion);
			// 1.1 differs in minor and is refused.
			Assert.False(f.Service.IsSupportedClientVersion("1.1", ref serviceVersion));
		}
	}
}
