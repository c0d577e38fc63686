using System;

namespace Cdbc.Common.Data.Client
{
	/// <summary>
	/// CDBC exception class
	/// </summary>
	[Serializable]
	public class CdbcException : Exception
	{
		public CdbcException(string message) : base(message) { }
	}
}
