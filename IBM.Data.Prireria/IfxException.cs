using System.Data.Common;

namespace IBM.Data.Prireria
{
	/// <summary>
	/// An error of the call-level client: its message, its SQLSTATE, and its native code as
	/// ErrorCode.
	/// </summary>
	public sealed class IfxException : DbException
	{
		private readonly string sqlState;

		internal IfxException(string message, string sqlState, int nativeError) : base(message, nativeError)
		{
			this.sqlState = sqlState;
		}

		public string SQLState
		{
			get
			{
				return sqlState;
			}
		}
	}
}
