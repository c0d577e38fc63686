/*
 * Server-side handler that takes a client's serialized request as a byte array, runs it against a
 * database and writes the reply back into the same array. Each public operation decodes a
 * communicator object using svcInfo's compression, encryption and AES settings. It then rebuilds
 * provider ADO.NET objects through the abstract conversion methods that subclasses implement, and
 * checks the SQL with SqlBlocker before anything runs. After executing, it copies results into the
 * communicator and re-serializes it. The command methods open through OpenDb and close in a
 * finally through CloseDb, while the adapter methods leave the connection to the adapter.
 */
using System.Data.Common;
using System.Data;

using Oracle.ManagedDataAccess.Client;
using MySql.Data.MySqlClient;
using Npgsql;
using System.Data.SqlClient;

using log4net;
using System;

using Cdbc.Common.Data.Client;
using Cdbc.Common.Utils;
using Cdbc.Common.Data.Type;

using CdbcServiceUtils.Common;
using CdbcServiceUtils.Config;
using System.Configuration;

namespace CdbcServiceUtils.Data
{
	public abstract class DbService
	{
		/// <summary>
		/// Supplies the product type, the compression and encryption flags, the AES key and IV, and
		/// the context passed to SqlBlocker. Every public operation dereferences it, so it must be
		/// assigned before any of them runs; the parameterless constructor leaves it null.
		/// </summary>
		protected ServiceInfo svcInfo;

		/// <summary>
		/// The system log gets configuration and unknown-type errors. The audit log gets connection
		/// open and close at Debug level and each executed statement at Info level, with svcInfo's
		/// text appended.
		/// </summary>
		protected static readonly ILog loggerSystem = LogManager.GetLogger(ServiceConsts.SystemLogName);
		protected static readonly ILog loggerAudit = LogManager.GetLogger(ServiceConsts.AuditLogName);

		protected DbService ()
		{
		}

		protected DbService (ServiceInfo svcInfo)
		{
			this.svcInfo = svcInfo;
		}


		/// <summary>
		/// Selects the provider branch in the switch statements below. Those branches cast the
		/// objects from the FromComm methods to Oracle, MySQL, Npgsql or SqlClient types, so a
		/// subclass must return the type matching this value.
		/// </summary>
		private DatabaseProductType DatabaseProduct
		{
			get { return svcInfo.DatabaseProduct; }
		}

		/// <summary>
		/// Opens a connection only long enough to read ServerVersion, DataSource and Database into
		/// the communicator, then closes it; no connection outlives the call.
		/// </summary>
		public void Connection_Open(ref byte[] byteConn)
		{
			ConnectionCommunicator connComm = CdbcUtils.DeserializerBytes<ConnectionCommunicator>(byteConn, svcInfo.Compress, svcInfo.Encrypt, svcInfo.AesKey, svcInfo.AesIV);


			DbConnection connDb = DbConnectionFromComm(connComm);


			//Open DB
			try {
				OpenDb(connDb, connComm);
				// Runs inside the try, before the finally closes the connection, so the values are
				// read while it is still open.
				CopyConnectionReturnValues(connDb, connComm);
			} finally {
				// The finally closes the connection even when Open or the copy throws. In that
				// case the exception propagates and byteConn is left as the request bytes.
				CloseDb(connDb);
			}



			// Reassigning the ref parameter is how the reply reaches the caller. It uses the same
			// settings as the decode, so both sides must agree on them.
			byteConn = CdbcUtils.SerializerBytes(connComm, svcInfo.Compress, svcInfo.Encrypt, svcInfo.AesKey, svcInfo.AesIV); 



		}
		/// <summary>
		/// Opens only a Closed connection; a connection in any other state is left alone and
		/// nothing is logged. The logged connection string is the value the client sent.
		/// </summary>
		protected virtual void OpenDb (DbConnection conn, ConnectionCommunicator connComm)
		{
			if (conn.State == ConnectionState.Closed) {
				conn.Open ();
				loggerAudit.DebugFormat ("DB opened. (connectionString={0} {1})",connComm.ConnectionString,svcInfo.ToString());
			}
		}

		/// <summary>
		/// Closes any connection not already Closed, so calling it twice or on an unopened
		/// connection is harmless.
		/// </summary>
		protected void CloseDb (DbConnection conn)
		{

			if (conn.State != System.Data.ConnectionState.Closed) {
				conn.Close ();
				loggerAudit.DebugFormat ("DB Closed. ({0})",svcInfo.ToString ());
			}
		}

		/// <summary>
		/// Runs several selects into one shared DataSet. SelectCommandCollection,
		/// srcTableCollection and numReturnCollection are read by the same index, so the last two
		/// must be at least as long as the first. For example, two selects with tables "A" and "B"
		/// that return 3 and 5 rows leave numReturnCollection[0]=3 and [1]=5.
		/// </summary>
		public void DataAdapter_MultiFill (ref byte[] byteAdapter)
		{
			DataAdapterCommunicator adapComm = CdbcUtils.DeserializerBytes<DataAdapterCommunicator>(byteAdapter, svcInfo.Compress, svcInfo.Encrypt, svcInfo.AesKey, svcInfo.AesIV);

			DbDataAdapter adapDb = DbDataAdapterFromComm (adapComm);

			for (int i = 0; i < adapComm.SelectCommandCollection.Length; i++) {

				//SelectCommand
				adapDb.SelectCommand = DbCommandFromComm (adapComm.SelectCommandCollection [i]);
				// Each command is checked just before its own Fill. If a later command is denied,
				// the exception escapes after earlier fills have already run, and nothing is
				// serialized back.
				if (SqlBlocker.IsDenyCommand (adapDb.SelectCommand, svcInfo)) {
					throw new CdbcException (ServiceConsts.ExceptionMessageDeniedSql);
				}

				// No OpenDb here: DbDataAdapter.Fill opens a closed connection itself and closes
				// it again afterwards. The return value is the number of rows added or refreshed
				// for that table.
				adapComm.numReturnCollection [i] = adapDb.Fill (adapComm.dataSetPara, adapComm.srcTableCollection [i]);

				loggerAudit.InfoFormat ("DataAdapter_MultiFill. (SelectCommand={0} {1})",adapDb.SelectCommand.CommandText,svcInfo.ToString());
			}


			byteAdapter = CdbcUtils.SerializerBytes(adapComm, svcInfo.Compress, svcInfo.Encrypt, svcInfo.AesKey, svcInfo.AesIV); 


		}
		/// <summary>
		/// Fills the client's DataSet using the select command that DbDataAdapterFromComm put on
		/// the adapter, storing the row count in numReturn.
		/// </summary>
		public void DataAdapter_Fill(ref byte[] byteAdapter)
		{
			DataAdapterCommunicator adapComm = CdbcUtils.DeserializerBytes<DataAdapterCommunicator>(byteAdapter, svcInfo.Compress, svcInfo.Encrypt, svcInfo.AesKey, svcInfo.AesIV);

			DbDataAdapter adapDb = DbDataAdapterFromComm (adapComm);



			//SelectCommand
			if (SqlBlocker.IsDenyCommand (adapDb.SelectCommand, svcInfo)) {
				throw new CdbcException (ServiceConsts.ExceptionMessageDeniedSql);
			}


			// An empty srcTable uses the adapter's default table mapping; any other value names
			// the target table in the DataSet.
			if (adapComm.srcTable == string.Empty) {

				adapComm.numReturn = adapDb.Fill (adapComm.dataSetPara);
			} else {

				adapComm.numReturn = adapDb.Fill (adapComm.dataSetPara, adapComm.srcTable);
			}


			loggerAudit.InfoFormat ("DataAdapter_Fill. (SelectCommand={0} {1})", adapDb.SelectCommand.CommandText,svcInfo.ToString());



			byteAdapter = CdbcUtils.SerializerBytes(adapComm, svcInfo.Compress, svcInfo.Encrypt, svcInfo.AesKey, svcInfo.AesIV); 


		}
		/// <summary>
		/// Builds schema only, without rows, into dataTablePara. SchemaType must be set, since
		/// .Value on an empty nullable throws InvalidOperationException.
		/// </summary>
		public void DataAdapter_FillSchema(ref byte[] byteAdapter)
		{
			DataAdapterCommunicator adapComm = CdbcUtils.DeserializerBytes<DataAdapterCommunicator>(byteAdapter, svcInfo.Compress, svcInfo.Encrypt, svcInfo.AesKey, svcInfo.AesIV);

			DbDataAdapter adapDb = DbDataAdapterFromComm (adapComm);


			//SelectCommand
			if (SqlBlocker.IsDenyCommand (adapDb.SelectCommand, svcInfo)) {
				throw new CdbcException (ServiceConsts.ExceptionMessageDeniedSql);
			}

			// The table FillSchema returns is stored separately in dataTableReturn so the client
			// gets it back alongside the parameter table.
			adapComm.dataTableReturn = adapDb.FillSchema (adapComm.dataTablePara, adapComm.SchemaType.Value);

			loggerAudit.InfoFormat ("DataAdapter_FillSchema. (SelectCommand={0} {1})", adapDb.SelectCommand.CommandText,svcInfo.ToString());



			byteAdapter = CdbcUtils.SerializerBytes(adapComm, svcInfo.Compress, svcInfo.Encrypt, svcInfo.AesKey, svcInfo.AesIV); 



		}
		/// <summary>
		/// Writes changed rows back to the database. The client chooses between a DataSet and a
		/// DataTable, and may ask for a command builder to generate the write statements.
		/// </summary>
		public void DataAdapter_Update (ref byte[] byteAdapter)
		{
			DataAdapterCommunicator adapComm = CdbcUtils.DeserializerBytes<DataAdapterCommunicator>(byteAdapter, svcInfo.Compress, svcInfo.Encrypt, svcInfo.AesKey, svcInfo.AesIV);
			DbDataAdapter adapDb = DbDataAdapterFromComm (adapComm);



			// The builder instance is not kept. Constructing it attaches it to the adapter, which
			// lets the builder supply missing insert, update and delete statements during Update.
			if (adapComm.haveCommandBuilder) {

				switch (DatabaseProduct) {
					case DatabaseProductType.Oracle:
						new OracleCommandBuilder ((OracleDataAdapter)adapDb);
						break;

					case DatabaseProductType.MySQL:
						new MySqlCommandBuilder ((MySqlDataAdapter)adapDb);
						break;

					case DatabaseProductType.PostgreSQL:
						new NpgsqlCommandBuilder ((NpgsqlDataAdapter)adapDb);
						break;

					case DatabaseProductType.SQLServer:
						new SqlCommandBuilder ((SqlDataAdapter)adapDb);
						break;

					default:
						loggerSystem.ErrorFormat ("Unkonw database type");
						// Reached when DatabaseProduct is none of the four known products; the
						// update is abandoned before any row is written.
						throw new CdbcException ("Unkonw database type");
				}

			}


			//SelectCommand,UpdateCommand,InsertCommand,DeleteCommand
			if (SqlBlocker.IsDenyCommand (adapDb.SelectCommand, svcInfo) || SqlBlocker.IsDenyCommand (adapDb.UpdateCommand, svcInfo) ||
			    SqlBlocker.IsDenyCommand (adapDb.InsertCommand, svcInfo) || SqlBlocker.IsDenyCommand (adapDb.DeleteCommand, svcInfo)) {
				// All four adapter commands are checked before Update, so one denied statement
				// rejects the whole batch before any row changes.
				throw new CdbcException (ServiceConsts.ExceptionMessageDeniedSql);
			}


			// Any updateType other than these two runs no update and leaves numReturn as sent, yet
			// the call still logs and serializes a reply.
			if (adapComm.updateType == DataAdapterCommunicator.UpdateType.DataSetUpdate) {

				adapComm.numReturn = adapDb.Update (adapComm.dataSetPara);


			} else if (adapComm.updateType == DataAdapterCommunicator.UpdateType.DataTableUpdate) {

				adapComm.numReturn = adapDb.Update (adapComm.dataTablePara);

			} 


			// The null-conditional is used because an update-only adapter may carry no
			// SelectCommand.
			loggerAudit.InfoFormat ("DataAdapter_Update. (SelectCommand={0} updateType={1} {2})", adapDb.SelectCommand?.CommandText, adapComm.updateType,svcInfo.ToString());



			byteAdapter = CdbcUtils.SerializerBytes(adapComm, svcInfo.Compress, svcInfo.Encrypt, svcInfo.AesKey, svcInfo.AesIV); 
		}
		/// <summary>
		/// Fills a stored procedure command's parameter list from database metadata. That needs an
		/// open connection, so the derive call sits between OpenDb and the CloseDb in the finally.
		/// </summary>
		public void CommandBuilder_DeriveParameters(ref byte[] byteCmd)
		{
			CommandCommunicator cmdComm = CdbcUtils.DeserializerBytes<CommandCommunicator>(byteCmd, svcInfo.Compress, svcInfo.Encrypt, svcInfo.AesKey, svcInfo.AesIV);
			DbCommand cmd = DbCommandFromComm (cmdComm);


			//deny command block
			if (SqlBlocker.IsDenyCommand (cmd, svcInfo)) {
				throw new CdbcException (ServiceConsts.ExceptionMessageDeniedSql);
			}



			try {
				//Open DB
				OpenDb (cmd.Connection, cmdComm.Connection);


				//Drive parameters from the stored  procedure specified in the CommandText of the SqlCommand.
				switch (DatabaseProduct) {
					case DatabaseProductType.Oracle:
						OracleCommandBuilder.DeriveParameters ((OracleCommand)cmd);
						break;

					case DatabaseProductType.MySQL:
						MySqlCommandBuilder.DeriveParameters ((MySqlCommand)cmd);
						break;

					case DatabaseProductType.PostgreSQL:
						NpgsqlCommandBuilder.DeriveParameters ((NpgsqlCommand)cmd);
						break;

					case DatabaseProductType.SQLServer:
						SqlCommandBuilder.DeriveParameters ((SqlCommand)cmd);
						break;

					default:
						// An unknown product throws inside the try, so the finally still closes
						// the connection.
						throw new CdbcException ("Unkonw databse type");
				}
			} finally {
				CloseDb (cmd.Connection);
			}

			// Logged after closing but before the next line replaces cmdComm, because it reads the
			// connection string from the request object.
			loggerAudit.InfoFormat ("CommandBuilder_DeriveParameters. (connectionString={0} Command={1} {2})", cmdComm.Connection.ConnectionString,cmd.CommandText,svcInfo.ToString());


			// The reply is whatever DbCommandToComm builds from the derived command, not the
			// request object. Request fields that DbCommandToComm does not set are not returned.
			cmdComm = DbCommandToComm (cmd);




			byteCmd = CdbcUtils.SerializerBytes(cmdComm, svcInfo.Compress, svcInfo.Encrypt, svcInfo.AesKey, svcInfo.AesIV); 


		}

		/// <summary>
		/// For each product the steps are the same: rebuild the provider builder with its adapter,
		/// check the adapter's select, generate the requested insert, update or delete command, and
		/// store its communicator form in cmdReturn.
		/// </summary>
		public void CommandBuilder_GetCommand (ref byte[] byteCmdBuilder)
		{
			CommandBuilderCommunicator cmdBuilderComm = CdbcUtils.DeserializerBytes<CommandBuilderCommunicator>(byteCmdBuilder, svcInfo.Compress, svcInfo.Encrypt, svcInfo.AesKey, svcInfo.AesIV);



			switch (DatabaseProduct) {
			case DatabaseProductType.Oracle:
				OracleCommandBuilder cmdBuilderOra = (OracleCommandBuilder)DbCommandBuilderFromComm (cmdBuilderComm);


				//SelectCommand
				if (SqlBlocker.IsDenyCommand (cmdBuilderOra.DataAdapter.SelectCommand, svcInfo)) {
					throw new CdbcException (ServiceConsts.ExceptionMessageDeniedSql);
				}


				switch (cmdBuilderComm.CommandTypeToGet) {
					case CommandBuilderCommunicator.CommandType.InsertCommand:

						cmdBuilderComm.cmdReturn = DbCommandToComm(cmdBuilderOra.GetInsertCommand ());
						break;

					case CommandBuilderCommunicator.CommandType.UpdateCommand:

						cmdBuilderComm.cmdReturn = DbCommandToComm(cmdBuilderOra.GetUpdateCommand ());
						break;

					case CommandBuilderCommunicator.CommandType.DeleteCommand:

						cmdBuilderComm.cmdReturn = DbCommandToComm(cmdBuilderOra.GetDeleteCommand ());
						break;

					default: 
						// An unsupported CommandTypeToGet throws before cmdReturn is set, so
						// nothing is serialized back.
						throw new CdbcException ("Unkonw CommandType");

				}

				break;
			case DatabaseProductType.MySQL:
				MySqlCommandBuilder cmdBuilderMySql = (MySqlCommandBuilder)DbCommandBuilderFromComm (cmdBuilderComm);



				//SelectCommand
				if (SqlBlocker.IsDenyCommand (cmdBuilderMySql.DataAdapter.SelectCommand, svcInfo)) {
					throw new CdbcException (ServiceConsts.ExceptionMessageDeniedSql);
				}


				switch (cmdBuilderComm.CommandTypeToGet) {
					case CommandBuilderCommunicator.CommandType.InsertCommand:

						cmdBuilderComm.cmdReturn = DbCommandToComm(cmdBuilderMySql.GetInsertCommand ());
						break;

					case CommandBuilderCommunicator.CommandType.UpdateCommand:

						cmdBuilderComm.cmdReturn = DbCommandToComm(cmdBuilderMySql.GetUpdateCommand ());
						break;

					case CommandBuilderCommunicator.CommandType.DeleteCommand:

						cmdBuilderComm.cmdReturn = DbCommandToComm(cmdBuilderMySql.GetDeleteCommand ());
						break;

					default: 
						throw new CdbcException ("Unkonw CommandType");

				}

				break;


			case DatabaseProductType.PostgreSQL:
				NpgsqlCommandBuilder cmdBuilderNp = (NpgsqlCommandBuilder)DbCommandBuilderFromComm (cmdBuilderComm);



				//SelectCommand
				if (SqlBlocker.IsDenyCommand (cmdBuilderNp.DataAdapter.SelectCommand, svcInfo)) {
					throw new CdbcException (ServiceConsts.ExceptionMessageDeniedSql);
				}


				switch (cmdBuilderComm.CommandTypeToGet) {
					case CommandBuilderCommunicator.CommandType.InsertCommand:

						cmdBuilderComm.cmdReturn = DbCommandToComm(cmdBuilderNp.GetInsertCommand ());
						break;

					case CommandBuilderCommunicator.CommandType.UpdateCommand:

						cmdBuilderComm.cmdReturn = DbCommandToComm(cmdBuilderNp.GetUpdateCommand ());
						break;

					case CommandBuilderCommunicator.CommandType.DeleteCommand:

						cmdBuilderComm.cmdReturn = DbCommandToComm(cmdBuilderNp.GetDeleteCommand ());
						break;

					default: 
						throw new CdbcException ("Unkonw CommandType");

				}

				break;

			case DatabaseProductType.SQLServer:
				SqlCommandBuilder cmdBuilderSql = (SqlCommandBuilder)DbCommandBuilderFromComm (cmdBuilderComm);



				//SelectCommand
				if (SqlBlocker.IsDenyCommand (cmdBuilderSql.DataAdapter.SelectCommand, svcInfo)) {
					throw new CdbcException (ServiceConsts.ExceptionMessageDeniedSql);
				}

				switch (cmdBuilderComm.CommandTypeToGet) {
					case CommandBuilderCommunicator.CommandType.InsertCommand:

						cmdBuilderComm.cmdReturn = DbCommandToComm(cmdBuilderSql.GetInsertCommand ());
						break;

					case CommandBuilderCommunicator.CommandType.UpdateCommand:

						cmdBuilderComm.cmdReturn = DbCommandToComm(cmdBuilderSql.GetUpdateCommand ());
						break;

					case CommandBuilderCommunicator.CommandType.DeleteCommand:

						cmdBuilderComm.cmdReturn = DbCommandToComm(cmdBuilderSql.GetDeleteCommand ());
						break;

					default: 
						throw new CdbcException ("Unkonw CommandType");

				}

				break;



			default: 
				// Reached for a product outside the four cases; the ref array keeps the request
				// bytes.
				throw new CdbcException ("Unkonw databse type");



			}
				
			byteCmdBuilder = CdbcUtils.SerializerBytes(cmdBuilderComm, svcInfo.Compress, svcInfo.Encrypt, svcInfo.AesKey, svcInfo.AesIV); 




		}

		/// <summary>
		/// Stores the first column of the first row in objReturn. Unlike the reader and non-query
		/// paths, it does not copy output parameters back. It returns true whenever it returns;
		/// failures surface as exceptions.
		/// </summary>
		public bool Command_ExecuteScalar(ref byte[] byteCommand)
		{

			CommandCommunicator cmdComm = CdbcUtils.DeserializerBytes<CommandCommunicator>(byteCommand, svcInfo.Compress, svcInfo.Encrypt, svcInfo.AesKey, svcInfo.AesIV);
			DbCommand cmd = DbCommandFromComm (cmdComm);


			//Access control
			if (SqlBlocker.IsDenyCommand (cmd, svcInfo)) {
				throw new CdbcException (ServiceConsts.ExceptionMessageDeniedSql);
			}


			//Execute
			try {

				//Open DB
				OpenDb (cmd.Connection, cmdComm.Connection);


				//Execute
				cmdComm.objReturn = cmd.ExecuteScalar ();


				loggerAudit.InfoFormat("Command_ExecuteScalar. (connectionString={0} Command={1} {2})", cmdComm.Connection.ConnectionString, cmd.CommandText,svcInfo.ToString ());


			} finally {

				//Close DB
				CloseDb (cmd.Connection);
			}



			byteCommand = CdbcUtils.SerializerBytes(cmdComm, svcInfo.Compress, svcInfo.Encrypt, svcInfo.AesKey, svcInfo.AesIV);






			return true;



		}







		/// <summary>
		/// Virtual so a subclass can replace the reader path. The whole result is materialized into
		/// one DataTable inside a new DataSet, since a live reader cannot be serialized back to the
		/// client.
		/// </summary>
		public virtual bool Command_ExecuteDbDataReader(ref byte[] byteCommand)
		{

			CommandCommunicator cmdComm = CdbcUtils.DeserializerBytes<CommandCommunicator>(byteCommand, svcInfo.Compress, svcInfo.Encrypt, svcInfo.AesKey, svcInfo.AesIV);
			DbCommand cmd = DbCommandFromComm (cmdComm);

			if (SqlBlocker.IsDenyCommand (cmd, svcInfo)) {
				throw new CdbcException (ServiceConsts.ExceptionMessageDeniedSql);
			}

			try {

				//Open DB
				OpenDb (cmd.Connection, cmdComm.Connection);



				//when CommandBehavior does't assigned
				DbDataReader reader;
				// CommandBehavior is nullable in the communicator; when absent, the provider's
				// default ExecuteReader is used.
				if (cmdComm.CommandBehavior != null) {

					reader = cmd.ExecuteReader (cmdComm.CommandBehavior.Value);
				} else {

					reader = cmd.ExecuteReader ();
				}



				loggerAudit.InfoFormat ("Command_ExecuteDbDataReader. (connectionString={0} Command={1} {2})", cmdComm.Connection.ConnectionString, cmd.CommandText,svcInfo.ToString());



				cmdComm.datasetResult = new DataSet();

				DataTable table = new DataTable();
				table.Load(reader);
				cmdComm.datasetResult.Tables.Add(table);



				// Output parameter values are copied after Load has consumed the reader's rows.
				this.CopyCommandReturnValues (cmd,cmdComm);



			} finally {

				//Close DB
				this.CloseDb (cmd.Connection);
			}



			byteCommand = CdbcUtils.SerializerBytes(cmdComm, svcInfo.Compress, svcInfo.Encrypt, svcInfo.AesKey, svcInfo.AesIV); 


			return true;

		}

		/// <summary>
		/// Runs an insert, update, delete or DDL statement and returns the affected-row count in
		/// numReturn, along with any output parameter values.
		/// </summary>
		public bool Command_ExecuteNonQuery(ref byte[] byteCommand)
		{


			CommandCommunicator cmdComm = CdbcUtils.DeserializerBytes<CommandCommunicator>(byteCommand, svcInfo.Compress, svcInfo.Encrypt, svcInfo.AesKey, svcInfo.AesIV);
			DbCommand cmd = DbCommandFromComm (cmdComm);
			// The connection is captured once so the finally closes the same object that was
			// opened.
			DbConnection connDb = cmd.Connection;



			if (SqlBlocker.IsDenyCommand (cmd, svcInfo)) {
				throw new CdbcException (ServiceConsts.ExceptionMessageDeniedSql);
			}

			try { 

				//Open DB
				this.OpenDb (connDb, cmdComm.Connection);



				cmdComm.numReturn = cmd.ExecuteNonQuery ();


				loggerAudit.InfoFormat("Command_ExecuteNonQuery. (connectionString={0} Command={1} {2})", cmdComm.Connection.ConnectionString, cmd.CommandText,svcInfo.ToString());



				this.CopyCommandReturnValues (cmd,cmdComm);



				// Serialization happens inside the try here, before the connection is closed. A
				// serialization failure still closes the connection.
				byteCommand = CdbcUtils.SerializerBytes(cmdComm, svcInfo.Compress, svcInfo.Encrypt, svcInfo.AesKey, svcInfo.AesIV); 



			} finally {


				//Close DB
				this.CloseDb (connDb);
			}

			return true;
		}


		/// <summary>
		/// Treats the client's ConnectionString as a key into the service configuration section and
		/// returns the configured string. For example, a client sending "main" gets the
		/// connectionStrings["main"] entry's value.
		/// </summary>
		protected string getConnectionString(ConnectionCommunicator connComm)
		{

			CdbcConfigurationSectionHandler configuration = (CdbcConfigurationSectionHandler)ConfigurationManager.GetSection(ServiceConsts.CdbcServiceConfigSection);

			try
			{
				if (configuration.connectionStrings[connComm.ConnectionString] != null)
				{
					return configuration.connectionStrings[connComm.ConnectionString].ConnectionString;
				}
				else
				{
					// An unknown key throws here; the catch below logs it to the system log and
					// rethrows.
					throw new CdbcException("Invalid connection string.");
				}
			}
			catch (Exception e)
			{
				loggerSystem.Error(e);
				// A bare throw rethrows with the original stack trace. Any exception inside the
				// try, including a missing configuration section, is logged first.
				throw;
			}


		}




		/// <summary>
		/// Subclasses implement these provider-specific conversions between communicator objects
		/// and ADO.NET objects. The public operations depend on them to build connections,
		/// commands, adapters and builders.
		/// </summary>
		public abstract DbParameter DbParameterFromComm (ParameterCommunicator paraComm);
		public abstract ParameterCommunicator DbParameterToComm (DbParameter paraDb);


		public abstract DbCommand DbCommandFromComm (CommandCommunicator cmdComm);
		public abstract CommandCommunicator DbCommandToComm (DbCommand cmd);

		public abstract DbDataAdapter DbDataAdapterFromComm (DataAdapterCommunicator adapComm);

		public abstract DbConnection DbConnectionFromComm (ConnectionCommunicator connComm);
		/// <summary>
		/// The default returns an empty communicator, so commands sent back by
		/// DbCommandPropToCommunicator carry no connection details unless a subclass overrides
		/// this.
		/// </summary>
		public virtual ConnectionCommunicator DbConnectionToComm (DbConnection conn)
		{
			return new ConnectionCommunicator ();
		}


		public abstract DbCommandBuilder DbCommandBuilderFromComm (CommandBuilderCommunicator cmdBuilderComm);

		public abstract bool CommandCollection_ExecuteMultiQuery (ref byte[] byteCmdCollection);



		/// <summary>
		/// Gives the builder a fresh adapter built from the communicator. Quote and separator
		/// values are overridden only when the client sent a non-empty string; for example,
		/// QuotePrefix "[" replaces the default, while "" keeps the provider's own.
		/// </summary>
		protected void CommandBuilderCommunicatorPropToDb (CommandBuilderCommunicator cbComm, DbCommandBuilder cbDb)
		{

			cbDb.DataAdapter = this.DbDataAdapterFromComm (cbComm.DataAdapter);



			cbDb.QuotePrefix = cbComm.QuotePrefix!=string.Empty ? cbComm.QuotePrefix : cbDb.QuotePrefix;
			cbDb.QuoteSuffix = cbComm.QuoteSuffix != string.Empty ? cbComm.QuoteSuffix : cbDb.QuoteSuffix;
			cbDb.SchemaSeparator = cbComm.SchemaSeparator != string.Empty ? cbComm.SchemaSeparator : cbDb.SchemaSeparator;

		}


		protected void CommandCommunicatorPropToDb (CommandCommunicator cmdComm, DbCommand cmd)
		{
			// Each rebuilt command gets its own new connection object, which the calling operation
			// later opens and closes.
			cmd.Connection = DbConnectionFromComm (cmdComm.Connection);

			cmd.CommandType = cmdComm.CommandType;

			cmd.CommandText = cmdComm.CommandText;

			cmd.CommandTimeout = cmdComm.CommandTimeout;

			// When UpdatedRowSource is absent, the provider's default stays in place.
			cmd.UpdatedRowSource = (cmdComm.UpdatedRowSource != null) ? cmdComm.UpdatedRowSource.Value : cmd.UpdatedRowSource;



			// Parameters are added in array order. CopyCommandReturnValues relies on this when it
			// matches parameters by index.
			if (cmdComm.Parameters != null) {
				for (int i = 0; i < cmdComm.Parameters.Length; i++) {

					ParameterCommunicator paraComm = cmdComm.Parameters [i];

					DbParameter paraDb = this.DbParameterFromComm (paraComm);

					cmd.Parameters.Add (paraDb);
				}
			}



		}


		/// <summary>
		/// Reverse of CommandCommunicatorPropToDb. The parameter array is sized to Count and filled
		/// index for index, so positions match the command's parameter collection.
		/// </summary>
		protected void DbCommandPropToCommunicator (DbCommand cmdDb, CommandCommunicator cmdComm)
		{
			cmdComm.Connection = DbConnectionToComm (cmdDb.Connection);


			cmdComm.CommandType = cmdDb.CommandType;

			cmdComm.CommandText = cmdDb.CommandText;


			cmdComm.CommandTimeout = cmdDb.CommandTimeout;


			cmdComm.UpdatedRowSource = cmdDb.UpdatedRowSource;


			if (cmdDb.Parameters != null) {

				cmdComm.Parameters = new ParameterCommunicator[cmdDb.Parameters.Count];

				for (int i = 0; i < cmdDb.Parameters.Count; i++) {

					DbParameter paraDb = cmdDb.Parameters [i];

					ParameterCommunicator paraComm = this.DbParameterToComm (paraDb);

					cmdComm.Parameters [i] = paraComm;
				}

			}



		}


		/// <summary>
		/// Absent nullable fields and an empty SourceColumn leave the provider parameter's defaults
		/// in place. Value is always assigned, even when it is null.
		/// </summary>
		protected void ParameterCommunicatorPropToDb (ParameterCommunicator srcPara, DbParameter destPara)
		{
			destPara.ParameterName = srcPara.ParameterName;


			if (srcPara.Direction != null) {
				destPara.Direction = srcPara.Direction.Value;
			}

			if (srcPara.DbType != null) {
				destPara.DbType = srcPara.DbType.Value;
			}

			if (srcPara.Size != null) {
				destPara.Size = srcPara.Size.Value;
			}

			if (!string.IsNullOrEmpty (srcPara.SourceColumn)) {
				destPara.SourceColumn = srcPara.SourceColumn;
			}

			destPara.Value = srcPara.Value;


		}


		/// <summary>
		/// Only name, direction, DbType and value travel back to the client; Size and SourceColumn
		/// are not copied.
		/// </summary>
		protected void DbParameterPropToCommunicator (DbParameter paraDb, ParameterCommunicator paraComm)
		{
			paraComm.ParameterName = paraDb.ParameterName;


			paraComm.Direction = paraDb.Direction;

			paraComm.DbType = paraDb.DbType;



			paraComm.Value = paraDb.Value;

		}





		/// <summary>
		/// SimplifyReturnValues runs first; then the server metadata is read from the live
		/// connection into the communicator.
		/// </summary>
		protected void CopyConnectionReturnValues (DbConnection connDb, ConnectionCommunicator connComm)
		{
			connComm.SimplifyReturnValues ();
			connComm.ServerVersion = connDb.ServerVersion;
			connComm.DataSource = connDb.DataSource;
			connComm.Database = connDb.Database;


		}

		protected void CopyCommandReturnValues (DbCommand srcCmd, CommandCommunicator destCmd)
		{
			destCmd.SimplifyReturnValues ();

			if (destCmd.Parameters != null) {
				for (int i = 0; i < destCmd.Parameters.Length; i++) {



					if (destCmd.Parameters [i].Direction == ParameterDirection.InputOutput ||
					   destCmd.Parameters [i].Direction == ParameterDirection.Output ||
					    destCmd.Parameters [i].Direction == ParameterDirection.ReturnValue)
						destCmd.Parameters [i].Value = srcCmd.Parameters [i].Value;

				}
			}
		}




	}
}
