using System;
using System.ComponentModel;

namespace IBM.Data.Prireria
{
	/// <summary>
	/// A category named by a key of the provider's strings.
	/// </summary>
	[AttributeUsage(AttributeTargets.All)]
	internal sealed class IfxCategoryAttribute : CategoryAttribute
	{
		public IfxCategoryAttribute(string category) : base(category)
		{
		}

		protected override string GetLocalizedString(string value)
		{
			return ODC.GetString(value);
		}
	}
}
