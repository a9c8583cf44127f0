using System;
using System.Data.Common;

namespace IBM.Data.Common
{
	/// <summary>
	/// Exceptions of the adapter layer.
	/// </summary>
	internal static class ADP
	{
		internal static Exception TransactionZombied(DbTransaction transaction)
		{
			return new InvalidOperationException("This " + transaction.GetType().Name + " has completed; it is no longer usable.");
		}
	}
}
