using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Runtime.InteropServices;
using Ifx32 = IBM.Data.Common.UnsafeNativeMethods.Ifx32;

namespace IBM.Data.Prireria
{
	/// <summary>
	/// A text command. Its parameters are bound by position to the '?' markers of the text, and it
	/// runs on its connection, inside the transaction open there.
	/// </summary>
	public sealed class IfxCommand : DbCommand
	{
		private string commandText = string.Empty;
		private int commandTimeout = 30;
		private IfxConnection connection;
		private IfxTransaction transaction;
		private readonly IfxParameterCollection parameters = new IfxParameterCollection();
		private UpdateRowSource updatedRowSource = UpdateRowSource.Both;
		private bool designTimeVisible = true;

		public IfxCommand()
		{
			// Trace
			IfxTrace trace = IfxTrace.GetIfxTrace();
			if (trace != null)
				trace.ApiEntry();

			if (trace != null)
				trace.ApiExit();
		}

		public IfxCommand(string cmdText, IfxConnection connection)
		{
			// Trace
			IfxTrace trace = IfxTrace.GetIfxTrace();
			if (trace != null)
				trace.ApiEntry(cmdText, connection);

			this.commandText = cmdText;
			this.connection = connection;

			if (trace != null)
				trace.ApiExit();
		}

		public override string CommandText
		{
			get
			{
				return commandText;
			}
			set
			{
				// Trace
				IfxTrace trace = IfxTrace.GetIfxTrace();
				if (trace != null)
					trace.ApiEntry(value);

				commandText = value;

				if (trace != null)
					trace.ApiExit();
			}
		}

		/// <summary>
		/// Seconds a statement may run; 0 is no limit.
		/// </summary>
		public override int CommandTimeout
		{
			get
			{
				return commandTimeout;
			}
			set
			{
				commandTimeout = value;
			}
		}

		/// <summary>
		/// Only text commands are run.
		/// </summary>
		public override CommandType CommandType
		{
			get
			{
				return CommandType.Text;
			}
			set
			{
				if (value != CommandType.Text)
					throw new NotSupportedException("Only CommandType.Text is supported.");
			}
		}

		public new IfxConnection Connection
		{
			get
			{
				return connection;
			}
			set
			{
				// Trace
				IfxTrace trace = IfxTrace.GetIfxTrace();
				if (trace != null)
					trace.ApiEntry(value);

				connection = value;

				if (trace != null)
					trace.ApiExit();
			}
		}

		protected override DbConnection DbConnection
		{
			get
			{
				return connection;
			}
			set
			{
				Connection = (IfxConnection)value;
			}
		}

		public new IfxParameterCollection Parameters
		{
			get
			{
				return parameters;
			}
		}

		protected override DbParameterCollection DbParameterCollection
		{
			get
			{
				return parameters;
			}
		}

		public new IfxTransaction Transaction
		{
			get
			{
				return transaction;
			}
			set
			{
				// Trace
				IfxTrace trace = IfxTrace.GetIfxTrace();
				if (trace != null)
					trace.ApiEntry(value);

				transaction = value;

				if (trace != null)
					trace.ApiExit();
			}
		}

		protected override DbTransaction DbTransaction
		{
			get
			{
				return transaction;
			}
			set
			{
				Transaction = (IfxTransaction)value;
			}
		}

		[Browsable(false)]
		public override bool DesignTimeVisible
		{
			get
			{
				return designTimeVisible;
			}
			set
			{
				designTimeVisible = value;
			}
		}

		public override UpdateRowSource UpdatedRowSource
		{
			get
			{
				return updatedRowSource;
			}
			set
			{
				updatedRowSource = value;
			}
		}

		/// <summary>
		/// A running statement can't be cancelled.
		/// </summary>
		public override void Cancel()
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Each run sends the text to the client directly, so there is nothing to prepare.
		/// </summary>
		public override void Prepare()
		{
		}

		public new IfxParameter CreateParameter()
		{
			return new IfxParameter();
		}

		protected override DbParameter CreateDbParameter()
		{
			return CreateParameter();
		}

		public override int ExecuteNonQuery()
		{
			// Trace
			IfxTrace trace = IfxTrace.GetIfxTrace();
			if (trace != null)
				trace.ApiEntry();

			int recordsAffected;
			using (IfxDataReader reader = ExecuteReader())
			{
				reader.Close();
				recordsAffected = reader.RecordsAffected;
			}

			if (trace != null)
				trace.ApiExit();
			return recordsAffected;
		}

		/// <summary>
		/// The first column of the first row, or null when there is no row.
		/// </summary>
		public override object ExecuteScalar()
		{
			// Trace
			IfxTrace trace = IfxTrace.GetIfxTrace();
			if (trace != null)
				trace.ApiEntry();

			object value = null;
			using (IfxDataReader reader = ExecuteReader())
			{
				if (reader.Read())
					value = reader.GetValue(0);
			}

			if (trace != null)
				trace.ApiExit();
			return value;
		}

		public new IfxDataReader ExecuteReader()
		{
			return ExecuteReader(CommandBehavior.Default);
		}

		/// <summary>
		/// Binds the parameters, runs the text and hands the statement to a reader, which frees it
		/// when closed. The behavior is not used: the reader gives the schema and key columns in
		/// any case.
		/// </summary>
		public new IfxDataReader ExecuteReader(CommandBehavior behavior)
		{
			// Trace
			IfxTrace trace = IfxTrace.GetIfxTrace();
			if (trace != null)
				trace.ApiEntry(behavior);

			if (connection == null)
				throw new InvalidOperationException("ExecuteReader requires a connection.");
			connection.CheckState("ExecuteReader");

			IntPtr hstmt = connection.AllocStatement();
			List<IntPtr> buffers = new List<IntPtr>();
			try
			{
				Ifx32.RETCODE rc = Ifx32.SQLSetStmtAttrW(hstmt, Ifx32.SQL_ATTR.QUERY_TIMEOUT, (IntPtr)commandTimeout, 0);
				if (rc != Ifx32.RETCODE.SUCCESS)
					connection.HandleError(hstmt, Ifx32.SQL_HANDLE.STMT, rc);
				for (int i = 0; i < parameters.Count; i++)
					buffers.Add(((IfxParameter)parameters[i]).Bind(hstmt, (ushort)(i + 1), connection));
				// -3: the text is null-terminated
				rc = Ifx32.SQLExecDirectW(hstmt, commandText, -3);
				if ((rc != Ifx32.RETCODE.SUCCESS) && (rc != Ifx32.RETCODE.NO_DATA))
					connection.HandleError(hstmt, Ifx32.SQL_HANDLE.STMT, rc);
			}
			catch
			{
				Ifx32.SQLFreeHandle(Ifx32.SQL_HANDLE.STMT, hstmt);
				throw;
			}
			finally
			{
				foreach (IntPtr buffer in buffers)
					Marshal.FreeHGlobal(buffer);
			}
			IfxDataReader reader = new IfxDataReader(connection, hstmt);

			if (trace != null)
				trace.ApiExit();
			return reader;
		}

		protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
		{
			return ExecuteReader(behavior);
		}
	}
}
