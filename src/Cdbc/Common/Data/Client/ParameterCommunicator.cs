/*
 * One command parameter in serializable form, with the generic DbType beside one type per
 * supported product. The Oracle, MySQL and PostgreSQL types use this library's own enums.
 */
using System;
using System.Data;
using Cdbc.Common.Data.Type;

namespace Cdbc.Common.Data.Client
{
	/// <summary>
	/// Parameter communication class
	/// </summary>
	[Serializable]
	public class ParameterCommunicator
	{
		public string ParameterName { get; set; } = string.Empty;
		public ParameterDirection? Direction { get; set; }
		public DbType? DbType { get; set; }
		public int? Size { get; set; }
		public string SourceColumn { get; set; } = string.Empty;
		public object Value { get; set; }

		/// <summary>
		/// Each product type is nullable, so a parameter sets only the one that matches its
		/// database.
		/// </summary>
		public CdbcOracleDbType? OracleDbType { get; set; }
		public CdbcMySqlDbType? MySqlDbType { get; set; }
		public CdbcNpgsqlDbType? NpgsqlDbType { get; set; }
		public SqlDbType? SqlDbType { get; set; }
	}
}
