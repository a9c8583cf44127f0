/*
 * Wraps a native connection handle in an ADO.NET transaction: beginning one turns the connection's
 * auto-commit off, and Commit or Rollback ends it through SQLEndTran, turns auto-commit back on
 * and detaches from the connection. It shares state with its IfxConnection, clearing that
 * connection's weakTransaction reference and _isInTransaction flag when it ends. Once its own
 * connection field is null, every public operation throws a zombied-transaction error. An
 * unspecified isolation level is read from the connection on first use and cached. Disposing while
 * still in a transaction rolls it back.
 */
using System;
using System.Data;
using System.Data.Common;
using Ifx32 = IBM.Data.Common.UnsafeNativeMethods.Ifx32;

namespace IBM.Data.Prireria
{
	/// <include file="doc/IfxTransaction.uex" path="docs/doc[@for=IfxTransaction.IfxTransaction]/*" />
	public sealed class IfxTransaction : DbTransaction, IDbTransaction , System.IDisposable , IInternalTrace
	{
		// variables
		//
		internal IfxConnection		connection;
		/// <summary>
		/// Starts true so the object is not in a transaction until BeginTransaction sets AutoCommit
		/// to false; Commit and Rollback reject calls while it is still true.
		/// </summary>
		internal bool				autocommit = true;
		/// <summary>
		/// Unspecified marks the level as not yet known, so the IsolationLevel getter queries the
		/// connection once and caches the result here.
		/// </summary>
		internal IsolationLevel		isolevel = IsolationLevel.Unspecified;

		internal IfxTransaction (IfxConnection connection, IsolationLevel isolevel)
		{
			this.connection	= connection;
			this.isolevel	= isolevel;
		}

		// properties
		//
		internal bool AutoCommit
		{
			get
			{
				return (autocommit);
			}
			set
			{
				// turn auto-commit on or off
				//
				Ifx32.RETCODE rc = Ifx32.SQLSetConnectAttrW(connection._dbcWrapper.hdbc, 102, (System.IntPtr) (value ? 1 : 0), -5);
				if ((rc) != Ifx32.RETCODE.SUCCESS)
				{
					connection.HandleError(connection._dbcWrapper.hdbc, Ifx32.SQL_HANDLE.DBC, rc);
				}

				// The cached flag changes only after the native call and its error handling, so if
				// HandleError throws, the flag keeps its previous value.
				autocommit = value;
			}
		}

		public IfxConnection Connection
		{
			get
			{
				//trace API
				IfxTrace ifxTrace = IfxTrace.GetIfxTrace () ;
				if (ifxTrace != null)
				{
					ifxTrace.ApiEntry () ;
				}
				if (ifxTrace != null)
				{
					ifxTrace.ApiExit () ;
				}
				return (connection) ;
			}
		}

		IDbConnection IDbTransaction.Connection
		{
			get
			{
				return(this.Connection);
			}
		}

		protected override DbConnection DbConnection
		{
			get
			{
				return(this.connection);
			}
		}


		public override IsolationLevel IsolationLevel
		{
			get
			{
				//trace, return
				IfxTrace ifxTrace = IfxTrace.GetIfxTrace () ;
				if (ifxTrace != null)
				{
					ifxTrace.ApiEntry () ;
				}
				// Commit, Rollback and Dispose null the connection, so a finished transaction
				// lands here.
				if (this.connection == null)
				{
					throw IBM.Data.Common.ADP.TransactionZombied(this);
				}

				if (this.isolevel == IsolationLevel.Unspecified)
				{
					// For example, if the driver reports READ_COMMITTED, isolevel becomes
					// ReadCommitted and later reads return it without another native query; any
					// unmapped value throws.
					Ifx32.SQL_ISOLATION level = (Ifx32.SQL_ISOLATION) connection.GetConnectAttr(Ifx32.SQL_ATTR.TXN_ISOLATION, Ifx32.HANDLER.THROW);
					switch (level)
					{
						case Ifx32.SQL_ISOLATION.READ_UNCOMMITTED:
							this.isolevel = System.Data.IsolationLevel.ReadUncommitted;
							break;
						case Ifx32.SQL_ISOLATION.READ_COMMITTED:
							this.isolevel = System.Data.IsolationLevel.ReadCommitted;
							break;
						case Ifx32.SQL_ISOLATION.REPEATABLE_READ:
							this.isolevel = System.Data.IsolationLevel.RepeatableRead;
							break;
						case Ifx32.SQL_ISOLATION.SERIALIZABLE:
							this.isolevel = System.Data.IsolationLevel.Serializable;
							break;
						default:
							throw ODC.UnsupportedIsolationLevel(level);
					}
					if (ifxTrace != null)
					{
						ifxTrace.ApiExit () ;
					}
					return (isolevel);
				}
				if (ifxTrace != null)
				{
					ifxTrace.ApiExit () ;
				}
				return (isolevel);
			}
		}

		// methods
		//
		internal void BeginTransaction ()
		{
			//trace this func
			IfxTrace ifxTrace = IfxTrace.GetIfxTrace () ;
			if (ifxTrace != null)
			{
				ifxTrace.FuncEntry () ;
			}
			// Goes through the property setter, so the driver is actually switched out of
			// auto-commit, and a failure is reported before the cached flag changes.
			AutoCommit = false;
			if (ifxTrace != null)
			{
				ifxTrace.FuncExit () ;
			}
		}

		public override void Commit ()
		{
			//trace API
			IfxTrace ifxTrace = IfxTrace.GetIfxTrace () ;
			if (ifxTrace != null)
			{
				ifxTrace.ApiEntry () ;
			}

			if( connection == null || connection._dbcWrapper.isConnectionDead)
			{
				throw IBM.Data.Common.ADP.TransactionZombied(this);
			}
			connection.CheckState("CommitTransaction");

			// True here means BeginTransaction never ran, or the transaction was already ended.
			if (AutoCommit)
			{
				throw ODC.NotInTransaction();
			}

			try
			{
				Ifx32.RETCODE ret = Ifx32.SQLEndTran(Ifx32.SQL_HANDLE.DBC, connection._dbcWrapper.hdbc, 0);
				if ((ret) != Ifx32.RETCODE.SUCCESS)
				{
					connection.HandleError(connection._dbcWrapper.hdbc, Ifx32.SQL_HANDLE.DBC, ret);
				}

				AutoCommit = true;
			}
			finally
			{
				// The finally block runs even when ending the transaction or restoring auto-commit
				// fails, so the connection is released from this transaction either way, and a
				// second Commit throws zombied.
				connection.weakTransaction = null;
				connection._dbcWrapper._isInTransaction = false;
				connection = null;
			}

			if (ifxTrace != null)
			{
				ifxTrace.ApiExit () ;
			}
		}

		void IDisposable.Dispose()
		{
			Dispose( true );
			GC.SuppressFinalize( this );
		}

		/// <summary>
		/// Writes out the trace statements for the instance variables of Transaction
		/// </summary>
		void IInternalTrace.TraceMe()
		{
			// Variables are written only at trace levels above 2.
			if(IfxTrace.envTraceLevel > 2)
			{
				IfxTrace.WriteToFile("IfxTransaction Class Variables");
				IfxTrace.WriteToFile("        IsolationLevel: "   + IfxTrace.GetStringValue(isolevel));
				IfxTrace.WriteToFile("        Autocommit: "       + IfxTrace.GetStringValue(autocommit) );
				IfxTrace.WriteToFile("        Connection: "       + IfxTrace.GetStringValue(connection) );
				IfxTrace.WriteToFile("End : IfxTransaction Class Variables");
				
			}
		}

		protected override void Dispose (bool disposing)
		{
			//trace this func
			IfxTrace ifxTrace = IfxTrace.GetIfxTrace () ;
			if (ifxTrace != null)
			{
				ifxTrace.FuncEntry (disposing) ;
			}

			if (disposing)
			{
				// A rollback is attempted only while the transaction is still attached and active;
				// Rollback clears the connection itself, and the lines below reset the fields in
				// the other cases too.
				if ((connection != null) && (!AutoCommit))
				{
					this.Rollback();
				}
				connection		= null;
				isolevel		= IsolationLevel.Unspecified;
			}

			if (ifxTrace != null)
			{
				ifxTrace.FuncExit () ;
			}
		}

		public override void Rollback ()
		{
			//trace API
			IfxTrace ifxTrace = IfxTrace.GetIfxTrace () ;
			if (ifxTrace != null)
			{
				ifxTrace.ApiEntry () ;
			}

			if ((connection == null)|| connection._dbcWrapper.isConnectionDead)
			{
				throw IBM.Data.Common.ADP.TransactionZombied(this);
			}
			connection.CheckState("RollbackTransaction");
			if (AutoCommit)
			{
				throw ODC.NotInTransaction();
			}
			try
			{
				// Follows the same sequence as Commit, differing only in the completion value
				// passed to SQLEndTran.
				Ifx32.RETCODE ret = Ifx32.SQLEndTran(Ifx32.SQL_HANDLE.DBC, connection._dbcWrapper.hdbc, 1);
				if ((ret) != Ifx32.RETCODE.SUCCESS)
				{
					connection.HandleError(connection._dbcWrapper.hdbc, Ifx32.SQL_HANDLE.DBC, ret);
				}

				AutoCommit = true;
			}
			finally
			{
				connection.weakTransaction = null;
				connection._dbcWrapper._isInTransaction = false;
				connection = null;
			}

			if (ifxTrace != null)
			{
				ifxTrace.ApiExit () ;
			}
		}


	} // class IfxTransaction
} // namespace
