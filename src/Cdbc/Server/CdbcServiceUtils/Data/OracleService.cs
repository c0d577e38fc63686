using System;
using System.Data.Common;
using System.Collections;
using Cdbc.Common.Data.Client;
using Oracle.ManagedDataAccess.Client;
using Cdbc.Common.Utils;
using CdbcServiceUtils.Common;
using Cdbc.Common.Data.Type;

namespace CdbcServiceUtils.Data
{
	/// <summary>
	/// Oracle access service class
	/// </summary>
	public class OracleService : DbService
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public OracleService() : base() { }
		public OracleService(ServiceInfo svcInfo) : base(svcInfo) { }

		/// <summary>
		/// Copies only the settings that were supplied. An empty string, or a null
		/// NCharConversionException, keeps the value the session already has.
		/// </summary>
		private void GlobalizationCommunicatorPropToOracle(GlobalizationCommunicator globComm, OracleGlobalization globOra) {
			globOra.Calendar = globComm.Calendar != string.Empty ? globComm.Calendar : globOra.Calendar;
			globOra.Comparison = globComm.Comparison != string.Empty ? globComm.Comparison : globOra.Comparison;
			globOra.Currency = globComm.Currency != string.Empty ? globComm.Currency : globOra.Currency;
			globOra.DateFormat = globComm.DateFormat != string.Empty ? globComm.DateFormat : globOra.DateFormat;
			globOra.DateLanguage = globComm.DateLanguage != string.Empty ? globComm.DateLanguage : globOra.DateLanguage;
			globOra.DualCurrency = globComm.DualCurrency != string.Empty ? globComm.DualCurrency : globOra.DualCurrency;
			globOra.ISOCurrency = globComm.ISOCurrency != string.Empty ? globComm.ISOCurrency : globOra.ISOCurrency;
			globOra.Language = globComm.Language != string.Empty ? globComm.Language : globOra.Language;
			globOra.LengthSemantics = globComm.LengthSemantics != string.Empty ? globComm.LengthSemantics : globOra.LengthSemantics;
			globOra.NCharConversionException = globComm.NCharConversionException != null ? (bool)globComm.NCharConversionException : globOra.NCharConversionException;
			globOra.NumericCharacters = globComm.NumericCharacters != string.Empty ? globComm.NumericCharacters : globOra.NumericCharacters;
			globOra.Sort = globComm.Sort != string.Empty ? globComm.Sort : globOra.Sort;
			globOra.Territory = globComm.Territory != string.Empty ? globComm.Territory : globOra.Territory;
			globOra.TimeStampFormat = globComm.TimeStampFormat != string.Empty ? globComm.TimeStampFormat : globOra.TimeStampFormat;
			globOra.TimeStampTZFormat = globComm.TimeStampTZFormat != string.Empty ? globComm.TimeStampTZFormat : globOra.TimeStampTZFormat;
			globOra.TimeZone = globComm.TimeZone != string.Empty ? globComm.TimeZone : globOra.TimeZone;
		}

		/// <summary>
		/// Convert to OracleCommand of the DbCommand type from the command communication class
		/// </summary>
		/// <param name="cmdComm">Command communication class</param>
		/// <returns>OracleCommand of the DbCommand type</returns>
		public override DbCommand DbCommandFromComm(CommandCommunicator cmdComm)
		{
			OracleCommand cmd = new OracleCommand();

			// Oracle-only settings are applied before the common copy. A null value keeps the
			// OracleCommand default.
			cmd.ArrayBindCount = cmdComm.ArrayBindCount != null ? (int)cmdComm.ArrayBindCount : cmd.ArrayBindCount;
			cmd.AddRowid = cmdComm.AddRowid != null ? (bool)cmdComm.AddRowid : cmd.AddRowid;
			cmd.AddToStatementCache = cmdComm.AddToStatementCache != null ? (bool)cmdComm.AddToStatementCache : cmd.AddToStatementCache;
			cmd.BindByName = cmdComm.BindByName != null ? (bool)cmdComm.BindByName : cmd.BindByName;

			CommandCommunicatorPropToDb(cmdComm, cmd);

			return cmd;
		}

		/// <summary>
		/// Convert to OracleDataAdapter of the DbDataAdapter type from the DataAdapter communication class
		/// </summary>
		/// <param name="adaptComm">DataAdapter communication class</param>
		/// <returns>OracleDataAdapter of the DbDataAdapter type</returns>
		public override DbDataAdapter DbDataAdapterFromComm(DataAdapterCommunicator adaptComm)
		{
			OracleDataAdapter adapt = new OracleDataAdapter();

			if (adaptComm.SelectCommand != null) { adapt.SelectCommand = (OracleCommand)DbCommandFromComm(adaptComm.SelectCommand); }
			if (adaptComm.UpdateCommand != null) { adapt.UpdateCommand = (OracleCommand)DbCommandFromComm(adaptComm.UpdateCommand); }
			if (adaptComm.InsertCommand != null) { adapt.InsertCommand = (OracleCommand)DbCommandFromComm(adaptComm.InsertCommand); }
			if (adaptComm.DeleteCommand != null) { adapt.DeleteCommand = (OracleCommand)DbCommandFromComm(adaptComm.DeleteCommand); }
			adapt.UpdateBatchSize = adaptComm.UpdateBatchSize;

			return adapt;
		}

		/// <summary>
		/// Convert to OracleConnection of the DbConnection type from the Connection communication class
		/// </summary>
		/// <param name="connComm">Connection communication class</param>
		/// <returns>OracleConnection of the DbConnection type</returns>
		public override DbConnection DbConnectionFromComm(ConnectionCommunicator connComm)
		{
			OracleConnection conn = new OracleConnection(getConnectionString(connComm));

			return conn;
		}

		/// <summary>
		/// Convert to OracleCommandBuilder of the DbCommand Builder type from the DbCommand Builder communication class
		/// </summary>
		/// <param name="cmdBuilComm">DbCommand Builder communication class</param>
		/// <returns>OracleCommandBuilder of the DbCommand Builder type</returns>
		public override DbCommandBuilder DbCommandBuilderFromComm(CommandBuilderCommunicator cmdBuilComm)
		{
			OracleCommandBuilder comBuil = new OracleCommandBuilder();
			// CaseSensitive exists only on the Oracle builder. A null value keeps the builder
			// default.
			comBuil.CaseSensitive = cmdBuilComm.CaseSensitive != null ? (bool)cmdBuilComm.CaseSensitive : comBuil.CaseSensitive;

			CommandBuilderCommunicatorPropToDb(cmdBuilComm, comBuil);

			return comBuil;
		}

		/// <summary>
		/// Convert to the DbCommand communication class from the OracleCommand of the DbCommand type
		/// </summary>
		/// <param name="cmd">OracleCommand of the DbCommand type</param>
		/// <returns>Command communication class</returns>
		public override CommandCommunicator DbCommandToComm(DbCommand cmd)
		{
			CommandCommunicator cmdComm = new CommandCommunicator();

			// These four values are always sent back, so a round trip through DbCommandFromComm
			// restores them.
			cmdComm.ArrayBindCount = ((OracleCommand)cmd).ArrayBindCount;
			cmdComm.AddRowid = ((OracleCommand)cmd).AddRowid;
			cmdComm.AddToStatementCache = ((OracleCommand)cmd).AddToStatementCache;
			cmdComm.BindByName = ((OracleCommand)cmd).BindByName;

			DbCommandPropToCommunicator(cmd, cmdComm);

			return cmdComm;
		}

		/// <summary>
		/// Convert to the OracleParameter of the DbParameter type from the Parameter communication class
		/// </summary>
		/// <param name="paraComm">Parameter communication class</param>
		/// <returns>OracleParameter of the DbParameter type</returns>
		public override DbParameter DbParameterFromComm(ParameterCommunicator paraComm)
		{
			OracleParameter para = new OracleParameter();

			// The enum is cast by numeric value, so CdbcOracleDbType must match OracleDbType
			// member for member.
			if (paraComm.OracleDbType != null) { para.OracleDbType = (OracleDbType)paraComm.OracleDbType; }

			ParameterCommunicatorPropToDb(paraComm, para);

			return para;
		}

		/// <summary>
		/// Convert to the Parameter communication class from the OracleParameter of the DbParameter type
		/// </summary>
		/// <param name="paraDb">OracleParameter of the DbParameter type</param>
		/// <returns>Parameter communication class</returns>
		public override ParameterCommunicator DbParameterToComm(DbParameter paraDb)
		{
			ParameterCommunicator paraComm = new ParameterCommunicator();

			DbParameterPropToCommunicator(paraDb, paraComm);

			// Always set, unlike the nullable check in DbParameterFromComm. The cast throws if
			// paraDb is not an OracleParameter.
			paraComm.OracleDbType = (CdbcOracleDbType)((OracleParameter)paraDb).OracleDbType;

			return paraComm;
		}

		/// <summary>
		/// Open the database (OracleConnection type)
		/// </summary>
		/// <param name="conn">Connection</param>
		/// <param name="connComm">Connection communication class</param>
		override protected void OpenDb(DbConnection conn, ConnectionCommunicator connComm)
		{
			base.OpenDb(conn, connComm);

			// Session settings need an open connection, so they follow base.OpenDb. The values are
			// read, overlaid and written back with SetSessionInfo, so fields left unset keep their
			// current session values.
			if (connComm.isSessionInfoSet) {
				OracleGlobalization globOra = ((OracleConnection)conn).GetSessionInfo();
				this.GlobalizationCommunicatorPropToOracle(connComm.sessionInfo, globOra);
				((OracleConnection)conn).SetSessionInfo(globOra);
			}
			// A null or empty ClientId leaves the connection's client identifier unchanged.
			if (!string.IsNullOrEmpty(connComm.ClientId)){
			((OracleConnection)conn).ClientId = connComm.ClientId;
			}
		}

		/// <summary>
		/// Execute a multiplex query (set in the transaction of OracleCommand type)
		/// </summary>
		/// <param name="byteCmdCollection">Command communication class set</param>
		/// <returns>Success or failure</returns>
		override public bool CommandCollection_ExecuteMultiQuery(ref byte[] byteCmdCollection)
		{
			// The list must hold CommandCommunicator items. Each one is updated in place and the
			// whole list is serialized back to the caller.
			ArrayList listCmdComm = CdbcUtils.DeserializerBytes<ArrayList>(byteCmdCollection, svcInfo.Compress, svcInfo.Encrypt, svcInfo.AesKey, svcInfo.AesIV);

			// An empty list is rejected before any connection is opened.
			if (listCmdComm.Count <= 0) { throw (new ArgumentNullException()); }

			// The first command is built only to reach its connection. Its connection communicator
			// is used for opening, session settings and the audit text.
			OracleCommand cmdOra = (OracleCommand)DbCommandFromComm((CommandCommunicator)listCmdComm[0]);
			OracleConnection connOra = cmdOra.Connection;
			ConnectionCommunicator connComm = ((CommandCommunicator)listCmdComm[0]).Connection;

			try
			{
				OpenDb(connOra, connComm);
				OracleTransaction transOra = connOra.BeginTransaction();
				try
				{
					/* For all CommandCommunicators */
					for (int i = 0;i < listCmdComm.Count;i++) {
						CommandCommunicator comm = (CommandCommunicator)listCmdComm[i];
						cmdOra = (OracleCommand)DbCommandFromComm(comm);
						// A denial raised here also rolls back the commands already executed in
						// this batch.
						if (SqlBlocker.IsDenyCommand(cmdOra, svcInfo)) {
							// SQL denied
							throw new CdbcException(ServiceConsts.ExceptionMessageDeniedSql);
						}

						// Every rebuilt command is moved onto the one connection and transaction,
						// so the batch commits or rolls back as a whole.
						cmdOra.Connection = connOra;
						cmdOra.Transaction = transOra;

						/* Execute the command */
						int resultNum = cmdOra.ExecuteNonQuery();
						/* Return the execution result value (for output, etc.) */
						CopyCommandReturnValues(cmdOra, comm);
						/* Return execution result (number of lines) */
						comm.numReturn = resultNum;

						// Output audit log.
						loggerAudit.InfoFormat("CommandCollection_ExecuteMultiQuery. (connectionString={0} Command={1} {2})", connComm.ConnectionString, cmdOra.CommandText, svcInfo.ToString());
					}

					// Serialized before Commit, so a serialization failure also rolls the batch
					// back. The ref argument is already replaced if Commit itself throws.
					byteCmdCollection = CdbcUtils.SerializerBytes(listCmdComm, svcInfo.Compress, svcInfo.Encrypt, svcInfo.AesKey, svcInfo.AesIV);

					transOra.Commit();
				}
				catch (Exception)
				{
					transOra.Rollback();
					throw;
				}
			}
			finally
			{
				// Runs after either commit or rollback, and also when opening fails.
				CloseDb(connOra);
			}

			return true;
		}
	}
}
