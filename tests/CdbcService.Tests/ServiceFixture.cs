/*
 * Starts the built CdbcService as a child process on a free loopback port and waits until it
 * answers. Helpers call it the way a client does: build a header with TOTP tokens, serialize the
 * payload, invoke an operation, and decode the answer or the error. Send keeps the key, IV and
 * secure flag of the last call in fields, so Decode must follow the Send it belongs to. That
 * shared state, and the shared database tables, are why the assembly disables parallel test runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using Cdbc.Common.Data.Client;
using Cdbc.Common.Data.Type;
using Cdbc.Common.Utils;
using CdbcService;
using OtpNet;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CdbcService.Tests
{
	/// <summary>
	/// The header bytes go in. The payload passed by ref is replaced by the answer, and on false,
	/// exception receives the error bytes.
	/// </summary>
	public delegate bool Op(byte[] info, ref byte[] payload, ref byte[] exception);

	/// <summary>
	/// Starts the built service on a free loopback port and calls it as a client does
	/// </summary>
	public class ServiceFixture : IDisposable
	{
		/// <summary>
		/// These ids and pre-shared keys must match the service's config for authentication to
		/// succeed.
		/// </summary>
		public const string AppId = "app1", AppPsk = "app1-psk", UserId = "user1", UserPsk = "user1-psk";
		/// <summary>
		/// Maps the test output folder onto the service's build output by swapping the project's
		/// relative path, keeping the bin subfolders below it.
		/// </summary>
		public readonly string Dir = AppContext.BaseDirectory.Replace(Path.Combine("tests", "CdbcService.Tests"), Path.Combine("src", "Cdbc", "Server", "CdbcService"));
		public readonly ICdbcService Service;
		public readonly ChannelFactory<ICdbcService> Factory;
		private readonly Process process;
		/// <summary>
		/// Key, IV and flag of the last Send, read by Decode.
		/// </summary>
		private byte[] key, iv;
		private bool secure;

		public ServiceFixture()
		{
			// Port 0 makes the operating system pick a free port. The listener is stopped so the
			// service can take it.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			process = Process.Start(new ProcessStartInfo("dotnet", $"CdbcService.dll --urls http://127.0.0.1:{port}") { WorkingDirectory = Dir });
			// Without the larger limit, the binding's default of 65536 bytes would reject big
			// DataSet replies.
			BasicHttpBinding binding = new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue };
			Factory = new ChannelFactory<ICdbcService>(binding, new EndpointAddress($"http://127.0.0.1:{port}/CdbcService.svc"));
			Service = Factory.CreateChannel();
			string version = null;
			// Polls every 200 ms. After 150 retries (about 30 seconds) the CommunicationException
			// escapes and the fixture fails.
			for (int i = 0; ; i++) {
				try { Service.IsSupportedClientVersion("1.0", ref version); break; }
				catch (CommunicationException) when (i < 150) { Thread.Sleep(200); }
			}
		}

		public void Dispose()
		{
			process.Kill();
			process.WaitForExit();
		}

		/// <summary>
		/// Sends payload with a header for connection name db; reply is the answer, or the exception when false
		/// </summary>
		public bool Send(Op op, string db, object payload, out byte[] reply, bool secure = false, Action<ServiceInfoCommunicator> change = null)
		{
			// One timestamp feeds the IV seed, both TOTP tokens and ConnectUTCTime, so the service
			// can recompute each from the header.
			DateTime time = DateTime.UtcNow;
			this.secure = secure;
			// The session key comes from the application PSK and also keys the application TOTP.
			// The user token uses the user PSK's key.
			key = CdbcUtils.GetAesKeyFromString(AppPsk);
			iv = CdbcUtils.CreateIV(key, time.Ticks.ToString());
			ServiceInfoCommunicator header = new ServiceInfoCommunicator {
				ApplicationId = AppId, UserId = UserId, Compress = secure, Encrypt = secure, ConnectUTCTime = time,
				DatabaseProduct = db == "mariadb" ? DatabaseProductType.MySQL : DatabaseProductType.PostgreSQL,
				ConnectionToken = CdbcUtils.SerializerBytes(db, secure, secure, key, iv),
				AccessTokenApplication = new Totp(key).ComputeTotp(time),
				AccessTokenUser = new Totp(CdbcUtils.GetAesKeyFromString(UserPsk)).ComputeTotp(time)
			};
			// Applied after the tokens are built, so a test can break a single field.
			change?.Invoke(header);
			// The payload uses the same compress and encrypt flags as the header declares.
			reply = CdbcUtils.SerializerBytes(payload, secure, secure, key, iv);
			byte[] exception = null;
			// The header itself goes plain, because its flags tell how to read everything else.
			if (op(CdbcUtils.SerializerBytes(header, false, false, null, null), ref reply, ref exception)) {
				return true;
			}
			// On failure, reply carries the error bytes instead of the answer.
			reply = exception;
			return false;
		}

		public T Decode<T>(byte[] bytes)
		{
			// Uses the key, IV and flag of the last Send.
			return CdbcUtils.DeserializerBytes<T>(bytes, secure, secure, key, iv);
		}

		public T Call<T>(Op op, string db, object payload, bool secure = false)
		{
			if (!Send(op, db, payload, out byte[] reply, secure)) {
				// The error bytes hold a serialized message string.
				throw new CdbcException(Decode<string>(reply));
			}
			return Decode<T>(reply);
		}

		/// <summary>
		/// The refusal message of a call that must fail
		/// </summary>
		public string Refusal(Op op, string db, object payload, Action<ServiceInfoCommunicator> change = null)
		{
			// Refusals are always sent unencrypted.
			Assert.False(Send(op, db, payload, out byte[] reply, false, change));
			return Decode<string>(reply);
		}

		public static CommandCommunicator Command(string db, string sql, params ParameterCommunicator[] parameters)
		{
			// The command's ConnectionString repeats the connection name db.
			return new CommandCommunicator { Connection = new ConnectionCommunicator { ConnectionString = db }, CommandText = sql, Parameters = parameters };
		}

		public CommandCommunicator Execute(string db, string sql, params ParameterCommunicator[] parameters)
		{
			return Call<CommandCommunicator>(Service.Command_ExecuteNonQuery, db, Command(db, sql, parameters));
		}

		public object Scalar(string db, string sql)
		{
			// objReturn holds the scalar answer.
			return Call<CommandCommunicator>(Service.Command_ExecuteScalar, db, Command(db, sql)).objReturn;
		}
	}
}
