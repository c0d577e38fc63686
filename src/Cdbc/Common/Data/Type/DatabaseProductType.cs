namespace Cdbc.Common.Data.Type
{
	/// <summary>
	/// Database product of a request
	/// </summary>
	public enum DatabaseProductType
	{
		Undefined,
		Oracle,
		MySQL,
		PostgreSQL,
		SQLServer
	}
}
