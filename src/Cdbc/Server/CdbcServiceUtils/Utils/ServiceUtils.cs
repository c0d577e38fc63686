/*
 * Provides the static service entry points that decode a ServiceInfo from the caller's access
 * data, choose the database-specific DbService for it, and delegate one database operation to it.
 * Every entry point follows the same path: build the ServiceInfo, return false with a serialized
 * error if it reports an error, otherwise create a fresh service and let it rewrite the request
 * byte array in place. Any exception thrown after the ServiceInfo is built is caught, logged and
 * returned to the caller as a serialized message through the exception out-parameter, with false
 * as the result. The request and reply travel in the same ref byte array, and a result of true
 * means that array now holds the reply.
 */
using CdbcServiceUtils.Common;
using CdbcServiceUtils.Data;
using Cdbc.Common.Data.Client;
using Cdbc.Common.Data.Type;
using Cdbc.Common.Utils;
using System;

namespace CdbcServiceUtils.Utils
{
    public static class ServiceUtils
    {
        /// <summary>
        /// A single static logger shared by every call; only SerializerException writes to it, so
        /// every failure reported by these entry points is logged there.
        /// </summary>
        private static log4net.ILog loggerSystem = log4net.LogManager.GetLogger(ServiceConsts.SystemLogName);

        /// <summary>
        /// Opens a connection through the chosen service, which replaces byteConn with its reply. A
        /// false result means the exception array holds the serialized message.
        /// </summary>
        public static bool Connection_Open(AccessInfo accessInfo, byte[] info,
                          ref byte[] byteConn, ref byte[] exception)
        {
            // GetServiceInfo runs outside the try block, so an exception it throws reaches the
            // caller directly instead of coming back as a serialized error.
            ServiceInfo svcInfo = ServiceInfo.GetServiceInfo(accessInfo, info);
            try
            {
                // A ServiceInfo that reports an error is not used for serialization. Passing null
                // makes SerializerException encode the message with no compression or encryption.
                if (svcInfo.HasError)
                {
                    exception = SerializerException(svcInfo.ErrorMessage, null);
                    return false;
                }
                // GetDbService runs inside the try block, so an unknown database product becomes a
                // serialized error instead of an unhandled exception.
                DbService dbService = ServiceUtils.GetDbService(svcInfo);
                dbService.Connection_Open(ref byteConn);
                return true;
            }
            catch (Exception ex)
            {
                // Only the exception message is returned to the caller; the stack trace and inner
                // exceptions are dropped. This time the message is encoded with svcInfo's
                // compression and encryption settings.
                exception = SerializerException(ex.Message, svcInfo);
                return false;
            }
        }

        /// <summary>
        /// Fills several result sets through the service; byteAdapter carries the serialized
        /// adapter in and the filled reply out.
        /// </summary>
        public static bool DataAdapter_MultiFill(AccessInfo accessInfo, byte[] info,
                          ref byte[] byteAdapter, ref byte[] exception)
        {
            // result starts as false and becomes true only after the service call completes
            // without throwing.
            bool result = false;
            ServiceInfo svcInfo = ServiceInfo.GetServiceInfo(accessInfo, info);
            try
            {
                if (svcInfo.HasError)
                {
                    exception = SerializerException(svcInfo.ErrorMessage, null);
                    return false;
                }
                DbService dbService = ServiceUtils.GetDbService(svcInfo);
                dbService.DataAdapter_MultiFill(ref byteAdapter);
                result = true;
            }
            catch (Exception ex)
            {
                exception = SerializerException(ex.Message, svcInfo);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Single-table fill; same in-place protocol as DataAdapter_MultiFill.
        /// </summary>
        public static bool DataAdapter_Fill(AccessInfo accessInfo, byte[] info,
                          ref byte[] byteAdapter, ref byte[] exception)
        {
            bool result = false;
            ServiceInfo svcInfo = ServiceInfo.GetServiceInfo(accessInfo, info);
            try
            {
                if (svcInfo.HasError)
                {
                    exception = SerializerException(svcInfo.ErrorMessage, null);
                    return false;
                }
                DbService dbService = ServiceUtils.GetDbService(svcInfo);
                dbService.DataAdapter_Fill(ref byteAdapter);
                result = true;
            }
            catch (Exception ex)
            {
                exception = SerializerException(ex.Message, svcInfo);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Sends adapter changes back to the database through the service's update logic, with the
        /// result serialized into byteAdapter.
        /// </summary>
        public static bool DataAdapter_Update(AccessInfo accessInfo, byte[] info,
                  ref byte[] byteAdapter, ref byte[] exception)
        {
            bool result = false;
            ServiceInfo svcInfo = ServiceInfo.GetServiceInfo(accessInfo, info);
            try
            {
                if (svcInfo.HasError)
                {
                    exception = SerializerException(svcInfo.ErrorMessage, null);
                    return false;
                }
                DbService dbService = ServiceUtils.GetDbService(svcInfo);
                dbService.DataAdapter_Update(ref byteAdapter);
                result = true;
            }
            catch (Exception ex)
            {
                exception = SerializerException(ex.Message, svcInfo);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Asks the service to derive the parameters of the serialized command in byteCmd and write
        /// the command back with those parameters.
        /// </summary>
        public static bool CommandBuilder_DeriveParameters(AccessInfo accessInfo, byte[] info,
            ref byte[] byteCmd, ref byte[] exception)
        {
            bool result = false;
            ServiceInfo svcInfo = ServiceInfo.GetServiceInfo(accessInfo, info);
            try
            {
                if (svcInfo.HasError)
                {
                    exception = SerializerException(svcInfo.ErrorMessage, null);
                    return false;
                }
                DbService dbService = ServiceUtils.GetDbService(svcInfo);
                dbService.CommandBuilder_DeriveParameters(ref byteCmd);
                result = true;
            }
            catch (Exception ex)
            {
                exception = SerializerException(ex.Message, svcInfo);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Returns the commands the service builds from the serialized command builder, written
        /// back into byteCmdBuilder.
        /// </summary>
        public static bool CommandBuilder_GetCommand(AccessInfo accessInfo, byte[] info,
                  ref byte[] byteCmdBuilder, ref byte[] exception)
        {
            bool result = false;
            ServiceInfo svcInfo = ServiceInfo.GetServiceInfo(accessInfo, info);
            try
            {
                if (svcInfo.HasError)
                {
                    exception = SerializerException(svcInfo.ErrorMessage, null);
                    return false;
                }
                DbService dbService = ServiceUtils.GetDbService(svcInfo);
                dbService.CommandBuilder_GetCommand(ref byteCmdBuilder);
                result = true;
            }
            catch (Exception ex)
            {
                exception = SerializerException(ex.Message, svcInfo);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Fetches only schema information through the adapter; errors are handled the same way as
        /// a fill.
        /// </summary>
        public static bool DataAdapter_FillSchema(AccessInfo accessInfo, byte[] info,
                          ref byte[] byteAdapter, ref byte[] exception)
        {
            bool result = false;
            ServiceInfo svcInfo = ServiceInfo.GetServiceInfo(accessInfo, info);
            try
            {
                if (svcInfo.HasError)
                {
                    exception = SerializerException(svcInfo.ErrorMessage, null);
                    return false;
                }
                DbService dbService = ServiceUtils.GetDbService(svcInfo);
                dbService.DataAdapter_FillSchema(ref byteAdapter);
                result = true;
            }
            catch (Exception ex)
            {
                exception = SerializerException(ex.Message, svcInfo);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Runs a command for a single value; the service writes the updated command communicator
        /// back into byteCommand.
        /// </summary>
        public static bool Command_ExecuteScalar(AccessInfo accessInfo, byte[] info,
                          ref byte[] byteCommand, ref byte[] exception)
        {
            ServiceInfo svcInfo = ServiceInfo.GetServiceInfo(accessInfo, info);
            try
            {
                if (svcInfo.HasError)
                {
                    exception = SerializerException(svcInfo.ErrorMessage, null);
                    return false;
                }
                DbService dbService = ServiceUtils.GetDbService(svcInfo);
                dbService.Command_ExecuteScalar(ref byteCommand);
                return true;
            }
            catch (Exception ex)
            {
                exception = SerializerException(ex.Message, svcInfo);
                return false;
            }
        }

        /// <summary>
        /// Runs a reader-style query; whatever rows the service reads come back serialized in
        /// byteCommand, not as a live reader.
        /// </summary>
        public static bool Command_ExecuteDbDataReader(AccessInfo accessInfo, byte[] info,
                  ref byte[] byteCommand, ref byte[] exception)
        {
            ServiceInfo svcInfo = ServiceInfo.GetServiceInfo(accessInfo, info);
            try
            {
                if (svcInfo.HasError)
                {
                    exception = SerializerException(svcInfo.ErrorMessage, null);
                    return false;
                }
                DbService dbService = ServiceUtils.GetDbService(svcInfo);
                dbService.Command_ExecuteDbDataReader(ref byteCommand);
                return true;
            }
            catch (Exception ex)
            {
                exception = SerializerException(ex.Message, svcInfo);
                return false;
            }
        }

        /// <summary>
        /// For MySQL and PostgreSQL, the service runs the whole list under one transaction, so a
        /// false result here means nothing in the batch was committed.
        /// </summary>
        public static bool CommandCollection_ExecuteMultiQuery(AccessInfo accessInfo, byte[] info,
                          ref byte[] byteCommand, ref byte[] exception)
        {
            ServiceInfo svcInfo = ServiceInfo.GetServiceInfo(accessInfo, info);
            try
            {
                if (svcInfo.HasError)
                {
                    exception = SerializerException(svcInfo.ErrorMessage, null);
                    return false;
                }
                DbService dbService = ServiceUtils.GetDbService(svcInfo);
                // The service's own boolean result is ignored; success is judged only by the
                // absence of an exception.
                dbService.CommandCollection_ExecuteMultiQuery(ref byteCommand);
                return true;
            }
            catch (Exception ex)
            {
                exception = SerializerException(ex.Message, svcInfo);
                return false;
            }
        }

        /// <summary>
        /// Runs a command for its affected-row count; the service puts the results in the
        /// serialized command it writes back.
        /// </summary>
        public static bool Command_ExecuteNonQuery(AccessInfo accessInfo, byte[] info,
                          ref byte[] byteCommand, ref byte[] exception)
        {
            ServiceInfo svcInfo = ServiceInfo.GetServiceInfo(accessInfo, info);
            try
            {
                if (svcInfo.HasError)
                {
                    exception = SerializerException(svcInfo.ErrorMessage, null);
                    return false;
                }
                DbService dbService = ServiceUtils.GetDbService(svcInfo);
                dbService.Command_ExecuteNonQuery(ref byteCommand);
                return true;
            }
            catch (Exception ex)
            {
                exception = SerializerException(ex.Message, svcInfo);
                return false;
            }
        }

        /// <summary>
        /// Creates a new service instance on every call, so no connection or state carries over
        /// between requests. Only the four listed product types are supported; any other value
        /// throws CdbcException, which the caller's catch block turns into a false result.
        /// </summary>
        private static DbService GetDbService(ServiceInfo svcInfo)
        {
            switch (svcInfo.DatabaseProduct)
            {
                case DatabaseProductType.Oracle:
                    return new OracleService(svcInfo);
                case DatabaseProductType.MySQL:
                    return new MySqlService(svcInfo);
                case DatabaseProductType.PostgreSQL:
                    return new NpgsqlService(svcInfo);
                case DatabaseProductType.SQLServer:
                    return new SqlServerService(svcInfo);
                default:
                    throw new CdbcException("Unkonw database type");
            }
        }

        /// <summary>
        /// Logs the message, then serializes it for the exception out-parameter. With a null
        /// svcInfo, compression and encryption are both off and no key or IV is used; otherwise the
        /// caller's own settings apply, so the client can decode the message the same way as a
        /// normal reply.
        /// </summary>
        private static byte[] SerializerException(String exceptionMessage, ServiceInfo svcInfo)
        {
            if (svcInfo == null)
            {
                loggerSystem.Error(String.Format("Exception:{0}", exceptionMessage));
                return CdbcUtils.SerializerBytes(exceptionMessage, false, false, null, null);
            }
            // svcInfo.ToString() is added to the log entry so that failures can be traced back to
            // the request's service settings.
            loggerSystem.Error(String.Format("Exception:{0} ({1})", exceptionMessage, svcInfo.ToString()));
            return CdbcUtils.SerializerBytes(exceptionMessage,
                svcInfo.Compress, svcInfo.Encrypt, svcInfo.AesKey, svcInfo.AesIV);
        }
    }
}
