/*
 * Hands out the provider's objects through one shared instance: each Create method returns a new,
 * unconfigured object of the provider's own class, so code written against DbProviderFactory works
 * with Ifx types.
 */
using System.Data.Common;

namespace IBM.Data.Prireria
{
	/// <summary>
	/// The provider's factory, the type that ifxnmpcfg registers in machine.config.
	/// </summary>
	public sealed class IfxFactory : DbProviderFactory
	{
		/// <summary>
		/// Read by reflection from the type that machine.config names; the factory test expects
		/// this very object back.
		/// </summary>
		public static readonly IfxFactory Instance = new IfxFactory();

		private IfxFactory()
		{
		}

		public override DbConnection CreateConnection()
		{
			return new IfxConnection();
		}

		public override DbCommand CreateCommand()
		{
			return new IfxCommand();
		}

		public override DbDataAdapter CreateDataAdapter()
		{
			return new IfxDataAdapter();
		}

		public override DbParameter CreateParameter()
		{
			return new IfxParameter();
		}

		public override DbCommandBuilder CreateCommandBuilder()
		{
			return new IfxCommandBuilder();
		}
	}
}
