/*
 * Carries a command-builder request across the service boundary: the caller sets the adapter,
 * which command to build and optional quoting settings, and the built command comes back in
 * cmdReturn.
 */
using System;

namespace Cdbc.Common.Data.Client
{
	/// <summary>
	/// CommandBuilder communication class
	/// </summary>
	[Serializable]
	public class CommandBuilderCommunicator
	{
		/// <summary>
		/// Covers only the three modifying commands; there is no member for a select command.
		/// </summary>
		public enum CommandType { InsertCommand, UpdateCommand, DeleteCommand }

		public DataAdapterCommunicator DataAdapter { get; set; }
		public CommandType CommandTypeToGet { get; set; }
		public string QuotePrefix { get; set; } = string.Empty;
		public string QuoteSuffix { get; set; } = string.Empty;
		public string SchemaSeparator { get; set; } = string.Empty;
		/// <summary>
		/// Nullable so that leaving it unset can be told apart from sending false.
		/// </summary>
		public bool? CaseSensitive { get; set; }

		// result
		public CommandCommunicator cmdReturn { get; set; }
	}
}
