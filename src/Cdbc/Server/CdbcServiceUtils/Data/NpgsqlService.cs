/*
 * Converts Cdbc communicator objects into Npgsql client objects and back, so that requests from
 * the shared DbService layer can run on PostgreSQL. Each From method builds a new Npgsql object
 * and copies the common settings through base-class helpers; each To method reads a provider
 * object into a fresh communicator. The parameter conversions also carry the Npgsql-specific type.
 * CommandCollection_ExecuteMultiQuery deserializes a batch of commands and runs them in list order
 * under a single NpgsqlTransaction. It returns the updated batch in the same byte array and
 * commits only after every command has run and the reply has been serialized.
 */
using CdbcServiceUtils.Common;
using Cdbc.Common.Data.Client;
using Cdbc.Common.Data.Type;
using Cdbc.Common.Utils;
using Npgsql;
using System;
using System.Collections;
using System.Data.Common;

namespace CdbcServiceUtils.Data
{
    public class NpgsqlService : DbService
    {
        public NpgsqlService()
            : base()
        {
        }

        /// <summary>
        /// The settings in svcInfo control how this service decodes and encodes payloads and
        /// whether the SQL blocker rejects a command.
        /// </summary>
        public NpgsqlService(ServiceInfo svcInfo)
            : base(svcInfo)
        {
        }

        public override DbConnection DbConnectionFromComm(ConnectionCommunicator connComm)
        {
            // getConnectionString in the base class turns the communicator into a connection
            // string. The NpgsqlConnection returned here has not been opened.
            NpgsqlConnection conn = new NpgsqlConnection(getConnectionString(connComm));
            return conn;
        }

        public override DbCommand DbCommandFromComm(CommandCommunicator cmdComm)
        {
            NpgsqlCommand cmd = new NpgsqlCommand();
            CommandCommunicatorPropToDb(cmdComm, cmd);
            return cmd;
        }

        public override DbDataAdapter DbDataAdapterFromComm(DataAdapterCommunicator adaptComm)
        {
            NpgsqlDataAdapter adapter = new NpgsqlDataAdapter();
            // The select, update, insert and delete commands are each converted on their own, and
            // any command that is null stays null on the adapter.
            if (adaptComm.SelectCommand != null)
            {
                adapter.SelectCommand = (NpgsqlCommand)DbCommandFromComm(adaptComm.SelectCommand);
            }
            if (adaptComm.UpdateCommand != null)
            {
                adapter.UpdateCommand = (NpgsqlCommand)DbCommandFromComm(adaptComm.UpdateCommand);
            }
            if (adaptComm.InsertCommand != null)
            {
                adapter.InsertCommand = (NpgsqlCommand)DbCommandFromComm(adaptComm.InsertCommand);
            }
            if (adaptComm.DeleteCommand != null)
            {
                adapter.DeleteCommand = (NpgsqlCommand)DbCommandFromComm(adaptComm.DeleteCommand);
            }
            // The batch size is copied as is, whether or not any write commands are present.
            adapter.UpdateBatchSize = adaptComm.UpdateBatchSize;
            return adapter;
        }

        public override DbCommandBuilder DbCommandBuilderFromComm(CommandBuilderCommunicator cmdBuilComm)
        {
            NpgsqlCommandBuilder cmdBuilder = new NpgsqlCommandBuilder();
            CommandBuilderCommunicatorPropToDb(cmdBuilComm, cmdBuilder);
            return cmdBuilder;
        }

        public override CommandCommunicator DbCommandToComm(DbCommand cmd)
        {
            CommandCommunicator cmdComm = new CommandCommunicator();
            DbCommandPropToCommunicator(cmd, cmdComm);
            return cmdComm;
        }

        public override DbParameter DbParameterFromComm(ParameterCommunicator paraComm)
        {
            NpgsqlParameter paraDb = new NpgsqlParameter();
            // The NpgsqlDbType is set only when the communicator carries one. The enum cast copies
            // the numeric value, so CdbcNpgsqlDbType has to mirror NpgsqlTypes.NpgsqlDbType value
            // for value.
            if (paraComm.NpgsqlDbType != null)
            {
                paraDb.NpgsqlDbType = (NpgsqlTypes.NpgsqlDbType)paraComm.NpgsqlDbType.Value;
            }
            ParameterCommunicatorPropToDb(paraComm, paraDb);
            return paraDb;
        }

        public override ParameterCommunicator DbParameterToComm(DbParameter paraDb)
        {
            ParameterCommunicator paraComm = new ParameterCommunicator();
            DbParameterPropToCommunicator(paraDb, paraComm);
            // paraDb must be an NpgsqlParameter, or this cast throws. The provider type is read
            // back so that a later DbParameterFromComm can restore it.
            paraComm.NpgsqlDbType = (CdbcNpgsqlDbType?)(((NpgsqlParameter)paraDb).NpgsqlDbType);
            return paraComm;
        }

        protected override void OpenDb(DbConnection conn, ConnectionCommunicator connComm)
        {
            base.OpenDb(conn, connComm);
        }

        public override bool CommandCollection_ExecuteMultiQuery(ref byte[] byteCmdCollection)
        {
            ArrayList cmdList = CdbcUtils.DeserializerBytes<ArrayList>(byteCmdCollection,
                                svcInfo.Compress, svcInfo.Encrypt, svcInfo.AesKey, svcInfo.AesIV);
            // An empty batch fails here, before any connection exists or any transaction starts.
            if (cmdList.Count <= 0)
            {
                throw new ArgumentNullException();
            }
            // The command built from the first entry supplies the connection, and that entry's
            // ConnectionCommunicator opens it. Later entries run on this same connection, whatever
            // connection their own communicators carry.
            NpgsqlCommand cmd = (NpgsqlCommand)DbCommandFromComm((CommandCommunicator)cmdList[0]);
            NpgsqlConnection conn = cmd.Connection;
            ConnectionCommunicator connComm = ((CommandCommunicator)cmdList[0]).Connection;
            try
            {
                OpenDb(conn, connComm);
                // BeginTransaction comes after OpenDb because the connection must be open before a
                // transaction can start.
                NpgsqlTransaction tran = conn.BeginTransaction();
                try
                {
                    for (int i = 0; i < cmdList.Count; i++)
                    {
                        CommandCommunicator cmdComm = (CommandCommunicator)cmdList[i];
                        cmd = (NpgsqlCommand)DbCommandFromComm(cmdComm);
                        // The SQL blocker checks each command just before it runs. If it rejects
                        // the third command, for example, the first two are undone by the rollback
                        // below.
                        if (SqlBlocker.IsDenyCommand(cmd, svcInfo))
                        {
                            throw new CdbcException(ServiceConsts.ExceptionMessageDeniedSql);
                        }
                        cmd.Connection = conn;
                        cmd.Transaction = tran;
                        int num = cmd.ExecuteNonQuery();
                        // Output values and the affected-row count go into the communicator still
                        // held in cmdList, which is the object serialized below.
                        CopyCommandReturnValues(cmd, cmdComm);
                        cmdComm.numReturn = num;
                        // An audit line is written for each executed command, recording the
                        // connection string, the SQL text and the service info.
                        loggerAudit.Info(String.Format("CommandCollection_ExecuteMultiQuery. (connectionString={0} Command={1} {2})",
                                         connComm.ConnectionString, cmd.CommandText, svcInfo.ToString()));
                    }
                    // The updated list is serialized with the same compression and encryption
                    // settings used to decode it. Because this happens before Commit, an encoding
                    // error rolls back the whole batch.
                    byteCmdCollection = CdbcUtils.SerializerBytes(cmdList,
                                         svcInfo.Compress, svcInfo.Encrypt, svcInfo.AesKey, svcInfo.AesIV);
                    tran.Commit();
                }
                catch (Exception)
                {
                    // Rollback is attempted for any failure inside the batch, including the deny
                    // check and serialization, and the original exception is then rethrown.
                    tran.Rollback();
                    throw;
                }
            }
            finally
            {
                // The connection is closed whether the batch committed, rolled back or failed to
                // open.
                CloseDb(conn);
            }
            return true;
        }
    }
}
