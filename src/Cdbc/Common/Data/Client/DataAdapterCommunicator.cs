/*
 * Serializable form of a data adapter call. The four commands, the update settings and the data to
 * update travel in, and results come back in numReturn and dataTableReturn. A multi-table fill
 * uses the three parallel collection arrays instead of SelectCommand and srcTable.
 */
using System;
using System.Data;

namespace Cdbc.Common.Data.Client
{
	/// <summary>
	/// DataAdapter communication class
	/// </summary>
	[Serializable]
	public class DataAdapterCommunicator
	{
		public enum UpdateType { DataSetUpdate, DataTableUpdate }

		public CommandCommunicator SelectCommand { get; set; }
		public CommandCommunicator InsertCommand { get; set; }
		public CommandCommunicator UpdateCommand { get; set; }
		public CommandCommunicator DeleteCommand { get; set; }
		/// <summary>
		/// 1 is ADO.NET's default, under which rows are sent one statement at a time.
		/// </summary>
		public int UpdateBatchSize { get; set; } = 1;
		public bool haveCommandBuilder { get; set; }
		/// <summary>
		/// Tells whether dataSetPara or dataTablePara holds the rows for an update.
		/// </summary>
		public UpdateType updateType { get; set; }
		public SchemaType? SchemaType { get; set; }

		public DataSet dataSetPara { get; set; }
		public DataTable dataTablePara { get; set; }
		public string srcTable { get; set; } = string.Empty;

		/// <summary>
		/// MultiFill: one select command, source table and result count a table
		/// </summary>
		public CommandCommunicator[] SelectCommandCollection { get; set; }
		/// <summary>
		/// Must line up index by index with SelectCommandCollection, and numReturnCollection holds
		/// the count for the same index. For example, index 1 pairs the second command with the
		/// second source table name.
		/// </summary>
		public string[] srcTableCollection { get; set; }
		public int[] numReturnCollection { get; set; }

		// results
		public int numReturn { get; set; }
		public DataTable dataTableReturn { get; set; }
	}
}
