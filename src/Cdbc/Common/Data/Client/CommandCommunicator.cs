/*
 * Serializable form of one database command and its results. The request fields mirror an ADO.NET
 * command, the Oracle-only fields stay null when unused, and results travel in objReturn,
 * numReturn or datasetResult.
 */
using System;
using System.Data;

namespace Cdbc.Common.Data.Client
{
	/// <summary>
	/// Command communication class
	/// </summary>
	[Serializable]
	public class CommandCommunicator
	{
		public ConnectionCommunicator Connection { get; set; }
		public CommandType CommandType { get; set; } = CommandType.Text;
		public string CommandText { get; set; } = string.Empty;
		/// <summary>
		/// Text as the command type and 30 seconds as the timeout match ADO.NET's own command
		/// defaults.
		/// </summary>
		public int CommandTimeout { get; set; } = 30;
		/// <summary>
		/// Null means the caller never set this value.
		/// </summary>
		public UpdateRowSource? UpdatedRowSource { get; set; }
		public CommandBehavior? CommandBehavior { get; set; }
		public ParameterCommunicator[] Parameters { get; set; }

		// Oracle
		public int? ArrayBindCount { get; set; }
		public bool? AddRowid { get; set; }
		public bool? AddToStatementCache { get; set; }
		public bool? BindByName { get; set; }

		// results
		public object objReturn { get; set; }
		public int numReturn { get; set; }
		public DataSet datasetResult { get; set; }

		/// <summary>
		/// Drop the request's connection before the reply
		/// </summary>
		public void SimplifyReturnValues()
		{
			// Keeps the connection details out of the serialized reply.
			Connection = null;
		}
	}
}
