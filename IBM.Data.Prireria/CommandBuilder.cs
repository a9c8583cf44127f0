using System;
using System.Data.Common;

namespace IBM.Data.Common
{
	/// <summary>
	/// Base of the provider's command builders. A builder registers a handler on its adapter's
	/// RowUpdating; the adapter finds it there with FindBuilder.
	/// </summary>
	public abstract class CommandBuilder : DbCommandBuilder
	{
		/// <summary>
		/// The first delegate of the invocation list whose target is a builder, or null.
		/// </summary>
		internal static Delegate FindBuilder(MulticastDelegate mcd)
		{
			foreach (Delegate handler in mcd.GetInvocationList())
			{
				if (handler.Target is CommandBuilder)
					return handler;
			}
			return null;
		}
	}
}
