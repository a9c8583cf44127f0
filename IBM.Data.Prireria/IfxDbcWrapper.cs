using System;
using Ifx32 = IBM.Data.Common.UnsafeNativeMethods.Ifx32;

namespace IBM.Data.Prireria
{
	/// <summary>
	/// The native handles of one open connection, and what is known of its link and its transaction.
	/// </summary>
	internal sealed class IfxDbcWrapper
	{
		internal IntPtr henv;
		internal IntPtr hdbc;
		internal bool isConnectionDead;
		internal bool _isInTransaction;

		/// <summary>
		/// Disconnects and frees both handles; a handle never allocated is skipped.
		/// </summary>
		internal void Free()
		{
			if (hdbc != IntPtr.Zero)
			{
				Ifx32.SQLDisconnect(hdbc);
				Ifx32.SQLFreeHandle(Ifx32.SQL_HANDLE.DBC, hdbc);
				hdbc = IntPtr.Zero;
			}
			if (henv != IntPtr.Zero)
			{
				Ifx32.SQLFreeHandle(Ifx32.SQL_HANDLE.ENV, henv);
				henv = IntPtr.Zero;
			}
		}
	}
}
