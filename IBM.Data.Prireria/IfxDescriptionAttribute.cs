using System;
using System.ComponentModel;

namespace IBM.Data.Prireria
{
	/// <summary>
	/// A description named by a key of the provider's strings.
	/// </summary>
	[AttributeUsage(AttributeTargets.All)]
	internal sealed class IfxDescriptionAttribute : DescriptionAttribute
	{
		private bool replaced;

		public IfxDescriptionAttribute(string description) : base(description)
		{
		}

		public override string Description
		{
			get
			{
				if (!replaced)
				{
					replaced = true;
					DescriptionValue = ODC.GetString(base.Description);
				}
				return base.Description;
			}
		}
	}
}
