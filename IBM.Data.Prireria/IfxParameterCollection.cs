/*
 * Keeps a command's parameters in a list whose order is their binding order, and casts every added
 * or set value to IfxParameter. Lookups by name go through IndexOf(string), which compares
 * ParameterName without regard to case and takes the first match. The named getter, the named
 * setter and RemoveAt(string) throw IndexOutOfRangeException when no name matches, while IndexOf
 * returns -1 and Contains returns false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;

namespace IBM.Data.Prireria
{
	/// <summary>
	/// A command's parameters in the order of the text's '?' markers. Only IfxParameters are taken:
	/// any other raises InvalidCastException.
	/// </summary>
	public sealed class IfxParameterCollection : DbParameterCollection
	{
		private readonly List<IfxParameter> items = new List<IfxParameter>();

		internal IfxParameterCollection()
		{
		}

		public override int Count
		{
			get
			{
				return items.Count;
			}
		}

		public override bool IsFixedSize
		{
			get
			{
				return false;
			}
		}

		public override bool IsReadOnly
		{
			get
			{
				return false;
			}
		}

		public override bool IsSynchronized
		{
			get
			{
				return false;
			}
		}

		public override object SyncRoot
		{
			get
			{
				return ((ICollection)items).SyncRoot;
			}
		}

		public override int Add(object value)
		{
			// Returns the new item's position, which is also its binding position: the third Add
			// returns 2.
			items.Add((IfxParameter)value);
			return items.Count - 1;
		}

		public override void AddRange(Array values)
		{
			// Items are added one at a time, so when an item in the middle fails its cast, the
			// items before it stay added.
			foreach (object value in values)
				Add(value);
		}

		public override void Clear()
		{
			items.Clear();
		}

		public override bool Contains(object value)
		{
			return IndexOf(value) >= 0;
		}

		public override bool Contains(string value)
		{
			return IndexOf(value) >= 0;
		}

		public override void CopyTo(Array array, int index)
		{
			((ICollection)items).CopyTo(array, index);
		}

		public override IEnumerator GetEnumerator()
		{
			return items.GetEnumerator();
		}

		protected override DbParameter GetParameter(int index)
		{
			return items[index];
		}

		protected override DbParameter GetParameter(string parameterName)
		{
			return items[CheckedIndexOf(parameterName)];
		}

		public override int IndexOf(object value)
		{
			// A value of another type becomes null through 'as' and is looked up as null, so no
			// InvalidCastException is raised here as it is in Add.
			return items.IndexOf(value as IfxParameter);
		}

		public override int IndexOf(string parameterName)
		{
			// With duplicate names the first match wins, so the named accessors only ever reach
			// the earliest of them.
			return items.FindIndex(p => string.Equals(p.ParameterName, parameterName, StringComparison.OrdinalIgnoreCase));
		}

		public override void Insert(int index, object value)
		{
			items.Insert(index, (IfxParameter)value);
		}

		public override void Remove(object value)
		{
			items.Remove((IfxParameter)value);
		}

		public override void RemoveAt(int index)
		{
			items.RemoveAt(index);
		}

		public override void RemoveAt(string parameterName)
		{
			items.RemoveAt(CheckedIndexOf(parameterName));
		}

		protected override void SetParameter(int index, DbParameter value)
		{
			items[index] = (IfxParameter)value;
		}

		protected override void SetParameter(string parameterName, DbParameter value)
		{
			items[CheckedIndexOf(parameterName)] = (IfxParameter)value;
		}

		/// <summary>
		/// Shared by the named accessors so that an unknown name fails with the name in its message
		/// rather than as index -1.
		/// </summary>
		private int CheckedIndexOf(string parameterName)
		{
			int index = IndexOf(parameterName);
			if (index < 0)
				throw new IndexOutOfRangeException("No parameter is named " + parameterName + ".");
			return index;
		}
	}
}
