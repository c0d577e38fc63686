using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.Common;
using System.Collections;
using Cdbc.Common.Data.Client;
using Cdbc.Common.Utils;
using CdbcServiceUtils.Common;

namespace CdbcServiceUtils.Data
{
	/// <summary>
	/// SqlServer access service class
	/// </summary>
	public class SqlServerService : DbService
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public SqlServerService() : base() { }
		public SqlServerService(ServiceInfo svcInfo) : base(svcInfo) { }

		/// <summary>
		/// Convert to SqlParameter from the Parameter communication class
		/// </summary>
		/// <param name="paraComm">Parameter communication class</param>
		/// <returns>SqlParameter</returns>
		public SqlParameter CdbcParameterToSqlServer(ParameterCommunicator paraComm)
		{
			// SqlDbType is set only when the communicator carries one; otherwise the SqlParameter
			// keeps the type it infers from its value or from the copied properties.
			SqlParameter para = new SqlParameter();

			if (paraComm.SqlDbType != null) { para.SqlDbType = (SqlDbType)paraComm.SqlDbType; }
			ParameterCommunicatorPropToDb(paraComm, para);

			return para;
		}

		/// <summary>
		/// Convert to SqlDataAdapter from the DataAdapter communication class
		/// </summary>
		/// <param name="adaptComm">DataAdapter communication class</param>
		/// <returns>SqlDataAdapter</returns>
		protected SqlDataAdapter CdbcDataAdapterToSqlServer(DataAdapterCommunicator adaptComm)
		{
			SqlDataAdapter adapt = new SqlDataAdapter();

			// Each command built here gets its own new, unopened SqlConnection, so the four
			// commands do not share a connection object. The cast holds because DbCommandFromComm
			// in this class always builds a SqlCommand.
			if (adaptComm.SelectCommand != null) { adapt.SelectCommand = (SqlCommand)DbCommandFromComm(adaptComm.SelectCommand); }
			if (adaptComm.UpdateCommand != null) { adapt.UpdateCommand = (SqlCommand)DbCommandFromComm(adaptComm.UpdateCommand); }
			if (adaptComm.InsertCommand != null) { adapt.InsertCommand = (SqlCommand)DbCommandFromComm(adaptComm.InsertCommand); }
			if (adaptComm.DeleteCommand != null) { adapt.DeleteCommand = (SqlCommand)DbCommandFromComm(adaptComm.DeleteCommand); }
			// Copied unchanged. For SqlDataAdapter, 1 disables batching and 0 lets the server take
			// the largest batch it can.
			adapt.UpdateBatchSize = adaptComm.UpdateBatchSize;

			return adapt;
		}

		/// <summary>
		/// Convert to SqlCommand of the DbCommand type from the command communication class
		/// </summary>
		/// <param name="cmdComm">Command communication class</param>
		/// <returns>SqlCommand of the DbCommand type</returns>
		public override DbCommand DbCommandFromComm(CommandCommunicator cmdComm)
		{
			// Every call creates a fresh SqlConnection and does not open it. Callers that need one
			// shared connection, such as CommandCollection_ExecuteMultiQuery, must reassign it
			// before executing.
			SqlCommand cmdSqlSer = new SqlCommand(cmdComm.CommandText, (SqlConnection)DbConnectionFromComm(cmdComm.Connection));

			cmdSqlSer.CommandType = cmdComm.CommandType;

			// A null Parameters array means the command has no parameters. The others are added in
			// array order, which positional parameters rely on.
			if (cmdComm.Parameters != null) {
				for (int i = 0;i < cmdComm.Parameters.Length;i++) {
					ParameterCommunicator paraComm = cmdComm.Parameters[i];

					SqlParameter paraSqlSer = CdbcParameterToSqlServer(paraComm);

					cmdSqlSer.Parameters.Add(paraSqlSer);
				}
			}

			return cmdSqlSer;
		}

		/// <summary>
		/// Convert to SqlDataAdapter of the DbDataAdapter type from the DataAdapter communication class
		/// </summary>
		/// <param name="adaptComm">DataAdapter communication class</param>
		/// <returns>SqlDataAdapter of the DbDataAdapter type</returns>
		public override DbDataAdapter DbDataAdapterFromComm(DataAdapterCommunicator adaptComm)
		{
			return CdbcDataAdapterToSqlServer(adaptComm);
		}

		/// <summary>
		/// Convert to SqlConnection of the DbConnection type from the Connection communication class
		/// </summary>
		/// <param name="connComm">Connection communication class</param>
		/// <returns>SqlConnection of the DbConnection type</returns>
		public override DbConnection DbConnectionFromComm(ConnectionCommunicator connComm)
		{
			SqlConnection conn = new SqlConnection(getConnectionString(connComm));

			return conn;
		}

		/// <summary>
		/// Convert to SqlCommandBuilder of the DbCommand Builder type from the DbCommand Builder communication class
		/// </summary>
		/// <param name="cmdBuilComm">DbCommand Builder communication class</param>
		/// <returns>SqlCommandBuilder of the DbCommand Builder type</returns>
		public override DbCommandBuilder DbCommandBuilderFromComm(CommandBuilderCommunicator cmdBuilComm)
		{
			SqlCommandBuilder comBuil = new SqlCommandBuilder();

			CommandBuilderCommunicatorPropToDb(cmdBuilComm, comBuil);

			return comBuil;
		}

		/// <summary>
		/// Convert to the DbCommand communication class from the SqlCommand of the DbCommand type
		/// </summary>
		/// <param name="cmd">SqlCommand of the DbCommand type</param>
		/// <returns>Command communication class</returns>
		public override CommandCommunicator DbCommandToComm(DbCommand cmd)
		{
			CommandCommunicator cmdComm = new CommandCommunicator();
			DbCommandPropToCommunicator(cmd, cmdComm);

			return cmdComm;
		}

		/// <summary>
		/// Convert to the SqlParameter of the DbParameter type from the Parameter communication class
		/// </summary>
		/// <param name="paraComm">Parameter communication class</param>
		/// <returns>SqlParameter of the DbParameter type</returns>
		public override DbParameter DbParameterFromComm(ParameterCommunicator paraComm)
		{
			SqlParameter para = new SqlParameter();

			// Same conversion as CdbcParameterToSqlServer, returned as a DbParameter.
			if (paraComm.SqlDbType != null) { para.SqlDbType = (SqlDbType)paraComm.SqlDbType; }

			ParameterCommunicatorPropToDb(paraComm, para);

			return para;
		}

		/// <summary>
		/// Convert to the Parameter communication class from the SqlParameter of the DbParameter type
		/// </summary>
		/// <param name="paraDb">SqlParameter of the DbParameter type</param>
		/// <returns>Parameter communication class</returns>
		public override ParameterCommunicator DbParameterToComm(DbParameter paraDb)
		{
			ParameterCommunicator paraComm = new ParameterCommunicator();

			DbParameterPropToCommunicator(paraDb, paraComm);

			// Set after the common copy so the provider-specific type reaches the client. The cast
			// throws InvalidCastException for any parameter that is not a SqlParameter.
			paraComm.SqlDbType = ((SqlParameter)paraDb).SqlDbType;

			return paraComm;
		}

		/// <summary>
		/// Execute a multiplex query (set in the transaction of SqlCommand type)
		/// </summary>
		/// <param name="byteCmdCollection">Command communication class set</param>
		/// <returns>Success or failure</returns>
		override public bool CommandCollection_ExecuteMultiQuery(ref byte[] byteCmdCollection)
		{
			// The reply at the end is encoded with these same compression, encryption, key and IV
			// settings, so the client decodes both with one configuration.
			ArrayList listCmdComm = CdbcUtils.DeserializerBytes<ArrayList>(byteCmdCollection, svcInfo.Compress, svcInfo.Encrypt, svcInfo.AesKey, svcInfo.AesIV);

			// An empty batch is rejected before any connection is created.
			if (listCmdComm.Count <= 0) { throw (new ArgumentNullException()); }

			// Only the first command's connection settings are used for the whole batch. Later
			// commands get their connection replaced before they run.
			SqlCommand cmdSqlSer = (SqlCommand)DbCommandFromComm((CommandCommunicator)listCmdComm[0]);
			SqlConnection connSqlSer = cmdSqlSer.Connection;
			ConnectionCommunicator connComm = ((CommandCommunicator)listCmdComm[0]).Connection;

			try
			{
				OpenDb(connSqlSer, connComm);
				// Begun only after the open succeeds, and every command in the list is enlisted in
				// this one transaction.
				SqlTransaction transSqlSer = connSqlSer.BeginTransaction();
				try
				{
					/* For all CommandCommunicators */
					for (int i = 0;i < listCmdComm.Count;i++) {
						CommandCommunicator comm = (CommandCommunicator)listCmdComm[i];
						cmdSqlSer = (SqlCommand)DbCommandFromComm(comm);
						// The deny check runs inside the transaction. A denied command at any
						// position therefore rolls back the commands already executed before it.
						if (SqlBlocker.IsDenyCommand(cmdSqlSer, svcInfo)) {
							// SQL denied
							throw new CdbcException(ServiceConsts.ExceptionMessageDeniedSql);
						}

						// Replaces the new, unopened connection built by DbCommandFromComm.
						// Without it, ExecuteNonQuery would fail on a closed connection outside
						// the transaction.
						cmdSqlSer.Connection = connSqlSer;
						cmdSqlSer.Transaction = transSqlSer;

						/* Execute the command */
						int resultNum = cmdSqlSer.ExecuteNonQuery();
						/* Return the execution result value (for output, etc.) */
						CopyCommandReturnValues(cmdSqlSer, comm);
						/* Return execution result (number of lines) */
						comm.numReturn = resultNum;

						// Output audit log.
						loggerAudit.InfoFormat("CommandCollection_ExecuteMultiQuery. (connectionString={0} Command={1} {2})", connComm.ConnectionString, cmdSqlSer.CommandText, svcInfo.ToString());
					}

					// Serialized before Commit. If encoding throws, the catch rolls everything
					// back, so nothing is committed without a reply having been built.
					byteCmdCollection = CdbcUtils.SerializerBytes(listCmdComm, svcInfo.Compress, svcInfo.Encrypt, svcInfo.AesKey, svcInfo.AesIV);

					transSqlSer.Commit();
				}
				catch (Exception)
				{
					// Any failure, including denied SQL or a constraint violation, undoes the
					// whole batch. The bare throw keeps the original exception and stack.
					transSqlSer.Rollback();
					throw;
				}
			}
			finally
			{
				// Runs even when OpenDb or BeginTransaction throws, so the connection is always
				// released.
				CloseDb(connSqlSer);
			}

			// Failure is reported only by exception, never by returning false.
			return true;
		}
	}
}
