/*
 * Wraps DbDataAdapter so that its select, insert, update and delete commands are IfxCommand
 * objects kept in four private fields. The typed public properties read and write these fields
 * directly, and the explicit IDbDataAdapter properties cast an IDbCommand to IfxCommand and route
 * it through the typed setters. Row-update handlers live in the inherited Events list under two
 * static keys. During an update, the base class asks the CreateRow...Event overrides for Ifx
 * argument objects and then calls the On... overrides, which invoke whatever handlers are
 * registered. Most public members bracket their work with trace entry and exit calls when
 * GetIfxTrace returns an object.
 */
namespace IBM.Data.Prireria
{
	using System;
	using System.Data;
	using System.Data.Common;
	using System.Diagnostics;
	using System.ComponentModel;

	/// <summary>
	/// DefaultEvent makes RowUpdated the event a designer offers first; the Designer attribute
	/// names its designer type by string, so that type is resolved only when a designer asks for
	/// it.
	/// </summary>
	[Designer("IBM.Data.Prireria.IfxDataAdapterDesigner, IBM.Data.Prireria")]
	[DefaultEvent("RowUpdated")]
	public sealed class IfxDataAdapter : DbDataAdapter, IDbDataAdapter
	{
		/// <include file='doc\IfxDataAdapter.uex' path='docs/ctor/*'/>
		public IfxDataAdapter()
		{
			// Trace
			IfxTrace trace = IfxTrace.GetIfxTrace();
			if (trace != null)
				trace.ApiEntry();

			// Tells the garbage collector to skip the finalizer inherited through Component for
			// this instance, so cleanup happens only if Dispose is called; each constructor makes
			// the same call.
			GC.SuppressFinalize(this);

			if (trace != null)
				trace.ApiExit();
		}
 
		/// <include file='doc\IfxDataAdapter.uex' path='docs/ctor1/*'/>
		public IfxDataAdapter(IfxCommand selectCommand)
		{
			// Trace
			IfxTrace trace = IfxTrace.GetIfxTrace();
			if (trace != null)
				trace.ApiEntry(selectCommand);

			GC.SuppressFinalize(this);

			// Routes through the traced typed setter; a null selectCommand is stored as null.
			this.SelectCommand = selectCommand;

			if (trace != null)
				trace.ApiExit();
		}
 
		/// <include file='doc\IfxDataAdapter.uex' path='docs/ctor2/*'/>
		public IfxDataAdapter(string selectCommandText, IfxConnection selectConnection)
		{
			// Trace
			IfxTrace trace = IfxTrace.GetIfxTrace();
			if (trace != null)
				trace.ApiEntry(selectCommandText, selectConnection);

			GC.SuppressFinalize(this);

			// Builds a new IfxCommand around the caller's connection, so several adapters may
			// share one IfxConnection object.
			this.SelectCommand = new IfxCommand(selectCommandText, selectConnection);

			if (trace != null)
				trace.ApiExit();
		}

		/// <include file='doc\IfxDataAdapter.uex' path='docs/ctor2/*'/>
		public IfxDataAdapter(string selectCommandText, string selectConnectionString)
		{
			// Trace
			IfxTrace trace = IfxTrace.GetIfxTrace();
			if (trace != null)
				trace.ApiEntry(selectCommandText, selectConnectionString);

			GC.SuppressFinalize(this);

			// Builds a new IfxConnection from the string, so each adapter made this way gets its
			// own connection object, reachable only through SelectCommand.Connection.
			this.SelectCommand = new IfxCommand(selectCommandText, new IfxConnection(selectConnectionString));

			if (trace != null)
				trace.ApiExit();
		}
 
		/// <include file='doc\IfxDataAdapter.uex' path='docs/DeleteCommand/*'/>
		[IfxCategory("DataCategory_Update")]
		[IfxDescription("DbDataAdapter_DeleteCommand")]
		[DefaultValue(null)]
		public new IfxCommand DeleteCommand 
		{
			get
			{
				// Trace
				IfxTrace trace = IfxTrace.GetIfxTrace();
				if (trace != null)
					trace.ApiEntry();

				if (trace != null)
					trace.ApiExit();

				return cmdDelete;
			}
			set
			{
				// Trace
				IfxTrace trace = IfxTrace.GetIfxTrace();
				if (trace != null)
					trace.ApiEntry(value);

				// No check is made here; null is accepted and matches the DefaultValue(null)
				// declared above.
				cmdDelete = value;

				if (trace != null)
					trace.ApiExit();
			}
		}

		/// <summary>
		/// Explicit implementation used when the adapter is handled as IDbDataAdapter; the getter
		/// reads the field directly and, unlike the typed property, does no tracing.
		/// </summary>
		IDbCommand IDbDataAdapter.DeleteCommand 
		{
			get 
			{
				return cmdDelete;
			}
			set
			{
				// The cast means a command of another provider's type throws InvalidCastException,
				// while null passes through as null.
				DeleteCommand = (IfxCommand)value;
			}
		}

		/// <include file='doc\IfxDataAdapter.uex' path='docs/InsertCommand/*'/>
		[IfxCategory("DataCategory_Update")]
		[IfxDescription("DbDataAdapter_InsertCommand")]
		[DefaultValue(null)]
		public new IfxCommand InsertCommand 
		{
			get
			{
				// Trace
				IfxTrace trace = IfxTrace.GetIfxTrace();
				if (trace != null)
					trace.ApiEntry();

				if (trace != null)
					trace.ApiExit();

				return cmdInsert;
			}
			set
			{
				// Trace
				IfxTrace trace = IfxTrace.GetIfxTrace();
				if (trace != null)
					trace.ApiEntry(value);

				cmdInsert = value;

				if (trace != null)
					trace.ApiExit();
			}
		}

		IDbCommand IDbDataAdapter.InsertCommand 
		{
			get 
			{
				return cmdInsert;
			}
			set
			{
				// Same cast rule as DeleteCommand: only IfxCommand or null is accepted.
				InsertCommand = (IfxCommand)value;
			}
		}

		/// <include file='doc\IfxDataAdapter.uex' path='docs/SelectCommand/*'/>
		[IfxCategory("DataCategory_Fill")]
		[IfxDescription("DbDataAdapter_SelectCommand")]
		[DefaultValue(null)]
		public new IfxCommand SelectCommand 
		{
			get
			{
				// Trace
				IfxTrace trace = IfxTrace.GetIfxTrace();
				if (trace != null)
					trace.ApiEntry();

				if (trace != null)
					trace.ApiExit();

				return cmdSelect;
			}
			set
			{
				// Trace
				IfxTrace trace = IfxTrace.GetIfxTrace();
				if (trace != null)
					trace.ApiEntry(value);

				cmdSelect = value;

				if (trace != null)
					trace.ApiExit();
			}
		}

		/// <summary>
		/// Unlike the Delete and Insert interface versions, this accessor traces on both get and
		/// set.
		/// </summary>
		IDbCommand IDbDataAdapter.SelectCommand 
		{
			get 
			{
				// Trace
				IfxTrace trace = IfxTrace.GetIfxTrace();
				if (trace != null)
					trace.ApiEntry();

				if (trace != null)
					trace.ApiExit();

				return cmdSelect;
			}
			set
			{
				// Trace
				IfxTrace trace = IfxTrace.GetIfxTrace();
				if (trace != null)
					trace.ApiEntry(value);

				// The set goes through the typed setter, so the trace records two nested entry and
				// exit pairs.
				SelectCommand = (IfxCommand)value;

				if (trace != null)
					trace.ApiExit();
			}
		}

		/// <include file='doc\IfxDataAdapter.uex' path='docs/UpdateCommand/*'/>
		[IfxCategory("DataCategory_Update")]
		[IfxDescription("DbDataAdapter_UpdateCommand")]
		[DefaultValue(null)]
		public new IfxCommand UpdateCommand 
		{
			get
			{
				// Trace
				IfxTrace trace = IfxTrace.GetIfxTrace();
				if (trace != null)
					trace.ApiEntry();

				if (trace != null)
					trace.ApiExit();

				return cmdUpdate;
			}
			set
			{
				// Trace
				IfxTrace trace = IfxTrace.GetIfxTrace();
				if (trace != null)
					trace.ApiEntry(value);

				cmdUpdate = value;

				if (trace != null)
					trace.ApiExit();
			}
		}

		IDbCommand IDbDataAdapter.UpdateCommand 
		{
			get 
			{
				// Trace
				IfxTrace trace = IfxTrace.GetIfxTrace();
				if (trace != null)
					trace.ApiEntry();

				if (trace != null)
					trace.ApiExit();

				return cmdUpdate;
			}
			set
			{
				// Trace
				IfxTrace trace = IfxTrace.GetIfxTrace();
				if (trace != null)
					trace.ApiEntry(value);

				// Same cast rule: a non-IfxCommand value throws before anything is stored.
				UpdateCommand = (IfxCommand)value;

				if (trace != null)
					trace.ApiExit();
			}
		}

		/// <summary>
		/// Static object identities used as keys into the per-instance Events list; each adapter
		/// keeps its own handlers but shares these keys.
		/// </summary>
		private static readonly object EventRowUpdated = new object();
		private static readonly object EventRowUpdating = new object();

		/// <include file='doc\IfxDataAdapter.uex' path='docs/RowUpdated/*'/>
		public event IfxRowUpdatedEventHandler RowUpdated 
		{
			add 
			{
				// Trace
				IfxTrace trace = IfxTrace.GetIfxTrace();
				if (trace != null)
					trace.ApiEntry(value);

				Events.AddHandler(EventRowUpdated, value);

				if (trace != null)
					trace.ApiExit();
			}
			remove 
			{
				// Trace
				IfxTrace trace = IfxTrace.GetIfxTrace();
				if (trace != null)
					trace.ApiEntry(value);

				Events.RemoveHandler(EventRowUpdated, value);

				if (trace != null)
					trace.ApiExit();
			}
		}

		/// <include file='doc\IfxDataAdapter.uex' path='docs/RowUpdating/*'/>
		public event IfxRowUpdatingEventHandler RowUpdating 
		{
			add 
			{
				// Trace
				IfxTrace trace = IfxTrace.GetIfxTrace();
				if (trace != null)
					trace.ApiEntry(value);

				// Reads the chain of RowUpdating handlers already registered, which is null when
				// none are.
				IfxRowUpdatingEventHandler handler = (IfxRowUpdatingEventHandler)Events[EventRowUpdating];
				// The replacement step runs only when handlers already exist and the new handler's
				// target is a CommandBuilder.
				if ((handler != null) && (value.Target is IBM.Data.Common.CommandBuilder)) 
				{
					IfxRowUpdatingEventHandler builder = (IfxRowUpdatingEventHandler)IBM.Data.Common.CommandBuilder.FindBuilder(handler);
					if (builder != null) 
					{
						// Removes the handler that FindBuilder picks from the current chain before
						// the new one is added. If the chain holds a handler from command builder
						// A and builder B attaches, A's handler is dropped and only B's is added.
						Events.RemoveHandler(EventRowUpdating, builder);
					}
				}

				Events.AddHandler(EventRowUpdating, value);

				if (trace != null)
					trace.ApiExit();
			}
			remove 
			{
				// Trace
				IfxTrace trace = IfxTrace.GetIfxTrace();
				if (trace != null)
					trace.ApiEntry(value);

				Events.RemoveHandler(EventRowUpdating, value);

				if (trace != null)
					trace.ApiExit();
			}
		}

		/// <include file='doc\IfxDataAdapter.uex' path='docs/CreateRowUpdatedEvent/*'/>
		protected override RowUpdatedEventArgs CreateRowUpdatedEvent(DataRow dataRow, IDbCommand command, StatementType statementType, DataTableMapping tableMapping) 
		{
			// Returns the Ifx argument type so the type test in OnRowUpdated passes for events
			// raised by the base class.
			return new IfxRowUpdatedEventArgs(dataRow, command, statementType, tableMapping);
		}

		/// <include file='doc\IfxDataAdapter.uex' path='docs/CreateRowUpdatingEvent/*'/>
		protected override RowUpdatingEventArgs CreateRowUpdatingEvent(DataRow dataRow, IDbCommand command, StatementType statementType, DataTableMapping tableMapping) 
		{
			return new IfxRowUpdatingEventArgs(dataRow, command, statementType, tableMapping);
		}

		/// <include file='doc\IfxDataAdapter.uex' path='docs/OnRowUpdated/*'/>
		protected override void OnRowUpdated(RowUpdatedEventArgs value) 
		{
			IfxRowUpdatedEventHandler handler = (IfxRowUpdatedEventHandler)Events[EventRowUpdated];
			// Arguments not of the Ifx type, or a missing handler list, mean no handler runs and
			// no error is raised.
			if ((null != handler) && (value is IfxRowUpdatedEventArgs)) 
			{
				handler(this, (IfxRowUpdatedEventArgs)value);
			}
		}

		/// <include file='doc\IfxDataAdapter.uex' path='docs/OnRowUpdating/*'/>
		protected override void OnRowUpdating(RowUpdatingEventArgs value) 
		{
			IfxRowUpdatingEventHandler handler = (IfxRowUpdatingEventHandler)Events[EventRowUpdating];
			if ((null != handler) && (value is IfxRowUpdatingEventArgs)) 
			{
				// Handlers may change the arguments, for example their Status, and the base class
				// reads them after this call returns.
				handler(this, (IfxRowUpdatingEventArgs)value);
			}
		}

		/// <summary>
		/// Each command field stays null until set through a constructor or property; the typed
		/// getters return it as is.
		/// </summary>
		private IfxCommand cmdSelect;
		private IfxCommand cmdInsert;
		private IfxCommand cmdUpdate;
		private IfxCommand cmdDelete;
	}
}
