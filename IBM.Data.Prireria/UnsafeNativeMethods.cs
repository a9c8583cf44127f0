/*
 * Declares the ODBC entry points and the constants the provider passes to them. Each call returns
 * a RETCODE that callers check for SUCCESS or SUCCESS_WITH_INFO. Handles form a chain of
 * environment, connection and statement; each is allocated from its parent and freed before its
 * parent, as IfxDbcWrapper.Free does for the connection and then the environment. Declarations
 * marked CharSet.Unicode pass their strings as UTF-16.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace IBM.Data.Common
{
	/// <summary>
	/// Entry points of the native call-level client, odbc32.dll (under Mono, the driver manager that
	/// Mono's config maps it to). SQLLEN and SQLULEN are pointer-sized, SQLWCHAR is UTF-16.
	/// </summary>
	internal sealed class UnsafeNativeMethods
	{
		internal static class Ifx32
		{
			/// <summary>
			/// Values as ODBC defines them; NO_DATA marks the end of the rows from SQLFetch or of
			/// the pieces from SQLGetData.
			/// </summary>
			internal enum RETCODE : short
			{
				SUCCESS = 0,
				SUCCESS_WITH_INFO = 1,
				ERROR = -1,
				INVALID_HANDLE = -2,
				NO_DATA = 100,
			}

			internal enum SQL_HANDLE : short
			{
				ENV = 1,
				DBC = 2,
				STMT = 3,
			}

			internal enum SQL_ISOLATION
			{
				READ_UNCOMMITTED = 1,
				READ_COMMITTED = 2,
				REPEATABLE_READ = 4,
				SERIALIZABLE = 8,
			}

			/// <summary>
			/// TXN_ISOLATION belongs to a connection, QUERY_TIMEOUT to a statement, and
			/// ODBC_VERSION to an environment, where it must be set before a connection handle is
			/// allocated from it.
			/// </summary>
			internal enum SQL_ATTR
			{
				QUERY_TIMEOUT = 0,
				TXN_ISOLATION = 108,
				ODBC_VERSION = 200,
			}

			/// <summary>
			/// What a failed call does: THROW raises the client's error, IGNORE goes on.
			/// </summary>
			internal enum HANDLER
			{
				/// <summary>
				/// The first member, so a HANDLER that is never assigned defaults to IGNORE.
				/// </summary>
				IGNORE,
				THROW,
			}

			[DllImport("odbc32.dll")]
			internal static extern RETCODE SQLAllocHandle(SQL_HANDLE handleType, IntPtr inputHandle, out IntPtr outputHandle);

			[DllImport("odbc32.dll")]
			internal static extern RETCODE SQLFreeHandle(SQL_HANDLE handleType, IntPtr handle);

			[DllImport("odbc32.dll")]
			internal static extern RETCODE SQLSetEnvAttr(IntPtr henv, SQL_ATTR attribute, IntPtr value, int length);

			[DllImport("odbc32.dll", CharSet = CharSet.Unicode)]
			internal static extern RETCODE SQLDriverConnectW(IntPtr hdbc, IntPtr hwnd, string inConnectionString, short inLength, IntPtr outConnectionString, short bufferLength, out short outLength, ushort driverCompletion);

			[DllImport("odbc32.dll")]
			internal static extern RETCODE SQLDisconnect(IntPtr hdbc);

			[DllImport("odbc32.dll")]
			internal static extern RETCODE SQLSetConnectAttrW(IntPtr hdbc, int attribute, IntPtr value, int length);

			[DllImport("odbc32.dll")]
			internal static extern RETCODE SQLGetConnectAttrW(IntPtr hdbc, SQL_ATTR attribute, out int value, int bufferLength, out int length);

			[DllImport("odbc32.dll")]
			internal static extern RETCODE SQLEndTran(SQL_HANDLE handleType, IntPtr handle, short completionType);

			/// <summary>
			/// recNumber starts at 1; textLength gives the full length of the message even when
			/// messageText was too small to hold it.
			/// </summary>
			[DllImport("odbc32.dll", CharSet = CharSet.Unicode)]
			internal static extern RETCODE SQLGetDiagRecW(SQL_HANDLE handleType, IntPtr handle, short recNumber, StringBuilder sqlState, out int nativeError, StringBuilder messageText, short bufferLength, out short textLength);

			[DllImport("odbc32.dll")]
			internal static extern RETCODE SQLSetStmtAttrW(IntPtr hstmt, SQL_ATTR attribute, IntPtr value, int length);

			/// <summary>
			/// The driver reads the value pointer and the length/indicator pointer when the
			/// statement executes, not during this call, which is why IfxParameter.Bind returns its
			/// buffer instead of freeing it.
			/// </summary>
			[DllImport("odbc32.dll")]
			internal static extern RETCODE SQLBindParameter(IntPtr hstmt, ushort number, short ioType, short valueType, short parameterType, IntPtr columnSize, short decimalDigits, IntPtr value, IntPtr bufferLength, IntPtr strLenOrInd);

			[DllImport("odbc32.dll", CharSet = CharSet.Unicode)]
			internal static extern RETCODE SQLExecDirectW(IntPtr hstmt, string text, int length);

			[DllImport("odbc32.dll")]
			internal static extern RETCODE SQLNumResultCols(IntPtr hstmt, out short count);

			[DllImport("odbc32.dll")]
			internal static extern RETCODE SQLRowCount(IntPtr hstmt, out IntPtr count);

			[DllImport("odbc32.dll", CharSet = CharSet.Unicode)]
			internal static extern RETCODE SQLDescribeColW(IntPtr hstmt, ushort column, StringBuilder name, short bufferLength, out short nameLength, out short dataType, out IntPtr columnSize, out short decimalDigits, out short nullable);

			[DllImport("odbc32.dll", CharSet = CharSet.Unicode)]
			internal static extern RETCODE SQLColAttributeW(IntPtr hstmt, ushort column, ushort field, StringBuilder text, short bufferLength, out short textLength, out IntPtr numeric);

			[DllImport("odbc32.dll")]
			internal static extern RETCODE SQLFetch(IntPtr hstmt);

			/// <summary>
			/// Calling it again on the same column returns the next piece of a long value until
			/// NO_DATA; a NULL is reported as -1 in strLenOrInd.
			/// </summary>
			[DllImport("odbc32.dll")]
			internal static extern RETCODE SQLGetData(IntPtr hstmt, ushort column, short targetType, IntPtr buffer, IntPtr bufferLength, out IntPtr strLenOrInd);

			[DllImport("odbc32.dll")]
			internal static extern RETCODE SQLMoreResults(IntPtr hstmt);

			[DllImport("odbc32.dll", CharSet = CharSet.Unicode)]
			internal static extern RETCODE SQLPrimaryKeysW(IntPtr hstmt, string catalog, short catalogLength, string schema, short schemaLength, string table, short tableLength);
		}
	}
}
