/*
 * SOAP contract that Program exposes at its endpoint. It has twelve operations: eleven take an
 * input byte array plus two ref byte arrays and return a bool, and one version check works on
 * plain strings.
 */
using System.ServiceModel;

namespace CdbcService
{
	/// <summary>
	/// CDBC service contract: one operation a public method of ServiceUtils, less the AccessInfo
	/// </summary>
	[ServiceContract]
	public interface ICdbcService
	{
		/// <summary>
		/// Each ref array appears in both the request and the reply message, so the server's value
		/// comes back in the same parameter the caller sent.
		/// </summary>
		[OperationContract]
		bool Connection_Open(byte[] info, ref byte[] byteConn, ref byte[] exception);

		[OperationContract]
		bool DataAdapter_MultiFill(byte[] info, ref byte[] byteAdapter, ref byte[] exception);

		[OperationContract]
		bool DataAdapter_Fill(byte[] info, ref byte[] byteAdapter, ref byte[] exception);

		[OperationContract]
		bool DataAdapter_Update(byte[] info, ref byte[] byteAdapter, ref byte[] exception);

		[OperationContract]
		bool CommandBuilder_DeriveParameters(byte[] info, ref byte[] byteCmd, ref byte[] exception);

		[OperationContract]
		bool CommandBuilder_GetCommand(byte[] info, ref byte[] byteCmdBuilder, ref byte[] exception);

		[OperationContract]
		bool DataAdapter_FillSchema(byte[] info, ref byte[] byteAdapter, ref byte[] exception);

		[OperationContract]
		bool Command_ExecuteScalar(byte[] info, ref byte[] byteCommand, ref byte[] exception);

		[OperationContract]
		bool Command_ExecuteDbDataReader(byte[] info, ref byte[] byteCommand, ref byte[] exception);

		/// <summary>
		/// Keeps the same signature as the other calls, so every data operation shares one message
		/// shape.
		/// </summary>
		[OperationContract]
		bool CommandCollection_ExecuteMultiQuery(byte[] info, ref byte[] byteCommand, ref byte[] exception);

		[OperationContract]
		bool Command_ExecuteNonQuery(byte[] info, ref byte[] byteCommand, ref byte[] exception);

		/// <summary>
		/// Works on strings instead of byte arrays, so it can be called without building any
		/// payload.
		/// </summary>
		[OperationContract]
		bool IsSupportedClientVersion(string clientVersion, ref string serviceVersion);
	}
}
