/*
 * Carries what Update reports after a row's command has run, with Command cast to IfxCommand, so
 * reading it throws for any other command type.
 */
using System.Data;
using System.Data.Common;

namespace IBM.Data.Prireria
{
	public sealed class IfxRowUpdatedEventArgs : RowUpdatedEventArgs
	{
		public IfxRowUpdatedEventArgs(DataRow row, IDbCommand command, StatementType statementType, DataTableMapping tableMapping) : base(row, command, statementType, tableMapping)
		{
		}

		public new IfxCommand Command
		{
			get
			{
				return (IfxCommand)base.Command;
			}
		}
	}
}
