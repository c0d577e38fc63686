/*
 * Tests the service's refusal rules: header authentication, blocking by user, application and
 * client address after repeated failures, denied SQL with rollback, encrypted replies, and the
 * audit and system logs. Failure counts persist in the service between tests. Tests that add
 * failures therefore end with Open, whose success clears them, so later tests do not hit a block.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Threading;
using Cdbc.Common.Data.Client;
using Cdbc.Common.Utils;
using Xunit;

namespace CdbcService.Tests
{
	public class RuleTests : IClassFixture<ServiceFixture>
	{
		/// <summary>
		/// The exact text the service returns while a user, application or address is blocked.
		/// </summary>
		private const string Blocked = "Your access may be temporarily blocked due to security reasons. Please try again after a certain amount of time.";
		private const string Denied = CdbcServiceUtils.Common.ServiceConsts.ExceptionMessageDeniedSql;
		private readonly ServiceFixture f;
		/// <summary>
		/// Shared by every call of this class; it always names the mariadb connection.
		/// </summary>
		private readonly ConnectionCommunicator conn = new ConnectionCommunicator { ConnectionString = "mariadb" };

		public RuleTests(ServiceFixture fixture)
		{
			f = fixture;
		}

		private string Refuse(Action<ServiceInfoCommunicator> change)
		{
			// The change runs after the valid tokens are computed, so each case breaks exactly one
			// header field.
			return f.Refusal(f.Service.Connection_Open, "mariadb", conn, change);
		}

		/// <summary>
		/// A successful call, which clears the failures of the loopback address, user1 and app1
		/// </summary>
		private void Open()
		{
			f.Call<ConnectionCommunicator>(f.Service.Connection_Open, "mariadb", conn);
		}

		[Fact]
		public void Authentication_RefusesEachBadHeader()
		{
			Assert.Equal("No Application Id identified.", Refuse(h => h.ApplicationId = ""));
			Assert.Equal("Application is not authorized.", Refuse(h => h.ApplicationId = "unknown-app"));
			// A wrong application token and an unknown or wrongly tokened user all get the same
			// "Not authorized." text.
			Assert.Equal("Not authorized.", Refuse(h => h.AccessTokenApplication = "x"));
			Assert.Equal("No user id identified.", Refuse(h => h.UserId = ""));
			Assert.Equal("Not authorized.", Refuse(h => h.UserId = "unknown-user"));
			Assert.Equal("Not authorized.", Refuse(h => h.AccessTokenUser = "x"));
			// A connect time 31 seconds in the past gets its own message.
			Assert.Equal("Authorization error, please try to restart the application.", Refuse(h => h.ConnectUTCTime = h.ConnectUTCTime.AddSeconds(-31)));
			// "nosuch" is a connection name the service config does not contain.
			Assert.Equal("Invalid connection string.", f.Refusal(f.Service.Connection_Open, "nosuch", conn));
			Open();
		}

		[Fact]
		public void IntrusionPrevention_BlocksUserAndApplicationAfterFailures_ForTheBlockTime()
		{
			for (int i = 0; i < 5; i++) {
				Assert.Equal("Not authorized.", Refuse(h => h.UserId = "blocked-user"));
			}
			// The sixth try after five failures is blocked, so the block applies from the sixth
			// failure of one user id.
			Assert.Equal(Blocked, Refuse(h => h.UserId = "blocked-user"));
			// This succeeds for user1 while blocked-user is blocked, so that block is per user id.
			Open();
			for (int i = 0; i < 5; i++) {
				Assert.Equal("Application is not authorized.", Refuse(h => h.ApplicationId = "blocked-app"));
			}
			Assert.Equal(Blocked, Refuse(h => h.ApplicationId = "blocked-app"));
			// The block must have ended within 10.5 seconds, since afterwards the plain refusal
			// returns.
			Thread.Sleep(10500);
			Assert.Equal("Application is not authorized.", Refuse(h => h.ApplicationId = "blocked-app"));
			Open();
		}

		[Fact]
		public void IntrusionPrevention_SuccessClearsFailureCounts()
		{
			// Each round adds 4 failures per token kind, one below the 5 that trigger a block.
			// Without the Open reset, round two would reach 8 and be blocked.
			for (int round = 0; round < 2; round++) {
				for (int i = 0; i < 4; i++) {
					Assert.Equal("Not authorized.", Refuse(h => h.AccessTokenUser = "x"));
					Assert.Equal("Not authorized.", Refuse(h => h.AccessTokenApplication = "x"));
				}
				Open();
			}
		}

		/// <summary>
		/// Connects from 127.0.0.2, so that a block of that address leaves the other tests' calls alone
		/// </summary>
		private class OtherAddress : IEndpointBehavior
		{
			/// <summary>
			/// The HTTP transport takes this handler factory from the binding parameters. Every
			/// connection of the channel then goes out through a socket bound to 127.0.0.2.
			/// </summary>
			public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection parameters)
			{
				parameters.Add(new Func<HttpClientHandler, HttpMessageHandler>(_ => new SocketsHttpHandler {
					ConnectCallback = async (context, token) => {
						Socket socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
						// Port 0 lets the operating system choose the local port.
						socket.Bind(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0));
						await socket.ConnectAsync(context.DnsEndPoint, token);
						// true makes the stream own the socket and close it when disposed.
						return new NetworkStream(socket, true);
					}
				}));
			}
			/// <summary>
			/// The remaining behavior hooks need nothing here.
			/// </summary>
			public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime runtime) { }
			public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher dispatcher) { }
			public void Validate(ServiceEndpoint endpoint) { }
		}

		[Fact]
		public void IntrusionPrevention_BlocksIpAddressAfterFailures()
		{
			// The binding and address are the fixture's, so only the source address differs.
			ChannelFactory<ICdbcService> factory = new ChannelFactory<ICdbcService>(f.Factory.Endpoint.Binding, f.Factory.Endpoint.Address);
			factory.Endpoint.EndpointBehaviors.Add(new OtherAddress());
			ICdbcService other = factory.CreateChannel();
			for (int i = 0; i < 20; i++) {
				Assert.Equal("Invalid connection string.", f.Refusal(other.Connection_Open, "nosuch", conn));
			}
			// The 21st call is blocked even with a valid name, so the address itself is blocked.
			Assert.Equal(Blocked, f.Refusal(other.Connection_Open, "mariadb", conn));
			Open();
		}

		[Theory, InlineData("mariadb"), InlineData("postgresql")]
		public void DeniedSql_RefusesCommand_AndRollsBackItsCollection(string db)
		{
			f.Execute(db, "CREATE TABLE IF NOT EXISTS cdbc_deny (id INT)");
			f.Execute(db, "DELETE FROM cdbc_deny");
			// A DROP sent as a plain non-query is refused before it runs.
			Assert.Equal(Denied, f.Refusal(f.Service.Command_ExecuteNonQuery, db, ServiceFixture.Command(db, "DROP TABLE cdbc_deny")));
			ArrayList commands = new ArrayList {
				ServiceFixture.Command(db, "INSERT INTO cdbc_deny VALUES (1)"),
				ServiceFixture.Command(db, " drop table cdbc_deny") };
			Assert.Equal(Denied, f.Refusal(f.Service.CommandCollection_ExecuteMultiQuery, db, commands));
			DataTable rows = new DataTable();
			rows.Columns.Add("id", typeof(int));
			rows.Rows.Add(1);
			// The Added row would run the DROP as the insert command, so the update is refused.
			DataAdapterCommunicator adapter = new DataAdapterCommunicator { SelectCommand = ServiceFixture.Command(db, "SELECT * FROM cdbc_deny"),
				InsertCommand = ServiceFixture.Command(db, "DROP TABLE cdbc_deny"), dataTablePara = rows, updateType = DataAdapterCommunicator.UpdateType.DataTableUpdate };
			Assert.Equal(Denied, f.Refusal(f.Service.DataAdapter_Update, db, adapter));
			// After AcceptChanges and Delete, only the delete command applies, so the DROP is
			// moved there to check that path too.
			rows.AcceptChanges();
			rows.Rows[0].Delete();
			adapter.DeleteCommand = adapter.InsertCommand;
			adapter.InsertCommand = null;
			Assert.Equal(Denied, f.Refusal(f.Service.DataAdapter_Update, db, adapter));
			// 0 rows shows the insert from the refused collection was rolled back. The table still
			// exists, or this SELECT would fail.
			Assert.Equal(0, Convert.ToInt32(f.Scalar(db, "SELECT COUNT(*) FROM cdbc_deny")));
		}

		[Fact]
		public void CompressEncrypt_AnswerAndExceptionTravelWithTheSessionKey()
		{
			// secure compresses and encrypts both ways with the key and IV of this call.
			Assert.True(f.Send(f.Service.Command_ExecuteScalar, "mariadb", ServiceFixture.Command("mariadb", "SELECT 42"), out byte[] reply, true));
			// Reading the reply as plain bytes fails.
			Assert.ThrowsAny<Exception>(() => CdbcUtils.DeserializerBytes<CommandCommunicator>(reply));
			Assert.Equal(42, Convert.ToInt32(f.Decode<CommandCommunicator>(reply).objReturn));
			// The error text also travels encrypted. Call decodes it into the CdbcException
			// message, which names the missing table.
			CdbcException e = Assert.Throws<CdbcException>(() => f.Call<CommandCommunicator>(f.Service.Command_ExecuteScalar, "mariadb", ServiceFixture.Command("mariadb", "SELECT * FROM cdbc_nosuch"), true));
			Assert.Contains("cdbc_nosuch", e.Message);
		}

		[Fact]
		public void Logs_AuditHoldsExecutedSql_SystemHoldsRefusal()
		{
			// A fresh marker makes sure the log lines found come from this run. It serves as an
			// SQL literal and as an unknown connection name.
			string marker = Guid.NewGuid().ToString("N");
			f.Scalar("mariadb", $"SELECT '{marker}'");
			f.Refusal(f.Service.Connection_Open, marker, conn);
			// Clears the failure the refusal just added.
			Open();
			// The audit log records the executed command text. The system log records the refusal
			// together with the bad connection name.
			Assert.Contains($"Command=SELECT '{marker}'", File.ReadAllText(Path.Combine(f.Dir, "logs", "audit.log")));
			Assert.Contains($"Invalid connection string. (connectionStrings={marker}", File.ReadAllText(Path.Combine(f.Dir, "logs", "system.log")));
		}
	}
}
