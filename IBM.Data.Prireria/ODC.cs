/*
 * Builds the provider's exceptions for callers to throw, and reads named strings from the
 * assembly's IfxStrings resource, the lookup IfxDescriptionAttribute uses to turn its keys into
 * text.
 */
using System;
using System.Resources;

namespace IBM.Data.Prireria
{
	/// <summary>
	/// The provider's exceptions and the strings of its resource.
	/// </summary>
	internal static class ODC
	{
		private static readonly ResourceManager strings = new ResourceManager("IBM.Data.Prireria.IfxStrings", typeof(ODC).Assembly);

		/// <summary>
		/// Returns null for a name that the resource does not hold.
		/// </summary>
		internal static string GetString(string name)
		{
			return strings.GetString(name);
		}

		internal static Exception UnsupportedIsolationLevel(object level)
		{
			return new ArgumentException("The isolation level " + level + " is not supported.");
		}

		internal static Exception NotInTransaction()
		{
			return new InvalidOperationException("The connection is not in a transaction.");
		}
	}
}
