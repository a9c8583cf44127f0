using System.Data;
using System.Data.Common;

namespace IBM.Data.Prireria
{
	/// <summary>
	/// Makes the insert, update and delete commands of an IfxDataAdapter from its SELECT's table
	/// and key columns, for the rows whose command the adapter lacks. One builder answers an
	/// adapter's rows: a second one takes the first one's place.
	/// </summary>
	public sealed class IfxCommandBuilder : IBM.Data.Common.CommandBuilder
	{
		public IfxCommandBuilder()
		{
			// Trace
			IfxTrace trace = IfxTrace.GetIfxTrace();
			if (trace != null)
				trace.ApiEntry();

			if (trace != null)
				trace.ApiExit();
		}

		public IfxCommandBuilder(IfxDataAdapter adapter)
		{
			// Trace
			IfxTrace trace = IfxTrace.GetIfxTrace();
			if (trace != null)
				trace.ApiEntry(adapter);

			DataAdapter = adapter;

			if (trace != null)
				trace.ApiExit();
		}

		/// <summary>
		/// A parameter records the column's size and nullability.
		/// </summary>
		protected override void ApplyParameterInfo(DbParameter parameter, DataRow row, StatementType statementType, bool whereClause)
		{
			IfxParameter ifxParameter = (IfxParameter)parameter;
			ifxParameter.Size = (int)row["ColumnSize"];
			ifxParameter.IsNullable = (bool)row["AllowDBNull"];
		}

		protected override string GetParameterName(int parameterOrdinal)
		{
			return "p" + parameterOrdinal;
		}

		protected override string GetParameterName(string parameterName)
		{
			return "@" + parameterName;
		}

		/// <summary>
		/// Parameters are bound by position to '?' markers.
		/// </summary>
		protected override string GetParameterPlaceholder(int parameterOrdinal)
		{
			return "?";
		}

		/// <summary>
		/// Removes the handler from the adapter it was on, or adds it to a new one.
		/// </summary>
		protected override void SetRowUpdatingHandler(DbDataAdapter adapter)
		{
			if (adapter == DataAdapter)
				((IfxDataAdapter)adapter).RowUpdating -= IfxRowUpdatingHandler;
			else
				((IfxDataAdapter)adapter).RowUpdating += IfxRowUpdatingHandler;
		}

		private void IfxRowUpdatingHandler(object sender, IfxRowUpdatingEventArgs e)
		{
			RowUpdatingHandler(e);
		}
	}
}
