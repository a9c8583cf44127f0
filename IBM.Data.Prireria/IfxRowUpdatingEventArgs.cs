/*
 * Carries a row before Update runs its command; Command reads and writes the base property, so a
 * handler can put another IfxCommand in its place.
 */
using System.Data;
using System.Data.Common;

namespace IBM.Data.Prireria
{
	public sealed class IfxRowUpdatingEventArgs : RowUpdatingEventArgs
	{
		public IfxRowUpdatingEventArgs(DataRow row, IDbCommand command, StatementType statementType, DataTableMapping tableMapping) : base(row, command, statementType, tableMapping)
		{
		}

		public new IfxCommand Command
		{
			get
			{
				return (IfxCommand)base.Command;
			}
			set
			{
				base.Command = value;
			}
		}
	}
}
