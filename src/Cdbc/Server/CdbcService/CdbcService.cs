/*
 * SOAP service implementation. Each data operation builds an AccessInfo from the current HTTP
 * request and hands it, with the caller's input and ref buffers, to the matching static
 * ServiceUtils method, returning that method's result unchanged. The only state is the injected
 * HTTP context accessor, read afresh on every call so each AccessInfo describes the request being
 * served. The version check alone needs no AccessInfo.
 */
using System;
using Microsoft.AspNetCore.Http;
using CdbcServiceUtils.Common;
using CdbcServiceUtils.Utils;

namespace CdbcService
{
	/// <summary>
	/// CDBC service: hands each call with the caller's AccessInfo on to ServiceUtils
	/// </summary>
	public class CdbcService : ICdbcService
	{
		/// <summary>
		/// Gives access to the request being served; its HttpContext only has a value while a
		/// request is in progress.
		/// </summary>
		private readonly IHttpContextAccessor httpContextAccessor;

		public CdbcService(IHttpContextAccessor httpContextAccessor)
		{
			this.httpContextAccessor = httpContextAccessor;
		}

		/// <summary>
		/// Built anew on every call, so it holds this request's remote IP address; the base
		/// directory is the folder the running app was loaded from.
		/// </summary>
		private AccessInfo GetAccessInfo()
		{
			return new AccessInfo {
				IpAddress = httpContextAccessor.HttpContext.Connection.RemoteIpAddress.ToString(),
				ServicePhysicalBaseDirectory = AppContext.BaseDirectory
			};
		}

		/// <summary>
		/// Passing the byte arrays by ref lets ServiceUtils replace them, and SOAP sends the new
		/// values back in the reply.
		/// </summary>
		public bool Connection_Open(byte[] info, ref byte[] byteConn, ref byte[] exception)
		{
			return ServiceUtils.Connection_Open(GetAccessInfo(), info, ref byteConn, ref exception);
		}

		public bool DataAdapter_MultiFill(byte[] info, ref byte[] byteAdapter, ref byte[] exception)
		{
			return ServiceUtils.DataAdapter_MultiFill(GetAccessInfo(), info, ref byteAdapter, ref exception);
		}

		public bool DataAdapter_Fill(byte[] info, ref byte[] byteAdapter, ref byte[] exception)
		{
			return ServiceUtils.DataAdapter_Fill(GetAccessInfo(), info, ref byteAdapter, ref exception);
		}

		public bool DataAdapter_Update(byte[] info, ref byte[] byteAdapter, ref byte[] exception)
		{
			return ServiceUtils.DataAdapter_Update(GetAccessInfo(), info, ref byteAdapter, ref exception);
		}

		public bool CommandBuilder_DeriveParameters(byte[] info, ref byte[] byteCmd, ref byte[] exception)
		{
			return ServiceUtils.CommandBuilder_DeriveParameters(GetAccessInfo(), info, ref byteCmd, ref exception);
		}

		public bool CommandBuilder_GetCommand(byte[] info, ref byte[] byteCmdBuilder, ref byte[] exception)
		{
			return ServiceUtils.CommandBuilder_GetCommand(GetAccessInfo(), info, ref byteCmdBuilder, ref exception);
		}

		public bool DataAdapter_FillSchema(byte[] info, ref byte[] byteAdapter, ref byte[] exception)
		{
			return ServiceUtils.DataAdapter_FillSchema(GetAccessInfo(), info, ref byteAdapter, ref exception);
		}

		public bool Command_ExecuteScalar(byte[] info, ref byte[] byteCommand, ref byte[] exception)
		{
			return ServiceUtils.Command_ExecuteScalar(GetAccessInfo(), info, ref byteCommand, ref exception);
		}

		public bool Command_ExecuteDbDataReader(byte[] info, ref byte[] byteCommand, ref byte[] exception)
		{
			return ServiceUtils.Command_ExecuteDbDataReader(GetAccessInfo(), info, ref byteCommand, ref exception);
		}

		/// <summary>
		/// Takes the same three-buffer shape as the single-command calls, even though it works on a
		/// command collection.
		/// </summary>
		public bool CommandCollection_ExecuteMultiQuery(byte[] info, ref byte[] byteCommand, ref byte[] exception)
		{
			return ServiceUtils.CommandCollection_ExecuteMultiQuery(GetAccessInfo(), info, ref byteCommand, ref exception);
		}

		public bool Command_ExecuteNonQuery(byte[] info, ref byte[] byteCommand, ref byte[] exception)
		{
			return ServiceUtils.Command_ExecuteNonQuery(GetAccessInfo(), info, ref byteCommand, ref exception);
		}

		/// <summary>
		/// Passes straight to ServiceInfo with no caller details; any value ServiceInfo assigns to
		/// serviceVersion travels back in the reply.
		/// </summary>
		public bool IsSupportedClientVersion(string clientVersion, ref string serviceVersion)
		{
			return ServiceInfo.isSupportedClientVersion(clientVersion, ref serviceVersion);
		}
	}
}
