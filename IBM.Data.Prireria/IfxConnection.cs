using System;
using System.Data;
using System.Data.Common;
using System.Text;
using Ifx32 = IBM.Data.Common.UnsafeNativeMethods.Ifx32;

namespace IBM.Data.Prireria
{
	/// <summary>
	/// A connection through the call-level client. The connection string goes to the driver connect
	/// call as it is, and one transaction at a time runs on the connection.
	/// </summary>
	public sealed class IfxConnection : DbConnection
	{
		private string connectionString = string.Empty;

		// null while closed
		internal IfxDbcWrapper _dbcWrapper;

		// the open IfxTransaction, if any
		internal WeakReference weakTransaction;

		public IfxConnection()
		{
			// Trace
			IfxTrace trace = IfxTrace.GetIfxTrace();
			if (trace != null)
				trace.ApiEntry();

			if (trace != null)
				trace.ApiExit();
		}

		public IfxConnection(string connectionString)
		{
			// Trace; the string is not traced, since it may hold a password
			IfxTrace trace = IfxTrace.GetIfxTrace();
			if (trace != null)
				trace.ApiEntry();

			this.connectionString = connectionString;

			if (trace != null)
				trace.ApiExit();
		}

		public override string ConnectionString
		{
			get
			{
				return connectionString;
			}
			set
			{
				connectionString = value;
			}
		}

		// The client is not asked for the database, the server or its version.
		public override string Database
		{
			get
			{
				throw new NotSupportedException();
			}
		}

		public override string DataSource
		{
			get
			{
				throw new NotSupportedException();
			}
		}

		public override string ServerVersion
		{
			get
			{
				throw new NotSupportedException();
			}
		}

		public override ConnectionState State
		{
			get
			{
				return (_dbcWrapper == null) ? ConnectionState.Closed : ConnectionState.Open;
			}
		}

		public override void ChangeDatabase(string databaseName)
		{
			throw new NotSupportedException();
		}

		public override void Open()
		{
			// Trace
			IfxTrace trace = IfxTrace.GetIfxTrace();
			if (trace != null)
				trace.ApiEntry();

			if (_dbcWrapper != null)
				throw new InvalidOperationException("The connection is already open.");

			IfxDbcWrapper dbc = new IfxDbcWrapper();
			try
			{
				Ifx32.RETCODE rc = Ifx32.SQLAllocHandle(Ifx32.SQL_HANDLE.ENV, IntPtr.Zero, out dbc.henv);
				if (rc != Ifx32.RETCODE.SUCCESS)
					HandleError(dbc.henv, Ifx32.SQL_HANDLE.ENV, rc);
				// version 3 of the client's behaviour
				rc = Ifx32.SQLSetEnvAttr(dbc.henv, Ifx32.SQL_ATTR.ODBC_VERSION, (IntPtr)3, 0);
				if (rc != Ifx32.RETCODE.SUCCESS)
					HandleError(dbc.henv, Ifx32.SQL_HANDLE.ENV, rc);
				rc = Ifx32.SQLAllocHandle(Ifx32.SQL_HANDLE.DBC, dbc.henv, out dbc.hdbc);
				if (rc != Ifx32.RETCODE.SUCCESS)
					HandleError(dbc.henv, Ifx32.SQL_HANDLE.ENV, rc);
				short length;
				// -3 is a null-terminated string, the last 0 connects without prompting
				rc = Ifx32.SQLDriverConnectW(dbc.hdbc, IntPtr.Zero, connectionString, -3, IntPtr.Zero, 0, out length, 0);
				if (rc != Ifx32.RETCODE.SUCCESS)
					HandleError(dbc.hdbc, Ifx32.SQL_HANDLE.DBC, rc);
			}
			catch
			{
				dbc.Free();
				throw;
			}
			_dbcWrapper = dbc;
			OnStateChange(new StateChangeEventArgs(ConnectionState.Closed, ConnectionState.Open));

			if (trace != null)
				trace.ApiExit();
		}

		/// <summary>
		/// Rolls back an open transaction, unless the link is gone, and disconnects. Closing a closed
		/// connection does nothing.
		/// </summary>
		public override void Close()
		{
			// Trace
			IfxTrace trace = IfxTrace.GetIfxTrace();
			if (trace != null)
				trace.ApiEntry();

			if (_dbcWrapper != null)
			{
				IfxTransaction transaction = (weakTransaction == null) ? null : (IfxTransaction)weakTransaction.Target;
				if (transaction != null)
				{
					if (_dbcWrapper.isConnectionDead)
						transaction.connection = null;
					else
						transaction.Dispose();
				}
				weakTransaction = null;
				_dbcWrapper.Free();
				_dbcWrapper = null;
				OnStateChange(new StateChangeEventArgs(ConnectionState.Open, ConnectionState.Closed));
			}

			if (trace != null)
				trace.ApiExit();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				Close();
			base.Dispose(disposing);
		}

		public new IfxTransaction BeginTransaction()
		{
			return BeginTransaction(IsolationLevel.Unspecified);
		}

		/// <summary>
		/// A level given is set on the connection before the transaction turns auto-commit off.
		/// </summary>
		public new IfxTransaction BeginTransaction(IsolationLevel isolevel)
		{
			// Trace
			IfxTrace trace = IfxTrace.GetIfxTrace();
			if (trace != null)
				trace.ApiEntry(isolevel);

			CheckState("BeginTransaction");
			if (_dbcWrapper._isInTransaction)
				throw new InvalidOperationException("The connection already has an open transaction.");

			if (isolevel != IsolationLevel.Unspecified)
			{
				Ifx32.SQL_ISOLATION level;
				switch (isolevel)
				{
					case IsolationLevel.ReadUncommitted: level = Ifx32.SQL_ISOLATION.READ_UNCOMMITTED; break;
					case IsolationLevel.ReadCommitted: level = Ifx32.SQL_ISOLATION.READ_COMMITTED; break;
					case IsolationLevel.RepeatableRead: level = Ifx32.SQL_ISOLATION.REPEATABLE_READ; break;
					case IsolationLevel.Serializable: level = Ifx32.SQL_ISOLATION.SERIALIZABLE; break;
					default: throw ODC.UnsupportedIsolationLevel(isolevel);
				}
				Ifx32.RETCODE rc = Ifx32.SQLSetConnectAttrW(_dbcWrapper.hdbc, (int)Ifx32.SQL_ATTR.TXN_ISOLATION, (IntPtr)(int)level, -5);
				if (rc != Ifx32.RETCODE.SUCCESS)
					HandleError(_dbcWrapper.hdbc, Ifx32.SQL_HANDLE.DBC, rc);
			}

			IfxTransaction transaction = new IfxTransaction(this, isolevel);
			transaction.BeginTransaction();
			weakTransaction = new WeakReference(transaction);
			_dbcWrapper._isInTransaction = true;

			if (trace != null)
				trace.ApiExit();
			return transaction;
		}

		protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
		{
			return BeginTransaction(isolationLevel);
		}

		protected override DbCommand CreateDbCommand()
		{
			return new IfxCommand(string.Empty, this);
		}

		internal void CheckState(string method)
		{
			if (_dbcWrapper == null)
				throw new InvalidOperationException(method + " requires an open connection.");
		}

		/// <summary>
		/// A new statement handle on this connection; the caller frees it.
		/// </summary>
		internal IntPtr AllocStatement()
		{
			IntPtr hstmt;
			Ifx32.RETCODE rc = Ifx32.SQLAllocHandle(Ifx32.SQL_HANDLE.STMT, _dbcWrapper.hdbc, out hstmt);
			if (rc != Ifx32.RETCODE.SUCCESS)
				HandleError(_dbcWrapper.hdbc, Ifx32.SQL_HANDLE.DBC, rc);
			return hstmt;
		}

		internal int GetConnectAttr(Ifx32.SQL_ATTR attribute, Ifx32.HANDLER handler)
		{
			int value, length;
			Ifx32.RETCODE rc = Ifx32.SQLGetConnectAttrW(_dbcWrapper.hdbc, attribute, out value, 4, out length);
			if ((rc != Ifx32.RETCODE.SUCCESS) && (handler == Ifx32.HANDLER.THROW))
				HandleError(_dbcWrapper.hdbc, Ifx32.SQL_HANDLE.DBC, rc);
			return value;
		}

		/// <summary>
		/// Throws the client's diagnostics for a failed call as an IfxException; a success with
		/// information returns. A SQLSTATE of class 08 in any record marks the link as gone.
		/// </summary>
		internal void HandleError(IntPtr handle, Ifx32.SQL_HANDLE handleType, Ifx32.RETCODE rc)
		{
			if (rc == Ifx32.RETCODE.SUCCESS_WITH_INFO)
				return;

			StringBuilder state = new StringBuilder(8);
			StringBuilder text = new StringBuilder(1024);
			string sqlState = string.Empty;
			string message = string.Empty;
			int nativeError = 0;
			int native;
			short length;
			for (short record = 1; Ifx32.SQLGetDiagRecW(handleType, handle, record, state, out native, text, 1024, out length) == Ifx32.RETCODE.SUCCESS; record++)
			{
				if (record == 1)
				{
					sqlState = state.ToString();
					nativeError = native;
				}
				else
				{
					message += Environment.NewLine;
				}
				message += text.ToString();
				if (state.ToString().StartsWith("08") && (_dbcWrapper != null))
					_dbcWrapper.isConnectionDead = true;
			}
			if (message.Length == 0)
				message = "The call-level client returned " + rc + ".";
			throw new IfxException(message, sqlState, nativeError);
		}
	}
}
